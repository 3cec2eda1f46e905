using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using System.Text.Json.Nodes;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Session;
using Garvora.Pos.Service.School;
using Garvora.Pos.Host;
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
        await UntilAsync(() => shell.Session.Controller.Taking.Value.Location is not null, "точка не выбрана");
        await shell.Models.Standalone.OpenGiftCardSaleAsync();
        var sheet = await UntilAsync(() => Sheet<GiftCardSaleView>(till.Window!), "лист сертификата не открылся");
        Part<TextBox>(sheet, "pos-gc-sale-amount").Text = "1000";
        Tap(sheet, "pos-gc-sale-confirm");
        var issued = await UntilAsync(() => shell.Models.Standalone.GiftCardSale.Value?.Issued, "сертификат не выпущен");
        await UntilAsync(() => sheet.GetVisualDescendants().OfType<TextBox>().Any(t => t.Text == issued.Code), "код не показан");

        var card = Assert.Single(await new OrderPaymentsApi(auth.Sessions, auth.Http).JournalAsync("giftcards", default),
            r => (string?)r["code"] == issued.Code);
        Assert.Equal(100_000, (long?)card["amountMinor"]);
        // Done closes the sheet: the code is not shown again.
        Tap(sheet, "pos-gc-sale-done");
        await UntilAsync(() => Sheet<GiftCardSaleView>(till.Window!) is null, "лист не закрылся");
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
        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);

        shell.Models.Writeoff.Open(shell.Taking!.NewTicket);
        var sheet = await UntilAsync(() => Sheet<PosWriteoffView>(till.Window!), "лист списания не открылся");
        Tap(sheet, "pos-writeoff-reason-spoiled");
        Tap(sheet, "pos-writeoff-confirm");
        await UntilAsync(() => ctl.Taking.Value.Lines.Count == 0, "чек не очищен");

        var written = File.ReadLines(Path.Combine(till.Dir, "cloud", "rpc", "writeoffs-loc-1.jsonl")).Single();
        Assert.Contains("\"spoiled\"", written);
        Assert.Contains("it-espresso", written);
    }

    [AvaloniaFact]
    public async Task SchoolInvoicePaidInPartLeavesTheRestAndOnlyWhatWasPaidCanBeRefunded()
    {
        await using var till = await SignedIn.StartAsync("school");
        await till.SignInAsync();
        var shell = await till.ShellAsync();
        await UntilAsync(() => shell.Session.Controller.Taking.Value.Location is not null, "точка не выбрана");
        await till.Staff().PostAsync("/rpc/school-accounts", new JsonObject
        {
            ["accountId"] = "acc-1", ["label"] = "Ивановы", ["phone"] = "79001234567",
            ["students"] = new JsonArray(new JsonObject { ["name"] = "Маша" }),
            ["invoices"] = new JsonArray(new JsonObject { ["id"] = "inv-1", ["number"] = "S-1", ["kind"] = "tuition", ["amountMinor"] = 150_000 }),
        }, default);
        // As the taking screen builds it for its "schoolPay" command.
        var school = new PosSchoolPayModel(shell.Session, shell.Models.Shift, shell.Models.Card, shell.Models.Operator);
        school.Open();
        await school.SearchAsync("S-1");
        var invoice = Assert.Single(school.State.Value!.Account!.Invoices);

        await school.PayAsync(new SchoolPosDraft("acc-1", "Ивановы", invoice.Ref, 100_000, new SchoolPosTender("cash", 100_000)));
        school.FinishDone();
        await school.SearchAsync("Ивановы");
        var account = school.State.Value!.Account!;
        Assert.Equal(50_000, Assert.Single(account.Invoices).RemainingMinor);
        var paid = Assert.Single(account.Payments!);
        Assert.Equal(100_000, paid.RefundableMinor);

        // More than was paid is not sent; a part of it is, and only the rest stays refundable.
        await school.RefundAsync(new SchoolPosRefundDraft("acc-1", "Ивановы", paid.Target, 100_001, "cash"), "ошибка");
        Assert.Equal(100_000, Assert.Single(school.State.Value!.Account!.Payments!).RefundableMinor);
        await school.RefundAsync(new SchoolPosRefundDraft("acc-1", "Ивановы", paid.Target, 40_000, "cash"), "ошибка");
        school.FinishDone();
        await school.SearchAsync("Ивановы");
        Assert.Equal(60_000, Assert.Single(school.State.Value!.Account!.Payments!).RefundableMinor);
    }
}
