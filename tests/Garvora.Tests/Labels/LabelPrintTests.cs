/*
 * Prints shelf and weight labels end to end and checks the rules the label dialog plans with. Each
 * LabelPrintTests case starts a signed-in till and a bridge server on ports the OS chooses. It
 * builds the label store and movement journal the order screen uses, then reads the label text the
 * bridge writes to check barcodes, size and amounts. The journal cases check that every print's
 * stock movement reaches cloud storage, and that a send stuck on a dead synchronization context
 * blocks no other journal. LabelRulesTests needs no server: it checks which code a label gets per
 * symbology and which products an "only changed" reprint takes.
 */
using Garvora.Auth;
using Garvora.BridgeStandIn;
using Garvora.Orders.Taking;
using Garvora.Platform.Linux.Secrets;
using Garvora.Pos;
using Garvora.Pos.Inventory.Movement;
using Garvora.Pos.Print.Client;
using Garvora.Pos.Service.LabelPrint;
using Xunit;

namespace Garvora.Tests.Labels;

/// <summary>Label printing against the cloud stand-in (menu, templates) and the bridge stand-in (label printer) on free
/// loopback ports.</summary>
public sealed class LabelPrintTests : IAsyncLifetime
{
    /// <summary>
    /// Signed-in till from the shared helper; its directory holds the bridge data, prefs and
    /// secrets files used here.
    /// </summary>
    private SignedIn _till = null!;
    private BridgeStandIn.BridgeStandIn _bridgeStandIn = null!;
    private AuthServices _auth = null!;

    public async Task InitializeAsync()
    {
        _till = await SignedIn.StartAsync("labels");
        // Port 0 lets the OS choose free ports, and the bridge writes its output inside the till's
        // directory.
        _bridgeStandIn = new BridgeStandIn.BridgeStandIn(new BridgeOptions { Port = 0, LocalPort = 0, DataDir = Path.Combine(_till.Dir, "bridge") });
        await _bridgeStandIn.StartAsync();
        // Signs in after the bridge is up; the returned services supply the storage, brand bucket
        // and owner id for every store and journal below.
        _auth = await _till.SignInAsync("cashier@example.test");
    }

    public async Task DisposeAsync()
    {
        // The bridge is disposed first, since its data directory sits inside the till's.
        await _bridgeStandIn.DisposeAsync();
        await _till.DisposeAsync();
    }

    /// <summary>The label dialog's store for a location, as OrderTakingView.LabelStore builds it.</summary>
    private PosLabelStore Store(string loc) => new(_auth.Storage, () => _auth.Sessions.Brand.DataBucket,
        async ct => await _auth.Sessions.CurrentOwnerIdAsync(ct), () => loc);

    /// <summary>Candy sold by weight (900 a kg in the seed menu), 0.450 kg on the ticket; labels printed on loc-1.</summary>
    private async Task<string> PrintCandyAsync(PosLabelStore store)
    {
        // 0.45 kg at 900 per kg gives 405.00 to pay, the amount the first test looks for in both
        // the text and the barcode.
        var line = new TicketLine { LineId = "l1", ItemId = "it-candy", Name = "Конфеты ассорти", Quantity = 0.45, ItemPrice = 900, SoldByWeight = true };
        var products = await store.TicketProductsAsync([(line.ItemId, null)], default);
        var settings = await store.LoadSettingsAsync(default);
        // An empty copies map overrides nothing, and the print below expects exactly one planned
        // job.
        var jobs = PosLabelPrintBoard.PlannedJobs(settings,
            PosLabelPricing.ForLines([line], products.ToDictionary(p => p.Id, p => new PriceTagCatalogFacts(p))),
            new Dictionary<string, int>());
        // The bridge client keeps its prefs and secrets in files under the till directory.
        var bridge = new PosBridge(new PosPrefs(Path.Combine(_till.Dir, "pos-prefs.json"),
            new FileSecretStore(Path.Combine(_till.Dir, "secrets.json"), NullLog.Instance)), "till-1");
        // Points the client at the local port the bridge server took when it started on port 0.
        bridge.LocalPort.Value = _bridgeStandIn.LocalPort;
        var printer = new RasterDevicePrinter(bridge.DeviceLinkAsync, () => null);
        // The single planned job must report 1, and each call gets a fresh GUID as its print id.
        Assert.Equal(1, await printer.PrintAsync(Assert.Single(jobs), settings, Guid.NewGuid().ToString("N"), default));
        // The last file in name order is taken as the label just printed.
        var file = Directory.GetFiles(Path.Combine(_bridgeStandIn.DataDir, "labels"), "*-printer-label.txt").Order().Last();
        // A PNG with the same name must sit beside the text file.
        Assert.True(File.Exists(Path.ChangeExtension(file, ".png")));
        return File.ReadAllText(file);
    }

    [Fact]
    public async Task AByWeightLabelCarriesItsWeightAndAmountInTheBarcodeAndReachesTheLabelPrinter()
    {
        var label = await PrintCandyAsync(Store("loc-1"));
        // GS1-128: 450 g (3103 = kg with 3 decimals) and 405.00 to pay (3922 = 2 decimals).
        Assert.Contains("(3103)000450(3922)40500", label);
        // Besides the GS1 element string, the label text must name a Code 128 barcode and show the
        // amount and the product name.
        Assert.Contains("code128:", label);
        Assert.Contains("405.00", label);
        Assert.Contains("Конфеты ассорти", label);
    }

    [Fact]
    public async Task ATemplateSavedForTheLocationIsTheOneItsLabelsUse()
    {
        var loc1 = Store("loc-1");
        var doc = await loc1.LoadAsync(default);
        // The with-expressions keep every other field of the loaded document and change only the
        // symbology and size.
        await loc1.SavePrintedAsync(doc with { Settings = doc.Settings! with { Symbology = Symbology.Ean13, WidthMm = 40, HeightMm = 25 } }, default);

        // Another location keeps the default template.
        Assert.Equal(Symbology.Auto, (await Store("loc-2").LoadSettingsAsync(default)).Symbology);

        // A new store is built here, so the saved template has to come back from storage and not
        // from the instance that saved it.
        var label = await PrintCandyAsync(Store("loc-1"));
        Assert.StartsWith("40x25 mm", label);
        // EAN-13 with the weight: 2 2, PLU, 00450 grams, check digit.
        var code = label.Split('\n')[1];
        Assert.Matches(@"^ean13: 22\d{5}00450\d$", code);
    }

    /// <summary>One label of Эспрессо and the context the order screen prints it with.</summary>
    private static (LabelJob, PosLabelContext) CoffeeLabel()
    {
        // A product priced 150, in pcs, with its own 13-digit barcode.
        var coffee = new LabelProduct("it-espresso", "Эспрессо", 150, "pcs", false, "4600000000011", null, "Кофе");
        var line = new TicketLine { LineId = "l1", ItemId = coffee.Id, Quantity = 1, ItemPrice = 150 };
        // One copy, with label data built from default settings.
        var job = new LabelJob(coffee, line, PosLabelData.Build(new PosLabelInput(coffee, null, null), new PosLabelSettings(), null), 1);
        var ctx = new PosLabelContext("₽", "ru", new PriceTagWords("/кг", "/100 г", "/л"));
        return (job, ctx);
    }

    [Fact]
    public async Task EveryLabelPrintsMovementReachesTheCloudNotOnlyTheFirst()
    {
        // The journal as the order screen builds it; each print records its jobs, then the dialog's close sends them.
        var journal = new InventoryMovementJournal(Path.Combine(_till.Dir, "inventory-movements.json"), _auth.Storage,
            () => _auth.Sessions.Brand.DataBucket, async ct => await _auth.Sessions.CurrentOwnerIdAsync(ct), () => "loc-1");
        var (job, ctx) = CoffeeLabel();
        // Two rounds of record then finalize; each finalize must send exactly one movement, the
        // one recorded just before it.
        for (var print = 0; print < 2; print++)
        {
            await InventoryMovementJournal.RecordPrintedAsync(journal, [job], ctx, default);
            Assert.Equal(1, await InventoryMovementJournal.FinalizeAbandonedAsync(journal));
        }
        // The cloud file lives under the signed-in owner's folder own-1, and two entries there
        // show that the second send added to the first instead of being dropped.
        var cloud = System.Text.Json.Nodes.JsonNode.Parse(await _auth.Storage.DownloadTextAsync(_auth.Sessions.Brand.DataBucket,
            "users/own-1/inventory-movements.json"))!["movements"]!.AsArray();
        Assert.Equal(2, cloud.Count);
    }

    /// <summary>A till's send whose continuation nothing runs (posted to a dispatcher that has stopped, as when a test's
    /// window is gone) holds its own journal only: another till's print records at once.</summary>
    [Fact]
    public async Task AJournalWhoseSendNeverGoesOnHoldsNoOtherTillsJournal()
    {
        // Each journal gets its own subfolder, so journals a and b share storage, bucket and
        // location but no local file.
        InventoryMovementJournal Journal(string name) => new(Path.Combine(_till.Dir, name, "inventory-movements.json"), _auth.Storage,
            () => _auth.Sessions.Brand.DataBucket, async ct => await _auth.Sessions.CurrentOwnerIdAsync(ct), () => "loc-1");
        var (job, ctx) = CoffeeLabel();
        var stuck = Journal("a");
        await InventoryMovementJournal.RecordPrintedAsync(stuck, [job], ctx, default);
        // Stopped drops every posted callback, so any continuation that captures this context
        // never runs and journal a's send stays pending.
        SynchronizationContext.SetSynchronizationContext(new Stopped());
        // Deliberately not awaited, since the task cannot finish; the context is cleared right
        // after so the rest of the test runs without it.
        _ = InventoryMovementJournal.FinalizeAbandonedAsync(stuck);
        SynchronizationContext.SetSynchronizationContext(null);
        // Journal b must record within ten seconds; if a's pending send held it up, WaitAsync
        // would throw TimeoutException and fail the test.
        await InventoryMovementJournal.RecordPrintedAsync(Journal("b"), [job], ctx, default).WaitAsync(TimeSpan.FromSeconds(10));
    }

    private sealed class Stopped : SynchronizationContext
    {
        /// <summary>
        /// An empty Post throws the callback away instead of queueing it.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) { }
    }
}

/// <summary>The rules the label dialog plans with: which code a label gets, and "only changed" after a print.</summary>
public sealed class LabelRulesTests
{
    /// <summary>
    /// The same product as CoffeeLabel, with its own 13-digit barcode.
    /// </summary>
    private static readonly LabelProduct Coffee = new("it-espresso", "Эспрессо", 150, "pcs", false, "4600000000011", null, "Кофе");

    [Fact]
    public void ALabelTakesItsOwnCodeWhereTheSymbologyFitsElseCode128OrTheInternalCode()
    {
        var auto = new PosLabelSettings();
        // Default settings choose EAN-13 for a product whose own barcode has 13 digits.
        Assert.Equal(("4600000000011", Symbology.Ean13), Code(Coffee, auto));
        // A 13-digit code cannot be EAN-8, so the code is kept and the symbology becomes Code 128.
        Assert.Equal(("4600000000011", Symbology.Code128), Code(Coffee, auto with { Symbology = Symbology.Ean8 }));
        var noCode = Coffee with { Barcode = null, PosCode = "42" };
        // With no barcode, the expected internal code has 42 at the end of its first twelve digits
        // and check digit 8: 2·1 + 4·1 + 2·3 = 12, and 10 − 2 = 8.
        Assert.Equal(("2000000000428", Symbology.Code128), Code(noCode, auto with { Symbology = Symbology.Code128 }));
        // With AutoInternalBarcode off, a product with no barcode gets no code at all.
        Assert.Null(LabelCodes.For(noCode, null, null, auto with { AutoInternalBarcode = false }).Code);
    }

    /// <summary>
    /// Reduces the result of LabelCodes.For to the code and symbology pair the asserts compare.
    /// </summary>
    private static (string?, Symbology) Code(LabelProduct p, PosLabelSettings s) =>
        LabelCodes.For(p, null, null, s) is var c ? (c.Code, c.Symbology) : default;

    [Fact]
    public void OnlyChangedSkipsWhatWasPrintedAtTheCurrentPriceAndTakesItBackAfterAPriceChange()
    {
        var line = new TicketLine { LineId = "l1", ItemId = Coffee.Id, Quantity = 1, ItemPrice = 150 };
        var ctx = new PosLabelContext("₽", "ru", new PriceTagWords("/кг", "/100 г", "/л"));
        var printed = new Dictionary<string, IReadOnlyDictionary<string, double>>();
        var copies = new Dictionary<string, int> { [Coffee.Id] = 2 };
        var excluded = new HashSet<string>();
        // The copies map asks for 2 of the coffee, and the planned job takes that count.
        var job = Assert.Single(PosLabelPrintBoard.PlannedJobs(new PosLabelSettings(),
            PosLabelPricing.ForLines([line], new Dictionary<string, PriceTagCatalogFacts> { [Coffee.Id] = new(Coffee) }), copies));
        Assert.Equal(2, job.Copies);
        // Records the job as printed at its current price under the location key that every
        // BulkCopies call below uses.
        PosLabelPrintBoard.Remember(printed, job, ctx, "loc:loc-1");

        // With only-changed on, the remembered price matches the current one, so zero copies are
        // taken.
        Assert.Equal(0, PosLabelPrintBoard.BulkCopies(copies, [Coffee], true, excluded, printed, "loc:loc-1")[Coffee.Id]);
        // With only-changed off, the stored count of 2 applies again.
        Assert.Equal(2, PosLabelPrintBoard.BulkCopies(copies, [Coffee], false, excluded, printed, "loc:loc-1")[Coffee.Id]);
        // A price of 170 differs from the remembered 150, so only-changed takes the 2 copies back.
        Assert.Equal(2, PosLabelPrintBoard.BulkCopies(copies, [Coffee with { Price = 170 }], true, excluded, printed, "loc:loc-1")[Coffee.Id]);
        excluded.Add(Coffee.Id);
        // An excluded product gets zero copies even with only-changed off.
        Assert.Equal(0, PosLabelPrintBoard.BulkCopies(copies, [Coffee], false, excluded, printed, "loc:loc-1")[Coffee.Id]);
    }
}
