/*
 * Runs fiscal register commands for the till's location and turns each result into one line for
 * the screen. The location is taken once, at construction, from the session's current location;
 * without one, every command and status refresh just reports noLocation. RunAsync is the single
 * path for commands: it refuses while Busy, sends through the session's FiscalOps, stores a line
 * from LineOf, and then refreshes the register status. Z and receipt cancel pass through the
 * confirm callback first, and a cash-out may need an approval.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Device;
using Garvora.Pos.Money;

namespace Garvora.Pos.App.Session;

/// <summary>
/// Операции ККТ точки (экран «Касса и терминал»): статус, X, открытие смены, внесение/изъятие, Z, отмена открытого
/// чека, сверка итогов терминала. Z и отмена чека — только после подтверждения; изъятие кассиром без права — после
/// одобрения старшего. Результат — одна строка с разбором отказа.
/// </summary>
public sealed class PosFiscalOpsModel
{
    private readonly PosSession _session;
    private readonly PosOperatorModel _operator;
    private readonly Func<string, string, string, Task<bool>> _confirm;

    public PosFiscalOpsModel(PosSession session, PosOperatorModel op, Func<string, string, string, Task<bool>> confirm)
    {
        _session = session;
        _operator = op;
        _confirm = confirm;
        var loc = session.CurrentLocation;
        State = new StateCell<FiscalOpsUiState>(new FiscalOpsUiState { LocationId = loc?.Id, LocationName = loc?.DisplayName });
    }

    public StateCell<FiscalOpsUiState> State { get; }

    private string Lang => _session.Locale;

    public void DismissResult() => State.Update(s => s with { Result = null });

    public async Task RefreshStatusAsync()
    {
        if (State.Value.LocationId is not { } loc)
        {
            State.Update(s => s with { StatusError = PosFiscalGuide.Label("noLocation", Lang) });
            return;
        }
        State.Update(s => s with { StatusLoading = true, StatusError = null });
        FiscalOpResult result;
        try { result = await _session.FiscalOps.SendAsync(FiscalCommand.Status, loc, life: _session.Life); }
        catch (Exception e) when (e is not OperationCanceledException) { result = new FiscalOpResult.Unknown(e.Message); }
        // On failure, Status is cleared and the error line's text is shown. The empty title makes
        // LineOf drop the "title: " prefix.
        State.Update(s => result is FiscalOpResult.Ok ok
            ? s with { StatusLoading = false, Status = StatusOf(ok.Data) }
            : s with { StatusLoading = false, Status = null, StatusError = LineOf(result, "").Text });
    }

    public Task XReportAsync() => RunAsync(FiscalCommand.X, PosFiscalGuide.Panel("xReport", Lang));

    public Task OpenShiftAsync() => RunAsync(FiscalCommand.OpenShift, PosFiscalOpsTexts.For(Lang).OpenShift);

    public Task SettleAsync() => RunAsync(FiscalCommand.Settlement, PosFiscalGuide.Panel("terminalSettle", Lang));

    public async Task ZReportAsync()
    {
        if (await _confirm(PosFiscalGuide.Label("confirmZTitle", Lang), PosFiscalGuide.Label("confirmZ", Lang), PosFiscalGuide.Panel("zReport", Lang)))
            await RunAsync(FiscalCommand.Z, PosFiscalGuide.Panel("zReport", Lang));
    }

    public async Task CancelReceiptAsync()
    {
        if (await _confirm(PosFiscalGuide.Label("confirmCancelTitle", Lang), PosFiscalGuide.Label("confirmCancel", Lang), PosFiscalGuide.Label("ok", Lang)))
            await RunAsync(FiscalCommand.CancelReceipt, PosFiscalGuide.Panel("cancelReceipt", Lang));
    }

    /// <summary>Внесение (+1) или изъятие (−1) в копейках. Изъятие оператором не из старших — с одобрением по PIN;
    /// без одобрения ничего не проводится и строки результата нет.</summary>
    public async Task CashAsync(int sign, long amountMinor, string? text)
    {
        var title = PosFiscalGuide.Panel(sign > 0 ? "cashIn" : "cashOut", Lang);
        // Approval is requested only for a cash-out by an operator whose role is neither manager
        // nor owner. A null approval ends the call before anything is sent.
        if (sign < 0 && _operator.Operator is { Role: not ("manager" or "owner") }
            && await _operator.RequestApprovalAsync(ApprovalKind.Register, title) is null)
            return;
        // The register receives the sign as ±1, and any negative value means cash out.
        await RunAsync(FiscalCommand.Cash, title, new JsonObject
        {
            ["sign"] = sign < 0 ? -1 : 1,
            ["amountMinor"] = amountMinor,
            ["text"] = PosFiscalOps.CashTextOf(text),
        });
    }

    private async Task RunAsync(FiscalCommand command, string title, JsonObject? body = null)
    {
        // A second command while one is running is refused silently.
        if (State.Value.Busy) return;
        if (State.Value.LocationId is not { } loc)
        {
            State.Update(s => s with { Result = new FiscalOpLine(FiscalOpTone.Error, PosFiscalGuide.Label("noLocation", Lang)) });
            return;
        }
        State.Update(s => s with { Busy = true, Result = null });
        FiscalOpResult result;
        try { result = await _session.FiscalOps.SendAsync(command, loc, body, _session.Life); }
        catch (Exception e) when (e is not OperationCanceledException) { result = new FiscalOpResult.Unknown(e.Message); }
        State.Update(s => s with { Busy = false, Result = LineOf(result, title) });
        // The status is read again after every command, whether it succeeded or not, because the
        // operation may have changed the shift or the open receipt.
        await RefreshStatusAsync();
    }

    /// <summary>
    /// Ok appends "№ n" when the data carries an integer number, for example "X report: Done № 12".
    /// Refused shows the cause from the guide for its code. Any other result becomes a warning
    /// built from the no_answer guide. The "is var" patterns always match, so the null! branches
    /// are never reached.
    /// </summary>
    private FiscalOpLine LineOf(FiscalOpResult result, string title) => result switch
    {
        FiscalOpResult.Ok ok => new FiscalOpLine(FiscalOpTone.Ok, title + ": " + PosFiscalGuide.Label("done", Lang)
            + ((int?)ok.Data?["number"] is { } n ? " № " + n.ToString(CultureInfo.InvariantCulture) : "")),
        FiscalOpResult.Refused refused => PosFiscalGuide.Guide(refused.Code, Lang) is var g
            ? new FiscalOpLine(FiscalOpTone.Error, (title.Length > 0 ? title + ": " : "") + g.Cause, g) : null!,
        _ => PosFiscalGuide.Guide("no_answer", Lang) is var none
            ? new FiscalOpLine(FiscalOpTone.Warning, (title.Length > 0 ? title + ": " : "") + none.Cause, none) : null!,
    };

    /// <summary>
    /// The shift reads as open only for the exact string "open", and the shift number is appended
    /// only when it is above zero. lastZ is shown in local time as yyyy-MM-dd HH:mm, or as null
    /// when it is missing or cannot be parsed. receiptOpen is true only when the field is JSON
    /// true.
    /// </summary>
    private FiscalKktStatus StatusOf(JsonNode? data) => new(
        PosFiscalGuide.Label((string?)data?["shift"] == "open" ? "shiftOpen" : "shiftClosed", Lang)
            + ((int?)data?["shiftNumber"] is int n and > 0 ? " № " + n.ToString(CultureInfo.InvariantCulture) : ""),
        DateTimeOffset.TryParse((string?)data?["lastZ"], out var z) ? z.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : null,
        (bool?)data?["receiptOpen"] == true);
}
