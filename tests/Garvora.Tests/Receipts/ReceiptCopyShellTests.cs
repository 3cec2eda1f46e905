using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Avalonia.Headless.XUnit;
using Garvora.BridgeStandIn;
using Garvora.Orders.Pay;
using Garvora.Pos.App.Session;
using Garvora.Pos.Host;
using Xunit;
using static Garvora.Tests.Checkout.SheetUi;

namespace Garvora.Tests.Receipts;

/// <summary>The copy of a sale paid on the till's shell, against the cloud and bridge stand-ins on free loopback ports.</summary>
public sealed class ReceiptCopyShellTests
{
    /// <summary>A business lunch with a croissant (430) and a soup (320) paid in cash with a tip of 33 where cash is
    /// rounded to 5: the copy lists the croissant once, under its combo, and the rounding, so 430 + 320 + 33 + 2 make
    /// its total of 785.</summary>
    [AvaloniaFact]
    public async Task R1_ACopyOfACashSaleOfAComboRoundedUpListsEachPartOnceAndTheRoundingSoItAddsUpToTheTotal()
    {
        await using var till = await SignedIn.StartAsync("copy-rounding");
        await using var bridge = new BridgeStandIn.BridgeStandIn(new BridgeOptions { Port = 0, DataDir = Path.Combine(till.Dir, "bridge") });
        await bridge.StartAsync();
        var auth = await till.SignInAsync();
        var (bucket, path) = ((await auth.Sessions.BrandAsync()).DataBucket, "users/own-1/locations/loc-1/settings.json");
        var settings = JsonNode.Parse(await auth.Storage.DownloadTextAsync(bucket, path))!;
        settings["payOptions"]!["cashRounding"] = new JsonObject { ["step"] = 5 };
        await auth.Storage.PutBytesAsync(bucket, path, Encoding.UTF8.GetBytes(settings.ToJsonString()));
        var shell = await till.ShellAsync();
        await shell.Session.Bridge.StartPairAsync("127.0.0.1", bridge.Port, bridge.Pin);
        await shell.Session.Bridge.ConfirmAsync(true);
        var ctl = shell.Session.Controller;
        await UntilAsync(() => ctl.MenuItem("it-lunch") is not null, "меню не загружено");
        ctl.AddComboLine(ctl.MenuItem("it-lunch")!, new Dictionary<string, string> { ["main"] = "it-croissant" });
        ctl.OpenItemOptions(ctl.MenuItem("it-soup")!);
        shell.Checkout!.Checkout();
        var host = ((PosCheckout)shell.Checkout).Host;
        await UntilAsync(() => host.State.Value.Paying is not null, "оплата не открылась");
        await host.ConfirmAsync(new PayChoice(33, "cash", null, null, 785));
        Assert.Equal(785, Assert.IsType<PaymentProgress.Done>(host.State.Value.Progress).Total);

        var receipts = shell.Models.Receipts;
        await receipts.LoadAsync();
        await receipts.PrintCopyAsync(Assert.Single(receipts.State.Value.Receipts!, r => r.Type == "sale"));
        var copy = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(bridge.DataDir, "prints"))));
        Assert.Single(Regex.Matches(copy, "Круассан"));
        Assert.Matches(@"Чаевые\s+33\s*\nОкругление\s+\+2\s*\nИТОГО\s+785", copy);
    }

    /// <summary>Стол 3 with a 10 % service charge: soup ×2 and an espresso (790) saved and kept open, then 10 % off the
    /// check. Paying saves the discount first, so the pay sheet asks the screen's 782.10 (790 − 79 + 71.10); the register
    /// receipt's lines (the discount spread over them, the charge a line of its own) and the copy's lines add up to it, as
    /// the register receipt of a delivery order paid from the online orders does with its fee.</summary>
    [AvaloniaFact]
    public async Task R1_ABillWithACheckDiscountAndAServiceChargeIsPaidAsTheScreenShowsAndItsPapersAddUpToTheTotal()
    {
        await using var till = await SignedIn.StartAsync("copy-service");
        await using var bridge = new BridgeStandIn.BridgeStandIn(new BridgeOptions { Port = 0, DataDir = Path.Combine(till.Dir, "bridge") });
        await bridge.StartAsync();
        await till.SignInAsync();
        var shell = await till.ShellAsync();
        await shell.Session.Bridge.StartPairAsync("127.0.0.1", bridge.Port, bridge.Pin);
        await shell.Session.Bridge.ConfirmAsync(true);
        var ctl = shell.Session.Controller;
        await UntilAsync(() => ctl.MenuItem("it-soup") is not null, "меню не загружено");
        ctl.SelectTable(new Garvora.Orders.Hall.TableCode("t-3", "Стол 3", "loc-1", true, "percentage", 10));
        ctl.OpenItemOptions(ctl.MenuItem("it-soup")!);
        ctl.OpenItemOptions(ctl.MenuItem("it-soup")!);
        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);
        Assert.NotNull(await ctl.SaveAsync(default, sendKitchen: true, keepOpen: true));
        await ctl.ApplyCheckDiscountAsync(new Garvora.Pos.Taking.PosCheckDiscountRule { Type = Garvora.Pos.Taking.PosCheckDiscount.Percent, Value = 10 });
        Assert.Equal(782.10, ctl.Taking.Value.Total);
        shell.Checkout!.Checkout();
        var host = ((PosCheckout)shell.Checkout).Host;
        await UntilAsync(() => host.State.Value.Paying is not null, "оплата не открылась");
        Assert.Equal(782.10, host.State.Value.Paying!.Order.TotalAmount);
        await host.ConfirmAsync(new PayChoice(0, "cash", null, null, 782.10));
        Assert.Equal(782.10, Assert.IsType<PaymentProgress.Done>(host.State.Value.Progress).Total);
        var fiscal = JsonNode.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(bridge.DataDir, "fiscal")))))!;
        Assert.Equal(782.10, Math.Round(fiscal["items"]!.AsArray().Sum(i => (double)i!["sum"]!), 2));

        var receipts = shell.Models.Receipts;
        await receipts.LoadAsync();
        await receipts.PrintCopyAsync(Assert.Single(receipts.State.Value.Receipts!, r => r.Type == "sale"));
        Assert.Matches(@"Сумма\s+790\s*\nСкидка\s+-79\s*\nОбслуживание\s+71.10\s*\nИТОГО\s+782.10",
            File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(bridge.DataDir, "prints")))));

        // A delivery order paid as it is handed over (from the online orders): its register receipt has the fee as a line.
        Assert.True(ctl.StartDeliveryTicket(null, null));
        ctl.SetDeliveryDetails("Ирина", "+79005550613", "Садовая ул., 20", "", "cash", "100", true);
        ctl.OpenItemOptions(ctl.MenuItem("it-soup")!);
        var delivery = (await ctl.SaveAsync(default, sendKitchen: true, keepOpen: false))!;
        await UntilAsync(() => ctl.OpenBills(null).Any(o => o.OrderId == delivery.OrderId), "заказ не в списке");
        shell.Checkout.HandOverAfterPay(delivery.OrderId, "");
        await UntilAsync(() => host.State.Value.Paying is not null, "оплата не открылась");
        await host.ConfirmAsync(new PayChoice(0, "cash", null, null, 420));
        var items = JsonNode.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(bridge.DataDir, "fiscal")).Max()!))!["items"]!.AsArray();
        Assert.Equal((420d, "Доставка"), (items.Sum(i => (double)i!["sum"]!), (string?)items[^1]!["name"]));
    }
}
