using System.Net;
using System.Text.Json.Nodes;
using Garvora.Pos.Money;

namespace Garvora.Pos.TimeClock;

/// <summary>Чей учёт времени открыт: свой (личный вход) или зала (старший или общая станция отмечает сотрудников).</summary>
public enum PosClockRoute { Self, Hall }

/// <summary>Группа строки: на смене, на перерыве, по графику, не закрыта с прошлого дня, закончила.</summary>
public enum ClockBucket { OnShift, OnBreak, Planned, Open, Done }

public enum ClockAction { In, Out, BreakStart, BreakEnd }

/// <summary>Кого можно отметить.</summary>
public sealed record ClockPerson(string Sub, string Name, string? Role);

/// <summary>Смена человека сегодня: по графику и фактически (ISO).</summary>
public sealed record ClockShift(string? PlannedStart, string? PlannedEnd, string? ActualStart, string? ActualEnd);

/// <summary>Строка учёта: человек, группа, доступные отметки, с какого времени.</summary>
public sealed record ClockRow(string Sub, string Name, ClockBucket Bucket, IReadOnlyList<ClockAction> Actions,
    DateTimeOffset? Since, DateTimeOffset? BreakSince, ClockShift? Shift);

/// <summary>Отказ отметки.</summary>
public abstract record ClockError
{
    private ClockError() { }

    /// <summary>У человека открытые счета; CanConfirm — уйти можно, подтвердив.</summary>
    public sealed record OpenChecks(bool CanConfirm) : ClockError;

    public sealed record WrongPin : ClockError;

    /// <summary>Отметка не подходит к состоянию (уже на смене, не на перерыве…).</summary>
    public sealed record NotAllowed : ClockError;

    public sealed record Offline : ClockError;

    public sealed record Failed : ClockError;
}

/// <summary>Экран учёта времени.</summary>
public sealed record TimeClockUi
{
    public PosClockRoute Route { get; init; }
    public TimeZoneInfo Zone { get; init; } = TimeZoneInfo.Local;
    public bool Offline { get; init; }
    public bool Loading { get; init; }
    public bool LoadFailed { get; init; }
    public IReadOnlyList<ClockRow> Rows { get; init; } = [];
    /// <summary>Чья отметка отправляется.</summary>
    public string? BusySub { get; init; }
    /// <summary>Для кого спрошен PIN.</summary>
    public ClockRow? PinFor { get; init; }
    public ClockError? Error { get; init; }
    public string? ErrorName { get; init; }
    public (string Name, ClockAction Action)? Done { get; init; }
    /// <summary>Отметка ушла на проверку менеджеру ("pending") или отмечена как отклонение ("noted").</summary>
    public string? DoneReview { get; init; }
}

/// <summary>Правила учёта времени: маршрут, нужен ли PIN, строки из состояния облака.</summary>
public static class PosTimeClock
{
    public static IReadOnlyList<ClockBucket> BucketOrder { get; } =
        [ClockBucket.OnShift, ClockBucket.OnBreak, ClockBucket.Planned, ClockBucket.Open, ClockBucket.Done];

    private static bool Lead(string? role) => role is "owner" or "manager";

    /// <summary>Перерыв — только свой и только под личным входом. Учёт времени: старший или общая станция — зал,
    /// личный вход — свой.</summary>
    public static PosClockRoute? Route(bool canHallAdmin, bool personalLogin, string? role, bool forBreak)
    {
        if (forBreak) return personalLogin ? PosClockRoute.Self : null;
        return canHallAdmin || Lead(role) || !personalLogin ? PosClockRoute.Hall : PosClockRoute.Self;
    }

    /// <summary>PIN отмечаемого не нужен, когда на кассе старший (по входу или по PIN оператора).</summary>
    public static bool PinRequired(string? meRole, string? operatorRole) => !Lead(meRole) && !Lead(operatorRole);

    /// <summary>Строка человека по его состоянию ("in", "break", "out") в поясе точки на момент <paramref name="now"/>.</summary>
    public static ClockRow RowOf(ClockPerson person, JsonObject? state, DateTimeOffset now, TimeZoneInfo zone)
    {
        static DateTimeOffset? At(JsonNode? n) => DateTimeOffset.TryParse((string?)n, out var at) ? at : null;
        var shift = state?["shift"] is JsonObject s
            ? new ClockShift((string?)s["plannedStart"], (string?)s["plannedEnd"], (string?)s["actualStart"], (string?)s["actualEnd"])
            : null;
        var since = At(state?["since"]);
        var today = TimeZoneInfo.ConvertTime(now, zone).Date;
        var (bucket, actions) = (string?)state?["state"] switch
        {
            "break" => (ClockBucket.OnBreak, new[] { ClockAction.BreakEnd }),
            "in" when since is { } from && TimeZoneInfo.ConvertTime(from, zone).Date < today => (ClockBucket.Open, new[] { ClockAction.Out }),
            "in" => (ClockBucket.OnShift, new[] { ClockAction.BreakStart, ClockAction.Out }),
            _ when shift?.ActualEnd is { } end && At(end) is { } e && TimeZoneInfo.ConvertTime(e, zone).Date == today => (ClockBucket.Done, new[] { ClockAction.In }),
            _ => (ClockBucket.Planned, new[] { ClockAction.In }),
        };
        return new ClockRow(person.Sub, person.Name, bucket, actions, since, At(state?["breakSince"]), shift);
    }

    public static string Wire(ClockAction a) => a switch
    {
        ClockAction.In => "in",
        ClockAction.Out => "out",
        ClockAction.BreakStart => "breakStart",
        _ => "breakEnd",
    };
}

/// <summary>Учёт времени в облаке: состояния людей ({ApiBase}/staff/clock?subs=…) и отметки (POST {ApiBase}/staff/clock)
/// на точке кассы.</summary>
public sealed class PosTimeClockClient
{
    private readonly MoneyPost _post;
    private readonly Func<string, CancellationToken, Task<JsonNode?>> _get;
    private readonly Func<string?> _locationId;

    public PosTimeClockClient(MoneyPost post, Func<string, CancellationToken, Task<JsonNode?>> get, Func<string?> locationId)
    {
        _post = post;
        _get = get;
        _locationId = locationId;
    }

    public async Task<IReadOnlyDictionary<string, JsonObject>> StatesAsync(IEnumerable<string> subs, CancellationToken ct)
    {
        var body = await _get("staff/clock?subs=" + Uri.EscapeDataString(string.Join(",", subs)), ct);
        return (body?["people"] as JsonArray ?? []).OfType<JsonObject>()
            .Where(p => (string?)p["sub"] is { Length: > 0 })
            .ToDictionary(p => (string)p["sub"]!);
    }

    /// <summary>Отметка; ответ — запись отметки (с "review"). Отказ — <see cref="ClockError"/>.</summary>
    public async Task<(JsonNode? Mark, ClockError? Error)> MarkAsync(string sub, ClockAction action, string? pin, bool confirm, CancellationToken ct)
    {
        try
        {
            var mark = await _post.PostAsync("staff/clock", new JsonObject
            {
                ["sub"] = sub,
                ["action"] = PosTimeClock.Wire(action),
                ["locationId"] = _locationId(),
                ["pin"] = pin,
                ["confirm"] = confirm,
            }, ct);
            return (mark, null);
        }
        catch (HttpRequestException e) when (e.StatusCode is not null)
        {
            return (null, e.StatusCode switch
            {
                HttpStatusCode.Conflict => new ClockError.OpenChecks(true),
                HttpStatusCode.Forbidden => new ClockError.WrongPin(),
                HttpStatusCode.UnprocessableEntity => new ClockError.NotAllowed(),
                _ => new ClockError.Failed(),
            });
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            return (null, new ClockError.Offline());
        }
    }
}

/// <summary>
/// Ход экрана учёта времени: загрузка людей и их состояний, отметка по нажатию (на маршруте зала без старшего —
/// после PIN отмечаемого), подтверждение ухода с открытыми счетами. Изменения — <see cref="Changed"/>.
/// </summary>
public sealed class PosTimeClockFlow
{
    private readonly PosTimeClockClient _client;
    private readonly Func<CancellationToken, Task<IReadOnlyList<ClockPerson>>> _people;
    private readonly Func<bool> _online;
    private readonly Func<TimeZoneInfo> _zone;
    private readonly Func<bool> _pinRequired;
    private CancellationTokenSource _visit = new();
    private ClockAction? _pending;

    public PosTimeClockFlow(PosTimeClockClient client, Func<CancellationToken, Task<IReadOnlyList<ClockPerson>>> people,
        Func<bool> online, Func<TimeZoneInfo> zone, Func<bool> pinRequired)
    {
        _client = client;
        _people = people;
        _online = online;
        _zone = zone;
        _pinRequired = pinRequired;
    }

    public TimeClockUi Ui { get; private set; } = new();

    public event Action? Changed;

    private void Set(Func<TimeClockUi, TimeClockUi> change)
    {
        Ui = change(Ui);
        Changed?.Invoke();
    }

    public Task OpenAsync(PosClockRoute route)
    {
        _visit.Cancel();
        _visit = new CancellationTokenSource();
        _pending = null;
        Set(_ => new TimeClockUi { Route = route, Zone = _zone() });
        return RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        var ct = _visit.Token;
        if (!_online())
        {
            Set(u => u with { Offline = true, Loading = false });
            return;
        }
        Set(u => u with { Offline = false, Loading = true, LoadFailed = false });
        try
        {
            var people = await _people(ct);
            var states = await _client.StatesAsync(people.Select(p => p.Sub), ct);
            var now = DateTimeOffset.UtcNow;
            var rows = people.Select(p => PosTimeClock.RowOf(p, states.GetValueOrDefault(p.Sub), now, Ui.Zone))
                .OrderBy(r => r.Name, StringComparer.CurrentCulture).ToList();
            if (!ct.IsCancellationRequested) Set(u => u with { Loading = false, Rows = rows });
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            Set(u => u with { Loading = false, LoadFailed = true });
        }
    }

    /// <summary>Нажатие отметки в строке; на маршруте зала без старшего сначала PIN отмечаемого.</summary>
    public Task TapAsync(ClockRow row, ClockAction action)
    {
        if (Ui.BusySub is not null) return Task.CompletedTask;
        if (Ui.Route == PosClockRoute.Hall && _pinRequired())
        {
            _pending = action;
            Set(u => u with { PinFor = row, Error = null, Done = null, DoneReview = null });
            return Task.CompletedTask;
        }
        return SendAsync(row, action, null, false);
    }

    public Task SubmitPinAsync(string pin)
    {
        if (Ui.PinFor is not { } row || _pending is not { } action || Ui.BusySub is not null) return Task.CompletedTask;
        if (pin.Trim().Length == 0)
        {
            Set(u => u with { Error = new ClockError.WrongPin() });
            return Task.CompletedTask;
        }
        return SendAsync(row, action, pin.Trim(), false);
    }

    public void CancelPin()
    {
        _pending = null;
        Set(u => u with { PinFor = null, Error = null });
    }

    /// <summary>Уход, несмотря на открытые счета.</summary>
    public Task ConfirmOutAsync(ClockRow row) => SendAsync(row, ClockAction.Out, null, true);

    public void Close()
    {
        _visit.Cancel();
        _pending = null;
        Ui = new TimeClockUi();
    }

    private async Task SendAsync(ClockRow row, ClockAction action, string? pin, bool confirm)
    {
        if (!_online())
        {
            Set(u => u with { Offline = true, Error = new ClockError.Offline(), ErrorName = row.Name });
            return;
        }
        Set(u => u with { BusySub = row.Sub, Error = null, Done = null, DoneReview = null });
        var (mark, error) = await _client.MarkAsync(row.Sub, action, pin, confirm, _visit.Token);
        if (error is not null)
        {
            // A wrong PIN keeps the PIN step; any other refusal leaves it.
            var keepPin = error is ClockError.WrongPin && Ui.PinFor is not null;
            if (!keepPin) _pending = null;
            Set(u => u with { BusySub = null, Error = error, ErrorName = row.Name, PinFor = keepPin ? u.PinFor : null });
            return;
        }
        _pending = null;
        Set(u => u with { BusySub = null, PinFor = null, Done = (row.Name, action), DoneReview = (string?)mark?["review"] });
        await RefreshAsync();
    }
}
