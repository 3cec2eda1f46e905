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
        var (stopped, _) = PosStopList.Split(PosStopList.Rows(menu), "");
        var lines = new List<PrintLine>
        {
            PrintLine.Of(PosTemplateCommandTexts.ForLocale(s.Locale).StopList, "center", true),
            PrintLine.Of(DateTimeOffset.Now.ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture), "center"),
            PrintLine.Rule,
        };
        foreach (var group in stopped.GroupBy(r => r.CategoryName))
        {
            lines.Add(PrintLine.Of(group.Key, "left", true));
            foreach (var row in group) lines.Add(PrintLine.Of("  " + row.Item.Name));
        }
        if (stopped.Count == 0) lines.Add(PrintLine.Of("—", "center"));
        return PrintAsync(s, locationId, new PrintDocument(null, lines));
    }
}

public static partial class PosPaperDocs
{
    /// <summary>Счёт одного гостя на чековом принтере: заказ, его позиции и сумма.</summary>
    public static Task GuestBillAsync(PosSession s, Garvora.Core.Models.OrderSummary order, GuestBill bill, string currency)
    {
        var w = new Garvora.Pos.App.Screens.PosPrintDocsWords(s.Locale);
        var label = bill.GuestNo.ToString(System.Globalization.CultureInfo.CurrentCulture);
        var lines = new List<PrintLine>
        {
            PrintLine.Of(Strings.PosAppStrings.ServiceGuestBillBanner(label), "center", true),
            PrintLine.Of($"{w.Order} #{order.OrderNumber}" + (string.IsNullOrWhiteSpace(order.QrCodeName) ? "" : $" · {w.Table} {order.QrCodeName}"), "center"),
            PrintLine.Of(DateTimeOffset.Now.ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture), "center"),
            PrintLine.Rule,
        };
        foreach (var l in bill.Lines)
            lines.Add(PrintLine.Cols(PosRepeatRound.Summary(l), Garvora.Pos.App.Ui.Ux.Price(l.LineTotal, currency)));
        lines.Add(PrintLine.Rule);
        lines.Add(PrintLine.Cols(w.Total, Garvora.Pos.App.Ui.Ux.Price(bill.Total, currency), true));
        return PrintAsync(s, order.LocationId, new PrintDocument(null, lines));
    }
}
