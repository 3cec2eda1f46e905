/*
 * Lets an administrator approve an action from a distance instead of entering a PIN at the till.
 * SendAsync posts the request built by the ask delegate. A background loop then polls the request
 * every PollPeriod until it is approved, declined or expired. An approval is handed to the apply
 * delegate. Every step goes through Set, which updates Current and raises Changed. Phases run Idle
 * → Sending → Waiting → Applying → Final, with ApplyFailed as a branch. Cancel and Again return to
 * Idle, and only Idle allows a new send.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Staff;
using Garvora.Pos.Money;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Host;

/// <summary>Что именно просят одобрить удалённо: вид и факты, которые увидит администратор.</summary>
public sealed record RemoteApprovalTicket(string Kind, JsonObject Facts)
{
    /// <summary>Скидка на чек сверх права роли: вид скидки, величина, причина и сумма чека до неё.</summary>
    public static RemoteApprovalTicket CheckDiscount(PosCheckDiscountRule rule, double baseSum) => new("checkDiscount", new JsonObject
    {
        ["type"] = rule.Type,
        ["value"] = rule.Value,
        ["reason"] = rule.Reason,
        ["reasonCode"] = rule.ReasonCode,
        ["base"] = baseSum,
    });
}

/// <summary>Просьба об одобрении с кассы: что, кто просит, не сохранены ли ещё изменения заказа.</summary>
public sealed record RemoteApprovalAsk(ApprovalKind Kind, string? Detail, RemoteApprovalTicket? Ticket, string? OperatorSub,
    string? OperatorName, bool Unsaved = false);

/// <summary>Запрос в облаке: номер, до какого времени ждёт, кто и как решил.</summary>
public sealed record RemoteApprovalRequest(string Id, DateTimeOffset? ExpiresAt, string State, string? DecidedBySub,
    string? DecidedBy, string? DecidedByRole, string? Reason);

/// <summary>
/// Одобрение администратором издалека вместо PIN: касса отправляет просьбу в облако, ждёт решения
/// (администратор решает в своём приложении) и применяет одобрение как одобрение по PIN.
/// </summary>
public sealed class RemoteApprovalFlow
{
    /// <summary>
    /// With a two-second period, an administrator's decision reaches the till at most about two
    /// seconds after the cloud records it, plus the request time.
    /// </summary>
    public static readonly TimeSpan PollPeriod = TimeSpan.FromSeconds(2);

    public abstract record Phase
    {
        public sealed record Idle : Phase;
        public sealed record Sending : Phase;
        public sealed record Waiting(RemoteApprovalRequest Request, bool Unsaved) : Phase;
        public sealed record Applying(RemoteApprovalRequest Request) : Phase;
        public sealed record ApplyFailed(RemoteApprovalRequest Request) : Phase;
        /// <summary>Итог: approved, declined, expired, network, error.</summary>
        public sealed record Final(string Outcome, RemoteApprovalRequest? Request) : Phase
        {
            /// <summary>
            /// Every outcome except approved is treated as an error, and each of those can be
            /// retried by asking again.
            /// </summary>
            public bool IsError => Outcome != "approved";
            public bool CanRetry => Outcome is "declined" or "expired" or "network" or "error";
        }
    }

    private readonly StaffApi _api;
    /// <summary>
    /// Called each time a request is sent and each time Ready is read. Returning null means there
    /// is nothing to ask, and SendAsync then does nothing.
    /// </summary>
    private readonly Func<RemoteApprovalAsk?> _ask;
    /// <summary>
    /// Returns false when the approval could not be applied. That leads to ApplyFailed, not Final.
    /// </summary>
    private readonly Func<RemoteApprovalRequest, Task<bool>> _apply;
    /// <summary>
    /// Owns the current poll loop. It is replaced for each new request and cancelled by Cancel.
    /// </summary>
    private CancellationTokenSource? _wait;

    public RemoteApprovalFlow(StaffApi api, Func<RemoteApprovalAsk?> ask, Func<RemoteApprovalRequest, Task<bool>> apply)
    {
        _api = api;
        _ask = ask;
        _apply = apply;
    }

    public Phase Current { get; private set; } = new Phase.Idle();

    /// <summary>Есть что просить (без связи просьба кончится итогом «нет связи — введите PIN»).</summary>
    public bool Ready => _ask() is not null;

    /// <summary>
    /// Free text from the operator. It is sent trimmed, and omitted when only whitespace.
    /// </summary>
    public string Note { get; private set; } = "";

    public event Action<Phase>? Changed;

    /// <summary>
    /// This is the only way phases change, so Changed fires on every transition, including a repeat
    /// of the same kind.
    /// </summary>
    private void Set(Phase phase)
    {
        Current = phase;
        Changed?.Invoke(phase);
    }

    public void SetNote(string note) => Note = note;

    /// <summary>Сколько осталось ждать, «м:сс»; null — срока нет.</summary>
    public static string? LeftLabel(DateTimeOffset? expiresAt, DateTimeOffset now)
    {
        if (expiresAt is not { } at) return null;
        // Rounds up and never goes below zero. For example, 95.2 s left gives 96, shown as "1:36".
        // A time already past gives "0:00".
        var left = Math.Max(0, (int)Math.Ceiling((at - now).TotalSeconds));
        return (left / 60).ToString(CultureInfo.InvariantCulture) + ":" + (left % 60).ToString("00", CultureInfo.InvariantCulture);
    }

    public async Task SendAsync()
    {
        // A second press while a request is sending or waiting is ignored.
        if (Current is not Phase.Idle || _ask() is not { } ask) return;
        Set(new Phase.Sending());
        try
        {
            var created = await _api.PostAsync("approvals", new JsonObject
            {
                ["kind"] = ask.Kind.ToString(),
                ["detail"] = ask.Detail,
                ["ticket"] = ask.Ticket is { } t ? new JsonObject { ["kind"] = t.Kind, ["facts"] = t.Facts.DeepClone() } : null,
                ["note"] = Note.Trim().Length > 0 ? Note.Trim() : null,
                ["operatorSub"] = ask.OperatorSub,
                ["operatorName"] = ask.OperatorName,
            }, CancellationToken.None);
            var request = Parse(created as JsonObject);
            // A reply without an id cannot be polled, so the flow ends as an error.
            if (request is null) { Set(new Phase.Final("error", null)); return; }
            // Stops any earlier poll loop before the new one starts, so only one loop calls Set.
            _wait?.Cancel();
            _wait = new CancellationTokenSource();
            Set(new Phase.Waiting(request, ask.Unsaved));
            // Not awaited. The loop reports its results only through Set.
            _ = WaitAsync(request, _wait.Token);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // Only network and timeout failures become "network". Any other exception leaves
            // SendAsync in the Sending phase and propagates.
            Set(new Phase.Final("network", null));
        }
    }

    private async Task WaitAsync(RemoteApprovalRequest request, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(PollPeriod, ct);
                // A reply that cannot be read, or a request still pending, waits for the next
                // poll.
                if (Parse(await _api.GetAsync("approvals/" + Uri.EscapeDataString(request.Id), ct) as JsonObject) is not { } now) continue;
                // If Cancel ran while the request was in flight, the loop leaves without changing
                // the phase, so Cancel's Idle is not overwritten.
                if (ct.IsCancellationRequested) return;
                switch (now.State)
                {
                    case "approved":
                        Set(new Phase.Applying(now));
                        await ApplyAsync(now);
                        return;
                    case "declined" or "expired" or "cancelled":
                        // A request cancelled in the cloud is shown as expired.
                        Set(new Phase.Final(now.State == "cancelled" ? "expired" : now.State, now));
                        return;
                }
            }
            catch (TaskCanceledException) when (ct.IsCancellationRequested)
            {
                // A delay or request cancelled by Cancel ends the loop quietly. Other timeouts
                // fall through to the next catch and keep polling.
                return;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                // Без сети ждём дальше: решение администратора в облаке не пропадёт.
            }
        }
    }

    private async Task ApplyAsync(RemoteApprovalRequest request)
    {
        bool ok;
        // Network, timeout and invalid-operation failures count as a failed apply. The request is
        // kept so it can be applied again.
        try { ok = await _apply(request); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException) { ok = false; }
        Set(ok ? new Phase.Final("approved", request) : new Phase.ApplyFailed(request));
    }

    /// <summary>Одобрено, но применить не удалось: применяем снова, нового запроса не нужно.</summary>
    public async Task RetryApplyAsync()
    {
        if (Current is not Phase.ApplyFailed failed) return;
        // Reuses the approved request. The cloud is not asked a second time.
        Set(new Phase.Applying(failed.Request));
        await ApplyAsync(failed.Request);
    }

    /// <summary>Отменить ожидание (запрос в облаке снимается) или закрыть итог.</summary>
    public void Cancel()
    {
        _wait?.Cancel();
        _wait = null;
        // Only a waiting request is withdrawn in the cloud. The call is not awaited, and its
        // failure is observed and dropped.
        if (Current is Phase.Waiting w)
            _ = _api.PostAsync($"approvals/{Uri.EscapeDataString(w.Request.Id)}/cancel", new JsonObject(), CancellationToken.None)
                .ContinueWith(_ => { }, TaskContinuationOptions.OnlyOnFaulted);
        // Returns to Idle from any phase.
        Set(new Phase.Idle());
    }

    /// <summary>Спросить ещё раз после отказа или истечения.</summary>
    public void Again()
    {
        // Only a final result can be cleared this way. Cancel covers the other phases.
        if (Current is Phase.Final) Set(new Phase.Idle());
    }

    /// <summary>
    /// A missing id gives null. An absent or unparsable expiresAt means no deadline, and a missing
    /// state is read as pending.
    /// </summary>
    private static RemoteApprovalRequest? Parse(JsonObject? o) => (string?)o?["id"] is { } id
        ? new RemoteApprovalRequest(id, DateTimeOffset.TryParse((string?)o!["expiresAt"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) ? at : null,
            (string?)o["state"] ?? "pending", (string?)o["decidedBySub"], (string?)o["decidedBy"], (string?)o["decidedByRole"], (string?)o["reason"])
        : null;
}

/// <summary>Тексты удалённого одобрения (из таблицы строк кассы).</summary>
public sealed class RemoteApprovalTexts(PosText t)
{
    public string AskAdmin => t["RemoteApprovalAskAdmin"];
    public string AskAdminHint => t["RemoteApprovalAskAdminHint"];
    public string NoteLabel => t["RemoteApprovalNote"];
    public string Send => t["RemoteApprovalSend"];
    public string ApprovedApplying => t["RemoteApprovalApplying"];
    public string WaitingTitle => t["RemoteApprovalWaiting"];
    public string WaitingHint => t["RemoteApprovalWaitingHint"];
    public string ExpiresIn => t["RemoteApprovalExpiresIn"];
    public string UnsavedNote => t["RemoteApprovalUnsaved"];
    public string CancelRequest => t["RemoteApprovalCancel"];
    public string ErrorGeneric => t["RemoteApprovalError"];
    public string Retry => t["RemoteApprovalRetry"];
    public string Close => t["RemoteApprovalClose"];
    public string AskAgain => t["RemoteApprovalAgain"];

    /// <summary>Кто решил; без имени — «администратор».</summary>
    public string Person(string? name) => string.IsNullOrWhiteSpace(name) ? t["RemoteApprovalAdmin"] : name;

    /// <summary>
    /// Approval and decline name the deciding administrator, or the generic admin text. An unknown
    /// outcome falls back to the generic error text.
    /// </summary>
    public string FinalText(RemoteApprovalFlow.Phase.Final f) => f.Outcome switch
    {
        "approved" => t.Format("RemoteApprovalApproved", ("name", Person(f.Request?.DecidedBy))),
        "declined" => t.Format("RemoteApprovalDeclined", ("name", Person(f.Request?.DecidedBy))),
        "expired" => t["RemoteApprovalExpired"],
        "network" => t["RemoteApprovalNetwork"],
        _ => ErrorGeneric,
    };

    /// <summary>Причина отказа, если администратор её написал.</summary>
    public string? FinalDetail(RemoteApprovalFlow.Phase.Final f) => f.Request?.Reason is { Length: > 0 } reason ? reason : null;
}
