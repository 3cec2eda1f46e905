/*
 * Prints the items that are currently stopped, grouped under their category names, with a title
 * and the print time.
 */
using Garvora.Orders.Hall;
using Garvora.Pos.Print;
using Garvora.Pos.Taking;

namespace Garvora.Pos.App.Session;

public static partial class PosPaperDocs
{
    /// <summary>Стоп-лист печатается, когда точка известна.</summary>
    public static bool StopListOn(PosSession s, string? locationId) => !string.IsNullOrWhiteSpace(locationId);

    /// <summary>Стоп-лист на бумаге: что сейчас не продаётся, по категориям, и когда напечатан.</summary>
    public static Task StopListAsync(PosSession s, string locationId, IReadOnlyList<CdnCategory> menu)
    {
        // An empty query keeps every row; only the stopped half of the split is used.
        var (stopped, _) = PosStopList.Split(PosStopList.Rows(menu), "");
        var lines = new List<PrintLine>
        {
            PrintLine.Of(PosTemplateCommandTexts.ForLocale(s.Locale).StopList, "center", true),
            PrintLine.Of(DateTimeOffset.Now.ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture), "center"),
            PrintLine.Rule,
        };
        // Groups appear in the order of their first item; items are indented two spaces under a
        // bold category line.
        foreach (var group in stopped.GroupBy(r => r.CategoryName))
        {
            lines.Add(PrintLine.Of(group.Key, "left", true));
            foreach (var row in group) lines.Add(PrintLine.Of("  " + row.Item.Name));
        }
        // With nothing stopped, a lone dash marks the empty list.
        if (stopped.Count == 0) lines.Add(PrintLine.Of("—", "center"));
        return PrintAsync(s, locationId, new PrintDocument(null, lines));
    }
}

