using Avalonia.Headless.XUnit;
using Garvora.BridgeStandIn;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.Data;
using Garvora.Pos.Money;
using Garvora.Pos.Print;
using System.Text.RegularExpressions;
using Xunit;

namespace Garvora.Tests.Receipts;

/// <summary>The receipt jobs from the till's session: the receipts and print-template models the shell opens, over a signed-in
/// PosSession with the cloud stand-in and the local bridge stand-in on free loopback ports.</summary>
public sealed class ReceiptJobsTests() : BridgedTill("receipt-jobs")
{
    private PosSession Session => _models.Session;

    private string[] Prints() => Directory.Exists(Path.Combine(_bridge.DataDir, "prints"))
        ? Directory.GetFiles(Path.Combine(_bridge.DataDir, "prints")).Order().ToArray()
        : [];

    /// <summary>A cash sale of 2 × 150 and 1 × 200 in the registry, then the receipts sheet loaded.</summary>
    private async Task<Receipt> SaleAsync()
    {
        await Session.Controller.RecordBackfillReceiptAsync(new RecordReceiptInput
        {
            LocationId = "loc-1",
            Items = [new("it-latte", "Латте", null, 2, 150, 300), new("it-cake", "Чизкейк", null, 1, 200, 200)],
            Subtotal = 500,
            Total = 500,
            Currency = "RUB",
            PayMethod = ReceiptPayMethod.Cash,
        }, default);
        await _models.Receipts.LoadAsync();
        return Assert.Single(_models.Receipts.State.Value.Receipts!, r => r.Type == "sale");
    }

    [Fact]
    public async Task HistoryShowsTheSaleItsCopyPrintsWithItsLinesAndItIsSentByEmail()
    {
        var sale = await SaleAsync();
        // The search field takes the receipt's number or its amount.
        Assert.Equal(sale.Id, Assert.Single(ReceiptSearch.Filter(_models.Receipts.State.Value.Receipts!, new ReceiptFilter { Query = "500,00" })).Id);
        await _models.Receipts.PrintCopyAsync(sale);
        var copy = File.ReadAllText(Assert.Single(Prints()));
        Assert.Contains($"#{sale.Number}", copy);
        Assert.Contains("Чизкейк", copy);
        // An online order's paper is no bill: its flash says it is printed.
        await PosPaperDocs.OnlineOrderAsync(Session, new Garvora.Core.Models.OrderSummary { OrderId = "o-web-2", LocationId = "loc-1", ItemIds = ["it-cake"] });
        Assert.Equal(2, Prints().Length);
        Assert.NotEqual(PosAppStrings.BillPrintedOk, Session.Flash.Value);

        var sent = await new ReceiptSendClient(Session.Money).SendAsync("loc-1", sale.Id, ReceiptSendChannel.Email, "guest@example.test",
            "ru", ReceiptSendRules.OpId(sale.Id, ReceiptSendChannel.Email, "guest@example.test", 0), false, default);
        Assert.Equal(1, sent.Sent);
    }

    /// <summary>A sale of 180 + 640 with a tip of 95 in cash: its copy carries the tip above the total of 915.</summary>
    [Fact]
    public async Task ACopyOfASaleWithATipPrintsTheTipSoItsLinesAddUpToTheTotal()
    {
        var sale = await Session.Controller.RecordBackfillReceiptAsync(new RecordReceiptInput
        {
            LocationId = "loc-1",
            Items = [new("it-latte", "Латте", null, 1, 180, 180), new("it-cake", "Чизкейк", null, 1, 640, 640)],
            Subtotal = 820, Tip = 95, Total = 915, Currency = "RUB", PayMethod = ReceiptPayMethod.Cash,
        }, default);
        await _models.Receipts.PrintCopyAsync(sale);
        Assert.Matches(@"Чаевые\s+95\s*\n.*ИТОГО\s+915", File.ReadAllText(Assert.Single(Prints())));
    }

    /// <summary>The receipt template saved for all locations with a header and two copies: a sale's copy carries both, as
    /// the template's test page does.</summary>
    [AvaloniaFact]
    public async Task ACopyOfASaleCarriesTheHeaderAndTheCopiesOfTheReceiptTemplateSavedForAllLocations()
    {
        var docs = PosPrintDocsModels.For(Session, () => Task.FromResult(true));
        docs.Open("pos.receipt");
        docs.SetLevel(PrintDocLevel.Default);
        docs.SetText(false, "Garvora Cafes - thank you");
        docs.SetCopies(2);
        await docs.SaveAsync();
        Assert.Equal(PrintDocsBanner.Saved, docs.Ui.Banner);

        await _models.Receipts.PrintCopyAsync(await SaleAsync());
        Assert.Equal(2, Regex.Matches(File.ReadAllText(Assert.Single(Prints())), @"Garvora Cafes - thank you\s+КОПИЯ").Count);
    }

    [Fact]
    public async Task ARefundNeedsAnOpenShiftThenRefundsOneLineAndLeavesTheRest()
    {
        var sale = await SaleAsync();
        var receipts = _models.Receipts;
        receipts.OpenRefund(sale, RefundMode.Refund);
        await receipts.ConfirmRefundAsync(new Dictionary<int, double> { [1] = 1 }, false, null, ReceiptPayMethod.Cash, null);
        Assert.Equal(PosAppStrings.PosShiftRequired, receipts.State.Value.Error);

        await _models.Shift.RefreshAsync();
        await _models.Shift.OpenAsync(1000, null, null);
        // A cashier may not void: the refund waits for a manager's PIN on the pad.
        var refunding = receipts.ConfirmRefundAsync(new Dictionary<int, double> { [1] = 1 }, false, null, ReceiptPayMethod.Cash, true);
        Assert.IsType<PinPadRequest.Approve>(_models.Operator.Pad.Value.Request);
        foreach (var d in "1111") _models.Operator.Digit(d);
        await _models.Operator.SubmitAsync();
        await refunding;
        Assert.Null(receipts.State.Value.Error);
        var refund = Assert.Single(receipts.State.Value.Receipts!, r => r.Type == "refund");
        Assert.Equal((-200, true), (refund.Total, refund.Restock));
        Assert.Equal(RefundState.Partial, ReceiptsMath.RefundStateOf(sale, receipts.State.Value.Receipts!));
        // The refund was printed by the register.
        Assert.Single(Directory.GetFiles(Path.Combine(_bridge.DataDir, "fiscal")));
    }

    /// <summary>A refund kept on the till while the cloud is down counts in what is left of its sale, and once it has
    /// reached the registry, only once.</summary>
    [Fact]
    public async Task ARefundKeptWhileTheCloudIsDownCountsInWhatIsLeftOnceBeforeAndAfterItReachesTheRegistry()
    {
        var sale = await SaleAsync();
        var receipts = _models.Receipts;
        double Left() => RefundForm.Of(sale, receipts.RefundBasis(sale), new Dictionary<int, string>(), null).Remaining[0];
        await _till.StopCloudAsync();
        await Assert.ThrowsAsync<RefundUncertainException>(() => Session.Controller.RefundReceiptAsync("loc-1", null, sale.Id,
            new Dictionary<int, double> { [0] = 1 }, false, null, ReceiptPayMethod.Cash, null, null, default, sale, false));
        await receipts.LoadAsync();
        Assert.Equal(1, Left());

        await _till.RestartCloudAsync();
        await Session.Sync.Engine!.DrainOnceAsync(default);
        await receipts.LoadAsync();
        Assert.Single(receipts.State.Value.Receipts!, r => r.Type == "refund");
        Assert.Equal(1, Left());
    }

    /// <summary>The online order's sale came to the registry after the receipts list was shown: its refund opens on that
    /// sale, no second sale is recorded.</summary>
    [Fact]
    public async Task AnOnlineOrdersRefundOpensOnItsSaleRecordedAfterTheListWasLoaded()
    {
        await _models.Receipts.LoadAsync();
        var sale = await Session.Controller.RecordBackfillReceiptAsync(new RecordReceiptInput
        {
            LocationId = "loc-1", OrderId = "o-web-1", Items = [new("it-cake", "Чизкейк", null, 1, 200, 200)],
            Subtotal = 200, Total = 200, Currency = "RUB", PayMethod = ReceiptPayMethod.Card,
        }, default);

        Assert.True(await _models.Receipts.RefundOnlineOrderAsync(new Garvora.Core.Models.OrderSummary { OrderId = "o-web-1", LocationId = "loc-1" }));
        Assert.Equal(sale.Id, _models.Receipts.State.Value.RefundTarget!.Id);
        Assert.Single(_models.Receipts.State.Value.Receipts!, r => r.Type == "sale");
    }

    /// <summary>On the UI thread, as the shell runs the model: the template's load, started by Open, ends there too.</summary>
    [AvaloniaFact]
    public async Task ATemplateSavedForTheLocationPrintsOnItsTestPage()
    {
        var docs = PosPrintDocsModels.For(Session, () => Task.FromResult(true));
        docs.Open("pos.receipt");
        Assert.Equal(PrintDocLevel.Workspace, docs.Ui.Level);
        docs.SetText(false, "Кафе на Садовой");
        await docs.SaveAsync();
        Assert.Equal(PrintDocsBanner.Saved, docs.Ui.Banner);

        await docs.TestPrintAsync();
        Assert.Equal(PrintDocsBanner.TestOk, docs.Ui.Banner);
        Assert.Contains("Кафе на Садовой", File.ReadAllText(Assert.Single(Prints())));
    }

    /// <summary>The delivery slip's template saved at the location with a header and a footer: a saved delivery order's
    /// slip carries them around its paper, and its items' sum and delivery fee add up to its total.</summary>
    [AvaloniaFact]
    public async Task ADeliverySlipCarriesTheHeaderAndFooterOfItsTemplateSavedAtTheLocation()
    {
        var docs = PosPrintDocsModels.For(Session, () => Task.FromResult(true));
        docs.Open("delivery.slip");
        docs.SetText(false, "Курьер: звонить заранее");
        docs.SetText(true, "Спасибо за заказ");
        await docs.SaveAsync();
        Assert.Equal(PrintDocsBanner.Saved, docs.Ui.Banner);

        await PosPaperDocs.DeliverySlipAsync(Session, Delivery);
        Assert.Matches(@"Курьер: звонить заранее\s+Лист доставки #5[\s\S]+Сумма\s+320\s*\nДоставка\s+100\s*\nИТОГО\s+420.+\s+Спасибо за заказ",
            File.ReadAllText(Assert.Single(Prints())));
    }

    private static readonly Garvora.Core.Models.OrderSummary Delivery = new()
    {
        OrderId = "o-dl-5", OrderNumber = 5, LocationId = "loc-1", OrderType = "delivery", ItemIds = ["it-soup"],
        TotalAmount = 420, Delivery = new System.Text.Json.Nodes.JsonObject { ["fee"] = 100d },
    };

    /// <summary>The template of <paramref name="kind"/> saved at the location with the printer it picks.</summary>
    private static async Task SaveRouteAsync(PosSession session, string kind, PrintDocPrinter printer)
    {
        var docs = PosPrintDocsModels.For(session, () => Task.FromResult(true));
        docs.Open(kind);
        docs.SetPrinter(printer);
        await docs.SaveAsync();
        Assert.Equal(PrintDocsBanner.Saved, docs.Ui.Banner);
    }

    /// <summary>The receipt's and the slip's templates pick the kitchen printer: a sale's copy and a slip print there.</summary>
    [AvaloniaFact]
    public async Task ACopyOfASaleAndADeliverySlipPrintOnThePrinterTheirTemplatesPick()
    {
        var kitchen = new PrintDocPrinter("device", "printer-kitchen", null, null, "Kitchen printer (stand-in)");
        await SaveRouteAsync(Session, "pos.receipt", kitchen);
        await SaveRouteAsync(Session, "delivery.slip", kitchen);
        await _models.Receipts.PrintCopyAsync(await SaleAsync());
        await PosPaperDocs.DeliverySlipAsync(Session, Delivery);
        Assert.Equal(2, Prints().Count(f => f.EndsWith("-printer-kitchen.txt")));
        Assert.Equal(2, Prints().Length);
    }

    /// <summary>A slip whose template is set «На ККТ» prints on the register's tape, not the receipt printer, and the
    /// cashier is told it printed on the register.</summary>
    [AvaloniaFact]
    public async Task ADeliverySlipSetToTheRegisterPrintsOnItsTapeAndTheCashierIsToldSo()
    {
        await SaveRouteAsync(Session, "delivery.slip", PosPrintDocsModel.FiscalHere);
        await PosPaperDocs.DeliverySlipAsync(Session, Delivery);
        Assert.Empty(Prints());
        Assert.Contains("Лист доставки #5", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(_bridge.DataDir, "fiscal-prints")))));
        Assert.Equal(PosAppStrings.BillPrintedOnRegister, Session.Flash.Value);
    }

    /// <summary>A label of the label catalog (Ценник) prints its test page too.</summary>
    [Fact]
    public async Task ALabelTemplatePrintsItsTestPage()
    {
        var docs = PosPrintDocsModels.For(Session, () => Task.FromResult(true));
        docs.Open(null);
        docs.SelectLabel("label.price");
        await docs.TestPrintAsync();
        Assert.Equal(PrintDocsBanner.TestOk, docs.Ui.Banner);
        Assert.Contains("Ценник", File.ReadAllText(Assert.Single(Prints())));
    }
}
