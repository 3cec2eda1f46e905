using System.Text.Json.Nodes;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Garvora.BridgeStandIn;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Session;
using Garvora.Pos.Money;
using Garvora.Pos.Host;
using Xunit;
using static Garvora.Tests.Checkout.SheetUi;

namespace Garvora.Tests.Hall;

/// <summary>Open bills and online orders as the shell opens them: their paper comes out of the bridge stand-in, an
/// online order's refund is recorded at the cloud stand-in.</summary>
public sealed class HallPaperShellTests
{
    /// <summary>A signed-in till with the given orders at the stand-in, its shell open at loc-1 and the bridge paired.</summary>
    private static async Task<(SignedIn Till, BridgeStandIn.BridgeStandIn Bridge, PosShell Shell)> OpenAsync(string name, params JsonObject[] orders)
    {
        // The till comes up first because the bridge keeps its data in a folder under the till's
        // directory.
        var till = await SignedIn.StartAsync(name);
        var bridge = new BridgeStandIn.BridgeStandIn(new BridgeOptions { Port = 0, DataDir = Path.Combine(till.Dir, "bridge") });
        await bridge.StartAsync();
        await till.SignInAsync();
        foreach (var o in orders)
        {
            // PutOrder writes a base order file and returns its path. The order's own id, status
            // and optional table are fed into it, so a missing tableCode passes null.
            var path = HallJobsTests.PutOrder(till, (string)o["orderId"]!, (string)o["status"]!, table: (string?)o["tableCode"]);
            // The stored file is read back so that every field of the given object can be laid
            // over it, keeping base fields the test does not set.
            var stored = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
            // DeepClone is needed because a System.Text.Json node can have only one parent, and
            // each value v still belongs to the test's object o.
            foreach (var (k, v) in o) stored[k] = v?.DeepClone();
            // Orders are written before the shell opens, so its first load already sees them.
            File.WriteAllText(path, stored.ToJsonString());
        }
        // Pairing needs a session on the shell, so it waits until the order screen has picked its
        // location.
        var shell = await till.ShellAsync();
        await UntilAsync(() => shell.Session.Controller.Taking.Value.Location is not null, "нет точки у экрана заказа");
        await shell.Session.Bridge.StartPairAsync("127.0.0.1", bridge.Port, bridge.Pin).WaitAsync(TimeSpan.FromSeconds(5));
        // ConfirmAsync(true) completes the pairing that StartPairAsync began, again capped at 5 s.
        await shell.Session.Bridge.ConfirmAsync(true).WaitAsync(TimeSpan.FromSeconds(5));
        return (till, bridge, shell);
    }

    /// <summary>
    /// Returns an empty array while the prints folder does not exist yet, so polling before the
    /// first print does not throw.
    /// </summary>
    private static string[] Prints(BridgeStandIn.BridgeStandIn bridge) =>
        Directory.Exists(Path.Combine(bridge.DataDir, "prints")) ? Directory.GetFiles(Path.Combine(bridge.DataDir, "prints")).Order().ToArray() : [];

    /// <summary>
    /// Only Button controls are searched, so an automation id on any other control type does not
    /// count as shown.
    /// </summary>
    private static bool Shows(Control sheet, string id) =>
        sheet.GetVisualDescendants().OfType<Button>().Any(b => AutomationProperties.GetAutomationId(b) == id);

    [AvaloniaFact]
    public async Task OpenBillsListPrintsEveryOpenBillOfTheLocationWithTheirTotal()
    {
        // Two open bills and one paid bill are seeded. The printed list must hold the two open
        // ones, count 2 and total 300 + 150 = 450.
        var t = await OpenAsync("open-bills-print",
            new JsonObject { ["orderId"] = "o-1", ["status"] = "open", ["tableCode"] = "t-1", ["orderNumber"] = 11, ["totalAmount"] = 300 },
            new JsonObject { ["orderId"] = "o-2", ["status"] = "open", ["tableCode"] = "t-2", ["orderNumber"] = 12, ["totalAmount"] = 150 },
            new JsonObject { ["orderId"] = "o-3", ["status"] = "paid", ["tableCode"] = "t-3", ["orderNumber"] = 13, ["totalAmount"] = 999 });
        await using var till = t.Till;
        await using var bridge = t.Bridge;

        // The list sheet loads the bills asynchronously. Waiting for o-2's button makes sure the
        // print runs on a loaded list.
        t.Shell.OpenOpenBills();
        var sheet = await UntilAsync(() => Sheet<OpenBillsView>(till.Window!), "лист открытых счетов не открылся");
        await UntilAsync(() => Shows(sheet, "pos-open-bill-o-2"), "счета не загружены");
        Tap(sheet, "pos-open-bills-print");
        // SingleOrDefault gives null until a print exists and throws if more than one does, so
        // this also checks that exactly one paper came out.
        var paper = File.ReadAllText(await UntilAsync(() => Prints(bridge).SingleOrDefault(), "мост ничего не напечатал"));
        Assert.Contains("#11", paper);
        Assert.Contains("#12", paper);
        // o-3 has status "paid", so bill #13 and its 999 must stay off the list.
        Assert.DoesNotContain("#13", paper);
        Assert.Contains("(2)", paper);
        Assert.Contains("450", paper);
    }

    [AvaloniaFact]
    public async Task UnpaidPickupHandedOverIsPaidAndMarkedHandedOverAtTheStandIn()
    {
        // An accepted, unpaid pickup order of 150 with one espresso line. Handing it over must
        // take payment first.
        var t = await OpenAsync("online-handover", new JsonObject
        {
            ["orderId"] = "web-8", ["status"] = "accepted", ["orderNumber"] = 78, ["orderType"] = "pickup", ["totalAmount"] = 150,
            ["itemIds"] = new JsonArray("it-espresso"),
            ["lines"] = new JsonArray(new JsonObject { ["lineId"] = "l-1", ["itemId"] = "it-espresso", ["name"] = "Эспрессо", ["quantity"] = 1, ["itemPrice"] = 150, ["lineTotal"] = 150 }),
        });
        await using var till = t.Till;
        await using var bridge = t.Bridge;
        // The bridge offer, 4 s after sign-in, closes itself once the bridge is paired, and with it a sheet opened on it.
        for (var i = 0; i < 500 && Taking.ShellTakingTests.Find(t.Shell, "pos-bridge-install-later") is null; i++) { await Task.Delay(10); Avalonia.Threading.Dispatcher.UIThread.RunJobs(); }
        // Waits until no sheet is open. Otherwise the offer closing on pairing would also close
        // the online-orders sheet opened next.
        await UntilAsync(() => t.Shell.HasSheets ? null : t.Shell, "предложение моста не закрылось");
        t.Shell.OpenOnlineOrders(false);
        var sheet = await UntilAsync(() => Sheet<OnlineOrdersView>(till.Window!), "лист онлайн-заказов не открылся");
        await UntilAsync(() => Shows(sheet, "online-handover-web-8"), "нет выдачи");
        Tap(sheet, "online-handover-web-8");
        // Handing over an unpaid order opens checkout. The cast reaches the checkout host so the
        // payment can be confirmed directly.
        var host = ((PosCheckout)t.Shell.Checkout!).Host;
        await UntilAsync(() => host.State.Value.Paying is not null, "оплата не открылась");
        // Confirms one cash payment of the full 150.
        await host.ConfirmAsync(new PayChoice(0, "cash", null, null, 150));
        var stored = Path.Combine(till.Dir, "cloud", "buckets", "garvora-orders", "orders", "loc-1", "web-8.json");
        // The stored JSON is compact, so the check looks for the field with no spaces around the
        // colon.
        await UntilAsync(() => File.ReadAllText(stored).Contains("\"handedOver\":true"), "заказ не отмечен выданным");
        // Its fiscal receipt lists the order's lines as the cloud holds them.
        var fiscal = Path.Combine(bridge.DataDir, "fiscal");
        // Takes the first fiscal file once the folder exists. Only one sale happens in this test.
        var receipt = await UntilAsync(() => Directory.Exists(fiscal) ? Directory.GetFiles(fiscal).FirstOrDefault() : null, "нет чека ККТ");
        var item = Assert.Single(JsonNode.Parse(File.ReadAllText(receipt))!["items"]!.AsArray())!;
        // The receipt's single item must carry the order line's name, quantity 1, price 150 and
        // sum 150.
        Assert.Equal(("Эспрессо", 1d, 150d, 150d), ((string?)item["name"], (double?)item["qty"], (double?)item["price"], (double?)item["sum"]));
    }

    [AvaloniaFact]
    public async Task OnlineOrderPrintsItsOrderAndDeliverySlipAndItsRefundIsRecordedAtTheStandIn()
    {
        // web-7 has a customer name and an items list. web-9 has a phone, an address and quantity
        // 2. own-1 is the till's own dine-in bill.
        var t = await OpenAsync("online-paper", new JsonObject
        {
            ["orderId"] = "web-7", ["status"] = "paid", ["orderNumber"] = 77, ["orderType"] = "delivery", ["frontDomain"] = "shop.example.test",
            ["totalAmount"] = 150, ["itemIds"] = new JsonArray("it-espresso"),
            ["items"] = new JsonArray(new JsonObject { ["itemId"] = "it-espresso", ["itemName"] = "Эспрессо", ["quantity"] = 1, ["totalPrice"] = 150 }),
            ["customerName"] = "Ирина",
        }, new JsonObject
        {
            ["orderId"] = "web-9", ["status"] = "paid", ["orderNumber"] = 79, ["orderType"] = "delivery", ["totalAmount"] = 300,
            ["itemIds"] = new JsonArray("it-espresso"), ["items"] = new JsonArray(new JsonObject { ["itemId"] = "it-espresso", ["quantity"] = 2 }),
            ["customer"] = new JsonObject { ["phone"] = "+79001112233" }, ["delivery"] = new JsonObject { ["address"] = "Садовая ул., 5" },
        }, new JsonObject { ["orderId"] = "own-1", ["status"] = "open", ["source"] = "pos", ["orderType"] = "dine-in", ["tableCode"] = "t-1" });
        await using var till = t.Till;
        await using var bridge = t.Bridge;
        var shell = t.Shell;

        shell.OpenOnlineOrders(false);
        var sheet = await UntilAsync(() => Sheet<OnlineOrdersView>(till.Window!), "лист онлайн-заказов не открылся");
        // Waiting for web-7's slip button makes sure the list has loaded before the assertions and
        // taps.
        await UntilAsync(() => Shows(sheet, "online-print-slip-web-7"), "нет печати листа доставки");
        // The till's own table bill is not an online order.
        Assert.DoesNotContain(sheet.GetVisualDescendants(), c => AutomationProperties.GetAutomationId(c) == "online-order-own-1");
        // Each print is tapped only after the previous one has landed, so Prints(bridge)[i] is the
        // i-th paper.
        Tap(sheet, "online-print-order-web-7");
        await UntilAsync(() => Prints(bridge).Length == 1, "заказ не напечатан");
        Tap(sheet, "online-print-slip-web-7");
        await UntilAsync(() => Prints(bridge).Length == 2, "лист доставки не напечатан");
        Assert.All(Prints(bridge), p => Assert.Contains("#77", File.ReadAllText(p)));
        // Index 1 is the delivery slip, which must carry the customer's name.
        Assert.Contains("Ирина", File.ReadAllText(Prints(bridge)[1]));
        // The slip tells the courier where and whom to call, and how many of each item.
        Tap(sheet, "online-print-slip-web-9");
        // The third paper is web-9's slip. It must show the quantity as "2 x", the phone and the
        // address.
        var slip = File.ReadAllText(await UntilAsync(() => Prints(bridge).Length == 3 ? Prints(bridge)[2] : null, "второй лист доставки не напечатан"));
        Assert.All(new[] { "2 x", "+79001112233", "Садовая ул., 5" }, s => Assert.Contains(s, slip));

        // A refund needs an open shift. The shift state is refreshed first, then a shift is
        // opened, each capped at 5 s.
        await shell.Models.Shift.RefreshAsync().WaitAsync(TimeSpan.FromSeconds(5));
        await shell.Models.Shift.OpenAsync(1000, null, null).WaitAsync(TimeSpan.FromSeconds(5));
        // The refund button is enabled only after the shift opens.
        await UntilAsync(() => Part<Button>(sheet, "online-refund-web-7").IsEnabled, "возврат недоступен");
        Tap(sheet, "online-refund-web-7");
        await UntilAsync(() => Sheet<ReceiptsView>(till.Window!), "лист чеков не открылся");
        var receipts = shell.Models.Receipts;
        // Tapping refund opens the receipts sheet with web-7's sale of 150 set as the refund
        // target.
        var sale = receipts.State.Value.RefundTarget!;
        Assert.Equal(("web-7", 150), (sale.OrderId, sale.Total));
        var refunding = receipts.ConfirmRefundAsync(new Dictionary<int, double> { [0] = 1 }, true, null, ReceiptPayMethod.Cash, null);
        foreach (var d in "1111") shell.Models.Operator.Digit(d);
        await shell.Models.Operator.SubmitAsync().WaitAsync(TimeSpan.FromSeconds(5));
        // Awaited only after the operator submits, with a 10 s cap.
        await refunding.WaitAsync(TimeSpan.FromSeconds(10));
        var stored = await shell.Session.Controller.LoadReceiptsAsync("loc-1", default);
        // The stored receipts must hold exactly one refund, and its total is the sale's 150
        // negated.
        Assert.Equal(-150, Assert.Single(stored, r => r.Type == "refund").Total);
    }
}
