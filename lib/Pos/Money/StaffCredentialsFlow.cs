/*
 * Runs the sheet for setting coworkers' PINs and badges. The managing actor is either the current
 * operator, if canManage accepts their role, or whoever authenticates here with a PIN or badge.
 * Once the actor is known, the employee list is loaded, one employee is picked, and a PIN or badge
 * is saved or cleared through the cloud. Each step reads Ui.Value, sets Busy while a request runs
 * and writes back a new copy of the record. Cloud refusals are mapped from the HTTP status to a
 * message value.
 */
using System.Net;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Core.Staff;
using Garvora.Device;

namespace Garvora.Pos.Money;

/// <summary>Чем кончилось действие управления PIN и бейджем сотрудника (текст — на экране, не код облака).</summary>
public enum StaffCredentialsMsg
{
    /// <summary>
    /// BadCredentials and BadBadge both answer a 404 from staff/pin. The message depends on whether
    /// the typed value looked like a badge.
    /// </summary>
    BadCredentials,
    BadBadge,
    NoRights,
    Network,
    Generic,
    PinTaken,
    PinInvalid,
    BadgeTaken,
    BadgeInvalid,
    /// <summary>
    /// Returned for any 503 from staff/credentials, including PIN saves, because ErrorOf checks 503
    /// without looking at what was saved.
    /// </summary>
    BadgeUnavailable,
    ServerNoRights,
    OutOfScope,
    PinSaved,
    BadgeSaved,
    BadgeCleared,
}

/// <summary>Состояние листа управления: кто управляет, чей PIN/бейдж меняется, введённое, итог.</summary>
public sealed record StaffCredentialsUi
{
    public bool Open { get; init; }
    public bool Busy { get; init; }
    /// <summary>Кто вошёл управлять; null — сначала PIN или бейдж управляющего.</summary>
    public PinOperator? Actor { get; init; }
    /// <summary>
    /// Raw keyed text, capped at 64 characters by AuthKey. It is cleared after every cloud answer
    /// except a network failure.
    /// </summary>
    public string AuthValue { get; init; } = "";
    public IReadOnlyList<EmployeeEntry> Employees { get; init; } = [];
    public string? TargetSub { get; init; }
    public string PinInput { get; init; } = "";
    public string BadgeInput { get; init; } = "";
    public StaffCredentialsMsg? Note { get; init; }
    public StaffCredentialsMsg? Error { get; init; }

    public bool CanAuthenticate => !Busy && StaffBadge.Credential(AuthValue) is not null;
    /// <summary>
    /// A PIN must be 4 to 6 ASCII digits: "12345" passes, while "123" and "12a4" fail. A badge only
    /// needs non-blank trimmed text.
    /// </summary>
    public bool CanSavePin => !Busy && TargetSub is not null && PinInput.Length is >= 4 and <= 6 && PinInput.All(char.IsAsciiDigit);
    public bool CanSaveBadge => !Busy && TargetSub is not null && BadgeInput.Trim().Length > 0;
}

/// <summary>
/// Управление PIN и бейджем коллег: управляющий (вошедший по PIN с правом одобрять, иначе — подтвердивший себя
/// здесь) выбирает сотрудника и задаёт ему PIN или бейдж; облако проверяет права и занятость.
/// </summary>
public sealed class StaffCredentialsFlow(StaffApi api, Func<PinOperator?> current, Func<string?, bool> canManage)
{
    public StateCell<StaffCredentialsUi> Ui { get; } = new(new StaffCredentialsUi());

    public void Open()
    {
        // If there is no current operator, or canManage rejects their role, Actor stays null and
        // the sheet asks for credentials first. The employee list loads at once only for a known
        // actor, and that load is not awaited.
        var actor = current() is { } op && canManage(op.Role) ? op : null;
        Ui.Value = new StaffCredentialsUi { Open = true, Actor = actor };
        if (actor is not null) _ = LoadAsync();
    }

    public void Close() => Ui.Value = new StaffCredentialsUi();

    public void AuthKey(char c)
    {
        var v = Ui.Value;
        // Keys are dropped while busy, after an actor is set, at 64 characters, or for control
        // characters.
        if (v.Busy || v.Actor is not null || v.AuthValue.Length >= 64 || char.IsControl(c)) return;
        Ui.Value = v with { AuthValue = v.AuthValue + c, Error = null };
    }

    public void AuthBackspace()
    {
        var v = Ui.Value;
        if (v.AuthValue.Length > 0) Ui.Value = v with { AuthValue = v.AuthValue[..^1], Error = null };
    }

    public async Task AuthenticateAsync()
    {
        var v = Ui.Value;
        if (!v.CanAuthenticate || v.Actor is not null) return;
        // This is taken before the request because AuthValue is cleared later, and the 404 message
        // still needs to tell a bad badge from a bad PIN.
        var badge = StaffBadge.LooksLikeBadge(v.AuthValue);
        Ui.Value = v with { Busy = true, Error = null };
        try
        {
            // CanAuthenticate has already ensured Credential is non-null. Missing fields in the
            // answer become empty strings in the operator.
            var found = await api.PostAsync("staff/pin", new JsonObject { ["pin"] = StaffBadge.Credential(v.AuthValue) }, CancellationToken.None);
            var op = new PinOperator((string?)found?["sub"] ?? "", (string?)found?["name"] ?? "", (string?)found?["role"]);
            // The cloud only identifies the person; the right to manage is decided locally by
            // canManage on the returned role.
            if (!canManage(op.Role))
            {
                Ui.Value = Ui.Value with { Busy = false, AuthValue = "", Error = StaffCredentialsMsg.NoRights };
                return;
            }
            Ui.Value = Ui.Value with { Busy = false, AuthValue = "", Actor = op };
            await LoadAsync();
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound)
        {
            Ui.Value = Ui.Value with { Busy = false, AuthValue = "", Error = badge ? StaffCredentialsMsg.BadBadge : StaffCredentialsMsg.BadCredentials };
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // AuthValue is kept so the same credential can be retried without retyping.
            Ui.Value = Ui.Value with { Busy = false, Error = StaffCredentialsMsg.Network };
        }
    }

    private async Task LoadAsync()
    {
        Ui.Value = Ui.Value with { Busy = true };
        try
        {
            // An answer that is not a JSON array yields an empty list rather than an error.
            var list = await api.GetAsync("staff/employees", CancellationToken.None) as JsonArray ?? [];
            var employees = list.OfType<JsonObject>()
                .Select(o => new EmployeeEntry { Sub = (string?)o["sub"] ?? "", Name = (string?)o["name"] ?? "", Role = (string?)o["role"] })
                .ToList();
            Ui.Value = Ui.Value with { Busy = false, Employees = employees };
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // On failure the previous Employees list is left in place.
            Ui.Value = Ui.Value with { Busy = false, Error = StaffCredentialsMsg.Network };
        }
    }

    public void Pick(string sub) =>
        Ui.Value = Ui.Value with { TargetSub = sub, PinInput = "", BadgeInput = "", Note = null, Error = null };

    public void SetPinInput(string pin) => Ui.Value = Ui.Value with { PinInput = pin, Note = null, Error = null };

    public void SetBadgeInput(string badge) => Ui.Value = Ui.Value with { BadgeInput = badge, Note = null, Error = null };

    public Task SavePinAsync() => Ui.Value.CanSavePin
        ? SaveAsync(new JsonObject { ["pin"] = Ui.Value.PinInput }, StaffCredentialsMsg.PinSaved)
        : Task.CompletedTask;

    public Task SaveBadgeAsync() => Ui.Value.CanSaveBadge
        ? SaveAsync(new JsonObject { ["badge"] = StaffBadge.Credential(Ui.Value.BadgeInput) ?? Ui.Value.BadgeInput.Trim() }, StaffCredentialsMsg.BadgeSaved)
        : Task.CompletedTask;

    /// <summary>
    /// Clearing sends an explicit null badge and needs only a picked target, not any input.
    /// </summary>
    public Task ClearBadgeAsync() => Ui.Value is { Busy: false, TargetSub: not null }
        ? SaveAsync(new JsonObject { ["badge"] = null }, StaffCredentialsMsg.BadgeCleared)
        : Task.CompletedTask;

    private async Task SaveAsync(JsonObject change, StaffCredentialsMsg done)
    {
        var v = Ui.Value;
        // Nothing is sent without both an actor and a target. The actor and target are written
        // into the caller's body object itself.
        if (v.Actor is not { } actor || v.TargetSub is not { } target) return;
        change["actor"] = actor.Sub;
        change["target"] = target;
        Ui.Value = v with { Busy = true, Note = null, Error = null };
        try
        {
            await api.PostAsync("staff/credentials", change, CancellationToken.None);
            // On success both inputs are emptied, whichever one was saved.
            Ui.Value = Ui.Value with { Busy = false, Note = done, PinInput = "", BadgeInput = "" };
        }
        catch (HttpRequestException e) when (e.StatusCode is { } status)
        {
            // ContainsKey("badge") marks both badge saves and badge clears, so for example a 409
            // on a clear becomes BadgeTaken. Exceptions without a status fall through to the
            // Network case below.
            Ui.Value = Ui.Value with { Busy = false, Error = ErrorOf(status, change.ContainsKey("badge")) };
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Ui.Value = Ui.Value with { Busy = false, Error = StaffCredentialsMsg.Network };
        }
    }

    /// <summary>Отказ облака — в сообщение по статусу ответа и по тому, что сохраняли (PIN или бейдж).</summary>
    private static StaffCredentialsMsg ErrorOf(HttpStatusCode status, bool badge) => status switch
    {
        HttpStatusCode.Forbidden => StaffCredentialsMsg.ServerNoRights,
        HttpStatusCode.NotFound => StaffCredentialsMsg.OutOfScope,
        HttpStatusCode.Conflict when badge => StaffCredentialsMsg.BadgeTaken,
        HttpStatusCode.Conflict => StaffCredentialsMsg.PinTaken,
        HttpStatusCode.BadRequest when badge => StaffCredentialsMsg.BadgeInvalid,
        HttpStatusCode.BadRequest => StaffCredentialsMsg.PinInvalid,
        HttpStatusCode.ServiceUnavailable => StaffCredentialsMsg.BadgeUnavailable,
        _ => StaffCredentialsMsg.Generic,
    };
}
