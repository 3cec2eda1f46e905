/*
 * Tests sales outside an order on a till shell against the test cloud: gift certificates,
 * memberships, gift-card loads, school invoices, debt repayment, room charges with folio
 * settlement, card holds, label printing and tax-free documents. Each test starts a SignedIn till.
 * Many open a cash shift through CashShiftApi and pair a BridgeStandIn for the terminal, fiscal
 * receipts and printing. Tests drive the shell's models directly, or drive the views by automation
 * id through SheetUi's Sheet, Part and Tap. Results are read from the cloud's journals, through
 * OrderPaymentsApi or the .jsonl files under till.Dir/cloud/rpc, and from files the bridge writes
 * in its DataDir. RunCommand reaches the order screen's non-public command method by reflection.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Text.Json.Nodes;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Session;
using Garvora.Pos.Service.School;
using Garvora.Pos.Host;
using Avalonia.Automation;
using Garvora.BridgeStandIn;
using Garvora.Money;
using Garvora.Orders.Pay;
using Garvora.Pos.Money;
using Garvora.Pos.Money.GiftCardLoad;
using Garvora.Pos.Money.Membership;
using Xunit;
using static Garvora.Tests.Checkout.SheetUi;

namespace Garvora.Tests.Stored;

/// <summary>Sales outside an order and write-offs as the till's shell opens them, against the cloud stand-in.</summary>
public sealed class ShellSaleTests
{
    [AvaloniaFact]
    public async Task GiftCertificateSoldOnItsSheetShowsItsCodeOnceAndTheCloudHoldsItsValue()
    {
        await using var till = await SignedIn.StartAsync("gc-sale");
        var auth = await till.SignInAsync();
        var shell = await till.ShellAsync();
        // The gift certificate sale is opened only once the taking state has a location.
        await UntilAsync(() => shell.Session.Controller.Taking.Value.Location is not null, "точка не выбрана");
        await shell.Models.Standalone.OpenGiftCardSaleAsync();
        var sheet = await UntilAsync(() => Sheet<GiftCardSaleView>(till.Window!), "лист сертификата не открылся");
        Part<TextBox>(sheet, "pos-gc-sale-amount").Text = "1000";
        Tap(sheet, "pos-gc-sale-confirm");
        // UntilAsync returns the Issued value as soon as it is non-null, so issued.Code is safe to
        // read afterwards.
        var issued = await UntilAsync(() => shell.Models.Standalone.GiftCardSale.Value?.Issued, "сертификат не выпущен");
        // The code must appear as a TextBox's text somewhere inside the sheet.
        await UntilAsync(() => sheet.GetVisualDescendants().OfType<TextBox>().Any(t => t.Text == issued.Code), "код не показан");

        // Single fails if no journal row, or more than one, carries this code.
        var card = Assert.Single(await new OrderPaymentsApi(auth.Sessions, auth.Http).JournalAsync("giftcards", default),
            r => (string?)r["code"] == issued.Code);
        // The 1000 typed on the sheet is stored as 1000 × 100 = 100_000 minor units.
        Assert.Equal(100_000, (long?)card["amountMinor"]);
        // Done closes the sheet: the code is not shown again.
        Tap(sheet, "pos-gc-sale-done");
        await UntilAsync(() => Sheet<GiftCardSaleView>(till.Window!) is null, "лист не закрылся");
    }

    [AvaloniaFact]
    public async Task BuyerEmailTypedKeyByKeyIntoTheCertificateSheetThatRebuildsOnEachKeyLandsWhole()
    {
        await using var till = await SignedIn.StartAsync("gc-sale-typing");
        await till.SignInAsync();
        var shell = await till.ShellAsync();
        // The bridge offer the till shows 4 s after sign-in is closed first, so it takes no keys midway.
        await Taking.ShellTakingTests.TapAsync(shell, "pos-bridge-install-close");
        // The offer is closed through the shell's taking view, and the sale waits until no sheet
        // is open.
        await UntilAsync(() => !shell.HasSheets, "предложение моста не закрылось");
        await shell.Models.Standalone.OpenGiftCardSaleAsync();
        var sheet = await UntilAsync(() => Sheet<GiftCardSaleView>(till.Window!), "лист сертификата не открылся");
        var email = Part<TextBox>(sheet, "pos-gc-sale-email");
        // Focus() returns whether the focus was taken, so the loop repeats until the box accepts
        // focus and reports IsFocused.
        await UntilAsync(() => email.Focus() && email.IsFocused, "поле почты не в фокусе");
        foreach (var c in "guest@example.test")
        {
            // Slower than a reader's burst: a person's keys, each one rebuilding the sheet.
            await Task.Delay(60);
            // KeyTextInput sends one character to the focused element, and RunJobs lets the sheet
            // rebuild before the next key.
            till.Window!.KeyTextInput(c.ToString());
            Dispatcher.UIThread.RunJobs();
        }
        // The whole address in the box shows that no key was lost, or landed in an old box, across
        // the rebuilds.
        Assert.Equal("guest@example.test", email.Text);
    }

    [AvaloniaFact]
    public async Task TicketLinesWrittenOffWithAReasonLandInTheLocationsJournalAndTheTicketClears()
    {
        await using var till = await SignedIn.StartAsync("writeoff");
        await till.SignInAsync("manager@example.test");
        var shell = await till.ShellAsync();
        var ctl = shell.Session.Controller;
        await UntilAsync(() => ctl.MenuItem("it-espresso") is not null, "меню не загружено");
        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);
        // Two espresso lines go on the ticket before the write-off.
        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);

        // The write-off is opened for the taking view's current ticket, and the sheet is then
        // found in the window.
        shell.Models.Writeoff.Open(shell.Taking!.NewTicket);
        var sheet = await UntilAsync(() => Sheet<PosWriteoffView>(till.Window!), "лист списания не открылся");
        Tap(sheet, "pos-writeoff-reason-spoiled");
        Tap(sheet, "pos-writeoff-confirm");
        // Confirming with a reason empties the ticket; the wait ends once no lines remain.
        await UntilAsync(() => ctl.Taking.Value.Lines.Count == 0, "чек не очищен");

        // Single fails unless exactly one write-off entry was journaled for loc-1.
        var written = File.ReadLines(Path.Combine(till.Dir, "cloud", "rpc", "writeoffs-loc-1.jsonl")).Single();
        Assert.Contains("\"spoiled\"", written);
        Assert.Contains("it-espresso", written);
        // Journals name who works at the till: the signed-in account, or the staff member switched in by PIN.
        Assert.Contains("\"by\":\"st-1\"", written);
        // The operator is switched with PIN 3333. The risk record made next must carry st-3 as its
        // staffSub, not the signed-in account.
        shell.Models.Operator.OpenSwitch();
        foreach (var d in "3333") shell.Models.Operator.Digit(d);
        await shell.Models.Operator.SubmitAsync();
        ctl.RecordRisk("manual_discount", "loc-1", 10, "проверка");
        var risk = Path.Combine(till.Dir, "cloud", "rpc", "risk.jsonl");
        // UntilAsync needs a non-null result, so the lambda returns the path only once the file
        // exists and names st-3.
        await UntilAsync(() => File.Exists(risk) && File.ReadAllText(risk).Contains("\"staffSub\":\"st-3\"") ? risk : null, "риск не записан на оператора");
    }

    [AvaloniaFact]
    public async Task SchoolInvoicePaidInPartLeavesTheRestAndOnlyWhatWasPaidCanBeRefunded()
    {
        await using var till = await SignedIn.StartAsync("school");
        await till.SignInAsync();
        var shell = await till.ShellAsync();
        await UntilAsync(() => shell.Session.Controller.Taking.Value.Location is not null, "точка не выбрана");
        // Seeds account acc-1 with one student and invoice S-1 for 150_000 minor, posted through
        // the staff client.
        await till.Staff().PostAsync("/rpc/school-accounts", new JsonObject
        {
            ["accountId"] = "acc-1", ["label"] = "Ивановы", ["phone"] = "79001234567",
            ["students"] = new JsonArray(new JsonObject { ["name"] = "Маша" }),
            ["invoices"] = new JsonArray(new JsonObject { ["id"] = "inv-1", ["number"] = "S-1", ["kind"] = "tuition", ["amountMinor"] = 150_000 }),
        }, default);
        // As the taking screen builds it for its "schoolPay" command.
        var school = new PosSchoolPayModel(shell.Session, shell.Models.Shift, shell.Models.Card, shell.Models.Operator);
        school.Open();
        // Searching by the invoice number finds the account with exactly one open invoice.
        await school.SearchAsync("S-1");
        var invoice = Assert.Single(school.State.Value!.Account!.Invoices);

        // Pays 100_000 of the 150_000 in cash.
        await school.PayAsync(new SchoolPosDraft("acc-1", "Ивановы", invoice.Ref, 100_000, new SchoolPosTender("cash", 100_000)));
        school.FinishDone();
        await school.SearchAsync("Ивановы");
        var account = school.State.Value!.Account!;
        // 150_000 − 100_000 leaves 50_000 on the invoice, and the whole payment is refundable.
        Assert.Equal(50_000, Assert.Single(account.Invoices).RemainingMinor);
        var paid = Assert.Single(account.Payments!);
        Assert.Equal(100_000, paid.RefundableMinor);

        // More than was paid is not sent; a part of it is, and only the rest stays refundable.
        await school.RefundAsync(new SchoolPosRefundDraft("acc-1", "Ивановы", paid.Target, 100_001, "cash"), "ошибка");
        // 100_001 is one minor unit over the 100_000 refundable, so nothing is refunded and the
        // amount is unchanged.
        Assert.Equal(100_000, Assert.Single(school.State.Value!.Account!.Payments!).RefundableMinor);
        // A 40_000 refund goes through; after FinishDone and a new search, 100_000 − 40_000 =
        // 60_000 stays refundable.
        await school.RefundAsync(new SchoolPosRefundDraft("acc-1", "Ивановы", paid.Target, 40_000, "cash"), "ошибка");
        school.FinishDone();
        await school.SearchAsync("Ивановы");
        Assert.Equal(60_000, Assert.Single(school.State.Value!.Account!.Payments!).RefundableMinor);

        // A payment on an invoice paid in full, and a refund of it, name that invoice, not an advance.
        await school.PayAsync(new SchoolPosDraft("acc-1", "Ивановы", invoice.Ref, 90_000, new SchoolPosTender("cash", 90_000)));
        // After this 90_000 payment the account lists no open invoices.
        school.FinishDone();
        await school.SearchAsync("Ивановы");
        Assert.Empty(school.State.Value!.Account!.Invoices);
        // Every payment, the earlier one and this one, names S-1 as its invoice.
        Assert.All(school.State.Value!.Account!.Payments!, p => Assert.Equal("S-1", p.InvoiceNumber));
        await school.RefundAsync(new SchoolPosRefundDraft("acc-1", "Ивановы", school.State.Value!.Account!.Payments![0].Target, 10_000, "cash"), "ошибка");
        // Done, the state of the finished refund, carries the invoice number S-1.
        Assert.Equal("S-1", school.State.Value!.Done!.InvoiceNumber);
    }

    /// <summary>The order screen's command, as its button runs it.</summary>
    internal static void RunCommand(PosShell shell, string id) =>
        typeof(OrderTakingView).GetMethod("RunCommand", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(shell.TakingView, [id]);

    /// <summary>
    /// Opens a shift at loc-1 with 5000 as the opening cash, the first term of ExpectedCash below.
    /// The API base and ID token are read from the current session on each call.
    /// </summary>
    private static Task OpenShiftAsync(Garvora.Auth.AuthServices auth) =>
        new CashShiftApi(auth.Http, async ct => (await auth.Sessions.BrandAsync(ct)).ApiBase,
            ct => auth.Sessions.CurrentIdTokenAsync(ct)).OpenAsync("loc-1", 5000, null, null, default);

    /// <summary>
    /// Pairs with the bridge on loopback using its port and PIN, then confirms the pairing.
    /// </summary>
    private static async Task PairAsync(PosShell shell, BridgeStandIn.BridgeStandIn bridge)
    {
        await shell.Session.Bridge.StartPairAsync("127.0.0.1", bridge.Port, bridge.Pin);
        await shell.Session.Bridge.ConfirmAsync(true);
    }

    [AvaloniaFact]
    public async Task MembershipSoldAndGiftCardLoadedForCashLandInTheCloudsJournalsAndTheShiftsPayIns()
    {
        await using var till = await SignedIn.StartAsync("gc-load");
        var auth = await till.SignInAsync();
        // The shift is opened before the sales, so their cash pay-ins are recorded against it.
        await OpenShiftAsync(auth);
        var shell = await till.ShellAsync();
        await UntilAsync(() => shell.Session.Controller.Taking.Value.Location is not null, "точка не выбрана");
        var m = shell.Models;

        // As the order screen builds it for its "membershipSale" command: the seeded month plan at a lower price, paid in cash.
        var membership = new PosMembershipSaleModel(shell.Session, m.Shift, m.Card, m.Operator);
        MembershipSaleDone? issued = null;
        // The Done handler keeps the sale's result, whose code is compared with the journal entry.
        membership.Done += d => issued = d;
        // PrepareAsync returns the location and currency; a null result would throw on Value.
        var (loc, cur, _) = (await membership.PrepareAsync())!.Value;
        var plan = (await membership.LoadPlansAsync(loc)).Single(p => p.Id == "mp-month");
        // Sells the month plan at 250_000 minor, passed beside the plan's own PriceMinor, paid in
        // cash.
        Assert.True(await membership.SellAsync(loc, cur, new MembershipSaleDraft(plan.Id, plan.Name, 250_000, plan.PriceMinor, "Анна", "+79001234567", "cash")));
        var api = new OrderPaymentsApi(auth.Sessions, auth.Http);
        var sold = Assert.Single(await api.JournalAsync("memberships", default));
        Assert.Equal(issued!.Code, (string?)sold["code"]);
        Assert.Equal(250_000, (long?)sold["cashMinor"]);

        // As the order screen builds it for its "giftCardLoad" command: a new card is activated, then loaded again.
        var load = new PosGiftCardLoadModel(shell.Session, m.Shift, m.Card, m.Operator);
        // "GC 1234-5678" and "GC12345678" resolve to the same card. The first resolve activates it
        // and the second loads it, since every journal row sums under "GC12345678".
        Assert.IsType<GiftCardLoadMode.Activate>((await load.ResolveAsync("GC 1234-5678", default))!.Value.Mode);
        await load.CommitAsync("cash", new MinorAmount(50_000), default);
        Assert.IsType<GiftCardLoadMode.Load>((await load.ResolveAsync("GC12345678", default))!.Value.Mode);
        await load.CommitAsync("cash", new MinorAmount(20_000), default);
        // 50_000 on activation plus 20_000 on the load gives the 70_000 balance, matched by the
        // journal's sum for that code.
        Assert.Equal(70_000, Assert.IsType<GiftCardLoadResultView.Success>(load.Result.Value).BalanceMinor);
        Assert.Equal(70_000, (await api.JournalAsync("giftcards", default)).Where(r => (string?)r["code"] == "GC12345678").Sum(r => (long?)r["amountMinor"]));

        var payIns = (await api.JournalAsync("cash-shift", default)).Where(r => (string?)r["type"] == "payIn").Select(r => (double?)r["amount"]);
        // The journal's pay-ins are in major units, in sale order: 250_000 → 2500.0, 50_000 →
        // 500.0 and 20_000 → 200.0.
        Assert.Equal([2500.0, 500.0, 200.0], payIns);
    }

    /// <summary>A gift certificate sold and a debt repaid in cash on their sheets are pay-ins of the open shift: the X expects them;
    /// paid by card, neither is.</summary>
    [AvaloniaFact]
    public async Task GiftCertificateAndDebtRepaymentPaidInCashGoIntoTheShiftsExpectedCash()
    {
        await using var till = await SignedIn.StartAsync("gc-debt-cash");
        // Port 0 lets the system choose a free port, which PairAsync reads back from bridge.Port.
        await using var bridge = new BridgeStandIn.BridgeStandIn(new BridgeOptions { Port = 0, DataDir = Path.Combine(till.Dir, "bridge") });
        await bridge.StartAsync();
        var auth = await till.SignInAsync();
        await OpenShiftAsync(auth);
        var shell = await till.ShellAsync();
        await PairAsync(shell, bridge);
        var (sale, shift) = (shell.Models.Standalone, shell.Models.Shift);
        // Waits until the shift model has read the open shift.
        await UntilAsync(() => shift.State.Value.Current, "смена не прочитана");
        await sale.OpenGiftCardSaleAsync();
        await sale.ConfirmGiftCardSaleAsync(1200, "cash", null);
        await sale.OpenDebtRepayAsync();
        await sale.ConfirmDebtRepayAsync(new DebtGuest("79005550199", "Анна"), 125, "cash");
        // A confirmed cash repayment clears DebtRepay at once.
        Assert.Null(sale.DebtRepay.Value);
        // 5000 opening + 1200 certificate + 125 repayment = 6325 expected.
        Assert.Equal(5000 + 1200 + 125, shift.State.Value.Current!.Report!.ExpectedCash);
        await sale.OpenGiftCardSaleAsync();
        await sale.ConfirmGiftCardSaleAsync(700, "card", null);
        // Card sales go through the paired terminal, so the test waits for their results instead
        // of reading them straight away.
        await UntilAsync(() => sale.GiftCardSale.Value?.Issued, "сертификат картой не выпущен");
        await sale.OpenDebtRepayAsync();
        await sale.ConfirmDebtRepayAsync(new DebtGuest("79005550199", "Анна"), 25, "card");
        await UntilAsync(() => sale.DebtRepay.Value is null ? sale : null, "долг картой не погашен");
        // Still 6325: the 700 and the 25 paid by card add nothing to the expected cash.
        Assert.Equal(5000 + 1200 + 125, shift.State.Value.Current!.Report!.ExpectedCash);
    }

    [AvaloniaFact]
    public async Task MembershipSaleConfirmedOnItsDialogWithAnotherPlanSellsAtThatPlansPrice()
    {
        await using var till = await SignedIn.StartAsync("mbs-dialog");
        var auth = await till.SignInAsync();
        await OpenShiftAsync(auth);
        var shell = await till.ShellAsync();
        await UntilAsync(() => shell.Session.Controller.Taking.Value.Location is not null, "точка не выбрана");

        // The order screen's "membershipSale" command, as its button runs it.
        RunCommand(shell, "membershipSale");
        // Waits for the plan radio whose automation id ends in -plan-1.
        var dialog = await UntilAsync(() => till.Window!.GetVisualDescendants().OfType<Control>()
            .FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == "membership-sale-plan-1"), "планы не показаны");
        ((RadioButton)dialog).IsChecked = true;
        Part<TextBox>(till.Window!, "pos-membership-sale-name").Text = "Анна";
        Part<TextBox>(till.Window!, "pos-membership-sale-phone").Text = "+79001234567";
        // By card with no terminal the sale fails and the dialog comes back with no split error under the card.
        var splitError = till.Window!.GetVisualDescendants().OfType<TextBlock>().Single(b => b.Text == PosMembershipSaleTexts.ForLocale("ru").SplitInvalid);
        // No bridge is paired in this test, so the card tender has no terminal.
        Tap(till.Window!, "membership-sale-tender-card");
        Tap(till.Window!, "pos-membership-sale-confirm");
        // The refusal appears as the session's flash, in the Russian texts.
        await UntilAsync(() => shell.Session.Flash.Value == PosMembershipSaleTexts.ForLocale("ru").NoTerminal, "продажа картой не отказана");
        // splitError was found before the card attempt. It must stay hidden, since a failed card
        // sale is no split error.
        Assert.False(splitError.IsVisible);
        // The dialog counts as back once its cash tender is in the visual tree again.
        await UntilAsync(() => till.Window!.GetVisualDescendants().Any(c => AutomationProperties.GetAutomationId(c) == "membership-sale-tender-cash"), "окно не вернулось");
        Tap(till.Window!, "membership-sale-tender-cash");
        // Confirm is enabled only after the cash tender is chosen.
        await UntilAsync(() => Part<Button>(till.Window!, "pos-membership-sale-confirm").IsEnabled, "продать нельзя");
        Tap(till.Window!, "pos-membership-sale-confirm");
        var journal = Path.Combine(till.Dir, "cloud", "rpc", "memberships.jsonl");
        // Reads the one journal line once the file exists; SingleOrDefault fails the parse if two
        // sales were written.
        var sold = JsonNode.Parse(await UntilAsync(() => File.Exists(journal) ? File.ReadLines(journal).SingleOrDefault() : null, "абонемент не продан"))!["body"]!;
        // The seed's second plan, picked over the first.
        Assert.Equal(("mp-year", 2_400_000L), ((string?)sold["planId"], (long?)sold["cashMinor"]));
    }

    [AvaloniaFact]
    public async Task MembershipSplitOnItsDialogLightsItsChipShowsTheCashFieldAndSellsPartCashPartCard()
    {
        await using var till = await SignedIn.StartAsync("mbs-split");
        await using var bridge = new BridgeStandIn.BridgeStandIn(new BridgeOptions { Port = 0, DataDir = Path.Combine(till.Dir, "bridge") });
        await bridge.StartAsync();
        var auth = await till.SignInAsync();
        await OpenShiftAsync(auth);
        var shell = await till.ShellAsync();
        await PairAsync(shell, bridge);
        await UntilAsync(() => shell.Session.Controller.Taking.Value.Location is not null, "точка не выбрана");

        RunCommand(shell, "membershipSale");
        // Waits for the tender chips before tapping split.
        await UntilAsync(() => till.Window!.GetVisualDescendants().Any(c => AutomationProperties.GetAutomationId(c) == "membership-sale-tender-split"), "способов нет");
        Tap(till.Window!, "membership-sale-tender-split");
        // Split checks its own chip and clears the cash chip.
        Assert.Equal((true, false), (Part<ToggleButton>(till.Window!, "membership-sale-tender-split").IsChecked == true,
            Part<ToggleButton>(till.Window!, "membership-sale-tender-cash").IsChecked == true));
        var cash = Part<TextBox>(till.Window!, "pos-membership-sale-split-cash");
        // The cash field is shown only in split mode.
        Assert.True(cash.IsEffectivelyVisible);
        cash.Text = "1000";
        // Typing the cash part makes confirm available.
        await UntilAsync(() => Part<Button>(till.Window!, "pos-membership-sale-confirm").IsEnabled, "продать нельзя");
        Tap(till.Window!, "pos-membership-sale-confirm");
        var journal = Path.Combine(till.Dir, "cloud", "rpc", "memberships.jsonl");
        var sold = JsonNode.Parse(await UntilAsync(() => File.Exists(journal) ? File.ReadLines(journal).SingleOrDefault() : null, "абонемент не продан"))!["body"]!;
        // The month plan's 3 000: 1 000 in cash, the rest charged on the bridge's terminal.
        Assert.Equal((100_000L, 200_000L), ((long?)sold["cashMinor"], (long?)sold["cardMinor"]));
    }

    [AvaloniaFact]
    public async Task GiftCardLoadShowsAnEmptyAmountsErrorAndAfterANumberEditedAndCheckedAgainLoadsThatCard()
    {
        await using var till = await SignedIn.StartAsync("gc-load-dialog");
        var auth = await till.SignInAsync();
        await OpenShiftAsync(auth);
        var shell = await till.ShellAsync();
        await UntilAsync(() => shell.Session.Controller.Taking.Value.Location is not null, "точка не выбрана");
        var w = till.Window!;
        // The modal's primary action is the first button inside it whose content is «Пополнить».
        Button Primary() => Part<Control>(w, "pos-giftcard-load-modal").GetVisualDescendants().OfType<Button>().First(b => b.Content is "Пополнить");
        // Optionally types a card number, taps check, then waits until the amount field exists as
        // the sign that the check finished.
        async Task CheckAsync(string? number = null)
        {
            if (number is not null) Part<TextBox>(w, "pos-giftcard-load-number").Text = number;
            Tap(w, "pos-giftcard-load-check");
            await UntilAsync(() => w.GetVisualDescendants().Any(c => AutomationProperties.GetAutomationId(c) == "pos-giftcard-load-amount"), "карта не проверена");
        }

        // The order screen's "giftCardLoad" command, as its button runs it.
        RunCommand(shell, "giftCardLoad");
        await UntilAsync(() => w.GetVisualDescendants().Any(c => AutomationProperties.GetAutomationId(c) == "pos-giftcard-load-number"), "окно не открылось");
        await CheckAsync("GIFT1000");
        // Clicking the primary action with no amount typed must show an error.
        Primary().RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // The expected text is the error Ux.ParseMoney reports for an empty input with two
        // decimals.
        var empty = Garvora.Pos.App.Ui.Ux.ParseMoney("", 2, MidpointRounding.AwayFromZero).Error!;
        await UntilAsync(() => w.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == empty && t.IsEffectivelyVisible), "ошибка суммы не показана");
        // Checked again, then edited to another card and checked: the form follows, and the load goes to that card.
        await CheckAsync();
        // The same card is checked again, then the number is changed to GIFT5000 and checked, so
        // the form follows the new card.
        await CheckAsync("GIFT5000");
        Part<TextBox>(w, "pos-giftcard-load-amount").Text = "500";
        // RunJobs applies the typed 500 before the click reads it.
        Dispatcher.UIThread.RunJobs();
        Primary().RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        var journal = Path.Combine(till.Dir, "cloud", "rpc", "giftcards.jsonl");
        // Takes the first journal line marked as a load; its body must name GIFT5000 and 500 × 100
        // = 50_000 minor.
        var loaded = JsonNode.Parse(await UntilAsync(() => File.ReadLines(journal).FirstOrDefault(l => l.Contains("\"load\":true")), "не пополнено"))!["body"]!;
        Assert.Equal(("GIFT5000", 50_000L), ((string?)loaded["code"], (long?)loaded["amountMinor"]));

        // A check the cloud never answers ends at the till's request timeout: the form says the card wasn't checked.
        await UntilAsync(() => w.GetVisualDescendants().Any(c => AutomationProperties.GetAutomationId(c) == "pos-dialog-ok"), "пополнение не показано");
        // Dismisses the load's result dialog before the cloud is stopped.
        Tap(w, "pos-dialog-ok");
        await till.StopCloudAsync();
        // The listener takes the cloud's old port and accepts connections but never replies, so
        // the check hangs until it times out.
        using var stall = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, new Uri(till.Url).Port);
        stall.Start();
        RunCommand(shell, "giftCardLoad");
        await UntilAsync(() => w.GetVisualDescendants().Any(c => AutomationProperties.GetAutomationId(c) == "pos-giftcard-load-number"), "окно не открылось");
        Part<TextBox>(w, "pos-giftcard-load-number").Text = "GIFT1000";
        Tap(w, "pos-giftcard-load-check");
        // The fixed 30 s wait gives the hanging check time to end before the NotFound text is
        // looked for.
        await Task.Delay(TimeSpan.FromSeconds(30));
        await UntilAsync(() => w.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == PosGiftCardLoadTexts.ForLocale("ru").NotFound), "сбой проверки не показан");
    }

    [AvaloniaFact]
    public async Task RoomChargedByTheRoomsNameClosesItsSheetAndTheStaysSettleInCashGoesToTheShiftWithAFiscalReceipt()
    {
        await using var till = await SignedIn.StartAsync("room-settle");
        await using var bridge = new BridgeStandIn.BridgeStandIn(new BridgeOptions { Port = 0, DataDir = Path.Combine(till.Dir, "bridge") });
        await bridge.StartAsync();
        var auth = await till.SignInAsync("manager@example.test");
        await OpenShiftAsync(auth);
        // A stay is settled at the till outside Russia.
        var bucket = (await auth.Sessions.BrandAsync()).DataBucket;
        var locations = JsonNode.Parse(await auth.Storage.DownloadTextAsync(bucket, "users/own-1/locations.json"))!;
        // The first location's country becomes DE before the shell reads the locations.
        locations["locations"]![0]!["country"] = "DE";
        await auth.Storage.PutBytesAsync(bucket, "users/own-1/locations.json", System.Text.Encoding.UTF8.GetBytes(locations.ToJsonString()));
        // Seeds room r-101 named «Номер 101» and folio f-1 in RUB bound to that room.
        await till.Staff().PostAsync("/rpc/hotel-rooms", new JsonObject { ["locationId"] = "loc-1", ["id"] = "r-101", ["name"] = "Номер 101" }, default);
        await till.Staff().PostAsync("/rpc/hotel-folios", new JsonObject
            { ["locationId"] = "loc-1", ["id"] = "f-1", ["label"] = "Иванов", ["currency"] = "RUB", ["roomId"] = "r-101" }, default);
        var shell = await till.ShellAsync();
        await PairAsync(shell, bridge);
        var ctl = shell.Session.Controller;
        await UntilAsync(() => ctl.MenuItem("it-espresso") is not null, "меню не загружено");
        // One espresso is on the ticket before the first room charge.
        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);

        // The order screen's "roomCharge" command, as its button runs it.
        RunCommand(shell, "roomCharge");
        var sheet = await UntilAsync(() => Sheet<RoomChargeView>(till.Window!), "лист начисления не открылся");
        // The folio's button must carry the room's name at the start of its accessible name, not
        // only the folio id.
        await UntilAsync(() => sheet.GetVisualDescendants().OfType<Button>().Any(b => AutomationProperties.GetAutomationId(b) == "pos-room-charge-f-1"
            && (AutomationProperties.GetName(b) ?? "").StartsWith("Номер 101")), "номер не назван");
        Tap(sheet, "pos-room-charge-f-1");
        await UntilAsync(() => Part<Button>(sheet, "pos-room-charge-confirm").IsEnabled, "начислить нельзя");
        Tap(sheet, "pos-room-charge-confirm");
        await UntilAsync(() => Sheet<RoomChargeView>(till.Window!) is null, "лист начисления остался");
        // The flash names the folio's label once the charge is accepted.
        await UntilAsync(() => shell.Session.Flash.Value == "Начислено на счёт: Иванов", "начисление не подтверждено");

        // The guest leaves: the stay is closed with cash at the till; the sheet offers only the espresso added since.
        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);
        // The second espresso is added; RunJobs lets the ticket update before the sheet opens.
        Dispatcher.UIThread.RunJobs();
        RunCommand(shell, "roomCharge");
        sheet = await UntilAsync(() => Sheet<RoomChargeView>(till.Window!), "лист начисления не открылся");
        // The sheet's 🛏️ line shows 150, the price of the single espresso not yet on the folio.
        Assert.Contains(sheet.GetVisualDescendants().OfType<TextBlock>(), b => b.Text?.StartsWith("🛏️") == true && b.Text.EndsWith(Garvora.Pos.App.Ui.Ux.Price(150, ctl.Taking.Value.Currency)));
        await UntilAsync(() => sheet.GetVisualDescendants().OfType<Button>().Any(b => AutomationProperties.GetAutomationId(b) == "pos-folio-close-f-1"), "закрыть счёт нельзя");
        Tap(sheet, "pos-folio-close-f-1");
        var settle = await UntilAsync(() => Sheet<FolioSettleView>(till.Window!), "лист расчёта не открылся");
        // Exact cash pays the balance with no change.
        Tap(settle, "pos-folio-exact-cash");
        Tap(settle, "pos-folio-settle-confirm");
        var api = new OrderPaymentsApi(auth.Sessions, auth.Http);
        // Polls up to 100 × 50 ms until the shift journal shows any pay-in.
        for (var i = 0; i < 100 && !(await api.JournalAsync("cash-shift", default)).Any(r => (string?)r["type"] == "payIn"); i++) await Task.Delay(50);
        // Exactly one pay-in of 150 comes from the folio settlement.
        Assert.Equal(150, (await api.JournalAsync("cash-shift", default)).Where(r => (string?)r["type"] == "payIn").Select(r => (double?)r["amount"]).Single());
        // Some fiscal file written by the bridge must mention "folio".
        Assert.Contains(Directory.GetFiles(Path.Combine(bridge.DataDir, "fiscal")), f => File.ReadAllText(f).Contains("\"folio\""));
    }

    [AvaloniaFact]
    public async Task RoomChargeSheetOfABillTheTillHoldsNoFoliosForOffersOnlyWhatTheFolioLacks()
    {
        await using var till = await SignedIn.StartAsync("room-fresh");
        await till.SignInAsync("manager@example.test");
        await till.Staff().PostAsync("/rpc/hotel-folios", new JsonObject
            { ["locationId"] = "loc-1", ["id"] = "f-1", ["label"] = "Иванов", ["currency"] = "RUB", ["roomId"] = "r-101" }, default);
        var shell = await till.ShellAsync();
        var ctl = shell.Session.Controller;
        await UntilAsync(() => ctl.MenuItem("it-espresso") is not null, "меню не загружено");
        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);
        // Charged as before a restart: the till's hotel holds no folio with this charge.
        Assert.True((await ctl.ChargeToFolioAsync("f-1", "Иванов", null, null, default)).Ok);
        // A second espresso goes on the bill after the first was charged to f-1.
        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);
        Dispatcher.UIThread.RunJobs();
        RunCommand(shell, "roomCharge");
        var sheet = await UntilAsync(() => Sheet<RoomChargeView>(till.Window!), "лист начисления не открылся");
        // The sheet offers only 150, the espresso f-1 lacks, not the whole bill.
        Assert.Contains(sheet.GetVisualDescendants().OfType<TextBlock>(), b => b.Text?.StartsWith("🛏️") == true && b.Text.EndsWith(Garvora.Pos.App.Ui.Ux.Price(150, ctl.Taking.Value.Currency)));
    }

    [AvaloniaFact]
    public async Task CardHoldIsGreyedWithItsReasonOnABillWithNoFolioAndOpensOnARoomsBill()
    {
        await using var till = await SignedIn.StartAsync("bar-hold");
        await using var bridge = new BridgeStandIn.BridgeStandIn(new BridgeOptions { Port = 0, DataDir = Path.Combine(till.Dir, "bridge") });
        await bridge.StartAsync();
        await till.SignInAsync("manager@example.test");
        await till.Staff().PostAsync("/rpc/hotel-folios", new JsonObject
            { ["locationId"] = "loc-1", ["id"] = "f-1", ["label"] = "Иванов", ["currency"] = "RUB", ["roomId"] = "r-101" }, default);
        var shell = await till.ShellAsync();
        await PairAsync(shell, bridge);
        // Waits for the paired bridge's terminal to reach the card model.
        await UntilAsync(() => shell.Models.Card.Terminal.Value is not null, "терминала нет");
        var ctl = shell.Session.Controller;
        await UntilAsync(() => ctl.MenuItem("it-espresso") is not null, "меню не загружено");
        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);
        // The newest «Ещё» sheet's «Холд карты».
        Task<Button> HoldAsync() => UntilAsync(() => till.Window!.GetVisualDescendants().OfType<Button>()
            .LastOrDefault(b => AutomationProperties.GetAutomationId(b) == "pos-cmd-bar-preauth"), "холда нет");

        // «Ещё» of a bill with no folio: «Холд карты» is greyed and tells why.
        await Taking.ShellTakingTests.TapAsync(shell, "pos-cmd-ticket-more");
        // HoldAsync takes the last matching button, the one on the sheet opened most recently.
        var hold = await HoldAsync();
        // A bill with no folio greys the hold and gives its reason as the help text.
        Assert.Equal((false, "У чека нет счёта гостя"), (hold.IsEnabled, AutomationProperties.GetHelpText(hold)));
        // Charged to the room, the bill has the folio: the hold opens its sheet.
        RunCommand(shell, "roomCharge");
        // The room charge binds f-1 to the bill.
        var sheet = await UntilAsync(() => Sheet<RoomChargeView>(till.Window!), "лист начисления не открылся");
        await UntilAsync(() => sheet.GetVisualDescendants().OfType<Button>().Any(b => AutomationProperties.GetAutomationId(b) == "pos-room-charge-f-1"), "счёта нет");
        Tap(sheet, "pos-room-charge-f-1");
        await UntilAsync(() => Part<Button>(sheet, "pos-room-charge-confirm").IsEnabled, "начислить нельзя");
        Tap(sheet, "pos-room-charge-confirm");
        await UntilAsync(() => shell.Session.Flash.Value == "Начислено на счёт: Иванов", "начисление не подтверждено");
        await Taking.ShellTakingTests.TapAsync(shell, "pos-cmd-ticket-more");
        hold = await HoldAsync();
        // The newly opened sheet's hold is enabled now that the bill has a folio.
        Assert.True(hold.IsEnabled);
        // The click is raised on the button itself to open the hold sheet.
        hold.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        await UntilAsync(() => Sheet<BarPreauthView>(till.Window!), "лист холда не открылся");
    }

    [AvaloniaFact]
    public async Task LabelSheetsOwnPrintButtonPrintsTheTicketsLabelsAtTheBridge()
    {
        await using var till = await SignedIn.StartAsync("label-print");
        await using var bridge = new BridgeStandIn.BridgeStandIn(new BridgeOptions { Port = 0, DataDir = Path.Combine(till.Dir, "bridge") });
        await bridge.StartAsync();
        await till.SignInAsync("manager@example.test");
        var shell = await till.ShellAsync();
        await PairAsync(shell, bridge);
        var ctl = shell.Session.Controller;
        await UntilAsync(() => ctl.MenuItem("it-croissant") is not null, "меню не загружено");
        ctl.OpenItemOptions(ctl.MenuItem("it-croissant")!);
        // Waits until the croissant line is on the ticket.
        await UntilAsync(() => ctl.Taking.Value.Lines.Count > 0 ? ctl : null, "строки нет");

        // The order screen's "labelPrint" command, as its button runs it; 3 typed in «Копий», then the sheet's own «Печать»
        // once its preview is drawn: pressing it takes the focus from the box first.
        RunCommand(shell, "labelPrint");
        // The preview reads one label before the copies are changed.
        await UntilAsync(() => till.Window!.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault(b => b.Text?.Contains("1 этикет") == true), "образца нет");
        var box = Part<TextBox>(till.Window!, "inv-labels-copies-default");
        box.Focus();
        box.Text = "3";
        // The print button takes the focus before the tap, so the box loses focus and saves its 3
        // first.
        Part<Button>(till.Window!, "label-print-sheet").Focus();
        Tap(till.Window!, "label-print-sheet");
        var labels = Path.Combine(bridge.DataDir, "labels");
        // Exactly three label files are written, one per copy.
        var printed = await UntilAsync(() => Directory.Exists(labels) && Directory.GetFiles(labels, "*-label.txt") is { Length: 3 } all
            ? all : null, "не три этикетки");
        // Every label names the croissant.
        Assert.All(printed, f => Assert.Contains("Круассан", File.ReadAllText(f)));
        // The box reads 3 at the next open.
        await UntilAsync(() => till.Window!.GetVisualDescendants().All(c => AutomationProperties.GetAutomationId(c) != "label-modal"), "окно не закрылось");
        // Reopening shows three labels, so the copies were saved.
        RunCommand(shell, "labelPrint");
        await UntilAsync(() => till.Window!.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault(b => b.Text?.Contains("3 этикет") == true), "копии не сохранились");
    }

    [AvaloniaFact]
    public async Task LabelCopiesTypedInAProductsRowAfterTheSavedCopiesBoxRebuiltTheSheetLandInTheRowAndArePrinted()
    {
        await using var till = await SignedIn.StartAsync("label-row-copies");
        await using var bridge = new BridgeStandIn.BridgeStandIn(new BridgeOptions { Port = 0, DataDir = Path.Combine(till.Dir, "bridge") });
        await bridge.StartAsync();
        await till.SignInAsync("manager@example.test");
        var shell = await till.ShellAsync();
        await PairAsync(shell, bridge);
        var ctl = shell.Session.Controller;
        await UntilAsync(() => ctl.MenuItem("it-croissant") is not null, "меню не загружено");
        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);
        ctl.OpenItemOptions(ctl.MenuItem("it-croissant")!);
        // Two lines, espresso and croissant, give two labels in the preview.
        await UntilAsync(() => ctl.Taking.Value.Lines.Count == 2, "строк нет");

        // 1 typed in «Копий», then the first product's row taken and its 1 selected: leaving «Копий» saves it, and the
        // sheet rebuilt after the save keeps the row's box in focus with its selection, so the 2 typed then replaces the 1.
        RunCommand(shell, "labelPrint");
        await UntilAsync(() => till.Window!.GetVisualDescendants().OfType<TextBlock>().Any(b => b.Text?.Contains("2 этикет") == true), "образца нет");
        var all = Part<TextBox>(till.Window!, "inv-labels-copies-default");
        all.Focus();
        all.Text = "1";
        // The first copies box other than the default one is a product row.
        var row = till.Window!.GetVisualDescendants().OfType<TextBox>().First(b =>
            AutomationProperties.GetAutomationId(b) is { } id && id.StartsWith("inv-labels-copies-") && b != all);
        var rowId = AutomationProperties.GetAutomationId(row)!;
        row.Focus();
        // Selecting all of the row's text lets the next key replace its 1.
        row.SelectAll();
        // Waits for a focused TextBox with the row's automation id but a different instance: the
        // rebuilt sheet's row.
        var again = await UntilAsync(() => till.Window!.FocusManager?.GetFocusedElement() is TextBox b && b != row
            && AutomationProperties.GetAutomationId(b) == rowId ? b : null, "поле строки в новом листе без фокуса");
        till.Window!.KeyTextInput("2");
        // The 2 replaced the selected 1 in the new row's box.
        Assert.Equal("2", again.Text);
        Part<Button>(till.Window!, "label-print-sheet").Focus();
        Tap(till.Window!, "label-print-sheet");
        var labels = Path.Combine(bridge.DataDir, "labels");
        // Three labels: 2 for the edited row plus 1 for the other line, taken from the saved
        // default.
        await UntilAsync(() => Directory.Exists(labels) && Directory.GetFiles(labels, "*-label.txt").Length == 3, "не три этикетки");
    }

    [AvaloniaFact]
    public async Task CopiesTypedInTheCopiesBoxTappedRightAfterAProductsRowLandInIt()
    {
        await using var till = await SignedIn.StartAsync("label-copies-after-row");
        await using var bridge = new BridgeStandIn.BridgeStandIn(new BridgeOptions { Port = 0, DataDir = Path.Combine(till.Dir, "bridge") });
        await bridge.StartAsync();
        await till.SignInAsync("manager@example.test");
        var shell = await till.ShellAsync();
        // With a bridge the till offers none: an offer opened under the test would take the focus from «Копий» and save it.
        await PairAsync(shell, bridge);
        var ctl = shell.Session.Controller;
        await UntilAsync(() => ctl.MenuItem("it-croissant") is not null, "меню не загружено");
        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);
        ctl.OpenItemOptions(ctl.MenuItem("it-croissant")!);
        await UntilAsync(() => ctl.Taking.Value.Lines.Count == 2, "строк нет");
        RunCommand(shell, "labelPrint");
        // The product rows' ids start with "inv-labels-copies-it-".
        var row = await UntilAsync(() => till.Window!.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(b =>
            AutomationProperties.GetAutomationId(b) is { } id && id.StartsWith("inv-labels-copies-it-")), "строк товаров нет");
        row.Focus();
        row.Text = "2";

        // The tap on «Копий» takes the focus from the row, whose save rebuilds the sheet there and then; the keys typed next
        // are handled at input priority, so the new «Копий» box is in focus before them.
        Part<TextBox>(till.Window!, "inv-labels-copies-default").Focus();
        // Runs only jobs at input priority or above, as keys typed next would be, before the focus
        // is checked.
        Dispatcher.UIThread.RunJobs(DispatcherPriority.Input);
        var focused = (Control)till.Window!.FocusManager!.GetFocusedElement()!;
        // The focused box must belong to the rebuilt sheet, not the one just replaced.
        Assert.True(focused.IsAttachedToVisualTree(), "фокус на поле старого листа");
        Assert.Equal("inv-labels-copies-default", AutomationProperties.GetAutomationId(focused));
        // The box left in the old sheet saves nothing as the focus leaves it, so the sheet is not rebuilt over and over: a
        // field the focus left before (the store name) may save and rebuild it once.
        var boxes = new HashSet<TextBox> { (TextBox)focused };
        // Over 10 passes of 30 ms, each instance of the copies box found is collected; each
        // rebuild adds a new one.
        for (var i = 0; i < 10; i++)
        {
            await Task.Delay(30);
            Dispatcher.UIThread.RunJobs();
            boxes.Add(Part<TextBox>(till.Window!, "inv-labels-copies-default"));
        }
        // At most two boxes: the focused one and a single rebuild.
        Assert.True(boxes.Count <= 2, "лист собирается снова и снова");
    }

    [Fact]
    public void TaxFreeCountriesAreNamedInTheTillsLanguage()
    {
        // ToDictionary throws if two countries share a code.
        var ru = TaxFreeView.Countries("ru-RU").ToDictionary(c => c.Code, c => c.Name);
        Assert.Equal(("Бельгия", "Ангола"), (ru["BE"], ru["AO"]));
        // The same list in "en" names Belgium in English.
        Assert.Equal("Belgium", TaxFreeView.Countries("en").Single(c => c.Code == "BE").Name);
    }

    [AvaloniaFact]
    public async Task TaxFreeIssuedOnTheLastSaleKeepsOnlyThePassportsLastDigitsPrintsTheDocumentAndIsVoided()
    {
        await using var till = await SignedIn.StartAsync("tax-free");
        await using var bridge = new BridgeStandIn.BridgeStandIn(new BridgeOptions { Port = 0, DataDir = Path.Combine(till.Dir, "bridge") });
        await bridge.StartAsync();
        var auth = await till.SignInAsync("manager@example.test");
        // The location is in Germany; it issues its own tax-free document.
        var (bucket, path) = ((await auth.Sessions.BrandAsync()).DataBucket, "users/own-1/locations.json");
        var locations = JsonNode.Parse(await auth.Storage.DownloadTextAsync(bucket, path))!;
        locations["locations"]![0]!["country"] = "DE";
        await auth.Storage.PutBytesAsync(bucket, path, System.Text.Encoding.UTF8.GetBytes(locations.ToJsonString()));
        // Enables tax-free for loc-1 with its own operator before the shell opens.
        await till.Staff().PostAsync("/rpc/tax-free-loc-1", new JsonObject { ["action"] = "settings", ["enabled"] = true, ["operator"] = "self" }, default);
        var shell = await till.ShellAsync();
        await PairAsync(shell, bridge);
        var ctl = shell.Session.Controller;
        await UntilAsync(() => ctl.MenuItem("it-espresso") is not null, "меню не загружено");
        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);
        shell.Checkout!.Checkout();
        // The checkout is cast to PosCheckout to reach its Host, which drives the payment.
        var host = ((PosCheckout)shell.Checkout).Host;
        await UntilAsync(() => host.State.Value.Paying is not null, "оплата не открылась");
        // Pays 150 in cash, then closes the result so the sale is the last one.
        await host.ConfirmAsync(new PayChoice(0, "cash", null, null, 150));
        host.CloseResult();

        // As the order screen builds it for its "taxFree" command.
        var taxFree = new PosTaxFreeModel(shell.Session, _ => false);
        // Attaching lets the shell show the model's sheet.
        TaxFreeView.Attach(shell, taxFree);
        await taxFree.OpenAsync(shell.Session.CanHallAdmin);
        var sheet = await UntilAsync(() => Sheet<TaxFreeView>(till.Window!), "лист такс-фри не открылся");
        // The issue button appears once the last sale is offered for the document.
        await UntilAsync(() => sheet.GetVisualDescendants().Any(c => AutomationProperties.GetAutomationId(c) == "pos-tax-free-issue"), "чек не к оформлению");
        Part<TextBox>(sheet, "pos-tax-free-name").Text = "John Smith";
        Part<TextBox>(sheet, "pos-tax-free-passport").Text = "X1234567";
        foreach (var id in new[] { "pos-tax-free-passport-country", "pos-tax-free-residence" })
        {
            var box = Part<ComboBox>(sheet, id);
            // Both country boxes pick the item whose Tag is "US".
            box.SelectedItem = box.Items.OfType<ComboBoxItem>().First(i => (string?)i.Tag == "US");
        }
        Tap(sheet, "pos-tax-free-issue");
        // Issue is done once the receipt's mark reads Issued.
        await UntilAsync(() => taxFree.State.Value?.Receipt?.Mark is { Issued: true }, "такс-фри не оформлен");

        var journal = Path.Combine(till.Dir, "cloud", "rpc", "tax-free-loc-1.jsonl");
        var issue = JsonNode.Parse(File.ReadLines(journal).Last())!["body"]!;
        // Only "4567", the last four of "X1234567", is journaled.
        Assert.Equal("4567", (string?)issue["passportLast4"]);
        // The full passport number appears nowhere in the journal file.
        Assert.DoesNotContain("X1234567", File.ReadAllText(journal));
        // The printed document is the bridge print file that contains the issued form number.
        var paper = File.ReadAllText(await UntilAsync(() => Directory.Exists(Path.Combine(bridge.DataDir, "prints"))
            ? Directory.GetFiles(Path.Combine(bridge.DataDir, "prints")).FirstOrDefault(f => File.ReadAllText(f).Contains((string)issue["formNumber"]!)) : null, "документ не напечатан"));
        // Totals as their label says (goods · VAT) and the issue time for people, not the ISO stamp.
        Assert.Contains(taxFree.Money((double)issue["goodsTotal"]!) + " · " + taxFree.Money((double)issue["vatTotal"]!), paper);
        Assert.Contains(PosTaxFreeModel.Date((string)issue["issuedAt"]!), paper);
        // The raw issuedAt stamp must not appear on the paper.
        Assert.DoesNotContain((string)issue["issuedAt"]!, paper);

        // Void becomes enabled after issue.
        await UntilAsync(() => Part<Button>(sheet, "pos-tax-free-void").IsEnabled, "аннулировать нельзя");
        Tap(sheet, "pos-tax-free-void");
        await UntilAsync(() => till.Window!.GetVisualDescendants().Any(c => AutomationProperties.GetAutomationId(c) == "pos-tax-free-void-confirm"), "не спросили");
        // Voiding asks for a confirmation first, then a reason.
        Tap(till.Window!, "pos-tax-free-void-confirm");
        var reason = await UntilAsync(() => till.Window!.GetVisualDescendants().OfType<TextBox>()
            .FirstOrDefault(b => AutomationProperties.GetAutomationId(b) == "pos-tax-free-void-reason"), "причину не спросили");
        reason.Text = "ошибка кассира";
        Tap(till.Window!, "pos-tax-free-void-reason-ok");
        // The mark reads not issued with the typed reason.
        await UntilAsync(() => taxFree.State.Value?.Receipt?.Mark is { Issued: false, VoidReason: "ошибка кассира" }, "не аннулирован");
        // The journal's last entry is the void.
        Assert.Equal("void", (string?)JsonNode.Parse(File.ReadLines(journal).Last())!["body"]!["action"]);
    }
}
