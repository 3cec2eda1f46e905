/*
 * Guides a cashier through recovering a sale whose fiscal receipt failed. The constructor reduces
 * the raw error text to a code with CodeOf, builds a localized guide for it with GuideOf, and
 * keeps the result in State. The Show* properties choose the offered action from that code, from
 * whether a sale record is present, and from whether a Z has already been taken. ZAsync,
 * CancelThenRetryAsync and OpenShiftThenRetryAsync do nothing while another action is Busy; each
 * runs one register command through SendAsync, records the outcome in State and, on success, calls
 * RetryAsync. RetryAsync resends the stored receipt and either marks the sale printed or rebuilds
 * the guide from the new error.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Device;
using Garvora.Pos.Controller;
using Garvora.Pos.Money;
using Garvora.Print.Bridge;

namespace Garvora.Pos.App.Session;

/// <summary>Что идёт сейчас на экране сбоя чека.</summary>
public enum FiscalErrorBusy { None, Z, Retry, Cancel, OpenShift }

/// <summary>Z перед повтором не прошёл: ККТ отказала или не ответила (состояние неизвестно).</summary>
public enum ZRetryStage { ZFailed, ZUnknown }

/// <summary>Разбор сбоя для кассира: заголовок, причина, шаги, нужно ли подойти к ККТ, исходный текст.</summary>
public sealed record FiscalErrorGuide(string Code, string Title, string Cause, bool AtRegister, IReadOnlyList<string> Steps, string Raw);

/// <summary>
/// Snapshot of the error screen. RetryAsync replaces it whole on a new failure and carries over
/// only ZTaken, so the Z offer does not come back after a Z has succeeded.
/// </summary>
public sealed record FiscalErrorUiState(
    FiscalErrorGuide Guide,
    FiscalErrorBusy Busy = FiscalErrorBusy.None,
    bool Done = false,
    string? Printed = null,
    bool ZTaken = false,
    ZRetryStage? ZIssue = null,
    bool CancelFailed = false,
    bool OpenShiftFailed = false);

/// <summary>
/// Восстановление продажи, чек которой ККТ не пробила: оплата уже записана, чек повторяется. По коду отказа —
/// Z и повтор (смена старше 24 часов), отмена открытого чека и повтор, открытие смены и повтор, просто повтор.
/// Решения принимает модель; экран только показывает состояние.
/// </summary>
public sealed class PosFiscalErrorModel
{
    private readonly PosSession _session;
    private readonly FiscalSaleRecord? _record;
    /// <summary>
    /// Both callbacks take a title, a message and a confirm-button text and return whether the
    /// cashier agreed. A false answer stops the action before any command is sent.
    /// </summary>
    private readonly Func<string, string, string, Task<bool>> _confirmZ;
    private readonly Func<string, string, string, Task<bool>> _confirmCancel;

    /// <summary>
    /// record may be null. Then only a standalone Z can be offered (ShowZ), and every retry path
    /// returns at once.
    /// </summary>
    public PosFiscalErrorModel(PosSession session, FiscalSaleRecord? record, string rawError, string? context,
        Func<string, string, string, Task<bool>> confirmZ, Func<string, string, string, Task<bool>> confirmCancel)
    {
        _session = session;
        _record = record;
        _confirmZ = confirmZ;
        _confirmCancel = confirmCancel;
        Context = context;
        // A non-empty rawError wins; otherwise the record's stored Error is used. For example,
        // rawError "" with Error "shift closed" gives code shift_closed, and two empty texts give
        // "" and so code unknown.
        var raw = rawError.Length > 0 ? rawError : record?.Error ?? "";
        State = new StateCell<FiscalErrorUiState>(new FiscalErrorUiState(GuideOf(CodeOf(raw), raw)));
    }

    public StateCell<FiscalErrorUiState> State { get; }

    public string? Context { get; }

    /// <summary>
    /// Any locale that starts with ru, ignoring case (for example "ru-RU" or "RU"), picks the
    /// Russian texts; every other locale gets English.
    /// </summary>
    private bool Ru => _session.Locale.StartsWith("ru", StringComparison.OrdinalIgnoreCase);

    private string Code => State.Value.Guide.Code;

    /// <summary>
    /// For an expired shift with no record, only a Z can help because there is nothing to reprint.
    /// With a record, the Z is followed by a retry. Both offers disappear once ZTaken is set.
    /// </summary>
    public bool ShowZ => Code == "shift_expired" && _record is null && !State.Value.ZTaken;

    public bool ShowZThenRetry => Code == "shift_expired" && _record is not null && !State.Value.ZTaken;

    public bool ShowCancelThenRetry => Code == "receipt_open" && _record is not null;

    public bool ShowOpenShiftThenRetry => Code == "shift_closed" && _record is not null;

    /// <summary>
    /// The plain retry covers no_answer, unknown, any code read from JSON that is not matched
    /// above, and shift_expired after a successful Z, because ShowZThenRetry turns false at that
    /// point.
    /// </summary>
    public bool ShowRetry => _record is not null && !ShowZThenRetry && !ShowCancelThenRetry && !ShowOpenShiftThenRetry;

    public string OpenShiftThenRetryLabel => L("openShiftAndRetry");

    public string ZDoneText() => L("zDone");

    /// <summary>Код отказа из текста ответа: поле "error" JSON, иначе по словам.</summary>
    public static string CodeOf(string raw)
    {
        // Only the text from the first brace onward is parsed, so a prefix such as "ККТ: 500 "
        // from RetryAsync still lets the body be read. A non-empty error field is returned
        // unchanged, and a parse failure falls through to the keyword checks.
        var brace = raw.IndexOf('{');
        if (brace >= 0)
        {
            try
            {
                if ((string?)JsonNode.Parse(raw[brace..])?["error"] is { Length: > 0 } code) return code;
            }
            catch (JsonException) { }
        }
        // The checks run in order and the first match wins. Any text containing "24" anywhere
        // yields shift_expired before the other checks are tried.
        var low = raw.ToLowerInvariant();
        if (low.Contains("24")) return "shift_expired";
        // && binds tighter than ||, so this reads as (receipt and open) or (открыт and чек).
        if (low.Contains("receipt") && low.Contains("open") || low.Contains("открыт") && low.Contains("чек")) return "receipt_open";
        if (low.Contains("shift") && low.Contains("closed") || low.Contains("смена закрыта")) return "shift_closed";
        // An empty text gives unknown; any other unmatched text is treated as no_answer.
        return raw.Length == 0 ? "unknown" : "no_answer";
    }

    /// <summary>Z на ККТ; после него — повтор чека, если продажа известна.</summary>
    public async Task ZAsync()
    {
        // The location comes from the record, or else from the current location. With neither, or
        // while another action runs, the method returns silently.
        if (State.Value.Busy != FiscalErrorBusy.None || (_record?.LocationId ?? _session.CurrentLocation?.Id) is not { } loc) return;
        if (!await _confirmZ(L("zConfirmTitle"), L("zConfirm"), L("zReport"))) return;
        // ZIssue is cleared so that an earlier failure message does not stay on screen during the
        // new attempt.
        State.Update(s => s with { Busy = FiscalErrorBusy.Z, ZIssue = null });
        var z = await SendAsync(FiscalCommand.Z, loc);
        if (z is not FiscalOpResult.Ok)
        {
            // Refused means the register declined the Z (ZFailed). Any other non-Ok result leaves
            // its outcome unclear (ZUnknown).
            State.Update(s => s with { Busy = FiscalErrorBusy.None, ZIssue = z is FiscalOpResult.Refused ? ZRetryStage.ZFailed : ZRetryStage.ZUnknown });
            return;
        }
        State.Update(s => s with { Busy = FiscalErrorBusy.None, ZTaken = true });
        // Busy is already None here; RetryAsync sets its own Retry state.
        if (_record is not null) await RetryAsync();
    }

    public async Task CancelThenRetryAsync()
    {
        if (State.Value.Busy != FiscalErrorBusy.None || _record is null) return;
        if (!await _confirmCancel(L("cancelConfirmTitle"), L("cancelConfirm"), L("cancelAndRetry"))) return;
        State.Update(s => s with { Busy = FiscalErrorBusy.Cancel, CancelFailed = false });
        var cancel = await SendAsync(FiscalCommand.CancelReceipt, _record.LocationId);
        // No receipt left open is what the cancel wanted too.
        var ok = cancel is FiscalOpResult.Ok or FiscalOpResult.Refused { Code: "no_receipt" };
        // Any other outcome, including an unknown one, sets CancelFailed and skips the retry.
        State.Update(s => s with { Busy = FiscalErrorBusy.None, CancelFailed = !ok });
        if (ok) await RetryAsync();
    }

    public async Task OpenShiftThenRetryAsync()
    {
        if (State.Value.Busy != FiscalErrorBusy.None || _record is null) return;
        State.Update(s => s with { Busy = FiscalErrorBusy.OpenShift, OpenShiftFailed = false });
        var open = await SendAsync(FiscalCommand.OpenShift, _record.LocationId);
        // In the same way, a shift_open refusal means the shift this step needed already exists,
        // so the retry still runs. Unlike Z and cancel, no confirmation is asked here.
        var ok = open is FiscalOpResult.Ok or FiscalOpResult.Refused { Code: "shift_open" };
        State.Update(s => s with { Busy = FiscalErrorBusy.None, OpenShiftFailed = !ok });
        if (ok) await RetryAsync();
    }

    /// <summary>Тот же чек ещё раз. Пробит — продажа больше не ждёт; отказ — новый разбор.</summary>
    public async Task RetryAsync()
    {
        // Only a retry already in progress blocks this call; other Busy values do not.
        if (_record is null || State.Value.Busy is FiscalErrorBusy.Retry) return;
        State.Update(s => s with { Busy = FiscalErrorBusy.Retry });
        BridgeHttpReply reply;
        // The stored receipt JSON is sent unchanged, so the register gets the same sale again. Any
        // exception except cancellation becomes a NoAnswer that carries the exception message.
        try { reply = await _session.Bridge.FiscalSaleAsync(_record.LocationId, _record.Receipt.ToJsonString(), _session.Life); }
        catch (Exception e) when (e is not OperationCanceledException) { reply = new BridgeHttpReply.NoAnswer(e.Message); }
        // Only a 2xx answer counts as printed; any other status falls through as a new failure.
        if (reply is BridgeHttpReply.Answered { Status: >= 200 and < 300 } ok)
        {
            string? number = null;
            // The number is kept as raw JSON text, so a number sent as a string keeps its quotes.
            // A body that cannot be parsed leaves it null.
            try { number = JsonNode.Parse(ok.Body)?["number"]?.ToJsonString(); }
            catch (JsonException) { }
            // The sale is reported printed by order id before the screen shows Done.
            _session.FiscalSales.Printed(_record.OrderId);
            State.Update(s => s with { Busy = FiscalErrorBusy.None, Done = true, Printed = number });
            return;
        }
        // An answered non-2xx reply becomes "ККТ: status body", which still lets CodeOf find JSON
        // after the prefix. NoAnswer contributes its reason. Any other reply gives "", which
        // CodeOf classifies as unknown.
        var raw = reply switch
        {
            BridgeHttpReply.Answered a => $"ККТ: {a.Status} {a.Body}",
            BridgeHttpReply.NoAnswer n => n.Reason,
            _ => "",
        };
        // A with-copy stores the record again with the new Error; the _record field itself keeps
        // its earlier Error.
        _session.FiscalSales.Record(_record with { Error = raw });
        // A fresh state resets Busy, Done and the failure flags, and only ZTaken is carried over.
        State.Update(s => new FiscalErrorUiState(GuideOf(CodeOf(raw), raw)) { ZTaken = s.ZTaken });
    }

    private async Task<FiscalOpResult> SendAsync(FiscalCommand command, string loc)
    {
        // Every exception except cancellation becomes Unknown, so callers handle it as an
        // unanswered command.
        try { return await _session.FiscalOps.SendAsync(command, loc, life: _session.Life); }
        catch (Exception e) when (e is not OperationCanceledException) { return new FiscalOpResult.Unknown(e.Message); }
    }

    private FiscalErrorGuide GuideOf(string code, string raw)
    {
        // Only the no_answer guide and the fallback guide ask for someone at the register, and
        // every guide ends with the retry step. Codes outside these four, such as "amount", get
        // the unknown texts but keep their own code.
        var g = code switch
        {
            "shift_expired" => (L("titleExpired"), L("causeExpired"), false, new[] { L("stepZ"), L("stepRetry") }),
            "receipt_open" => (L("titleReceiptOpen"), L("causeReceiptOpen"), false, new[] { L("stepCancel"), L("stepRetry") }),
            "shift_closed" => (L("titleShiftClosed"), L("causeShiftClosed"), false, new[] { L("stepOpenShift"), L("stepRetry") }),
            "no_answer" => (L("titleNoAnswer"), L("causeNoAnswer"), true, new[] { L("stepCheckRegister"), L("stepTape"), L("stepRetry") }),
            _ => (L("titleUnknown"), L("causeUnknown"), true, new[] { L("stepTape"), L("stepRetry") }),
        };
        return new FiscalErrorGuide(code, g.Item1, g.Item2, g.Item3, g.Item4, raw);
    }

    /// <summary>
    /// A missing key returns the key itself, so the screen shows the key instead of throwing.
    /// </summary>
    public string L(string key) => Texts.TryGetValue(key, out var t) ? (Ru ? t.Ru : t.En) : key;

    private static readonly Dictionary<string, (string En, string Ru)> Texts = new()
    {
        ["saleIsSafe"] = ("The payment is recorded: only the fiscal receipt is missing.", "Оплата записана: не хватает только чека ККТ."),
        ["whatHappened"] = ("What happened", "Что случилось"),
        ["whatToDo"] = ("What to do", "Что сделать"),
        ["atRegister"] = ("This needs someone at the register itself", "Нужно подойти к самой ККТ"),
        ["details"] = ("Details", "Подробности"),
        ["working"] = ("Working…", "Выполняю…"),
        ["close"] = ("Close", "Закрыть"),
        ["retry"] = ("Print the receipt again", "Пробить чек ещё раз"),
        ["zReport"] = ("Z report", "Z-отчёт"),
        ["zAndRetry"] = ("Z report, then the receipt", "Z-отчёт и чек"),
        ["cancelAndRetry"] = ("Cancel the open receipt, then print", "Отменить открытый чек и пробить"),
        ["openShiftAndRetry"] = ("Open the register shift, then print", "Открыть смену на ККТ и пробить"),
        ["zDone"] = ("Z report taken.", "Z-отчёт снят."),
        ["zDoneRetrying"] = ("Printing the receipt…", "Пробиваю чек…"),
        ["zDoneNoRetry"] = ("No receipt is waiting to be printed.", "Чеков, ждущих печати, нет."),
        ["zFailed"] = ("The register refused the Z report.", "ККТ не сняла Z-отчёт."),
        ["zUnknown"] = ("The register did not answer: check the tape for a Z report before trying again.", "ККТ не ответила: проверьте по ленте, снят ли Z-отчёт, прежде чем повторять."),
        ["cancelFailed"] = ("The open receipt was not cancelled.", "Открытый чек не отменён."),
        ["zConfirmTitle"] = ("Take the Z report?", "Снять Z-отчёт?"),
        ["zConfirm"] = ("The register shift closes for good.", "Смена на ККТ закроется окончательно."),
        ["cancelConfirmTitle"] = ("Cancel the open receipt?", "Отменить открытый чек?"),
        ["cancelConfirm"] = ("The receipt left open on the register is annulled.", "Открытый на ККТ чек будет аннулирован."),
        ["titleExpired"] = ("The register shift is over 24 hours old", "Смена на ККТ старше 24 часов"),
        ["causeExpired"] = ("The register prints no receipts until its shift is closed with a Z report.", "ККТ не пробивает чеки, пока смена не закрыта Z-отчётом."),
        ["titleReceiptOpen"] = ("A receipt is left open", "На ККТ остался открытый чек"),
        ["causeReceiptOpen"] = ("An earlier receipt was not finished, so the register waits for it.", "Предыдущий чек не завершён, ККТ ждёт его."),
        ["titleShiftClosed"] = ("The register shift is closed", "Смена на ККТ закрыта"),
        ["causeShiftClosed"] = ("The register needs an open shift to print receipts.", "Для чеков на ККТ нужна открытая смена."),
        ["titleNoAnswer"] = ("The register did not answer", "ККТ не ответила"),
        ["causeNoAnswer"] = ("The bridge or the register is off or out of reach.", "Мост или ККТ выключены или недоступны."),
        ["titleUnknown"] = ("The receipt was not printed", "Чек не пробит"),
        ["causeUnknown"] = ("The register gave no reason.", "ККТ не назвала причину."),
        ["stepZ"] = ("Take the Z report", "Снимите Z-отчёт"),
        ["stepCancel"] = ("Cancel the open receipt", "Отмените открытый чек"),
        ["stepOpenShift"] = ("Open the register shift", "Откройте смену на ККТ"),
        ["stepCheckRegister"] = ("Check the register is on and connected", "Проверьте, что ККТ включена и подключена"),
        ["stepTape"] = ("Check the tape: was the receipt printed?", "Сверьте ленту: пробит ли чек?"),
        ["stepRetry"] = ("Print the receipt again", "Пробейте чек ещё раз"),
    };
}
