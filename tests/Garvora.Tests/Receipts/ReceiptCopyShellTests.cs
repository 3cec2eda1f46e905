using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Avalonia.Headless.XUnit;
using Garvora.BridgeStandIn;
using Garvora.Auth;
using Garvora.Orders.Pay;
using Garvora.Pos.Money;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Session;
using Garvora.Pos.Host;
using Xunit;
using static Garvora.Tests.Checkout.SheetUi;

namespace Garvora.Tests.Receipts;

/// <summary>The copy of a sale paid on the till's shell, against the cloud and bridge stand-ins on free loopback ports.</summary>
public sealed class ReceiptCopyShellTests
{
    private static BridgeStandIn.BridgeStandIn Bridge(SignedIn till) =>
        new(new BridgeOptions { Port = 0, DataDir = Path.Combine(till.Dir, "bridge") });

    /// <summary>The till's shell signed in, paired with the bridge stand-in and its menu read; <paramref name="before"/>
    /// changes the cloud before the shell starts.</summary>
    private static async Task<PosShell> ShellAsync(SignedIn till, BridgeStandIn.BridgeStandIn bridge, Func<AuthServices, Task>? before = null)
    {
        await bridge.StartAsync();
        var auth = await till.SignInAsync();
        if (before is not null) await before(auth);
        var shell = await till.ShellAsync();
        await shell.Session.Bridge.StartPairAsync("127.0.0.1", bridge.Port, bridge.Pin);
        await shell.Session.Bridge.ConfirmAsync(true);
        await UntilAsync(() => shell.Session.Controller.MenuItem("it-lunch") is not null, "меню не загружено");
        return shell;
    }

    /// <summary>The ticket on screen taken to the pay sheet, as its button does.</summary>
    private static async Task<CheckoutHost> PayingAsync(PosShell shell)
    {
        shell.Checkout!.Checkout();
        var host = ((PosCheckout)shell.Checkout).Host;
        await UntilAsync(() => host.State.Value.Paying is not null, "оплата не открылась");
        return host;
    }

    /// <summary>The copy of the one sale in the receipts, as the bridge printed it.</summary>
    private static async Task<string> CopyAsync(PosShell shell, BridgeStandIn.BridgeStandIn bridge)
    {
        var receipts = shell.Models.Receipts;
        await receipts.LoadAsync();
        await receipts.PrintCopyAsync(Assert.Single(receipts.State.Value.Receipts!, r => r.Type == "sale"));
        return File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(bridge.DataDir, "prints"))));
    }

    /// <summary>A business lunch with a croissant (430) and a soup (320) paid in cash with a tip of 33 where cash is
    /// rounded to 5: the copy lists the croissant once, under its combo, and the rounding, so 430 + 320 + 33 + 2 make
    /// its total of 785.</summary>
    [AvaloniaFact]
    public async Task ACopyOfACashSaleOfAComboRoundedUpListsEachPartOnceAndTheRoundingSoItAddsUpToTheTotal()
    {
        await using var till = await SignedIn.StartAsync("copy-rounding");
        await using var bridge = Bridge(till);
        var shell = await ShellAsync(till, bridge, async auth =>
        {
            var (bucket, path) = ((await auth.Sessions.BrandAsync()).DataBucket, "users/own-1/locations/loc-1/settings.json");
            var settings = JsonNode.Parse(await auth.Storage.DownloadTextAsync(bucket, path))!;
            settings["payOptions"]!["cashRounding"] = new JsonObject { ["step"] = 5 };
            await auth.Storage.PutBytesAsync(bucket, path, Encoding.UTF8.GetBytes(settings.ToJsonString()));
        });
        var ctl = shell.Session.Controller;
        ctl.AddComboLine(ctl.MenuItem("it-lunch")!, new Dictionary<string, string> { ["main"] = "it-croissant" });
        ctl.OpenItemOptions(ctl.MenuItem("it-soup")!);
        var host = await PayingAsync(shell);
        await host.ConfirmAsync(new PayChoice(33, "cash", null, null, 785));
        Assert.Equal(785, Assert.IsType<PaymentProgress.Done>(host.State.Value.Progress).Total);

        var copy = await CopyAsync(shell, bridge);
        Assert.Single(Regex.Matches(copy, "Круассан"));
        Assert.Matches(@"Чаевые\s+33\s*\nОкругление\s+\+2\s*\nИТОГО\s+785", copy);
    }

    /// <summary>A soup (320) paid by card rounded up to 400 in favour of a fund: the copy lists the donation, so 320 + 80
    /// make its total of 400.</summary>
    [AvaloniaFact]
    public async Task ACopyOfACardSaleRoundedUpForAFundListsTheDonationSoItAddsUpToTheTotal()
    {
        await using var till = await SignedIn.StartAsync("copy-donation");
        await using var bridge = Bridge(till);
        var shell = await ShellAsync(till, bridge);
        shell.Session.Controller.OpenItemOptions(shell.Session.Controller.MenuItem("it-soup")!);
        var host = await PayingAsync(shell);
        await host.ConfirmAsync(new PayChoice(0, "card", null, null, null, new PosPayExtras(80, null, null)));
        Assert.Equal(400, Assert.IsType<PaymentProgress.Done>(host.State.Value.Progress).Total);
        Assert.Matches(@"\s320\s*\n.+\nПожертвование\s+80\s*\nИТОГО\s+400", await CopyAsync(shell, bridge));
    }

    /// <summary>The receipt's and the delivery slip's templates say «Спрашивать каждый раз»: the copy and the slip show the
    /// printer pick first, and closed, it prints nothing and tells nothing; a printer picked, the copy prints there.</summary>
    [AvaloniaFact]
    public async Task ACopyAndADeliverySlipSetToAskShowThePickFirstAndPrintWherePickedOrNothingWhenItIsClosed()
    {
        await using var till = await SignedIn.StartAsync("copy-ask");
        await using var bridge = Bridge(till);
        var shell = await ShellAsync(till, bridge);
        shell.Session.Controller.OpenItemOptions(shell.Session.Controller.MenuItem("it-soup")!);
        await (await PayingAsync(shell)).ConfirmAsync(new PayChoice(0, "cash", null, null, 320));
        foreach (var kind in new[] { "pos.receipt", "delivery.slip" })
        {
            var docs = PosPrintDocsModels.For(shell.Session, () => Task.FromResult(true));
            docs.Open(kind);
            docs.SetPrinter(PrecheckShellTests.Ask);
            await docs.SaveAsync();
        }
        var receipts = shell.Models.Receipts;
        await receipts.LoadAsync();
        var sale = Assert.Single(receipts.State.Value.Receipts!, r => r.Type == "sale");
        var slip = new Garvora.Core.Models.OrderSummary { OrderId = "o-dl-5", OrderNumber = 5, LocationId = "loc-1", OrderType = "delivery", ItemIds = ["it-soup"] };
        shell.Session.Flash.Value = null;
        foreach (var print in new Func<Task>[] { () => receipts.PrintCopyAsync(sale), () => PosPaperDocs.DeliverySlipAsync(shell.Session, slip) })
        {
            var printing = print();
            (await PrecheckShellTests.PickAsync(till)).RequestClose(false);
            await printing;
        }
        Assert.False(Directory.Exists(Path.Combine(bridge.DataDir, "prints")));
        Assert.Null(shell.Session.Flash.Value);

        var picked = receipts.PrintCopyAsync(sale);
        await PrecheckShellTests.PickAsync(till);
        Tap(till.Window!, "pos-printer-pick-printer-kitchen");
        await picked;
        Assert.EndsWith("-printer-kitchen.txt", Assert.Single(Directory.GetFiles(Path.Combine(bridge.DataDir, "prints"))));
    }

    /// <summary>Стол 3 with a 10 % service charge: soup ×2 and an espresso (790) saved and kept open, then 10 % off the
    /// check. Paying saves the discount first, so the pay sheet asks the screen's 782.10 (790 − 79 + 71.10); the register
    /// receipt's lines (the discount spread over them, the charge a line of its own) and the copy's lines add up to it, as
    /// the register receipt of a delivery order paid from the online orders does with its fee.</summary>
    [AvaloniaFact]
    public async Task ABillWithACheckDiscountAndAServiceChargeIsPaidAsTheScreenShowsAndItsPapersAddUpToTheTotal()
    {
        await using var till = await SignedIn.StartAsync("copy-service");
        await using var bridge = Bridge(till);
        var shell = await ShellAsync(till, bridge);
        var ctl = shell.Session.Controller;
        ctl.SelectTable(new Garvora.Orders.Hall.TableCode("t-3", "Стол 3", "loc-1", true, "percentage", 10));
        ctl.OpenItemOptions(ctl.MenuItem("it-soup")!);
        ctl.OpenItemOptions(ctl.MenuItem("it-soup")!);
        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);
        Assert.NotNull(await ctl.SaveAsync(default, sendKitchen: true, keepOpen: true));
        await ctl.ApplyCheckDiscountAsync(new Garvora.Pos.Taking.PosCheckDiscountRule { Type = Garvora.Pos.Taking.PosCheckDiscount.Percent, Value = 10 });
        Assert.Equal(782.10, ctl.Taking.Value.Total);
        var host = await PayingAsync(shell);
        Assert.Equal(782.10, host.State.Value.Paying!.Order.TotalAmount);
        await host.ConfirmAsync(new PayChoice(0, "cash", null, null, 782.10));
        Assert.Equal(782.10, Assert.IsType<PaymentProgress.Done>(host.State.Value.Progress).Total);
        var fiscal = JsonNode.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(bridge.DataDir, "fiscal")))))!;
        Assert.Equal(782.10, Math.Round(fiscal["items"]!.AsArray().Sum(i => (double)i!["sum"]!), 2));

        Assert.Matches(@"Сумма\s+790\s*\nСкидка\s+-79\s*\nОбслуживание\s+71.10\s*\nИТОГО\s+782.10", await CopyAsync(shell, bridge));

        // A delivery order paid as it is handed over (from the online orders): its register receipt has the fee as a line.
        Assert.True(ctl.StartDeliveryTicket(null, null));
        ctl.SetDeliveryDetails("Ирина", "+79005550613", "Садовая ул., 20", "", "cash", "100", true);
        ctl.OpenItemOptions(ctl.MenuItem("it-soup")!);
        var delivery = (await ctl.SaveAsync(default, sendKitchen: true, keepOpen: false))!;
        await UntilAsync(() => ctl.OpenBills(null).Any(o => o.OrderId == delivery.OrderId), "заказ не в списке");
        shell.Checkout!.HandOverAfterPay(delivery.OrderId, "");
        await UntilAsync(() => host.State.Value.Paying is not null, "оплата не открылась");
        await host.ConfirmAsync(new PayChoice(0, "cash", null, null, 420));
        var items = JsonNode.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(bridge.DataDir, "fiscal")).Max()!))!["items"]!.AsArray();
        Assert.Equal((420d, "Доставка"), (items.Sum(i => (double)i!["sum"]!), (string?)items[^1]!["name"]));
    }
}
