using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garvora.Auth;
using Garvora.BridgeStandIn;
using Garvora.Orders.Pay;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.Card;
using Garvora.Pos.Host;
using Garvora.Pos;
using Garvora.Pos.Money;
using Xunit;
using static Garvora.Tests.Checkout.SheetUi;
using static Garvora.Tests.Taking.ShellTakingTests;

namespace Garvora.Tests.Checkout;

/// <summary>Payment as the till joins it: the shell's checkout opens the pay sheet over the ticket, against the cloud
/// and bridge stand-ins on free loopback ports.</summary>
public sealed class ShellPayTests
{
    /// <summary>Смена открыта, мост спарен (или нет), в чеке оболочки — эспрессо.</summary>
    private static async Task<(SignedIn Till, BridgeStandIn.BridgeStandIn Bridge, AuthServices Auth, PosShell Shell)> EspressoAsync(string name, bool pair = true, Func<SignedIn, Task>? before = null, bool decline = false, string email = "cashier@example.test", ShiftCashier? cashier = null)
    {
        var till = await SignedIn.StartAsync(name);
        var bridge = new BridgeStandIn.BridgeStandIn(new BridgeOptions { Port = 0, DataDir = Path.Combine(till.Dir, "bridge"), DeclineAll = decline });
        await bridge.StartAsync();
        var auth = await till.SignInAsync(email);
        await new CashShiftApi(auth.Http, async ct => (await auth.Sessions.BrandAsync(ct)).ApiBase,
            ct => auth.Sessions.CurrentIdTokenAsync(ct)).OpenAsync("loc-1", 5000, null, null, default, cashier);
        if (before is not null) await before(till);
        var shell = await till.ShellAsync();
        if (pair)
        {
            await shell.Session.Bridge.StartPairAsync("127.0.0.1", bridge.Port, bridge.Pin);
            await shell.Session.Bridge.ConfirmAsync(true);
        }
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
        var item = Assert.Single(receipt["items"]!.AsArray())!;
        Assert.Equal(("Эспрессо", 1d, 150d, 150d), ((string?)item["name"], (double?)item["qty"], (double?)item["price"], (double?)item["sum"]));

        // The sale's gift receipt names it by number and place, and a print with nothing ticked says what to do.
        await UntilAsync(() => Part<Button>(sheet, "pos-paid-gift-receipt").IsEnabled, "подарочного чека нет");
        Tap(sheet, "pos-paid-gift-receipt");
        await UntilAsync(() => till.Window!.GetVisualDescendants().OfType<TextBlock>().Any(b => b.Text == "Чек #1 · Кафе на Садовой"), "подарочный чек без продажи");
        Tap(till.Window!, "pos-gift-receipt-print");
        await UntilAsync(() => till.Window!.GetVisualDescendants().OfType<Garvora.UI.Controls.GarvoraDialog>().Single().GetVisualDescendants()
            .OfType<TextBlock>().Any(b => b.Text == "Отметьте, что попадёт на бумагу"), "печать без позиций промолчала");

        // Another sale, two days old without stored exchange days, its first line since refunded: a number typed in the
        // dialog opened for the first sale finds it, print stays on, and typed days lose the elapsed days once.
        var other = JsonNode.Parse("""{"op":"record","receipt":{"locationId":"loc-1","total":300,"currency":"RUB","items":[""" +
            """{"idx":0,"name":"Эспрессо","qty":1,"unitPrice":150,"lineTotal":150},{"idx":1,"name":"Круассан","qty":1,"unitPrice":150,"lineTotal":150}]}}""")!;
        other["receipt"]!["createdAt"] = DateTimeOffset.UtcNow.AddDays(-2).ToString("O");
        var sold = (await till.Staff(auth).PostAsync("/receipts", other, default))!;
        await till.Staff(auth).PostAsync("/receipts", JsonNode.Parse($$"""{"op":"refund","locationId":"loc-1","saleId":"{{sold["id"]}}","payMethod":"cash","items":[{"idx":0,"qty":1}]}"""), default);
        var pick = Part<TextBox>(till.Window!, "pos-gift-receipt-pick");
        pick.Text = sold["number"]!.ToString();
        // With the till's keyboard shortcuts off, Enter in the field searches instead of confirming the dialog.
        shell.Session.Prefs.KeyboardShortcutsChoice = false;
        pick.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        await UntilAsync(() => till.Window!.GetVisualDescendants().OfType<TextBlock>().Any(b => b.Text == $"Чек #{sold["number"]} · Кафе на Садовой"), "набранный номер не найден");
        Assert.Equal("Печать", till.Window!.GetVisualDescendants().OfType<Garvora.UI.Controls.GarvoraDialog>().Single().PrimaryText);
        var days = Part<TextBox>(till.Window!, "pos-gift-receipt-days");
        days.Text = "14";
        for (var i = 0; i < 5; i++) Dispatcher.UIThread.RunJobs();
        // 14 less today and the two days before (a day either way for the till's zone against UTC).
        Assert.InRange(int.Parse(days.Text!), 10, 12);
    }

    /// <summary>A cashier signed in by PIN on the manager's till pays on his own shift, part by gift card, then wholly by
    /// gift card and wholly from a corporate account: each payment carries his shift and names him, and so does each copy.</summary>
    [AvaloniaFact]
    public async Task ASaleByTheCashierSignedInByPinIsRecordedUnderHim()
    {
        var t = await EspressoAsync("pay-pin", email: "manager@example.test", cashier: new("st-2", "Борис Котов"));
        await using var till = t.Till;
        await using var bridge = t.Bridge;
        var ops = t.Shell.Models.Operator;
        ops.OpenSwitch();
        foreach (var d in "2222") ops.Digit(d);
        await ops.SubmitAsync();
        var gift = await new StoredValueSale(till.Staff(t.Auth)).SellGiftCardAsync("loc-1", 250, "cash", null, "gc_pin", default);
        var prints = Path.Combine(bridge.DataDir, "prints");
        async Task<string> CopyAsync(int n)
        {
            await UntilAsync(() => Find(t.Shell, "payment-done-reprint") is { IsEnabled: true }, "оплата не записана");
            await TapAsync(t.Shell, "payment-done-reprint");
            return await UntilAsync(() => Directory.Exists(prints) && Directory.GetFiles(prints) is { } f && f.Length == n
                && File.ReadAllText(f.Max()!) is { Length: > 0 } text ? text : null, "копия не напечатана");
        }

        t.Shell.Checkout!.Checkout();
        var sheet = await UntilAsync(() => Sheet<PaymentView>(till.Window!), "лист оплаты не открылся");
        var host = ((PosCheckout)t.Shell.Checkout).Host;
        await host.GiftCardLookupAsync(gift.Code, 0);
        await host.GiftCardApplyAsync(100, 0);
        (await UntilAsync(() => Find(t.Shell, "payment-cash-received") as TextBox, "поля наличных нет")).Text = "50";
        await UntilAsync(() => Find(t.Shell, "payment-confirm") is Button { IsEnabled: true }, "оплата не готова");
        Tap(sheet, "payment-confirm");
        Assert.Contains("Кассир: Борис Котов", await CopyAsync(1));
        // The card or the account that covers the whole bill closes the sale itself.
        Func<Task>[] wholly = [
            async () => { await host.GiftCardLookupAsync(gift.Code, 0); await host.GiftCardApplyAsync(150, 0); },
            async () => { await host.CorporateLookupAsync("CORP001", 0); await host.CorporateApplyAsync(150, 0); }];
        for (var i = 0; i < wholly.Length; i++)
        {
            await TapAsync(t.Shell, "payment-to-tables");
            t.Shell.Session.Controller.OpenItemOptions(t.Shell.Session.Controller.MenuItem("it-espresso")!);
            t.Shell.Checkout.Checkout();
            await UntilAsync(() => host.State.Value.Paying is not null && Find(t.Shell, "payment-confirm") is not null, "лист оплаты не открылся");
            await wholly[i]();
            Assert.Contains("Кассир: Борис Котов", await CopyAsync(i + 2));
        }
        var shift = Assert.Single(await host.LoadOpenShiftsAsync("loc-1"));
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", await t.Auth.Sessions.CurrentIdTokenAsync());
        var orders = (await http.GetFromJsonAsync<JsonArray>(till.Url + "/api/orders?locationId=loc-1&status=all"))!;
        Assert.Equal(["cash", "corporate", "giftcard", "giftcard"], orders.SelectMany(o => o!["payments"]!.AsArray()).Select(p => (string?)p!["method"]).Order());
        Assert.All(orders.SelectMany(o => o!["payments"]!.AsArray()), p => Assert.Equal(("st-2", shift.Id), ((string?)p!["staff"], (string?)p["shiftId"])));
    }

    /// <summary>The register refuses the receipt (one is left open): the paid sale waits on the fiscal error sheet,
    /// which cancels the open receipt and prints this one.</summary>
    [AvaloniaFact]
    public async Task AReceiptTheRegisterRefusedIsPrintedAgainFromTheFiscalErrorSheet()
    {
        var t = await EspressoAsync("pay-fiscal");
        await using var till = t.Till;
        await using var bridge = t.Bridge;
        var shell = t.Shell;
        File.WriteAllText(Path.Combine(bridge.DataDir, "receipt-open"), "");

        shell.Checkout!.Checkout();
        var sheet = await UntilAsync(() => Sheet<PaymentView>(till.Window!), "лист оплаты не открылся");
        Part<TextBox>(sheet, "payment-cash-received").Text = "200";
        await UntilAsync(() => Part<Button>(sheet, "payment-confirm").IsEnabled, "оплата не готова");
        Tap(sheet, "payment-confirm");
        var done = await UntilAsync(() => ((PosCheckout)shell.Checkout).Host.State.Value.Progress as PaymentProgress.Done, "оплата не прошла");
        Assert.False(done.FiscalOk);

        var fix = await UntilAsync(() => Sheet<FiscalErrorView>(till.Window!), "экран сбоя чека не открылся");
        Tap(fix, "pos-fiscal-error-cancel-retry");
        await UntilAsync(() => till.Window!.GetVisualDescendants().Any(c => AutomationProperties.GetAutomationId(c) == "pos-fiscal-error-cancel-confirm-ok"), "отмену чека не спросили");
        Tap(till.Window!, "pos-fiscal-error-cancel-confirm-ok");
        await UntilAsync(() => shell.Session.FiscalSales.Latest is null, "чек не пробит");
        var receipt = JsonNode.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(bridge.DataDir, "fiscal")))))!;
        Assert.Equal(150, (double?)receipt["total"]);
        // The paid panel behind the sheet no longer says the receipt is missing.
        await UntilAsync(() => sheet.GetVisualDescendants().Any(c => AutomationProperties.GetAutomationId(c) == "payment-fiscal-ok"), "лист оплаты всё ещё без чека");
    }

    /// <summary>The receipt is printed while the cloud is down: the pay sheet asks before another method or a refund
    /// receipt, and the refund receipt takes the printed one back.</summary>
    [AvaloniaFact]
    public async Task AReceiptPrintedWhileTheCloudIsDownIsTakenBackAfterTheSheetsQuestion()
    {
        var t = await EspressoAsync("pay-fiscal-first");
        await using var till = t.Till;
        await using var bridge = t.Bridge;
        var shell = t.Shell;
        shell.Checkout!.Checkout();
        var sheet = await UntilAsync(() => Sheet<PaymentView>(till.Window!), "лист оплаты не открылся");
        Part<TextBox>(sheet, "payment-cash-received").Text = "150";
        await UntilAsync(() => Part<Button>(sheet, "payment-confirm").IsEnabled, "оплата не готова");
        await till.StopCloudAsync();
        Tap(sheet, "payment-confirm");
        var host = ((PosCheckout)shell.Checkout).Host;
        await UntilAsync(() => host.State.Value.FiscalFirst, "оплата не ждёт доведения");

        Tap(sheet, "pos-fiscal-first-other");
        Tap(sheet, "pos-fiscal-first-other-no");
        Tap(sheet, "pos-fiscal-first-refund");
        Tap(sheet, "pos-fiscal-first-refund-yes");
        await UntilAsync(() => host.State.Value.FiscalFirst is null, "чек не возвращён");
        var receipts = Directory.GetFiles(Path.Combine(bridge.DataDir, "fiscal")).Order().ToList();
        Assert.Equal("refund", (string?)JsonNode.Parse(File.ReadAllText(receipts[1]))!["type"]);
    }

    [AvaloniaFact]
    public async Task CustomerScreenFollowsTheSaleFromTicketToAmountToPayToThanks()
    {
        var t = await EspressoAsync("pay-screen", before: async till =>
        {
            var auth = till.Auth;
            var (bucket, path) = ((await auth.Sessions.BrandAsync()).DataBucket, "users/own-1/locations/loc-1/pos-settings.json");
            var settings = JsonNode.Parse(await auth.Storage.DownloadTextAsync(bucket, path))!;
            settings["customerScreen"] = JsonNode.Parse("""{"default":{"enabled":true,"thanks":{"on":true,"seconds":60}}}""");
            await auth.Storage.PutBytesAsync(bucket, path, System.Text.Encoding.UTF8.GetBytes(settings.ToJsonString()));
        });
        await using var till = t.Till;
        await using var bridge = t.Bridge;
        var screen = till.Window!.CustomerScreen!;

        var ticket = await UntilAsync(() => screen.Picture is { Phase: "ticket" } p ? p : null, "чек не на экране покупателя");
        Assert.Contains(ticket.View.Lines, l => l.Contains("Эспрессо"));
        t.Shell.Checkout!.Checkout();
        var sheet = await UntilAsync(() => Sheet<PaymentView>(till.Window!), "лист оплаты не открылся");
        var pay = await UntilAsync(() => screen.Picture is { Phase: "payment" } p ? p : null, "к оплате не на экране покупателя");
        Assert.Contains(pay.View.Lines, l => l.StartsWith("К оплате\t") && l.Contains("150"));
        Part<TextBox>(sheet, "payment-cash-received").Text = "200";
        await UntilAsync(() => Part<Button>(sheet, "payment-confirm").IsEnabled, "оплата не готова");
        Tap(sheet, "payment-confirm");
        await UntilAsync(() => screen.Picture.Phase == "thanks", "после оплаты нет благодарности");
    }

    [AvaloniaFact]
    public async Task PayingABillOpenedFromOpenBillsStartsANewTicket()
    {
        var t = await EspressoAsync("pay-bill");
        await using var till = t.Till;
        await using var bridge = t.Bridge;
        var (ctl, checkout) = (t.Shell.Session.Controller, (PosCheckout)t.Shell.Checkout!);
        // Parked, then opened again as Open bills opens it.
        ctl.StartAddItems((await ctl.SaveAsync(default, sendKitchen: false, keepOpen: false))!);
        await UntilAsync(() => ctl.Taking.Value.SentLines.Count == 1, "строки счёта не загрузились");

        checkout.Checkout();
        var sheet = await UntilAsync(() => Sheet<PaymentView>(till.Window!), "лист оплаты не открылся");
        Part<TextBox>(sheet, "payment-cash-received").Text = "150";
        await UntilAsync(() => Part<Button>(sheet, "payment-confirm").IsEnabled, "оплата не готова");
        Tap(sheet, "payment-confirm");
        await UntilAsync(() => checkout.Host.State.Value.Progress is PaymentProgress.Done, "оплата не прошла");
        Tap(sheet, "payment-to-tables");

        await UntilAsync(() => ctl.Taking.Value.TargetOrder is null, "чек остался на оплаченном заказе");
        // The parked espresso reaches the kitchen with its payment.
        Assert.Contains("1 x Эспрессо", File.ReadAllText(Path.Combine(till.Dir, "cloud", "kitchen-print", "tickets.txt")));
    }

    [AvaloniaFact]
    public async Task AnEqualShareAndABillPaidByQrEndWithTheShiftAndAFiscalReceipt()
    {
        var t = await EspressoAsync("pay-share", email: "manager@example.test", cashier: new("st-2", "Борис Котов"));
        await using var till = t.Till;
        await using var bridge = t.Bridge;
        var (shell, auth) = (t.Shell, t.Auth);
        var ctl = shell.Session.Controller;
        var order = (await ctl.SaveAsync(default, sendKitchen: false, keepOpen: false))!;
        ctl.StartAddItems(order);
        await UntilAsync(() => ctl.Taking.Value.AllLines.Any(), "строки счёта не загружены");

        var texts = EqualSplitTexts.ForLocale("ru");
        var split = new PosEqualSplitPay(shell.Session, shell.Models.Card, shell.Models.Operator);
        Assert.True(await split.OpenAsync(order, 2, texts));
        await split.ConfirmAsync("cash", texts);
        Assert.True(split.State.Value!.Last);
        var canon = (await ctl.LoadOrderForGateAsync(order.OrderId, default))!;
        var share = Assert.Single(canon["payments"]!.AsArray())!;
        Assert.Equal(((await ctl.CurrentShiftAsync("loc-1", default))!.Id, "st-2"), ((string?)share["shiftId"], (string?)share["staff"]));
        Assert.NotNull(Assert.Single(canon["fiscalReceipts"]!.AsArray()));
        // The last share, the rest, goes to the pay sheet.
        shell.Checkout!.Checkout();
        var host = ((PosCheckout)shell.Checkout).Host;
        await UntilAsync(() => host.State.Value.Paying is not null, "лист оплаты не открылся");
        Assert.Equal(75, host.Quote("card")!.Paid);
        host.Dismiss();

        // The rest is paid online by the bill's QR; the till closes the bill.
        await new OrderPaymentsApi(auth.Sessions, auth.Http).PayAsync("loc-1", order.OrderId,
            new JsonArray(new JsonObject { ["method"] = "online", ["amount"] = 75 }), null, default);
        var closed = false;
        await ctl.PayOrderAsync(new Garvora.Pos.Controller.PosPayRequest(order, 0, "online", null, null, null), () => closed = true, _ => { }, default);
        Assert.True(closed);
        var receipts = Directory.GetFiles(Path.Combine(bridge.DataDir, "fiscal")).Order().ToList();
        Assert.Equal(2, receipts.Count);
        Assert.Equal(75, (double?)JsonNode.Parse(File.ReadAllText(receipts[1]))!["total"]);
        // Both receipts, the share's and the QR's, list the bill's espresso.
        Assert.All(receipts, r => Assert.Equal("Эспрессо", (string?)JsonNode.Parse(File.ReadAllText(r))!["items"]![0]!["name"]));
    }

    [AvaloniaFact]
    public async Task ABillPaidByItsPayLinkAfterAnAdvanceEndsWithAFiscalReceiptForTheRest()
    {
        var t = await EspressoAsync("pay-link");
        await using var till = t.Till;
        await using var bridge = t.Bridge;
        var ctl = t.Shell.Session.Controller;
        var order = (await ctl.SaveAsync(default, sendKitchen: false, keepOpen: false))!;
        ctl.StartAddItems(order);
        // An advance of 50 by card first: the link pays the rest, and its receipt states the rest.
        await ctl.TakeAdvanceAsync((await ctl.PrepareAdvanceAsync(order, default)).Quote!, 50, "card",
            (await ctl.CurrentShiftAsync("loc-1", default))!.Id, "adv-1", "Аванс", null, default);
        // The advance's charge is recorded: the next start has no card payment to ask about.
        Assert.Equal("[]", File.ReadAllText(Path.Combine(t.Shell.Session.DataRoot, "card-charges.json")));
        // The link's dialog asks what the link takes: the rest, not the bill.
        for (var i = 0; i < 10 && Find(t.Shell, "pos-cmd-pay-link-send") is null; i++, await Task.Delay(300))
            await TapAsync(t.Shell, "pos-cmd-ticket-more");
        await TapAsync(t.Shell, "pos-cmd-pay-link-send");
        await UntilAsync(() => Find(t.Shell, "pos-pay-link-amount") is not null, "окно ссылки не открылось");
        Assert.Contains(Find(t.Shell, "pos-pay-link-amount")!.GetVisualDescendants().OfType<TextBlock>(), b => b.Text?.StartsWith("К оплате: 100") == true);

        using var http = new HttpClient();
        (await http.PostAsync($"{till.Url}/pay/{order.OrderId}?l=loc-1", null)).EnsureSuccessStatusCode();
        await ctl.PayLinkPaidAsync(order.OrderId);
        Assert.Null(ctl.Taking.Value.TargetOrder);
        var receipts = Directory.GetFiles(Path.Combine(bridge.DataDir, "fiscal")).Order().ToList();
        Assert.Equal(2, receipts.Count);
        Assert.Equal(100, (double?)JsonNode.Parse(File.ReadAllText(receipts[1]))!["total"]);
    }

    /// <summary>Bills paid by the pay link and by QR while the register refuses receipts wait in the unprinted sales;
    /// the fiscal error sheet prints the latest there.</summary>
    [AvaloniaFact]
    public async Task BillsPaidByPayLinkAndByQrWhileTheRegisterRefusesWaitInTheUnprintedSalesAndPrintFromThere()
    {
        var t = await EspressoAsync("pay-online-fiscal");
        await using var till = t.Till;
        await using var bridge = t.Bridge;
        var (shell, ctl) = (t.Shell, t.Shell.Session.Controller);
        File.WriteAllText(Path.Combine(bridge.DataDir, "receipt-open"), "");
        var link = (await ctl.SaveAsync(default, sendKitchen: false, keepOpen: false))!;
        ctl.StartAddItems(link);
        using var http = new HttpClient();
        (await http.PostAsync($"{till.Url}/pay/{link.OrderId}?l=loc-1", null)).EnsureSuccessStatusCode();
        Assert.False((await ctl.PayLinkPaidAsync(link.OrderId))!.Ok);
        Assert.NotNull(shell.Session.FiscalSales.Find(link.OrderId));

        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);
        var qr = (await ctl.SaveAsync(default, sendKitchen: false, keepOpen: false))!;
        await new OrderPaymentsApi(t.Auth.Sessions, t.Auth.Http).PayAsync("loc-1", qr.OrderId,
            new JsonArray(new JsonObject { ["method"] = "online", ["amount"] = 150 }), null, default);
        await ctl.PayOrderAsync(new Garvora.Pos.Controller.PosPayRequest(qr, 0, "online", null, null, null), () => { }, _ => { }, default);
        Assert.Equal(qr.OrderId, shell.Session.FiscalSales.Latest?.OrderId);

        // «Непробитые продажи» open the latest: the open receipt is cancelled and it prints.
        FiscalErrorView.Show(shell, null, "", null);
        Tap(await UntilAsync(() => Sheet<FiscalErrorView>(till.Window!), "экран сбоя чека не открылся"), "pos-fiscal-error-cancel-retry");
        await UntilAsync(() => till.Window!.GetVisualDescendants().Any(c => AutomationProperties.GetAutomationId(c) == "pos-fiscal-error-cancel-confirm-ok"), "отмену чека не спросили");
        Tap(till.Window!, "pos-fiscal-error-cancel-confirm-ok");
        await UntilAsync(() => shell.Session.FiscalSales.Find(qr.OrderId) is null, "чек не пробит");
        Assert.Equal(150, (double?)JsonNode.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(bridge.DataDir, "fiscal")))))!["total"]);
        Assert.NotNull(shell.Session.FiscalSales.Find(link.OrderId));
    }

    [AvaloniaFact]
    public async Task ALayawayDepositByTheCashChipIsRecordedAsCashWithItsAdvanceLineOnTheRegisterReceipt()
    {
        var t = await EspressoAsync("pay-layaway");
        await using var till = t.Till;
        await using var bridge = t.Bridge;
        var (shell, ctl) = (t.Shell, t.Shell.Session.Controller);
        var order = (await ctl.SaveAsync(default, sendKitchen: false, keepOpen: true))!;
        // The deposit asks the shift model for the open shift: it is read once the shell has started.
        await UntilAsync(() => shell.Models.Shift.State.Value.Current is { IsOpen: true }, "смена не прочитана");

        // The menu is opened again if another sheet (the bridge offer) took its place under load.
        for (var i = 0; i < 10 && Find(shell, "pos-cmd-layaway") is null; i++, await Task.Delay(300))
            await TapAsync(shell, "pos-cmd-ticket-more");
        await TapAsync(shell, "pos-cmd-layaway");
        await UntilAsync(() => Find(shell, "pos-layaway-name") is not null, "нет формы отложенного");
        Part<TextBox>(till.Window!, "pos-layaway-name").Text = "Анна";
        Part<TextBox>(till.Window!, "pos-layaway-deposit").Text = "60";
        await TapAsync(shell, "pos-layaway-method-cash");
        await TapAsync(shell, "pos-layaway-create");
        JsonNode? paid = null;
        for (var i = 0; i < 500 && paid is null; i++, await Task.Delay(40))
            paid = (await ctl.LoadOrderForGateAsync(order.OrderId, default))?["payments"]?.AsArray().FirstOrDefault();
        Assert.Equal("cash", (string?)paid?["method"]);
        var item = Assert.Single(JsonNode.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(bridge.DataDir, "fiscal")))))!["items"]!.AsArray())!;
        Assert.Equal(("Аванс по заказу", 60d), ((string?)item["name"], (double?)item["total"]));
    }

    /// <summary>A saved bill opened again as «Открытые счета» opens it: with a line added to it, an advance and a layaway
    /// stop as they do on a ticket with unsaved lines; the line removed, both take its own order.</summary>
    [AvaloniaFact]
    public async Task ASavedBillOpenedFromTheListTakesAnAdvanceAndALayawayDepositWhileNoLineIsAdded()
    {
        var t = await EspressoAsync("pay-opened-bill");
        await using var till = t.Till;
        await using var bridge = t.Bridge;
        var (shell, ctl) = (t.Shell, t.Shell.Session.Controller);
        var order = (await ctl.SaveAsync(default, sendKitchen: false, keepOpen: false))!;
        await UntilAsync(() => shell.Models.Shift.State.Value.Current is { IsOpen: true }, "смена не прочитана");
        ((PosTaking)shell.Taking!).OpenOrder(order);
        await UntilAsync(() => ctl.Taking.Value is { TargetOrder: not null, Loading: false }, "счёт не открылся");
        void Run(string id) => Stored.ShellSaleTests.RunCommand(shell, id);
        var texts = Garvora.Pos.Money.Advance.PosAdvanceTexts.ForLocale("ru");

        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);
        var line = "pos-line-qty-" + ctl.Taking.Value.Lines[0].LineId;
        await UntilAsync(() => Find(shell, line) is not null, "строки нет в чеке");
        Run("advance");
        await UntilAsync(() => Find(shell, "pos-advance-why-close") is not null, "аванс не остановлен");
        Assert.Contains(texts.Why(Garvora.Pos.Money.Advance.AdvanceBlock.UnsavedLines),
            till.Window!.GetVisualDescendants().OfType<TextBlock>().Select(b => b.Text));
        await TapAsync(shell, "pos-advance-why-close");
        Run("layaway");
        await UntilAsync(() => shell.Session.Flash.Value == Garvora.Pos.Money.Layaway.PosLayawayTexts.ForLocale("ru").ErrSave, "отложенный не остановлен");
        ctl.RemoveLine(ctl.Taking.Value.Lines[0].LineId);
        await UntilAsync(() => Find(shell, line) is null, "строка не убрана");

        Run("advance");
        await UntilAsync(() => Find(shell, "pos-advance-amount") is not null, "нет окна аванса");
        Part<TextBox>(till.Window!, "pos-advance-amount").Text = "100";
        await TapAsync(shell, "pos-advance-confirm");
        await UntilAsync(() => shell.Session.Flash.Value == texts.Taken, "аванс не внесён");
        Run("layaway");
        await UntilAsync(() => Find(shell, "pos-layaway-name") is not null, "нет формы отложенного");
        Part<TextBox>(till.Window!, "pos-layaway-name").Text = "Анна";
        Part<TextBox>(till.Window!, "pos-layaway-deposit").Text = "30";
        await TapAsync(shell, "pos-layaway-method-cash");
        await TapAsync(shell, "pos-layaway-create");
        JsonArray? paid = null;
        for (var i = 0; i < 500 && paid is not { Count: 2 }; i++, await Task.Delay(40))
            paid = (await ctl.LoadOrderForGateAsync(order.OrderId, default))?["payments"]?.AsArray();
        Assert.Equal([100d, 30d], paid!.Select(p => (double)p!["amount"]!));
    }

    [AvaloniaFact]
    public async Task AGuestsPartOfASplitBillPaidByCardEndsWithTheShiftAFiscalReceiptAndAClosedChargeJournal()
    {
        // The ticket's blocks stand in the web order, whose guest bar has the guest's own bill.
        var t = await EspressoAsync("pay-guest", email: "manager@example.test", cashier: new("st-2", "Борис Котов"), before: till =>
        {
            var file = Path.Combine(till.Dir, "cloud", "buckets", "garvora-data", "users/own-1/locations/loc-1/pos-settings.json");
            var view = JsonNode.Parse(File.ReadAllText(file))!;
            view["appearance"] = new JsonObject { ["blockOrder"] = "web" };
            File.WriteAllText(file, view.ToJsonString());
            return Task.CompletedTask;
        });
        await using var till = t.Till;
        await using var bridge = t.Bridge;
        var shell = t.Shell;
        var ctl = shell.Session.Controller;
        ctl.SetGuests(2);
        // The espresso goes to guest 2: the guests' parts are the whole bill.
        ctl.CycleLineGuest(ctl.Taking.Value.Lines[0].LineId);
        ctl.CycleLineGuest(ctl.Taking.Value.Lines[0].LineId);
        ctl.SelectGuest(1);
        ctl.OpenItemOptions(ctl.MenuItem("it-croissant")!);
        // The bill stays on the screen as sent: the guest's own bill offers its pay actions.
        var order = (await ctl.SaveAsync(default, sendKitchen: false, keepOpen: true))!;

        await shell.Models.GuestPay.OpenAsync(order, 1);
        Assert.Equal(180, shell.Models.GuestPay.State.Value!.Amount);
        await shell.Models.GuestPay.ConfirmAsync("card");
        var canon = (await ctl.LoadOrderForGateAsync(order.OrderId, default))!;
        var part = Assert.Single(canon["payments"]!.AsArray())!;
        Assert.Equal(1, (int?)part["guestNo"]);
        Assert.Equal(((await ctl.CurrentShiftAsync("loc-1", default))!.Id, "st-2"), ((string?)part["shiftId"], (string?)part["staff"]));
        Assert.NotNull(Assert.Single(canon["fiscalReceipts"]!.AsArray()));
        // The guest's fiscal receipt lists that guest's lines: the croissant, not guest 2's espresso.
        var item = Assert.Single(JsonNode.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(bridge.DataDir, "fiscal")))))!["items"]!.AsArray())!;
        Assert.Equal(("Круассан", 1d, 180d, 180d), ((string?)item["name"], (double?)item["qty"], (double?)item["price"], (double?)item["sum"]));
        // The recorded charge leaves the charge journal: the next start offers no recovery of it.
        shell.Models.Card.Flow.LoadRecovery();
        Assert.IsType<CardChargeState.Idle>(shell.Models.Card.Flow.State.Value);
        // The split offers guest 1 again: nothing is left for them to pay.
        await shell.Models.GuestPay.OpenAsync(order, 1);
        Assert.Null(shell.Models.GuestPay.State.Value);
        // The split list shows what is left for each guest: guest 1 has paid and offers no pay key, guest 2 still owes.
        await TapAsync(shell, "pos-cmd-ticket-more");
        await TapAsync(shell, "pos-cmd-split-bill");
        await UntilAsync(() => Find(shell, "pos-split-bill-guest-2") is not null);
        Assert.Null(Find(shell, "pos-split-bill-pay-1"));
        Assert.Contains("Оплачено", Find(shell, "pos-split-bill-guest-1")!.GetVisualDescendants().OfType<TextBlock>().Select(x => x.Text));
        Assert.NotNull(Find(shell, "pos-split-bill-pay-2"));
        // The guest's own bill (the guest bar of a table's ticket) follows the same rule: guest 1 reads «Оплачено» with no
        // pay key, guest 2 still has it.
        shell.Session.Prefs.ServiceMode = Garvora.Pos.Catalog.PosServiceMode.Table;
        shell.NotifyViewSettingsChanged();
        async Task GuestBillAsync(int no)
        {
            ctl.SelectGuest(no);
            await UntilAsync(() => Find(shell, "pos-guest-chip-" + no) is Avalonia.Controls.Primitives.ToggleButton { IsChecked: true });
            ((Avalonia.Automation.Provider.IToggleProvider)Avalonia.Automation.Peers.ControlAutomationPeer.CreatePeerForElement(Find(shell, "pos-guest-bill")!)).Toggle();
        }
        await GuestBillAsync(1);
        var bill = await UntilAsync(() => Find(shell, "pos-guest-bill-all")?.GetVisualAncestors().OfType<Garvora.UI.Controls.GarvoraDialog>().First(), "нет счёта гостя");
        Assert.Contains("Оплачено", bill.GetVisualDescendants().OfType<TextBlock>().Select(x => x.Text));
        Assert.Null(Find(shell, "pos-guest-pay"));
        await TapAsync(shell, "pos-guest-bill-all");
        await GuestBillAsync(2);

        // The last guest's part, paid from their bill (which closes under the pay), closes the order: the screen moves on
        // to a new ticket.
        Assert.Equal(order.OrderId, ctl.Taking.Value.TargetOrder?.OrderId);
        await TapAsync(shell, "pos-guest-pay");
        await UntilAsync(() => Find(shell, "pos-guest-pay-cash") is not null && Find(shell, "pos-guest-bill-all") is null);
        await TapAsync(shell, "pos-guest-pay-cash");
        for (var i = 0; i < 500 && ctl.Taking.Value.TargetOrder is not null; i++) { await Task.Delay(10); Dispatcher.UIThread.RunJobs(); }
        Assert.Equal("paid", (string?)(await ctl.LoadOrderForGateAsync(order.OrderId, default))!["status"]);
        Assert.Null(ctl.Taking.Value.TargetOrder);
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
        var tenPercent = sheet.GetVisualDescendants().OfType<Avalonia.Controls.Primitives.ToggleButton>()
            .First(b => b.GetVisualDescendants().OfType<TextBlock>().Any(x => x.Text == "10%"));
        ((Avalonia.Automation.Provider.IToggleProvider)Avalonia.Automation.Peers.ControlAutomationPeer.CreatePeerForElement(tenPercent)).Toggle();
        Dispatcher.UIThread.RunJobs();
        Tap(sheet, "payment-confirm");

        var host = ((PosCheckout)shell.Checkout).Host;
        var done = await UntilAsync(() => host.State.Value.Progress as PaymentProgress.Done, "оплата не прошла");
        Assert.Equal("card", done.Method);
        // The sale in the receipt registry (its copy, its Send) is what the fiscal receipt took: the tip included.
        var fiscal = JsonNode.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(bridge.DataDir, "fiscal")))))!;
        Assert.Equal(165, (double?)fiscal["total"]);
        Receipt? sale = null;
        for (var i = 0; i < 500 && sale is null; i++, await Task.Delay(20))
            sale = (await shell.Session.Controller.LoadReceiptsAsync("loc-1", default)).FirstOrDefault();
        Assert.Equal(165, sale?.Total);
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", await auth.Sessions.CurrentIdTokenAsync());
        var order = Assert.Single((await http.GetFromJsonAsync<JsonArray>(till.Url + "/api/orders?locationId=loc-1&status=all"))!)!;
        Assert.Equal("paid", (string?)order["status"]);
        Assert.Equal("card", (string?)order["payments"]![0]!["method"]);
    }

    [AvaloniaFact]
    public async Task DebtGuestNeedsAPhoneAndOverTheLocationsLimitAsksThenNeedsAManagerForACashier()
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
        bool Shown(string id) => sheet.GetVisualDescendants().Any(c => AutomationProperties.GetAutomationId(c) == id);
        await UntilAsync(() => Shown("payment-debt-create") && !((PosCheckout)shell.Checkout).Host.State.Value.Debt.Loading, "долга нет");
        // A guest with no phone is refused; a created guest shows at once.
        Tap(sheet, "payment-debt-create");
        Assert.True(Shown("payment-debt-phone-invalid") && !Shown("payment-debt-change"));
        Part<TextBox>(sheet, "payment-debt-new-phone").Text = "+79001234567";
        Tap(sheet, "payment-debt-create");
        Assert.True(Shown("payment-debt-change"));
        await UntilAsync(() => Part<Button>(sheet, "payment-debt-confirm").IsEnabled, "долг не готов");
        // The guest's phone is kept as digits: one plus before it on the sheet.
        Assert.Contains(sheet.GetVisualDescendants().OfType<TextBlock>(), b => b.Text == "+79001234567");
        Assert.Contains(sheet.GetVisualDescendants(), c => AutomationProperties.GetAutomationId(c) == "payment-debt-limit");
        Tap(sheet, "payment-debt-confirm");
        await UntilAsync(() => sheet.GetVisualDescendants().Any(c => AutomationProperties.GetAutomationId(c) == "payment-debt-override"), "не спросили");
        Tap(sheet, "payment-debt-override");

        var host = ((PosCheckout)shell.Checkout).Host;
        await UntilAsync(() => host.State.Value.Debt.Error, "долг сверх лимита прошёл без менеджера");
        Assert.Null(host.State.Value.Progress);
    }

    private static async Task<JsonObject> PaidOrderAsync(SignedIn till, AuthServices auth)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", await auth.Sessions.CurrentIdTokenAsync());
        var order = Assert.Single((await http.GetFromJsonAsync<JsonArray>(till.Url + "/api/orders?locationId=loc-1&status=all"))!)!.AsObject();
        Assert.Equal("paid", (string?)order["status"]);
        return order;
    }

    [AvaloniaFact]
    public async Task UnreachableTerminalOffersManualCardWhichPaysTheOrderByCardWithoutTheTerminal()
    {
        var t = await EspressoAsync("pay-manual");
        await using var till = t.Till;
        // The paired bridge is gone when the sheet opens.
        var bridge = t.Bridge;
        await bridge.DisposeAsync();

        t.Shell.Checkout!.CheckoutWith("card");
        var sheet = await UntilAsync(() => Sheet<PaymentView>(till.Window!), "лист оплаты не открылся");
        await UntilAsync(() => Part<Button>(sheet, "payment-card-manual").IsEnabled, "ручной ввод карты не предложен");
        Tap(sheet, "payment-card-manual");

        var host = ((PosCheckout)t.Shell.Checkout).Host;
        Assert.Equal("card", (await UntilAsync(() => host.State.Value.Progress as PaymentProgress.Done, "оплата не прошла")).Method);
        var paid = Assert.Single((await PaidOrderAsync(till, t.Auth))["payments"]!.AsArray())!;
        Assert.Equal("card", (string?)paid["method"]);
        Assert.Null(paid["card"]);
        Assert.False(File.Exists(Path.Combine(bridge.DataDir, "card.log")));
    }

    [AvaloniaFact]
    public async Task ChargeLeftUnansweredByALastRunIsVoidedAtTheTerminalFromItsRecoverySheet()
    {
        // The last run's journal holds a charge with no answer; the till starts with it.
        var t = await EspressoAsync("pay-void", before: till =>
        {
            Directory.CreateDirectory(Path.Combine(till.Dir, "pos"));
            File.WriteAllText(Path.Combine(till.Dir, "pos", "card-charges.json"),
                """[{"OpId":"op-9","LocationId":"loc-1","OrderId":"o-9","AmountMinor":15000,"Currency":"RUB","At":"2026-12-15T05:00:00Z","Status":"pending"}]""");
            return Task.CompletedTask;
        });
        await using var till = t.Till;
        await using var bridge = t.Bridge;
        var (shell, auth) = (t.Shell, t.Auth);
        var sheet = await UntilAsync(() => Sheet<CardChargeView>(till.Window!), "разбор списания не открылся");
        // The charge's time reads as the till's clock does, not as the journal's stamp.
        var at = DateTimeOffset.Parse("2026-12-15T05:00:00Z").ToLocalTime().ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        Assert.Contains(sheet.GetVisualDescendants().OfType<TextBlock>(), b => b.Text?.Contains(" " + at + " ") == true);
        async Task VoidAsync()
        {
            await UntilAsync(() => sheet.GetVisualDescendants().OfType<Button>().Any(c => AutomationProperties.GetAutomationId(c) == "card-recovery-void" && c.IsEnabled), "отмены нет");
            Tap(sheet, "card-recovery-void");
            await UntilAsync(() => till.Window!.GetVisualDescendants().Any(c => AutomationProperties.GetAutomationId(c) == "card-recovery-void-confirm-ok"), "отмену не спросили");
            Tap(till.Window!, "card-recovery-void-confirm-ok");
        }
        // The terminal knows no such charge yet: it refuses the void, and the cashier reads why.
        await VoidAsync();
        await UntilAsync(() => shell.Session.Flash.Value?.EndsWith(": unknown_op") == true, "причины отказа нет");
        // The terminal approved that charge; the till never heard back.
        var charged = await shell.Session.Bridge.LanOpAsync(null, "POST", "/card/charge",
            """{"amount":150,"currency":"RUB","orderId":"o-9","opId":"op-9"}""", TimeSpan.FromSeconds(5), default);
        Assert.IsType<Garvora.Print.Bridge.BridgeHttpReply.Answered>(charged);
        await VoidAsync();

        await UntilAsync(() => File.ReadAllText(Path.Combine(bridge.DataDir, "card.log")).Contains(" voided op-9"), "мост не отменил списание");
        await UntilAsync(() => shell.Models.Card.Flow.State.Value is CardChargeState.Idle, "разбор не закрыт");
        Assert.Equal("[]", File.ReadAllText(Path.Combine(shell.Session.DataRoot, "card-charges.json")));
    }

    [AvaloniaFact]
    public async Task ACardSheetClosedOverAnUnreadableJournalOpensAgainForTheNextChargesDecline()
    {
        // The journal cannot be read; the cashier closes its sheet, which leaves that state as it is, and takes a card.
        var t = await EspressoAsync("pay-corrupt", decline: true, before: till =>
        {
            Directory.CreateDirectory(Path.Combine(till.Dir, "pos"));
            File.WriteAllText(Path.Combine(till.Dir, "pos", "card-charges.json"), "{not json");
            return Task.CompletedTask;
        });
        await using var till = t.Till;
        await using var bridge = t.Bridge;
        var corrupt = await UntilAsync(() => Sheet<CardChargeView>(till.Window!), "разбор не открылся");
        t.Shell.Close(corrupt);
        Dispatcher.UIThread.RunJobs();
        t.Shell.Checkout!.CheckoutWith("card");
        var sheet = await UntilAsync(() => Sheet<PaymentView>(till.Window!), "лист оплаты не открылся");
        await UntilAsync(() => Part<Button>(sheet, "payment-confirm").IsEnabled, "оплата не готова");
        Tap(sheet, "payment-confirm");
        await UntilAsync(() => t.Shell.Models.Card.Flow.State.Value is CardChargeState.Declined, "не отказ");
        await UntilAsync(() => Sheet<CardChargeView>(till.Window!), "отказ не показан");
    }

    /// <summary>The next start: the charge journal's first entry on its recovery sheet, and the cashier's answer to it.</summary>
    private static async Task RecoveryTapAsync(SignedIn till, PosShell shell, string button)
    {
        shell.Models.Card.Flow.LoadRecovery();
        var sheet = await UntilAsync(() => Sheet<CardChargeView>(till.Window!), "разбор списания не открылся");
        await UntilAsync(() => sheet.GetVisualDescendants().Any(c => AutomationProperties.GetAutomationId(c) == button), button + " нет");
        Tap(sheet, button);
    }

    /// <summary>The last run's charge of an espresso bill, left in the charge journal with <paramref name="status"/>, answered
    /// on the next start's recovery sheet with <paramref name="button"/>: the bill is paid by card with one receipt at the
    /// register, the sheet closed and the journal empty. Its one payment, the open shift, and whether the terminal was
    /// charged again.</summary>
    private static async Task<(JsonNode Paid, string ShiftId, bool Charged)> RecoveredAsync(string name, string status, string button)
    {
        var t = await EspressoAsync(name);
        await using var till = t.Till;
        await using var bridge = t.Bridge;
        var (shell, ctl) = (t.Shell, t.Shell.Session.Controller);
        var order = (await ctl.SaveAsync(default, sendKitchen: false, keepOpen: false))!;
        await UntilAsync(() => ctl.OpenBills("loc-1").Any(o => o.OrderId == order.OrderId), "счёта нет");
        File.WriteAllText(Path.Combine(shell.Session.DataRoot, "card-charges.json"),
            $$"""[{"OpId":"op-9","LocationId":"loc-1","OrderId":"{{order.OrderId}}","AmountMinor":15000,"Currency":"RUB","At":"2026-12-15T05:00:00Z",{{status}}}]""");
        await RecoveryTapAsync(till, shell, button);

        var done = await UntilAsync(() => ((PosCheckout)shell.Checkout!).Host.State.Value.Progress as PaymentProgress.Done, "оплата не показана");
        Assert.Equal(("card", true), (done.Method, done.FiscalOk));
        Assert.Single(Directory.GetFiles(Path.Combine(bridge.DataDir, "fiscal")));
        var paid = Assert.Single((await ctl.LoadOrderForGateAsync(order.OrderId, default))!["payments"]!.AsArray())!;
        await UntilAsync(() => shell.Models.Card.Flow.State.Value is CardChargeState.Idle, "разбор не закрыт");
        Assert.Equal("[]", File.ReadAllText(Path.Combine(shell.Session.DataRoot, "card-charges.json")));
        return (paid, (await ctl.CurrentShiftAsync("loc-1", default))!.Id, File.Exists(Path.Combine(bridge.DataDir, "card.log")));
    }

    [AvaloniaFact]
    public async Task AChargeTheRecoverySheetConfirmsPaysItsBillWithTheShiftAndAFiscalReceipt()
    {
        // The last run's charge for that bill got no answer; the next start asks the cashier, who saw it paid. The pay
        // sheet shows the card payment with its fiscal receipt, on the shift, as a manual card would.
        var (paid, shiftId, _) = await RecoveredAsync("pay-recovered", "\"Status\":\"pending\"", "card-operator-paid");
        Assert.Equal((shiftId, true, "op-9"), ((string?)paid["shiftId"], (bool?)paid["recovered"], (string?)paid["card"]!["opId"]));
    }

    [AvaloniaFact]
    public async Task AChargeTheTerminalApprovedBeforeTheStopIsRecordedFromTheRecoverySheetWithOneReceiptAndNoSecondCharge()
    {
        // The terminal approved the last run's charge for that bill; the till stopped before the register printed it. The
        // bill is paid by that charge, with the one receipt the register had not printed; the terminal is not asked again.
        var (paid, _, charged) = await RecoveredAsync("pay-approved", "\"Status\":\"approved\",\"AuthCode\":\"A1B2C3\"", "card-recovery-record");
        Assert.Equal((false, 150d, "op-9", "A1B2C3"), (charged, (double?)paid["amount"], (string?)paid["card"]!["opId"], (string?)paid["card"]!["authCode"]));
    }

    /// <summary>The till stops while the cloud takes a card payment the register has printed: the next start records it
    /// by that receipt.</summary>
    [AvaloniaFact]
    public async Task AChargeApprovedAndPrintedBeforeTheStopIsRecordedByItsReceiptWithNoSecondChargeOrReceipt()
    {
        var t = await EspressoAsync("pay-approved-printed");
        await using var till = t.Till;
        await using var bridge = t.Bridge;
        var shell = t.Shell;
        shell.Checkout!.CheckoutWith("card");
        var sheet = await UntilAsync(() => Sheet<PaymentView>(till.Window!), "лист оплаты не открылся");
        await UntilAsync(() => Part<Button>(sheet, "payment-confirm").IsEnabled, "оплата не готова");
        var host = ((PosCheckout)shell.Checkout).Host;
        var orderId = host.State.Value.Paying!.Order.OrderId;
        // The cloud takes the payment and never answers.
        await till.StopCloudAsync();
        var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, new Uri(till.Url).Port);
        silent.Start();
        Tap(sheet, "payment-confirm");
        // What the next start reads, had the till stopped now: the receipt printed for the charge.
        var kept = Path.Combine(shell.Session.DataRoot, "fiscal-first.json");
        await UntilAsync(() => new Garvora.Pos.Money.FiscalFirst.FiscalFirstJournal(kept).Of(orderId) is { CardCharged: true }, "пробитый чек не сохранён");
        silent.Stop();
        await UntilAsync(() => host.State.Value.FiscalFirst is not null, "оплата не ждёт");
        await till.RestartCloudAsync();

        await RecoveryTapAsync(till, shell, "card-recovery-record");
        var done = await UntilAsync(() => host.State.Value.Progress as PaymentProgress.Done, "оплата не записана");
        Assert.Equal("card", done.Method);
        // One receipt at the register (№ 1, the one printed before the stop) and one charge at the terminal.
        Assert.Single(Directory.GetFiles(Path.Combine(bridge.DataDir, "fiscal")));
        var charge = Assert.Single(File.ReadAllLines(Path.Combine(bridge.DataDir, "card.log")));
        var canon = (await shell.Session.Controller.LoadOrderForGateAsync(orderId, default))!;
        var paid = Assert.Single(canon["payments"]!.AsArray())!;
        Assert.Equal(("paid", 150d, charge.Split(' ').Last()), ((string?)canon["status"], (double?)paid["amount"], (string?)paid["card"]!["opId"]));
        Assert.Equal(1, (int?)Assert.Single(canon["fiscalReceipts"]!.AsArray())!["number"]);
        await UntilAsync(() => shell.Models.Card.Flow.State.Value is CardChargeState.Idle, "разбор не закрыт");
    }

    [AvaloniaFact]
    public async Task RetryAndThenAnotherPaymentMethodAfterADeclineChargeAgainAndBringThePayFormBack()
    {
        var t = await EspressoAsync("pay-decline", decline: true);
        await using var till = t.Till;
        await using var bridge = t.Bridge;

        t.Shell.Checkout!.CheckoutWith("card");
        var sheet = await UntilAsync(() => Sheet<PaymentView>(till.Window!), "лист оплаты не открылся");
        await UntilAsync(() => Part<Button>(sheet, "payment-confirm").IsEnabled, "оплата не готова");
        Tap(sheet, "payment-confirm");
        var card = await UntilAsync(() => Sheet<CardChargeView>(till.Window!), "отказ не показан");
        // «Повторить» of the decline dialog charges the pay sheet's card again.
        await UntilAsync(() => card.GetVisualDescendants().Any(c => AutomationProperties.GetAutomationId(c) == "card-charge-retry"), "повтора нет");
        Tap(card, "card-charge-retry");
        var log = Path.Combine(bridge.DataDir, "card.log");
        await UntilAsync(() => File.ReadAllLines(log).Length == 2 && t.Shell.Models.Card.Flow.State.Value is CardChargeState.Declined, "повтор не списывал");
        card = await UntilAsync(() => Sheet<CardChargeView>(till.Window!), "второй отказ не показан");
        await UntilAsync(() => card.GetVisualDescendants().Any(c => AutomationProperties.GetAutomationId(c) == "card-charge-other"), "другого способа нет");
        Tap(card, "card-charge-other");

        var host = ((PosCheckout)t.Shell.Checkout).Host;
        await UntilAsync(() => host.State.Value is { Progress: null, Paying: not null }, "лист остался на отказе");
        await UntilAsync(() => Part<Button>(sheet, "payment-confirm").IsEnabled, "оплату другим способом не подтвердить");
    }

    [AvaloniaFact]
    public async Task LocationRulesRoundTheCashAndMoveOnAfterAnExactPay()
    {
        var t = await EspressoAsync("pay-round", before: async till =>
        {
            var bucket = (await till.Auth.Sessions.BrandAsync()).DataBucket;
            await till.Auth.Storage.PutBytesAsync(bucket, TakingLocationSettings.PathOf("own-1", "loc-1"), System.Text.Encoding.UTF8.GetBytes(
                """{"work":{"autoNextAfterPay":true},"payOptions":{"cashRounding":{"step":20,"downOnly":true},"currencies":[{"code":"USD","rate":90}]}}"""));
        });
        await using var till = t.Till;
        await using var bridge = t.Bridge;
        var shell = t.Shell;

        shell.Checkout!.Checkout();
        var sheet = await UntilAsync(() => Sheet<PaymentView>(till.Window!), "лист оплаты не открылся");
        Part<TextBox>(sheet, "payment-cash-received").Text = "140";
        await UntilAsync(() => Part<Button>(sheet, "payment-confirm").IsEnabled, "оплата не готова");
        Tap(sheet, "payment-confirm");

        await UntilAsync(() => shell.Session.Flash.Value?.StartsWith('✔') == true, "лист не закрылся сам после оплаты");
        Assert.Null(((PosCheckout)shell.Checkout).Host.State.Value.Progress);
        Assert.Equal(140, (double?)Assert.Single((await PaidOrderAsync(till, t.Auth))["payments"]!.AsArray())!["amount"]);
        // The sale's copy is what the fiscal receipt took: the rounded cash.
        Assert.Equal(140, Assert.Single(await shell.Session.Controller.LoadReceiptsAsync("loc-1", default)).Total);

        // Dollars with change: the sheet stays on the change to give.
        shell.Session.Controller.OpenItemOptions(shell.Session.Controller.MenuItem("it-espresso")!);
        shell.Checkout.Checkout();
        sheet = await UntilAsync(() => Sheet<PaymentView>(till.Window!), "лист оплаты не открылся");
        Tap(sheet, "pos-foreign-cash-USD");
        Part<TextBox>(sheet, "pos-foreign-cash-input").Text = "2";
        await UntilAsync(() => Part<Button>(sheet, "payment-confirm").IsEnabled, "оплата в долларах не готова");
        Tap(sheet, "payment-confirm");
        await UntilAsync(() => sheet.GetVisualDescendants().Any(c => AutomationProperties.GetAutomationId(c) == "payment-done-change"), "сдачи нет");
        Assert.Equal(40, ((PosCheckout)shell.Checkout).Host.State.Value.ResultChange);
    }

    [AvaloniaFact]
    public async Task AReceiptPaidByCardIsChangedToCashFromItsDialog()
    {
        var t = await EspressoAsync("pay-adjust");
        await using var till = t.Till;
        await using var bridge = t.Bridge;
        var shell = t.Shell;
        shell.Checkout!.CheckoutWith("card");
        var sheet = await UntilAsync(() => Sheet<PaymentView>(till.Window!), "лист оплаты не открылся");
        await UntilAsync(() => Part<Button>(sheet, "payment-confirm").IsEnabled, "оплата не готова");
        Tap(sheet, "payment-confirm");
        await UntilAsync(() => ((PosCheckout)shell.Checkout).Host.State.Value.Progress as PaymentProgress.Done, "оплата не прошла");

        shell.TakingView!.OpenPaymentAdjustFor(Assert.Single(await shell.Session.Controller.LoadReceiptsAsync("loc-1", default)));
        var reason = await UntilAsync(() => till.Window!.GetVisualDescendants().OfType<TextBox>()
            .FirstOrDefault(b => AutomationProperties.GetAutomationId(b) == "pos-payment-adjust-reason-text"), "смены способа нет");
        reason.Text = "гость заплатил наличными";
        await UntilAsync(() => Part<Button>(till.Window!, "pos-payment-adjust-apply").IsEnabled, "«Сменить» не готово");
        Tap(till.Window!, "pos-payment-adjust-apply");
        // The cashier may not change it alone: the manager's PIN approves.
        await UntilAsync(() => shell.Models.Operator.Pad.Value.Request is PinPadRequest.Approve, "PIN не спросили");
        foreach (var d in "1111") shell.Models.Operator.Digit(d);
        await shell.Models.Operator.SubmitAsync().WaitAsync(TimeSpan.FromSeconds(5));
        var done = Garvora.Pos.Money.PaymentAdjust.PosPaymentAdjustTexts.ForLocale(shell.Session.Locale).RuDone;
        await UntilAsync(() => shell.Session.Flash.Value == done, "способ не сменён");
        var adjusted = Assert.Single((await PaidOrderAsync(till, t.Auth))["paymentAdjustments"]!.AsArray())!;
        Assert.Equal(("card", "cash"), ((string?)adjusted["from"], (string?)adjusted["to"]));
        // The risk journal holds the reason's code and the typed reason; the receipts' mirror keeps the reason too.
        var rpc = Path.Combine(till.Dir, "cloud", "rpc");
        JsonNode? Last(string journal) => File.Exists(Path.Combine(rpc, journal)) ? JsonNode.Parse(File.ReadLines(Path.Combine(rpc, journal)).Last())!["body"] : null;
        var risk = await UntilAsync(() => Last("risk.jsonl") is { } b && (string?)b["kind"] == "payment_adjust" ? b : null, "смены нет в журнале рисков");
        Assert.Equal(("other", "гость заплатил наличными"), ((string?)risk["reasonCode"], (string?)risk["note"]));
        Assert.Equal("гость заплатил наличными", (string?)(await UntilAsync(() => Last("receipt-payment-adjust.jsonl"), "зеркала смены нет"))["reason"]);
    }

    /// <summary>A sale refunded to store credit from the receipts sheet: the credit's code comes in a dialog with its
    /// OK, and Escape closes that dialog and leaves the receipts sheet behind it. A cashier's refund is approved on the
    /// manager's PIN pad, whose close gave the focus back to the sheet under the dialog; a manager's asks no PIN, and the
    /// receipts list drawn before the dialog gave the focus back to the sheet (Enter then closed it behind the dialog).</summary>
    [AvaloniaTheory]
    [InlineData("cashier@example.test")]
    [InlineData("manager@example.test")]
    public async Task AStoreCreditRefundShowsItsCodeInADialogThatEscapeClosesOverTheReceiptsSheet(string email)
    {
        var manager = email.StartsWith("manager");
        var t = await EspressoAsync(manager ? "refund-credit-mgr" : "refund-credit", email: email);
        await using var till = t.Till;
        await using var bridge = t.Bridge;
        var shell = t.Shell;
        shell.Checkout!.Checkout();
        var pay = await UntilAsync(() => Sheet<PaymentView>(till.Window!), "лист оплаты не открылся");
        Part<TextBox>(pay, "payment-cash-received").Text = "150";
        await UntilAsync(() => Part<Button>(pay, "payment-confirm").IsEnabled, "оплата не готова");
        Tap(pay, "payment-confirm");
        await UntilAsync(() => ((PosCheckout)shell.Checkout).Host.State.Value.Progress as PaymentProgress.Done, "оплата не прошла");
        if (manager) shell.CloseAll<PaymentView>();

        shell.OpenReceipts();
        var receipts = shell.Models.Receipts;
        var sale = await UntilAsync(() => receipts.State.Value.Receipts?.SingleOrDefault(), "чека нет в листе");
        receipts.OpenRefund(sale, RefundMode.Refund);
        if (manager)
        {
            Dispatcher.UIThread.RunJobs();
            Part<Button>(Sheet<ReceiptsView>(till.Window!)!, "refund-confirm").Focus();
        }
        var refunding = receipts.ConfirmRefundAsync(new Dictionary<int, double> { [0] = 1 }, true, "ошибка", ReceiptPayMethod.Giftcard, null);
        if (!manager)
        {
            await UntilAsync(() => shell.Models.Operator.Pad.Value.Request is PinPadRequest.Approve, "PIN не спросили");
            foreach (var d in "1111") shell.Models.Operator.Digit(d);
            await shell.Models.Operator.SubmitAsync().WaitAsync(TimeSpan.FromSeconds(5));
        }
        await UntilAsync(() => till.Window!.GetVisualDescendants().OfType<Button>()
            .Any(b => AutomationProperties.GetAutomationId(b) == "pos-refund-credit-issued-ok" && b.IsEffectivelyVisible), "у кредита нет кнопки");
        Dispatcher.UIThread.RunJobs();
        till.Window!.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        await refunding.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.NotNull(Sheet<ReceiptsView>(till.Window!));
    }

    /// <summary>Runs <paramref name="body"/> with the till's local bridge pointed at a free port nothing answers on yet: one
    /// below the range the system hands out to listeners on port 0 and to connections (from 32768), so that none of them
    /// takes it in the seconds before the test's bridge listens there.</summary>
    private static async Task WithLocalBridgeAwayAsync(Func<int, Task> body)
    {
        var was = Environment.GetEnvironmentVariable("GARVORA_BRIDGE_LOCAL_PORT");
        var port = Enumerable.Range(20000 + Random.Shared.Next(12000), 700).First(p =>
        {
            try { var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, p); free.Start(); free.Stop(); return true; }
            catch (System.Net.Sockets.SocketException) { return false; }
        });
        Environment.SetEnvironmentVariable("GARVORA_BRIDGE_LOCAL_PORT", port.ToString());
        try { await body(port); }
        finally { Environment.SetEnvironmentVariable("GARVORA_BRIDGE_LOCAL_PORT", was); }
    }

    /// <summary>The till's local bridge did not answer once (the till offered to install it); it is looked for again
    /// when the pay sheet opens.</summary>
    [AvaloniaFact]
    public async Task ALocalBridgeThatWasAwayTakesTheCardWhenThePaySheetOpensAgain()
    {
        await WithLocalBridgeAwayAsync(async port =>
        {
            var t = await EspressoAsync("pay-bridge-back", pair: false);
            await using var till = t.Till;
            await using var lan = t.Bridge;
            var offer = await UntilAsync(() => Sheet<BridgeInstallPromptView>(till.Window!), "установить мост не предложено");
            Tap(offer, "pos-bridge-install-later");
            await using var local = new BridgeStandIn.BridgeStandIn(new BridgeOptions { Port = 0, LocalPort = port, DataDir = Path.Combine(till.Dir, "local") });
            await local.StartAsync();

            t.Shell.Checkout!.CheckoutWith("card");
            var sheet = await UntilAsync(() => Sheet<PaymentView>(till.Window!), "лист оплаты не открылся");
            var host = ((PosCheckout)t.Shell.Checkout).Host;
            await UntilAsync(() => host.CardTerminalState() == CardTerminalStatus.Ready, "терминал моста не найден");
            await UntilAsync(() => Part<Button>(sheet, "payment-confirm").IsEnabled, "оплата не готова");
            Tap(sheet, "payment-confirm");
            await UntilAsync(() => File.Exists(Path.Combine(local.DataDir, "card.log")), "карта не проведена");
        });
    }

    /// <summary>The card was declined while the local bridge was away: once it is back, «Повторить» charges there.</summary>
    [AvaloniaFact]
    public async Task RetryOfACardDeclinedWhileTheLocalBridgeWasAwayChargesThereOnceItIsBack()
    {
        await WithLocalBridgeAwayAsync(async port =>
        {
            var t = await EspressoAsync("pay-retry-back", pair: false);
            await using var till = t.Till;
            await using var lan = t.Bridge;
            t.Shell.Checkout!.CheckoutWith("card");
            var sheet = await UntilAsync(() => Sheet<PaymentView>(till.Window!), "лист оплаты не открылся");
            await UntilAsync(() => Part<Button>(sheet, "payment-confirm").IsEnabled, "оплата не готова");
            Tap(sheet, "payment-confirm");
            var card = await UntilAsync(() => Sheet<CardChargeView>(till.Window!), "отказ не показан");
            await UntilAsync(() => card.GetVisualDescendants().Any(c => AutomationProperties.GetAutomationId(c) == "card-charge-retry"), "повтора нет");

            await using var local = new BridgeStandIn.BridgeStandIn(new BridgeOptions { Port = 0, LocalPort = port, DataDir = Path.Combine(till.Dir, "local") });
            await local.StartAsync();
            Tap(card, "card-charge-retry");
            await UntilAsync(() => File.Exists(Path.Combine(local.DataDir, "card.log")), "повтор не списывал");
        });
    }

    /// <summary>The pay sheet opened while the local bridge was away: once it is back, «Наличные» → «Карта» finds its
    /// terminal, and the card is charged there.</summary>
    [AvaloniaFact]
    public async Task CardPickedAgainAfterTheLocalBridgeCameBackFindsItsTerminal()
    {
        await WithLocalBridgeAwayAsync(async port =>
        {
            var t = await EspressoAsync("pay-pick-back", pair: false);
            await using var till = t.Till;
            await using var lan = t.Bridge;
            Tap(await UntilAsync(() => Sheet<BridgeInstallPromptView>(till.Window!), "установить мост не предложено"), "pos-bridge-install-later");
            t.Shell.Checkout!.CheckoutWith("card");
            var sheet = await UntilAsync(() => Sheet<PaymentView>(till.Window!), "лист оплаты не открылся");
            await UntilAsync(() => sheet.GetVisualDescendants().Any(c => AutomationProperties.GetAutomationId(c) == "payment-card-terminal-unreachable"), "терминал будто есть");
            await using var local = new BridgeStandIn.BridgeStandIn(new BridgeOptions { Port = 0, LocalPort = port, DataDir = Path.Combine(till.Dir, "local") });
            await local.StartAsync();
            foreach (var label in new[] { PosAppStrings.PosPaymentCash, PosAppStrings.PosPaymentCard })
            {
                // Чип решает в своём Toggle: нажатие и отпускание настоящие.
                var chip = sheet.GetVisualDescendants().OfType<ToggleButton>().First(b => b.GetVisualDescendants().OfType<TextBlock>().Any(x => x.Text == label));
                var at = chip.TranslatePoint(new Point(chip.Bounds.Width / 2, chip.Bounds.Height / 2), till.Window!)!.Value;
                till.Window!.MouseDown(at, MouseButton.Left);
                till.Window!.MouseUp(at, MouseButton.Left);
                Dispatcher.UIThread.RunJobs();
            }
            await UntilAsync(() => sheet.GetVisualDescendants().Any(c => AutomationProperties.GetAutomationId(c) == "payment-card-terminal"), "терминал не найден");
            Tap(sheet, "payment-confirm");
            await UntilAsync(() => File.Exists(Path.Combine(local.DataDir, "card.log")), "карта не проведена");
        });
    }

    /// <summary>The local bridge was away when a cash sale was paid: once it is back, the fiscal error sheet's
    /// retry prints the receipt there (a local bridge missed once was never looked for again).</summary>
    [AvaloniaFact]
    public async Task AReceiptMissedWhileTheLocalBridgeWasAwayIsPrintedThereOnceItIsBack()
    {
        await WithLocalBridgeAwayAsync(async port =>
        {
            var t = await EspressoAsync("pay-fiscal-back", pair: false);
            await using var till = t.Till;
            await using var lan = t.Bridge;
            t.Shell.Checkout!.Checkout();
            var sheet = await UntilAsync(() => Sheet<PaymentView>(till.Window!), "лист оплаты не открылся");
            Part<TextBox>(sheet, "payment-cash-received").Text = "200";
            await UntilAsync(() => Part<Button>(sheet, "payment-confirm").IsEnabled, "оплата не готова");
            Tap(sheet, "payment-confirm");
            var fix = await UntilAsync(() => Sheet<FiscalErrorView>(till.Window!), "экран сбоя чека не открылся");

            await using var local = new BridgeStandIn.BridgeStandIn(new BridgeOptions { Port = 0, LocalPort = port, DataDir = Path.Combine(till.Dir, "local") });
            await local.StartAsync();
            Tap(fix, "pos-fiscal-error-retry");
            await UntilAsync(() => t.Shell.Session.FiscalSales.Latest is null, "чек не пробит");
            Assert.Single(Directory.GetFiles(Path.Combine(local.DataDir, "fiscal")));
        });
    }

    [AvaloniaFact]
    public async Task CorporateAccountPaysTheOrderAndItsJournalKeepsWhatWasTaken()
    {
        var t = await EspressoAsync("pay-corp");
        await using var till = t.Till;
        await using var bridge = t.Bridge;
        await till.Staff().PostAsync("/rpc/corporate-accounts", new JsonObject
        {
            ["code"] = "E-7", ["accountId"] = "acc-7", ["employeeName"] = "Анна", ["clientName"] = "ООО Ромашка",
            ["amountMinor"] = 100_000, ["dailyLimitMinor"] = 50_000,
        }, default);

        t.Shell.Checkout!.Checkout();
        var sheet = await UntilAsync(() => Sheet<PaymentView>(till.Window!), "лист оплаты не открылся");
        await UntilAsync(() => sheet.GetVisualDescendants().Any(c => AutomationProperties.GetAutomationId(c) == "payment-method-corporate"), "счёта нет");
        Tap(sheet, "payment-method-corporate");
        Part<TextBox>(sheet, "payment-corporate-code").Text = "E-7";
        await UntilAsync(() => Part<Button>(sheet, "payment-corporate-lookup").IsEnabled, "поиск счёта не готов");
        Tap(sheet, "payment-corporate-lookup");
        await UntilAsync(() => sheet.GetVisualDescendants().OfType<Button>().Any(b => AutomationProperties.GetAutomationId(b) == "payment-corporate-apply" && b.IsEnabled), "счёт не найден");
        Tap(sheet, "payment-corporate-apply");

        var host = ((PosCheckout)t.Shell.Checkout).Host;
        Assert.Equal("corporate", (await UntilAsync(() => host.State.Value.Progress as PaymentProgress.Done, "оплата не прошла")).Method);
        Assert.Equal("corporate", (string?)Assert.Single((await PaidOrderAsync(till, t.Auth))["payments"]!.AsArray())!["method"]);
        var journal = await new OrderPaymentsApi(t.Auth.Sessions, t.Auth.Http).JournalAsync("corporate-accounts", default);
        Assert.Equal(85_000, journal.Where(r => (string?)r["code"] == "E-7").Sum(r => (long?)r["amountMinor"] ?? 0));
    }

    [AvaloniaFact]
    public async Task ReceiptContactTypedBeforePayingGetsTheSalesReceiptSentAfterIt()
    {
        // The location's screen shows the receipt contact on the pay sheet; outside Russia the cloud sends the receipt.
        var t = await EspressoAsync("pay-send", before: async till =>
        {
            var auth = till.Auth;
            var (bucket, path) = ((await auth.Sessions.BrandAsync()).DataBucket, PosViewSettingsRepository.LocationPath("own-1", "loc-1"));
            var view = JsonNode.Parse(await auth.Storage.DownloadTextAsync(bucket, path))!;
            view["payOptions"] = new JsonObject { ["shown"] = new JsonArray("receiptContact") };
            await auth.Storage.PutBytesAsync(bucket, path, System.Text.Encoding.UTF8.GetBytes(view.ToJsonString()));
            var locations = JsonNode.Parse(await auth.Storage.DownloadTextAsync(bucket, "users/own-1/locations.json"))!;
            locations["locations"]![0]!["country"] = "DE";
            await auth.Storage.PutBytesAsync(bucket, "users/own-1/locations.json", System.Text.Encoding.UTF8.GetBytes(locations.ToJsonString()));
        });
        await using var till = t.Till;
        await using var bridge = t.Bridge;
        var shell = t.Shell;

        shell.Checkout!.Checkout();
        var sheet = await UntilAsync(() => Sheet<PaymentView>(till.Window!), "лист оплаты не открылся");
        (await UntilAsync(() => sheet.GetVisualDescendants().OfType<TextBox>()
            .FirstOrDefault(b => AutomationProperties.GetAutomationId(b) == "pos-receipt-contact-input"), "поля контакта нет")).Text = "Anna@Mail.ru";
        Part<TextBox>(sheet, "payment-cash-received").Text = "200";
        await UntilAsync(() => Part<Button>(sheet, "payment-confirm").IsEnabled, "оплата не готова");
        Tap(sheet, "payment-confirm");

        var sends = Path.Combine(till.Dir, "cloud", "rpc", "receipt-sends.jsonl");
        // The stand-in creates the file before its line is in: the wait is for the whole line.
        await UntilAsync(() => File.Exists(sends) && File.ReadAllText(sends).EndsWith('\n'), "чек не отправлен");
        var sent = JsonNode.Parse(File.ReadLines(sends).Single())!["body"]!;
        Assert.Equal("anna@mail.ru", (string?)sent["to"]);
        Assert.Equal("email", (string?)sent["channel"]);
    }

    /// <summary>Each key redraws the pay sheet; a key the window reads before the redraw's own work is done
    /// goes where the caret is, after the keys before it.</summary>
    [AvaloniaFact]
    public async Task CashTypedWhileThePaySheetRedrawsLandsInTheOrderItWasTyped()
    {
        var t = await EspressoAsync("pay-typing", pair: false);
        await using var till = t.Till;
        await using var bridge = t.Bridge;

        t.Shell.Checkout!.Checkout();
        var sheet = await UntilAsync(() => Sheet<PaymentView>(till.Window!), "лист оплаты не открылся");
        var cash = Part<TextBox>(sheet, "payment-cash-received");
        await UntilAsync(() => cash.Focus() && cash.IsFocused, "поле не в фокусе");
        // The window lays the redrawn sheet out before it reads the next key.
        cash.TextChanged += (_, _) => till.Window!.UpdateLayout();
        void key(string c) => cash.RaiseEvent(new TextInputEventArgs { RoutedEvent = InputElement.TextInputEvent, Text = c });
        key("1");
        Dispatcher.UIThread.RunJobs(DispatcherPriority.Normal);
        key("2");
        // The third key is read while the redraws of the first two still have work waiting.
        Dispatcher.UIThread.Post(() => key("3"), DispatcherPriority.Input);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("123", cash.Text);
    }
}
