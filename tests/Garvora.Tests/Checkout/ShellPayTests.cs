using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Garvora.Auth;
using Garvora.BridgeStandIn;
using Garvora.Orders.Pay;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Session;
using Garvora.Pos.Money;
using Xunit;
using static Garvora.Tests.Checkout.SheetUi;

namespace Garvora.Tests.Checkout;

/// <summary>Payment as the till joins it: the shell's checkout opens the pay sheet over the ticket, against the cloud
/// and bridge stand-ins on free loopback ports.</summary>
public sealed class ShellPayTests
{
    /// <summary>Смена открыта, мост спарен, в чеке оболочки — эспрессо.</summary>
    private static async Task<(SignedIn Till, BridgeStandIn.BridgeStandIn Bridge, AuthServices Auth, PosShell Shell)> EspressoAsync(string name)
    {
        var till = await SignedIn.StartAsync(name);
        var bridge = new BridgeStandIn.BridgeStandIn(new BridgeOptions { Port = 0, DataDir = Path.Combine(till.Dir, "bridge") });
        await bridge.StartAsync();
        var auth = await till.SignInAsync();
        await new CashShiftApi(auth.Http, async ct => (await auth.Sessions.BrandAsync(ct)).ApiBase,
            ct => auth.Sessions.CurrentIdTokenAsync(ct)).OpenAsync("loc-1", 5000, null, null, default);
        var shell = await till.ShellAsync();
        await shell.Session.Bridge.StartPairAsync("127.0.0.1", bridge.Port, bridge.Pin);
        await shell.Session.Bridge.ConfirmAsync(true);
        var ctl = shell.Session.Controller;
        await UntilAsync(() => ctl.MenuItem("it-espresso") is not null, "меню не загружено");
        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);
        return (till, bridge, auth, shell);
    }

    [AvaloniaFact]
    public async Task CashFromThePaySheetGivesChangeClosesTheOrderAndPrintsItsFiscalReceipt()
    {
        var t = await EspressoAsync("pay");
        await using var till = t.Till;
        await using var bridge = t.Bridge;
        var (auth, shell) = (t.Auth, t.Shell);

        shell.Checkout!.Checkout();
        var sheet = await UntilAsync(() => Sheet<PaymentView>(till.Window!), "лист оплаты не открылся");
        Part<TextBox>(sheet, "payment-cash-received").Text = "200";
        await UntilAsync(() => Part<Button>(sheet, "payment-confirm").IsEnabled, "оплата не готова");
        Tap(sheet, "payment-confirm");

        var host = ((PosCheckout)shell.Checkout).Host;
        var done = await UntilAsync(() => host.State.Value.Progress as PaymentProgress.Done, "оплата не прошла");
        Assert.Equal("cash", done.Method);
        Assert.Equal(50, host.State.Value.ResultChange);
        Assert.Equal(150, (await UntilAsync(() => shell.Models.TipAfter.State.Value.Target, "чаевые не предложены")).Subtotal);
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", await auth.Sessions.CurrentIdTokenAsync());
        var orders = await http.GetFromJsonAsync<JsonArray>(till.Url + "/api/orders?locationId=loc-1&status=all");
        Assert.Equal("paid", (string?)Assert.Single(orders!)!["status"]);
        var receipt = JsonNode.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(bridge.DataDir, "fiscal")))))!;
        Assert.Equal(150, (double?)receipt["total"]);
    }

    [AvaloniaFact]
    public async Task CardChosenBeforeTheSheetIsChargedAtTheBridgeTerminalAndClosesTheOrder()
    {
        var t = await EspressoAsync("pay-card");
        await using var till = t.Till;
        await using var bridge = t.Bridge;
        var (auth, shell) = (t.Auth, t.Shell);

        shell.Checkout!.CheckoutWith("card");
        var sheet = await UntilAsync(() => Sheet<PaymentView>(till.Window!), "лист оплаты не открылся");
        await UntilAsync(() => Part<Button>(sheet, "payment-confirm").IsEnabled, "оплата не готова");
        Tap(sheet, "payment-confirm");

        var host = ((PosCheckout)shell.Checkout).Host;
        var done = await UntilAsync(() => host.State.Value.Progress as PaymentProgress.Done, "оплата не прошла");
        Assert.Equal("card", done.Method);
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", await auth.Sessions.CurrentIdTokenAsync());
        var order = Assert.Single((await http.GetFromJsonAsync<JsonArray>(till.Url + "/api/orders?locationId=loc-1&status=all"))!)!;
        Assert.Equal("paid", (string?)order["status"]);
        Assert.Equal("card", (string?)order["payments"]![0]!["method"]);
    }

    [AvaloniaFact]
    public async Task DebtOverTheLocationsLimitAsksThenNeedsAManagerForACashier()
    {
        var t = await EspressoAsync("pay-debt");
        await using var till = t.Till;
        await using var bridge = t.Bridge;
        var shell = t.Shell;
        var settings = Path.Combine(till.Dir, "cloud", "buckets", "garvora-data", "users", "own-1", "locations", "loc-1", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(settings)!);
        File.WriteAllText(settings, """{"debt":{"limitMinor":10000}}""");

        shell.Checkout!.CheckoutWith("debt");
        var sheet = await UntilAsync(() => Sheet<PaymentView>(till.Window!), "лист оплаты не открылся");
        Part<TextBox>(sheet, "payment-debt-new-phone").Text = "79001234567";
        Tap(sheet, "payment-debt-create");
        await UntilAsync(() => Part<Button>(sheet, "payment-debt-confirm").IsEnabled, "долг не готов");
        Assert.Contains(sheet.GetVisualDescendants(), c => AutomationProperties.GetAutomationId(c) == "payment-debt-limit");
        Tap(sheet, "payment-debt-confirm");
        await UntilAsync(() => sheet.GetVisualDescendants().Any(c => AutomationProperties.GetAutomationId(c) == "payment-debt-override"), "не спросили");
        Tap(sheet, "payment-debt-override");

        var host = ((PosCheckout)shell.Checkout).Host;
        await UntilAsync(() => host.State.Value.Debt.Error, "долг сверх лимита прошёл без менеджера");
        Assert.Null(host.State.Value.Progress);
    }
}
