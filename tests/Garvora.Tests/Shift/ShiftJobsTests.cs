using Garvora.BridgeStandIn;
using System.Text.Json.Nodes;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Core.Models;
using Garvora.Pos.Controller;
using Garvora.Pos.DaySummary;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.TimeClock;
using Xunit;

namespace Garvora.Tests.Shift;

/// <summary>The cash shift jobs from the till's session: the shell's models over a signed-in PosSession, the cloud stand-in and the
/// local bridge stand-in on free loopback ports.</summary>
public sealed class ShiftJobsTests() : BridgedTill("shift-jobs")
{
    [Fact]
    public async Task OpenWithAFloatThenPayInAndAPrintedPayOutMakeTheExpectedCash()
    {
        var shift = _models.Shift;
        await shift.RefreshAsync();
        Assert.Equal("loc-1", shift.State.Value.LocationId);
        await shift.OpenAsync(5000, null, null);
        await shift.MovementAsync(CashMovementType.PayIn, 1000, null, new SupplierPayout(null, null, CashMovementCategories.Change, null), false);
        await shift.MovementAsync(CashMovementType.PayOut, 300, "молоко", new SupplierPayout("ООО Ферма", "Н-17", CashMovementCategories.Supplier, null), true);
        Assert.Null(shift.State.Value.Error);
        Assert.Equal(5700, shift.State.Value.Current!.Report!.ExpectedCash);
        // The pay-out slip reached the receipt printer.
        var slip = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(_bridge.DataDir, "prints"))));
        Assert.Contains("ООО Ферма", slip);
    }

    /// <summary>The printed X has the screen's dates and its gross and tips lines; switched to the other location, the
    /// shift sheet no longer holds this location's report.</summary>
    [Fact]
    public async Task ThePrintedXHasTheScreensLinesAndTheReportStaysWithItsLocation()
    {
        var models = await ManagerAsync();
        var (s, shift) = (models.Session, models.Shift);
        await shift.RefreshAsync();
        await shift.OpenAsync(5000, null, null);
        var order = await new OrdersApi(s.Auth.Sessions, s.Auth.Http).SubmitAsync(new OrderTicket { LocationId = "loc-1", Total = 1000, StationId = "till" }, default);
        await new OrderPaymentsApi(s.Auth.Sessions, s.Auth.Http).PayAsync("loc-1", order.OrderId,
            [new JsonObject { ["method"] = "cash", ["amount"] = 1086, ["tip"] = 86 }], null, default);
        await shift.XReportAsync();
        await shift.PrintReportAsync();
        var x = shift.State.Value.Report!.Report;
        var text = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(_bridge.DataDir, "prints"))));
        Assert.Contains(PosAppStrings.PosShiftOpenedAt + ": " + Garvora.Pos.App.Ui.Ux.IsoDateTime(x.OpenedAt), text);
        Assert.Contains(PosAppStrings.PosGrossSales + " (1): 1000.00", text);
        Assert.Contains(PosAppStrings.CashShiftTips + " (1): 86.00", text);

        s.ChooseLocation("loc-2");
        await shift.RefreshAsync();
        Assert.Equal("loc-2", shift.State.Value.LocationId);
        Assert.Null(shift.State.Value.Report);
    }

    /// <summary>A drop to the bank, with no supplier, keeps its deposit document number in the cloud's cash-shift journal.</summary>
    [Fact]
    public async Task ADropToTheBankKeepsItsDepositDocumentNumber()
    {
        var shift = _models.Shift;
        await shift.RefreshAsync();
        await shift.OpenAsync(5000, null, null);
        await shift.MovementAsync(CashMovementType.Drop, 3000, null, new SupplierPayout("", "ИН-5", CashMovementCategories.Bank, null), false);
        Assert.Null(shift.State.Value.Error);
        var drop = File.ReadLines(Path.Combine(_till.Dir, "cloud", "rpc", "cash-shift.jsonl"))
            .Select(l => JsonNode.Parse(l)!["body"]!).Single(b => (string?)b["type"] == "drop");
        Assert.Equal("ИН-5", (string?)drop["supplier"]?["doc"]);
    }

    /// <summary>A work-shift change whose end comes before its start is refused on the till and not sent.</summary>
    [Fact]
    public async Task AWorkShiftChangeEndingBeforeItStartsIsRefused()
    {
        var change = _models.ShiftChange;
        await change.OpenAsync();
        change.Select(change.State.Value.Shifts![0].Id);
        change.SetStart("20:00");
        change.SetEnd("19:00");
        change.SetReason("врач");
        await change.SubmitAsync();
        Assert.NotNull(change.State.Value.Error);
        Assert.False(File.Exists(Path.Combine(_till.Dir, "cloud", "rpc", "shift-change.jsonl")));
    }

    /// <summary>A cashier who took the manager's till by PIN is offered their own shifts, not the account's, and asks to change one.</summary>
    [Fact]
    public async Task AWorkShiftChangeListsTheShiftsOfTheCashierWhoTookTheTillByPin()
    {
        var models = await ManagerAsync();
        models.Operator.OpenSwitch();
        foreach (var d in "2222") models.Operator.Digit(d);
        await models.Operator.SubmitAsync();
        var change = models.ShiftChange;
        await change.OpenAsync();
        Assert.Equal("Борис Котов", change.State.Value.Name);
        change.Select(change.State.Value.Shifts![0].Id);
        change.SetStart("10:00");
        change.SetReason("врач");
        await change.SubmitAsync();
        Assert.Null(change.State.Value.Error);
        var asked = Assert.Single(await new OrderPaymentsApi(models.Session.Auth.Sessions, models.Session.Auth.Http).JournalAsync("shift-change", default));
        Assert.Equal("Борис Котов", (string?)asked["staffName"]);
    }

    /// <summary>Without the cloud the shift sheet shows the till's copy as of its last open and cash movement, not an older one.</summary>
    [Fact]
    public async Task WithoutTheCloudTheShiftSheetShowsTheShiftOpenedAndMovedSinceItsLastRead()
    {
        var shift = _models.Shift;
        await shift.RefreshAsync();
        await shift.OpenAsync(5000, null, null);
        await _till.StopCloudAsync();
        await shift.RefreshAsync();
        Assert.Equal(5000, shift.State.Value.Current?.Report?.ExpectedCash);
        await _till.RestartCloudAsync();
        await shift.MovementAsync(CashMovementType.PayIn, 1000, null, new SupplierPayout(null, null, CashMovementCategories.Change, null), false);
        await _till.StopCloudAsync();
        await shift.RefreshAsync();
        Assert.Equal(6000, shift.State.Value.Current?.Report?.ExpectedCash);
        Assert.NotNull(shift.State.Value.CopyAtMs);
    }

    /// <summary>Without the cloud a shift closed online, or closed offline, reads closed, not the open copy from before its close.</summary>
    [Fact]
    public async Task WithoutTheCloudAShiftClosedOnlineOrOfflineReadsClosed()
    {
        var shift = _models.Shift;
        await shift.RefreshAsync();
        await shift.OpenAsync(5000, null, null);
        await shift.PrepareCloseAsync();
        await shift.CloseAsync(5000, null, null, null);
        await _till.StopCloudAsync();
        await shift.RefreshAsync();
        Assert.Null(shift.State.Value.Current);
        await _till.RestartCloudAsync();
        await shift.RefreshAsync();
        await shift.OpenAsync(3000, null, null);
        await _till.StopCloudAsync();
        await shift.PrepareCloseAsync();
        await shift.CloseAsync(3000, null, null, null);
        await shift.RefreshAsync();
        Assert.Null(shift.State.Value.Current);
        Assert.NotNull(shift.State.Value.CopyAtMs);
    }

    [Fact]
    public async Task XThenACloseShortBeyondToleranceAsksARecountAndAReasonThenKeepsTheZInHistory()
    {
        var shift = _models.Shift;
        await shift.RefreshAsync();
        await shift.OpenAsync(5000, null, null);
        await shift.XReportAsync();
        Assert.Equal((ReportKind.X, 5000.0), (shift.State.Value.Report!.Kind, shift.State.Value.Report.Report.ExpectedCash));

        await shift.PrepareCloseAsync();
        Assert.Equal(5000, shift.State.Value.CloseXReport!.ExpectedCash);
        await shift.CloseAsync(4950, null, null, null);
        Assert.Equal(new CloseRecount(4950, -50, 10), shift.State.Value.CloseRecount);
        await shift.CloseAsync(4950, null, null, null);
        var reasons = shift.State.Value.CloseReasons!;
        Assert.NotEmpty(reasons);
        await shift.CloseAsync(4950, null, null, reasons[0]);
        Assert.Null(shift.State.Value.Current);
        Assert.Equal((ReportKind.Z, -50.0), (shift.State.Value.Report!.Kind, shift.State.Value.Report.Report.Discrepancy));

        await shift.LoadHistoryAsync(new ShiftHistoryFilter(ShiftHistoryPeriod.Today, ""));
        Assert.Equal(4950, Assert.Single(shift.State.Value.History!).Report!.CountedCash);
    }

    [Fact]
    public async Task RegisterOpensItsShiftTakesCashInAndClosesWithZOnlyAfterTheConfirm()
    {
        var confirm = false;
        var kkt = new PosFiscalOpsModel(_models.Session, _models.Operator, (_, _, _) => Task.FromResult(confirm));
        await kkt.ZReportAsync();
        Assert.Null(kkt.State.Value.Result);

        await kkt.OpenShiftAsync();
        await kkt.CashAsync(1, 100_000, "размен");
        Assert.Equal(FiscalOpTone.Ok, kkt.State.Value.Result!.Tone);
        confirm = true;
        await kkt.ZReportAsync();
        Assert.Equal(FiscalOpTone.Ok, kkt.State.Value.Result!.Tone);
        Assert.EndsWith("-z.json", Directory.GetFiles(Path.Combine(_bridge.DataDir, "fiscal-ops")).Order().Last());
        // A second Z finds the register's shift closed: the line says why and what to do.
        await kkt.ZReportAsync();
        Assert.Equal(FiscalOpTone.Error, kkt.State.Value.Result!.Tone);
        Assert.NotNull(kkt.State.Value.Result.Guide);
    }

    /// <summary>The time clock as the taking screen builds it for the signed-in person (own route, no PIN).</summary>
    [Fact]
    public async Task TheCashierClocksInTakesABreakAndIsRefusedASecondClockIn()
    {
        var s = _models.Session;
        var me = new ClockPerson(s.Me.Value!.Sub, s.Me.Value.Name, s.Me.Value.Role);
        var flow = new PosTimeClockFlow(new PosTimeClockClient(MoneyApi.Of(s.StaffApi), s.StaffApi.GetAsync, () => "loc-1"),
            _ => Task.FromResult<IReadOnlyList<ClockPerson>>([me]), s.CloudReachable, () => TimeZoneInfo.Utc, () => false);
        await flow.OpenAsync(PosClockRoute.Self);
        var row = Assert.Single(flow.Ui.Rows);
        Assert.Contains(ClockAction.In, row.Actions);

        await flow.TapAsync(row, ClockAction.In);
        await flow.TapAsync(flow.Ui.Rows[0], ClockAction.BreakStart);
        Assert.Equal(ClockBucket.OnBreak, flow.Ui.Rows[0].Bucket);
        await flow.TapAsync(row, ClockAction.In);
        Assert.IsType<ClockError.NotAllowed>(flow.Ui.Error);
        var marks = await new OrderPaymentsApi(s.Auth.Sessions, s.Auth.Http).JournalAsync("time-clock", default);
        Assert.Equal(["loc-1", "loc-1"], marks.Select(m => (string?)m["locationId"]));
    }

    /// <summary>The tip-after sheet's confirm for a paid order: the tip is written as a payment of that order; an
    /// unpaid order is refused.</summary>
    [Fact]
    public async Task ATipAfterACashPaymentIsAddedToThePaidOrderOnly()
    {
        var s = _models.Session;
        var orders = new OrdersApi(s.Auth.Sessions, s.Auth.Http);
        var paid = await orders.SubmitAsync(new OrderTicket { LocationId = "loc-1", Total = 1000, StationId = "till" }, default);
        await new OrderPaymentsApi(s.Auth.Sessions, s.Auth.Http).PayAsync("loc-1", paid.OrderId,
            [new JsonObject { ["method"] = "cash", ["amount"] = 1000, ["tip"] = 0 }], null, default);
        var unpaid = await orders.SubmitAsync(new OrderTicket { LocationId = "loc-1", Total = 500, StationId = "till" }, default);
        TipAfterTarget Target(OrderSummary o, double subtotal) => new("loc-1", o.OrderId, 1, "RUB", null, subtotal, [10], ["cash", "card"]);

        var tip = _models.TipAfter;
        tip.Offer(Target(paid, 1000));
        await tip.ConfirmAsync(PosTipAfter.Preset(tip.State.Value.Target!, 10), "cash");
        Assert.Equal(100, tip.State.Value.Target!.Added);
        // «Сегодня» counts it with the sale's tips; its print button says what it prints.
        var day = DaySummaryCalc.Compute(new(await s.Controller.LoadReceiptsAsync("loc-1", default), null, DateTimeOffset.UtcNow, DaySummaryScope.Location, null, null));
        Assert.Equal(100, day.Tips);
        // Its print tells the location's time, as the screen does, not the machine's.
        var at = DateTimeOffset.UtcNow;
        await PosPaperDocs.DaySummaryAsync(s, s.Location("loc-1"), new(day, DaySummaryScope.Location, at, false, false, null), "Europe/Moscow");
        Assert.Contains(at.ToOffset(TimeSpan.FromHours(3)).ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture),
            string.Concat(Directory.GetFiles(Path.Combine(_bridge.DataDir, "prints")).Select(File.ReadAllText)));
        Assert.NotEqual(PosPaperDocs.Label("delivery.order"), PosPaperDocs.Label("money.day-summary"));
        tip.Offer(Target(unpaid, 500));
        await tip.ConfirmAsync(50, "cash");
        Assert.Equal(0, tip.State.Value.Target!.Added);
        Assert.Equal(PosAppStrings.TipAfterNotPaid, s.Flash.Value);
        // At another location the offer of this one's order is gone.
        var manager = await ManagerAsync();
        manager.TipAfter.Offer(Target(paid, 1000));
        manager.Start();
        manager.Session.ChooseLocation("loc-2");
        Assert.Null(manager.TipAfter.State.Value.Target);
    }

    /// <summary>A sale of the bar found from the cafe is in the bar's currency, and the cafe's drawer does not pay it back.</summary>
    [Fact]
    public async Task ASaleInLariFoundFromTheCafeIsNotPaidBackInRoubles()
    {
        var models = await ManagerAsync();
        var sale = await models.Session.Controller.RecordBackfillReceiptAsync(new RecordReceiptInput
        {
            LocationId = "loc-2", Items = [new("it-wine", "Вино, бокал", null, 1, 12, 12)], Subtotal = 12, Total = 12, PayMethod = ReceiptPayMethod.Cash,
        }, default);
        var receipts = models.Receipts;
        var match = Assert.Single((await receipts.NetworkLookupAsync("#" + sale.Number, null)).Matches);
        receipts.OpenNetworkRefund(match, RefundMode.Refund, "");
        Assert.Equal("GEL", receipts.Currency);
        Assert.NotNull(receipts.NetworkBlockText(match.Receipt, ReceiptPayMethod.Cash));
    }

    /// <summary>A refund the cloud left unanswered, discarded, takes with it the word that its outcome is unknown.</summary>
    [Fact]
    public async Task ARefundDiscardedWhileTheCloudIsDownLeavesNoUnknownOutcomeOnScreen()
    {
        var models = await ManagerAsync();
        await models.Shift.RefreshAsync();
        await models.Shift.OpenAsync(5000, null, null);
        var sale = await models.Session.Controller.RecordBackfillReceiptAsync(new RecordReceiptInput
        {
            LocationId = "loc-1", Items = [new("it-latte", "Латте", null, 1, 180, 180)], Subtotal = 180, Total = 180, PayMethod = ReceiptPayMethod.Cash,
        }, default);
        var receipts = models.Receipts;
        receipts.OpenRefund(sale, RefundMode.Refund);
        await _till.StopCloudAsync();
        await receipts.ConfirmRefundAsync(new Dictionary<int, double> { [0] = 1 }, true, null, ReceiptPayMethod.Cash, null);
        Assert.Equal(PosAppStrings.WinRefundUncertain, receipts.State.Value.Error);
        await receipts.DiscardRefundAsync(Assert.Single(receipts.State.Value.Unfinished));
        Assert.Empty(receipts.State.Value.Unfinished);
        Assert.Null(receipts.State.Value.Error);
    }

    /// <summary>The manager's till, who sees both locations.</summary>
    private async Task<PosModels> ManagerAsync()
    {
        await _till.SignInAsync("manager@example.test");
        var models = new PosModels(await _till.SessionAsync());
        models.Session.Bridge.LocalPort.Value = _bridge.LocalPort;
        return models;
    }
}
