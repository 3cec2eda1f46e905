using System.Globalization;
using Garvora.Core.Models;
using Garvora.Orders.Bill;
using Garvora.Pos.DaySummary;
using Garvora.Pos.Print;

namespace Garvora.Pos.App.Session;

public static partial class PosPaperDocs
{
    /// <summary>
    /// The template's header and footer (its channel's own text, else the common one) around the guest paper, on
    /// the paper's width; a template without them leaves the paper as it is.
    /// </summary>
    public static PrintDocument BillFill(PrintDocument printed, PrintDocEffective? doc, GuestPaperBranding branding, string? channel,
        (PrecheckTexts Primary, PrecheckTexts? Second) texts, ReceiptLangs langs)
    {
        if (doc is null) return printed;
        var (top, bottom) = PosPrintDocResolver.Texts(doc, channel);
        if (top.Count == 0 && bottom.Count == 0) return printed;
        var lines = new List<PrintLine>();
        lines.AddRange(top.Select(l => PrintLine.Of(l, "center")));
        lines.AddRange(printed.Lines);
        lines.AddRange(bottom.Select(l => PrintLine.Of(l, "center")));
        return printed with { Lines = lines };
    }

    /// <summary>
    /// Prints a paper as the saved template of <paramref name="kind"/> at the location sets it, as the pre-check is
    /// printed: the template read from its levels now, its header and footer for the channel, as many copies as it sets,
    /// on the printer, group or register it picks, or the one picked when it says to ask; null — the pick was closed, nothing printed.
    /// </summary>
    public static async Task<PrecheckOutcome?> TemplatedAsync(PosSession s, string kind, string locationId, string? channel, PrintDocument printed)
    {
        var doc = await PosGuestPaper.WithCapsAsync(s, PosGuestPaper.Applied(s, kind, locationId, channel), null, s.Life);
        if (await PosBillPrinters.TargetAsync(s, locationId, kind, false, null, doc) is not { } printer) return null;
        return await PosGuestPaper.PrintAsync(s, doc, locationId,
            BillFill(printed, doc, PosGuestPaper.Branding(s, locationId, doc), channel, (s.PrecheckText(), null), new ReceiptLangs(s.Locale, null)),
            SlipPrinter.NewOpId(), s.PrecheckText(), kind, printer.Target, s.Life);
    }

    /// <summary>
    /// Prints the open "Today" snapshot on the till's receipt printer: sales, refunds, prepayments, net and tips (not
    /// when the amounts are hidden), the top items and the staff rows with their names; the time is the location's
    /// (<paramref name="timeZone"/>), as on the screen.
    /// </summary>
    public static Task DaySummaryAsync(PosSession s, LocationInfo location, PosDaySummaryPrintView v, string? timeZone)
    {
        var t = DaySummaryTexts.ForLocale(s.Locale);
        var r = v.Result;
        string Money(double x) => v.HideMoney ? "—" : x.ToString("0.00", CultureInfo.InvariantCulture) + " " + location.Currency;
        var lines = new List<PrintLine>
        {
            PrintLine.Of(location.DisplayName, "center", true),
            PrintLine.Of(t.Title + " · " + TimeZoneInfo.ConvertTime(v.At, DaySummaryCalc.Zone(timeZone) ?? TimeZoneInfo.Local).ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture), "center"),
            PrintLine.Rule,
            PrintLine.Cols(t.Sales + " (" + DaySummaryTexts.Fill(t.Checks, "n", r.Sales.Count.ToString(CultureInfo.InvariantCulture)) + ")", Money(r.Sales.Total)),
            PrintLine.Cols(t.Refunds + " (" + r.Refunds.Count.ToString(CultureInfo.InvariantCulture) + ")", Money(r.Refunds.Total)),
            PrintLine.Cols(t.Prepayments, Money(r.Prepayments.Total)),
            PrintLine.Cols(t.Net, Money(r.Net), true),
            PrintLine.Cols(t.Tips, Money(r.Tips)),
        };
        if (r.AvgCheck is { } avg) lines.Add(PrintLine.Cols(t.AvgCheck, Money(avg)));
        if (r.Top.Count > 0)
        {
            lines.Add(PrintLine.Rule);
            lines.Add(PrintLine.Of(t.Top, null, true));
            foreach (var item in r.Top)
                lines.Add(PrintLine.Cols(item.Name + " · " + DaySummaryTexts.Fill(t.Qty, "n", item.Qty.ToString("0.###", CultureInfo.InvariantCulture)), Money(item.Total)));
        }
        if (r.ShowStaff(v.Scope))
        {
            lines.Add(PrintLine.Rule);
            lines.Add(PrintLine.Of(t.ByStaff, null, true));
            foreach (var row in r.Staff)
                lines.Add(PrintLine.Cols(row.Name ?? v.Names?.GetValueOrDefault(row.Sub) ?? row.Sub, Money(row.Total)));
        }
        if (v.Stale) lines.Add(PrintLine.Of(t.Stale));
        lines.Add(PrintLine.Of(t.NotReport, "center"));
        return PrintAsync(s, location.Id, new PrintDocument(null, lines));
    }
}
