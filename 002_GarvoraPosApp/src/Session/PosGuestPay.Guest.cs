/*
 * Prints one guest's pre-check from the lines now on the taking screen. It takes the location's
 * template refreshed with its levels and derives languages, texts and branding from it. It then
 * builds a single-guest table bill whose total is that guest's lines, lets PosBillPrinters choose
 * a printer, prints through PosGuestPaper and flashes the outcome.
 */
using Garvora.Core.Models;
using Garvora.Orders.Bill;
using Garvora.Pos.App.Strings;
using Garvora.Pos.Taking;

namespace Garvora.Pos.App.Session;

public sealed partial class PosGuestPay
{
    /// <summary>
    /// Prints one guest's pre-check: that guest's lines of the order on screen, on the till's receipt printer (or as
    /// the template routes it, or where picked when it asks); the outcome is flashed. A guest with no lines prints nothing.
    /// </summary>
    public async Task PrintPrecheckAsync(OrderSummary order, int guestNo)
    {
        var s = _session;
        var ui = s.Controller.Taking.Value;
        var bill = GuestBill.Of(ui.Lines, ui.SentLines, guestNo);
        // A guest without lines gets no paper and no flash.
        if (bill.Lines.Count == 0) return;
        var channel = PosGuestPaper.Channel(order);
        var doc = await PosGuestPaper.WithCapsAsync(s, PosGuestPaper.Applied(s, "pos.precheck", order.LocationId, channel), null, s.Life);
        var langs = PosGuestPaper.Langs(s, order, doc);
        var texts = ReceiptLang.PaperText(langs, s.PrecheckText);
        var branding = PosGuestPaper.Branding(s, order.LocationId, doc);
        var lines = bill.Lines.Select(l => new BillLine(l.Name, l.Quantity, l.LineTotal, l.OptionNames.Count > 0 ? l.OptionsText() : null)).ToList();
        // The guest's total fills both total positions, and the other amounts are zero.
        var table = new TableBill(order.OrderNumber, ui.Table?.Name ?? order.QrCodeName, 1, order.WaiterName, ui.Currency, lines,
            bill.Total, 0, 0, bill.Total, 0);
        var paper = GuestPaper.Precheck(table, texts, BillTime.Paper(DateTimeOffset.Now), branding, channel, langs, null,
            order.LocationId, PosGuestPaper.TipPresets(s, order.LocationId), null, true, doc);
        paper = PosPaperDocs.BillFill(paper, doc, branding, channel, texts, langs);
        // The touch marks the till busy until the method returns, including while the printer is
        // being chosen.
        using var touch = PosPrintTouch.Begin();
        // When no printer is chosen, the method ends quietly, with no print and no flash.
        if (await PosBillPrinters.TargetAsync(s, order.LocationId, "pos.precheck", false, null, doc) is not { } printer) return;
        var target = printer.Target;
        var outcome = await PosGuestPaper.PrintAsync(s, doc, order.LocationId, paper, PrecheckPrinter.NewOpId(), texts.Primary,
            "precheck", target, s.Life);
        // Any outcome other than failed, queued or fiscal counts as printed.
        s.ShowFlash(outcome switch
        {
            PrecheckOutcome.Failed f => PosAppStrings.BillPrintFailed(f.Reason),
            PrecheckOutcome.Queued => PosAppStrings.BillPrintQueued,
            PrecheckOutcome.Fiscal => PosAppStrings.BillPrintedOnRegister,
            _ => PosAppStrings.BillPrintedOk,
        });
    }
}
