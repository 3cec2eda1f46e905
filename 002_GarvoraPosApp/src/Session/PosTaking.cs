using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Device;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Hall.Timeline;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Scan;
using Garvora.Pos.Taking;
using Garvora.Scan;

namespace Garvora.Pos.App.Session;

public sealed class PosTaking : IPosTaking
{
    readonly PosShell _shell;
    IDisposable? _scanClaim;

    public PosTaking(PosShell shell)
    {
        _shell = shell;
        var s = shell.Session;
        Controller = s.Controller;
        Host = new TakingHost(Controller,
            checkoutBusy: () => shell.Checkout?.IsPaying ?? false,
            orderMonitorItems: () => s.Monitor.Orders.Orders,
            orderNumberAt: s.Monitor.OrderFolder,
            acceptChecks: (orderId, folder) => shell.Checkout?.HandOverAfterPay(orderId, folder));
        Host.BillScanned = BillScannedAsync;
        VoidGate = new TakingVoidGate(ApproveAsync);
        // Voids and line moves both ask for approval as ApprovalKind.VoidLine.
        Controller.VoidGate = VoidGate.GateAsync;
        Controller.MoveApproval = ApproveAsync;
        // Read on every call, so an operator must be set whenever void permissions are asked.
        Controller.VoidPermissions = () => TakingApprovals.ToTaking(s.Operator.Value!.Permissions);
        // The location's view is taken for this till: its chosen workspace and its device id.
        Controller.ViewDevice = loc => (s.Prefs.WorkspaceChoice(loc), s.DeviceId);
        MoveLines = TakingMoveLines.For(Controller, MoveLinesTexts.From(s.Text),
            readOnly: () => OrdersStrings.NoStaffAccess, toast: s.ShowFlash,
            offline: e => s.Log.Warn("taking", "перенос позиций", e));
    }

    public PosOrderController Controller { get; }
    public TakingHost Host { get; }
    public TakingVoidGate VoidGate { get; }
    public TakingMoveLines MoveLines { get; }
    public TakingScreenOptions Options { get; } = TakingScreenOptions.Pos;

    public PosSession Session => _shell.Session;

    /// <summary>Открытый вопрос «объединить счета?» (null — вопроса нет); его показывает BillMergeAskView.</summary>
    public StateCell<BillMergeAsk?> BillMerge { get; } = new(null);

    TaskCompletionSource<bool>? _billMergeAnswer;

    /// <summary>Спрашивает кассира, объединить ли счета; true — объединить. Новый вопрос отвечает на прежний «нет».</summary>
    public Task<bool> AskBillMergeAsync(BillMergeAsk ask)
    {
        _billMergeAnswer?.TrySetResult(false);
        var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _billMergeAnswer = answer;
        BillMerge.Value = ask;
        return answer.Task;
    }

    /// <summary>Ответ на открытый вопрос; вопрос закрывается.</summary>
    public Task AnswerBillMergeAsync(bool merge)
    {
        var answer = _billMergeAnswer;
        _billMergeAnswer = null;
        BillMerge.Value = null;
        answer?.TrySetResult(merge);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Код счёта с пречека: при другом сохранённом счёте на экране кассир решает, забрать ли позиции
    /// отсканированного счёта в него или открыть тот отдельно; пустой чек просто открывает отсканированный.
    /// </summary>
    async Task<ScanFeedback> BillScannedAsync(OrderSummary bill)
    {
        var taking = Controller.Taking.Value;
        var current = taking.TargetOrder;
        var label = PosTableFloor.OrderLabel(bill.OrderNumber, bill.OrderId);
        if (current?.OrderId == bill.OrderId) return new ScanFeedback(label, ScanTone.Info);
        var options = current is null ? null : BillMergePick.For(current, Session.Monitor.Orders.Orders, []);
        var pull = new BillMergeChoice(BillMergeKind.Pull, options?.Bills.FirstOrDefault(b => b.Order.OrderId == bill.OrderId), null);
        var t = PosHallTimelineTexts.ForLocale(Session.Locale);
        if (options is null || pull.Bill is null || !await AskBillMergeAsync(new BillMergeAsk(
                BillMergePick.ConfirmText(t, options, pull, a => Ux.Price(a, taking.Location?.Currency ?? "")),
                PosAppStrings.PosHallRsvOpenTicket, t.MergeOpen)))
        {
            // Несохранённые строки чека не бросаются ради другого счёта.
            if (current is null && taking.Lines.Count > 0) return new ScanFeedback(label, ScanTone.Warning);
            OpenOrder(bill);
            return new ScanFeedback(label, ScanTone.Ok);
        }
        var outcome = await Controller.MergeBillsAsync(bill, current!, options.CurrentLabel, Session.Life);
        return outcome is MoveLinesOutcome.Done ? new ScanFeedback(t.MergeDone, ScanTone.Ok)
            : new ScanFeedback(MoveLinesTexts.From(Session.Text).OutcomeError(outcome, OrdersStrings.NoStaffAccess) ?? label, ScanTone.Warning);
    }

    async Task<ReceiptApproval?> ApproveAsync(string detail) => TakingApprovals.ToTaking(await _shell.Models.Operator.RequestApprovalAsync(ApprovalKind.VoidLine, detail));

    public void NewTicket() => Host.NewTicket();
    public void StartOrderAt(TableCode table, string locationId) => Host.StartOrderAt(table, locationId);
    public void OpenOrder(OrderSummary order) => Host.OpenOrder(order);
    public void HandOverAfterPay(OrderSummary order) => Host.HandOverAfterPay(order);
    public void StartExchange(string refundReceiptId) => Host.StartExchange(refundReceiptId);
    public Task<ScanFeedback> HandleScanAsync(string code) => Host.HandleScanAsync(code, Session.Life);

    /// <summary>
    /// A scan that <paramref name="macro"/> takes (a keypad macro) is not looked up as a code.
    /// </summary>
    public void AttachScans(Action<ScanFeedback> show, Func<ScanEvent, bool>? macro = null)
    {
        // A second call keeps the first claim and its feedback callback; the new callback is
        // ignored until DetachScans.
        if (_scanClaim != null) return;
        // Scanner events arrive off the UI thread, so each scan is handled on the shell
        // dispatcher.
        _scanClaim = _shell.Scans.Claim(e => DispatcherCompat.BeginInvoke(_shell.Dispatcher, () => { if (macro?.Invoke(e) != true) _ = ScanAsync(PosScanInput.CodeOf(e), show); }));
    }

    async Task ScanAsync(string code, Action<ScanFeedback> show)
    {
        // Blank codes and scans made while any sheet, or a dialog that waits for no scan, is open are
        // dropped, not queued.
        if (string.IsNullOrWhiteSpace(code) || _shell.HasSheets || (_shell.DialogOpen && Controller.ScanIntercept is null)) return;
        try { show(await HandleScanAsync(code)); }
        catch (Exception ex) when (ex is not OperationCanceledException) { Session.Log.Warn("taking", "скан в чек", ex); }
    }

    /// <summary>
    /// Clearing the claim lets a later AttachScans claim the scanner again.
    /// </summary>
    public void DetachScans() { _scanClaim?.Dispose(); _scanClaim = null; }
}
