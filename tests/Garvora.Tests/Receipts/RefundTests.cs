using Garvora.Auth;
using Garvora.BridgeStandIn;
using Garvora.Core.Platform;
using Garvora.Orders.Bill;
using Garvora.Platform.Linux.Secrets;
using Garvora.Pos;
using Garvora.Pos.Controller;
using Garvora.Pos.Data;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Money.NetworkReturn;
using Garvora.Pos.Paper;
using Garvora.Pos.Print;
using Garvora.Pos.Service.PrintQueue;
using Garvora.Print.Bridge;
using Garvora.Sync;
using Xunit;

namespace Garvora.Tests.Receipts;

/// <summary>Receipts, refunds and the receipt copy against the cloud and bridge stand-ins on free loopback ports.</summary>
public sealed class RefundTests : IAsyncLifetime
{
    private SignedIn _till = null!;
    private BridgeStandIn.BridgeStandIn _bridgeStandIn = null!;
    /// <summary>
    /// Created only inside TillAsync, so DisposeAsync disposes it conditionally.
    /// </summary>
    private SyncRuntime? _sync;
    /// <summary>
    /// Also set by TillAsync; the gift-card and template tests use it directly, so they call
    /// TillAsync first.
    /// </summary>
    private AuthServices _auth = null!;

    /// <summary>
    /// xUnit runs this before each test on a fresh class instance, so every test starts with its
    /// own till and bridge.
    /// </summary>
    public async Task InitializeAsync()
    {
        _till = await SignedIn.StartAsync("receipts");
        _bridgeStandIn = new BridgeStandIn.BridgeStandIn(new BridgeOptions { Port = 0, LocalPort = 0, DataDir = Path.Combine(_till.Dir, "bridge") });
        await _bridgeStandIn.StartAsync();
    }

    /// <summary>
    /// Tears down in reverse order of setup: the sync runtime first, then the bridge, then the
    /// till.
    /// </summary>
    public async Task DisposeAsync()
    {
        _sync?.Dispose();
        await _bridgeStandIn.DisposeAsync();
        await _till.DisposeAsync();
    }

    /// <summary>A signed-in till as PosSession wires it: registry writes through the journal, reads from the stored
    /// registry file, sagas on disk, fiscal receipts through the local bridge (<paramref name="fiscalSale"/> may wrap it).</summary>
    private async Task<(PosOrderController Ctl, PosBridge Bridge)> TillAsync(
        Func<Func<string?, string, CancellationToken, Task<BridgeHttpReply>>, Func<string?, string, CancellationToken, Task<BridgeHttpReply>>>? fiscalSale = null)
    {
        var url = _till.Url;
        var auth = await _till.SignInAsync("cashier@example.test");
        _auth = auth;
        // Only the receipts name resolves to an endpoint and any other name gets null; each
        // request asks the session for the current ID token.
        var rpc = new RpcHttpTransport(name => name == "receipts" ? url + "/api/receipts" : null,
            async () => await auth.Sessions.CurrentIdTokenAsync(), new OpsReceiptHttp(new SessionReceiptAuth(auth.Sessions)));
        _sync = new SyncRuntime("pos", new AppDataLayout(Path.Combine(_till.Dir, "till")), auth.Storage, new PosSessionView(auth.Sessions, () => false),
            "test", [(RpcHttpTransport.Prefix, rpc)], 60_000L);
        // The engine is started before the journal is built, and the journal reads it through a
        // delegate at call time; the cloud-down tests later drain this engine by hand.
        await _sync.StartAsync();
        var journal = new ReceiptsJournal(() => _sync.Engine, rpc.TakeResponse, 4000L);
        var bridge = new PosBridge(new PosPrefs(Path.Combine(_till.Dir, "pos-prefs.json"),
            new FileSecretStore(Path.Combine(_till.Dir, "secrets.json"), NullLog.Instance)), "till-1");
        bridge.LocalPort.Value = _bridgeStandIn.LocalPort;
        var orders = new OrdersApi(auth.Sessions, auth.Http);
        var ctl = new PosOrderController(new PosControllerServices
        {
            Orders = orders,
            Menu = new MenuRepositorySource(new MenuRepository(auth.Storage, auth.Sessions, auth.Cache)),
            ReceiptsJournal = () => journal,
            RefundSagas = RefundSagaStore.CreateDefault(Path.Combine(_till.Dir, "till")),
            ReceiptsDb = async (loc, ct) =>
            {
                var owner = (await auth.Sessions.CurrentOwnerIdAsync(ct))!;
                try
                {
                    // Downloads the location's receipts database for the current owner and opens
                    // it from the bytes; a storage not-found becomes null, which is how a location
                    // without a registry, like loc-3 in the network test, shows up.
                    return SqliteReceiptsDb.FromBytes(await auth.Storage.GetBytesAsync("db.receipts.example", SqliteReceiptsDb.KeyOf(owner, loc), ct),
                        Path.Combine(_till.Dir, "till", "cache"), loc);
                }
                catch (Exception e) when (Garvora.Auth.Storage.StorageErrors.IsNotFound(e))
                {
                    return null;
                }
            },
            Fiscal = new PosFiscalChannel(fiscalSale?.Invoke(bridge.FiscalSaleAsync) ?? bridge.FiscalSaleAsync, bridge.FiscalStatusAsync),
        }, new PosControllerOptions());
        return (ctl, bridge);
    }

    /// <summary>Three lines: 2 × 150, 1 × 200, 3 × 50.</summary>
    private static async Task<Receipt> SaleAsync(PosOrderController ctl, string loc = "loc-1")
    {
        // Each item is id, name, null, quantity, price and line total: 2 × 150 = 300, 1 × 200 =
        // 200, 3 × 50 = 150, adding up to the 650 subtotal and total.
        await ctl.RecordBackfillReceiptAsync(new RecordReceiptInput
        {
            LocationId = loc,
            Items = [new("it-latte", "Латте", null, 2, 150, 300), new("it-cake", "Чизкейк", null, 1, 200, 200), new("it-cookie", "Печенье", null, 3, 50, 150)],
            Subtotal = 650,
            Total = 650,
            Currency = "RUB",
            PayMethod = ReceiptPayMethod.Cash,
        }, default);
        // Single holds because each test starts from a fresh till, so this is the only sale at the
        // location.
        return (await ctl.LoadReceiptsAsync(loc, default)).Single(r => r.Type == "sale");
    }

    /// <summary>
    /// One line is refunded, then the rest, then nothing is left; this checks remaining quantities
    /// and that a full refund only takes what the registry still holds.
    /// </summary>
    [Fact]
    public async Task RefundOfOneLineLeavesTheRestAndAFullRefundTakesOnlyWhatIsLeft()
    {
        var (ctl, _) = await TillAsync();
        var sale = await SaleAsync(ctl);
        var form = RefundForm.Of(sale, [sale], new Dictionary<int, string> { [0] = "2" }, null);
        Assert.False(form.Full);
        Assert.Equal(300, form.Total);
        // The last argument says whether the receipt was refunded before, as the network-return
        // test shows by passing match.Refunded > 0 there; this is the first refund, so false.
        var first = await ctl.RefundReceiptAsync("loc-1", "shift-1", sale.Id, form.Wanted, form.Full, null, ReceiptPayMethod.Cash,
            null, null, default, sale, false);
        Assert.False(first.Incomplete);
        // Refund receipts carry negative totals.
        Assert.Equal(-300, first.Refund.Total);

        var list = await ctl.LoadReceiptsAsync("loc-1", default);
        Assert.Equal(RefundState.Partial, ReceiptsMath.RefundStateOf(sale, list));
        var rest = RefundForm.Of(sale, list, new Dictionary<int, string> { [1] = "1", [2] = "3" }, null);
        Assert.Equal(0, rest.Remaining[0]);
        Assert.True(rest.Full);
        Assert.True(RefundForm.Of(sale, list, new Dictionary<int, string> { [0] = "1" }, null).Exceeds);

        // A form that still shows all three lines (a list read before the first refund) asks for everything:
        // the full refund takes only what the registry says is left.
        var stale = RefundForm.Of(sale, [sale], new Dictionary<int, string> { [0] = "2", [1] = "1", [2] = "3" }, null);
        var second = await ctl.RefundReceiptAsync("loc-1", "shift-1", sale.Id, stale.Wanted, stale.Full, null, ReceiptPayMethod.Cash,
            null, null, default, sale, true);
        Assert.Equal([1, 2], second.Refund.Items.Select(i => i.Idx));
        Assert.Equal(-350, second.Refund.Total);
        Assert.Equal(RefundState.Full, ReceiptsMath.RefundStateOf(sale, await ctl.LoadReceiptsAsync("loc-1", default)));

        // Nothing is left: the registry refuses and the refund is dropped, not left unfinished.
        await Assert.ThrowsAsync<RefundExceedsException>(() => ctl.RefundReceiptAsync("loc-1", "shift-1", sale.Id,
            new Dictionary<int, double> { [2] = 1 }, false, null, ReceiptPayMethod.Cash, null, null, default, sale, true));
        Assert.Empty(await ctl.UnfinishedRefundsAsync("loc-1", default));
    }

    [Fact]
    public async Task RefundResumedAfterItsFiscalStepDoesNotRefundTwice()
    {
        // The register prints the refund but its answer is lost on the way back.
        var lost = true;
        // The wrapper lets the real fiscal sale reach the bridge and only then throws while lost
        // is set, so the bridge records the refund but the till never sees the reply.
        var (ctl, _) = await TillAsync(sale => async (loc, json, ct) =>
        {
            var reply = await sale(loc, json, ct);
            if (lost) throw new HttpRequestException("connection reset");
            return reply;
        });
        var sale = await SaleAsync(ctl);
        var outcome = await ctl.RefundReceiptAsync("loc-1", "shift-1", sale.Id, new Dictionary<int, double> { [1] = 1 }, false,
            null, ReceiptPayMethod.Card, null, null, default, sale, false);
        // The registry took the refund but the fiscal step is unknown, so the saga stays
        // unfinished.
        Assert.True(outcome.Incomplete);
        var saga = Assert.Single(await ctl.UnfinishedRefundsAsync("loc-1", default));
        Assert.True(saga.RegistryAccepted);
        Assert.Equal(RefundStep.Unknown, saga.Fiscal);

        lost = false;
        await ctl.ResumeAcceptedRefundsAsync("loc-1", default);
        Assert.Empty(await ctl.UnfinishedRefundsAsync("loc-1", default));
        Assert.False(await ctl.DiscardRefundAsync(saga.Id));
        Assert.Single(await ctl.LoadReceiptsAsync("loc-1", default), r => r.Type == "refund");
        Assert.Single(Directory.GetFiles(Path.Combine(_bridgeStandIn.DataDir, "fiscal")));
    }

    [Fact]
    public async Task ARefundDiscardedWhileTheCloudIsDownIsNotRecordedWhenItIsBack()
    {
        // Stopping the cloud makes the refund uncertain and leaves a saga; once it is discarded, a
        // later drain must send nothing for it.
        var (ctl, _) = await TillAsync();
        var sale = await SaleAsync(ctl);
        await _till.StopCloudAsync();
        await Assert.ThrowsAsync<RefundUncertainException>(() => ctl.RefundReceiptAsync("loc-1", "shift-1", sale.Id,
            new Dictionary<int, double> { [1] = 1 }, false, null, ReceiptPayMethod.Cash, null, null, default, sale, false));
        Assert.True(await ctl.DiscardRefundAsync(Assert.Single(await ctl.UnfinishedRefundsAsync("loc-1", default)).Id));

        await _till.RestartCloudAsync();
        // One drain pass pushes whatever the sync engine still holds; the discarded refund must
        // not be among it.
        await _sync!.Engine!.DrainOnceAsync(default);
        Assert.DoesNotContain(await ctl.LoadReceiptsAsync("loc-1", default), r => r.Type == "refund");
    }

    [Fact]
    public async Task ARefundOfAReceiptRefundedBeforeIsKeptWhileTheCloudIsDownAndSentWhenItIsBack()
    {
        var (ctl, _) = await TillAsync();
        var sale = await SaleAsync(ctl);
        await ctl.RefundReceiptAsync("loc-1", "shift-1", sale.Id, new Dictionary<int, double> { [0] = 1 }, false, null, ReceiptPayMethod.Cash,
            null, null, default, sale, false);
        await _till.StopCloudAsync();
        // Only a full refund reads the registry: a partial one is kept offline as a first refund is.
        await Assert.ThrowsAsync<RefundUncertainException>(() => ctl.RefundReceiptAsync("loc-1", "shift-1", sale.Id,
            new Dictionary<int, double> { [0] = 1 }, false, null, ReceiptPayMethod.Cash, null, null, default, sale, true));
        // A full one that can't read it takes what the cashier saw left.
        await Assert.ThrowsAsync<RefundUncertainException>(() => ctl.RefundReceiptAsync("loc-1", "shift-1", sale.Id,
            new Dictionary<int, double> { [1] = 1, [2] = 3 }, true, null, ReceiptPayMethod.Cash, null, null, default, sale, true));
        // Both offline refunds stay as unfinished sagas until the cloud returns.
        Assert.Equal(2, (await ctl.UnfinishedRefundsAsync("loc-1", default)).Count);

        await _till.RestartCloudAsync();
        await _sync!.Engine!.DrainOnceAsync(default);
        // After one drain, the three refunds add up to the whole sale: -150 - 150 - 350 = -650.
        Assert.Equal(-650, (await ctl.LoadReceiptsAsync("loc-1", default)).Where(r => r.Type == "refund").Sum(r => r.Total));
    }

    /// <summary>The cloud is back but a refund kept while it was down has not reached the registry yet: a full refund
    /// that reads the registry leaves that one out.</summary>
    [Fact]
    public async Task AFullRefundReadingTheRegistryLeavesOutARefundStillOnItsWayThere()
    {
        var (ctl, _) = await TillAsync();
        var sale = await SaleAsync(ctl);
        await _till.StopCloudAsync();
        await Assert.ThrowsAsync<RefundUncertainException>(() => ctl.RefundReceiptAsync("loc-1", "shift-1", sale.Id,
            new Dictionary<int, double> { [0] = 1 }, false, null, ReceiptPayMethod.Cash, null, null, default, sale, false));
        await _till.RestartCloudAsync();

        // The full refund asks for everything while the registry shows nothing refunded, yet the
        // pending 150 is left out: 650 - 150 = 500.
        var full = await ctl.RefundReceiptAsync("loc-1", "shift-1", sale.Id, new Dictionary<int, double> { [0] = 2, [1] = 1, [2] = 3 },
            true, null, ReceiptPayMethod.Cash, null, null, default, sale, true);
        Assert.Equal(-500, full.Refund.Total);
    }

    [Fact]
    public async Task StoreCreditOfARefundIsACardThePaySheetFinds()
    {
        var (ctl, _) = await TillAsync();
        var sale = await SaleAsync(ctl);
        var outcome = await ctl.RefundReceiptAsync("loc-1", "shift-1", sale.Id, new Dictionary<int, double> { [1] = 1 }, false,
            null, ReceiptPayMethod.Giftcard, null, null, default, sale, false);

        var cards = await new OrderPaymentsApi(_auth.Sessions, _auth.Http).JournalAsync("giftcards", default);
        Assert.Equal(20000, (long?)Assert.Single(cards, c => (string?)c["code"] == outcome.Refund.CreditCode)["amountMinor"]);
    }

    [Fact]
    public async Task ReceiptCopyReachesTheBridgeAsTextWithItsLines()
    {
        var (ctl, bridge) = await TillAsync();
        var sale = await SaleAsync(ctl);
        var printer = new SlipPrinter(bridge.DeviceLinkAsync, new PrintFailures(Path.Combine(_till.Dir, "till", "print-failures.json")));
        var texts = PrecheckTexts.ForLocale("ru");
        var outcome = await printer.PrintAsync("loc-1", ReceiptPaper.Of(sale, "RUB", texts, true), SlipPrinter.NewOpId(), texts, default);

        Assert.IsType<PrecheckOutcome.Printed>(outcome);
        var text = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(_bridgeStandIn.DataDir, "prints"))));
        Assert.Contains("КОПИЯ", text);
        Assert.Contains($"Чек #{sale.Number}", text);
        Assert.Contains("Чизкейк", text);
        // The regexes allow any run of spaces as column padding before the amounts.
        Assert.Matches(@"3 x 50 +150\n", text);
        Assert.Matches(@"ИТОГО +650 RUB", text);
    }

    [Fact]
    public async Task NetworkReturnFindsAReceiptOfAnotherLocationAndRefundsOnlyWhatIsLeft()
    {
        var (ctl, _) = await TillAsync();
        // The sale lives at loc-2, and both lattes (300) are refunded there before the lookup.
        var sale = await SaleAsync(ctl, "loc-2");
        await ctl.RefundReceiptAsync("loc-2", "shift-1", sale.Id, new Dictionary<int, double> { [0] = 2 }, false, null,
            ReceiptPayMethod.Cash, null, null, default, sale, false);

        // Searched from loc-1 over the other locations; one of them has no registry at all.
        var found = await ctl.NetworkLookupAsync(["loc-3", "loc-2"], "#" + sale.Number, default);
        var match = Assert.Single(found.Matches);
        Assert.Equal("loc-2", match.LocationId);
        Assert.Equal(300, match.Refunded);
        Assert.True(PosNetworkReturn.HasRemaining(match));
        // Sold in the same currency it is paid back in cash here; sold in another, not at all.
        var (texts, origin) = (PosNetworkReturnTexts.ForLocale("ru"), new NetworkOrigin("loc-2", "Бар"));
        // With the sale in the till's own RUB there is no block text; the GEL copy yields a
        // message naming GEL.
        Assert.Null(PosNetworkReturn.BlockText(texts, origin, match.Receipt, ReceiptPayMethod.Cash, "RUB"));
        Assert.Contains("GEL", PosNetworkReturn.BlockText(texts, origin, match.Receipt with { Currency = "GEL" }, ReceiptPayMethod.Cash, "RUB"));
        // A query that is only a hash sign and spaces fails the lookup instead of matching.
        await Assert.ThrowsAsync<NetworkLookupFailure>(() => ctl.NetworkLookupAsync(["loc-2"], "  # ", default));

        // A full refund from the match goes to loc-2's registry and takes only the two lines left.
        var full = await ctl.RefundReceiptAsync("loc-1", "shift-here", sale.Id, new Dictionary<int, double> { [0] = 2, [1] = 1, [2] = 3 },
            true, null, ReceiptPayMethod.Cash, null, null, default, match.Receipt, match.Refunded > 0, null, match.LocationId);
        Assert.Equal(-350, full.Refund.Total);
        // A lookup by the bare number, without the hash sign, finds the same receipt with nothing
        // left.
        Assert.False(PosNetworkReturn.HasRemaining(Assert.Single((await ctl.NetworkLookupAsync(["loc-2"], sale.Number.ToString(), default)).Matches)));
    }

    [Fact]
    public async Task AReceiptPrintedWhileThePrinterIsAwayWaitsInTheBridgeQueueAndPrintsOnRetry()
    {
        var (ctl, bridge) = await TillAsync();
        var sale = await SaleAsync(ctl);
        var printer = new SlipPrinter(bridge.DeviceLinkAsync, new PrintFailures(Path.Combine(_till.Dir, "till", "print-failures.json")));
        var texts = PrecheckTexts.ForLocale("ru");
        var offline = Path.Combine(_bridgeStandIn.DataDir, "printer-offline");
        File.WriteAllText(offline, "");
        Assert.IsType<PrecheckOutcome.Queued>(await printer.PrintAsync("loc-1", ReceiptPaper.Of(sale, "RUB", texts, true), "op-1", texts, default));

        // Lists the bridge's job queue over the device link; the op id given to PrintAsync
        // identifies the job.
        var jobs = new BridgeJobsClient(new BridgeLinkJobsTransport(ct => bridge.DeviceLinkAsync(ct, false)));
        var job = Assert.Single((await jobs.ListAsync(default)).Jobs);
        Assert.Equal(("op-1", "printer-receipt"), (job.OpId, job.Name));
        // A retry while still offline keeps the job and counts a second attempt.
        await job.Retry!();
        Assert.Equal(2, Assert.Single((await jobs.ListAsync(default)).Jobs).Attempts);

        File.Delete(offline);
        // With the marker gone the retry prints, the queue empties and the slip file appears.
        await job.Retry!();
        Assert.Empty((await jobs.ListAsync(default)).Jobs);
        Assert.Contains("Чизкейк", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(_bridgeStandIn.DataDir, "prints")))));
    }

    [Fact]
    public async Task ATemplateSavedForTheLocationIsWhatADeviceWithoutItsOwnPrints()
    {
        var (_, bridge) = await TillAsync();
        var owner = (await _auth.Sessions.CurrentOwnerIdAsync())!;
        var bucket = (await _auth.Sessions.BrandAsync()).DataBucket;
        // Builds layers for one device of loc-1, all sharing the same storage, bucket and owner.
        PrintDocLayers Till(string device) => new(_auth.Storage, bucket, owner, "loc-1", device);
        // Another till reads the location's receipt, then this one saves it: the other till's save is refused.
        var other = Till("till-3");
        // till-3 reads the document first, and till-1's save then makes that read stale, so
        // till-3's later save conflicts.
        await other.OwnAsync("pos.receipt", default);
        await Till("till-1").SaveAsync(PrintDocLevel.Workspace, "pos.receipt", new() { ["header"] = "Кафе на Садовой", ["copies"] = 2 }, default);
        await Assert.ThrowsAsync<PrintDocConflictException>(() => other.SaveAsync(PrintDocLevel.Workspace, "pos.receipt", new() { ["copies"] = 3 }, default));
        // till-2 overrides only the header, at device level.
        await Till("till-2").SaveAsync(PrintDocLevel.Device, "pos.receipt", new() { ["header"] = "Касса у окна" }, default);

        // till-1 has no device layer, so header and copies come from the workspace; till-2 gets
        // its own header but keeps 2 copies from the workspace, and a key no layer set has no
        // source.
        var plain = (await Till("till-1").EffectiveAsync("pos.receipt", default))!;
        Assert.Equal(("Кафе на Садовой", 2, PrintDocLevel.Workspace), (plain.Text(false, null), plain.Copies, plain.SourceOf("header")));
        var own = (await Till("till-2").EffectiveAsync("pos.receipt", default))!;
        Assert.Equal(("Касса у окна", 2, PrintDocLevel.Device), (own.Text(false, null), own.Copies, own.SourceOf("header")));
        Assert.Null(own.SourceOf("font.size"));

        var printer = new SlipPrinter(bridge.DeviceLinkAsync, new PrintFailures(Path.Combine(_till.Dir, "till", "print-failures.json")));
        var texts = PrecheckTexts.ForLocale("ru");
        await printer.PrintAsync("loc-1", PrintDocTestPage.Of(plain, "Чек", "Латте", "ИТОГО", null), "op-test", texts, default);
        var text = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(_bridgeStandIn.DataDir, "prints"))));
        // Two copies from the workspace layer print the header twice; splitting on it yields one
        // more piece than there are occurrences.
        Assert.Equal(2, text.Split("Кафе на Садовой").Length - 1);
    }
}
