using System.Globalization;
using Garvora.Core.Models;
using Garvora.Pos.Print;

namespace Garvora.Pos.Paper;

/// <summary>Заказ на бумаге: шапка (номер, стол, гости, официант; у листа доставки — гость, телефон, адрес и время), позиции по порядку
/// с количеством; на раздачу — крупно, у листа доставки — сумма позиций, скидка, доставка и итог.</summary>
public static class PosOrderPaper
{
    /// <summary>Какой документ заказа.</summary>
    public enum Format
    {
        Ticket,
        Expo,
        DeliverySlip,
    }

    /// <summary>Слова документа на языке кассы.</summary>
    public sealed record Words(string Order, string Expo, string Slip, string Table, string Guests, string Waiter, string Guest,
        string When, string Asap, string Total, string Address, string Phone, string Subtotal, string Discount, string Delivery);

    /// <param name="nameOf">Название товара по id (из меню точки).</param>
    public static PrintDocument Of(OrderSummary o, Format format, Func<string, string> nameOf, Words w, string currency)
    {
        var expo = format == Format.Expo;
        var delivery = format == Format.DeliverySlip;
        var number = o.OrderNumber > 0 ? o.OrderNumber.ToString(CultureInfo.InvariantCulture) : o.OrderId;
        var lines = new List<PrintLine>
        {
            new() { Text = $"{(expo ? w.Expo : delivery ? w.Slip : w.Order)} #{number}", Align = "center", Bold = true, Size = expo ? 2 : null },
        };
        if (!string.IsNullOrWhiteSpace(o.QrCodeName)) lines.Add(PrintLine.Of($"{w.Table}: {o.QrCodeName}"));
        if (o.Guests is > 0) lines.Add(PrintLine.Of($"{w.Guests}: {o.Guests}"));
        if (!string.IsNullOrWhiteSpace(o.WaiterName)) lines.Add(PrintLine.Of($"{w.Waiter}: {o.WaiterName}"));
        if (delivery)
        {
            if (!string.IsNullOrWhiteSpace(o.CustomerName)) lines.Add(PrintLine.Of($"{w.Guest}: {o.CustomerName}"));
            if (!string.IsNullOrWhiteSpace(o.CustomerPhone)) lines.Add(PrintLine.Of($"{w.Phone}: {o.CustomerPhone}"));
            if (!string.IsNullOrWhiteSpace(o.DeliveryAddress)) lines.Add(PrintLine.Of($"{w.Address}: {o.DeliveryAddress}"));
            lines.Add(PrintLine.Of($"{w.When}: {When(o.ScheduledFor) ?? w.Asap}"));
        }
        lines.Add(PrintLine.Rule);
        // Количество — по строкам заказа, когда они известны; иначе каждая строка за одну.
        var qty = o.Quantities.Count == o.ItemIds.Count ? o.Quantities : o.ItemIds.Select(_ => 1d).ToList();
        foreach (var (id, count) in o.ItemIds.Select((id, i) => (id, q: qty[i])).GroupBy(x => x.id).Select(g => (g.Key, g.Sum(x => x.q))))
            lines.Add(new PrintLine { Text = $"{count.ToString("0.###", CultureInfo.InvariantCulture)} x {nameOf(id)}", Bold = expo, Size = expo ? 2 : null });
        if (delivery)
        {
            lines.Add(PrintLine.Rule);
            // Сумма позиций — итог без доставки, со скидкой заказа: лист сходится с итогом.
            var fee = (double?)o.Delivery?["fee"] ?? 0;
            if (fee > 0 || o.DiscountAmount > 0) lines.Add(PrintLine.Cols(w.Subtotal, Num(o.TotalAmount - fee + o.DiscountAmount)));
            if (o.DiscountAmount > 0) lines.Add(PrintLine.Cols(w.Discount, "-" + Num(o.DiscountAmount)));
            if (fee > 0) lines.Add(PrintLine.Cols(w.Delivery, Num(fee)));
            lines.Add(PrintLine.Cols(w.Total, $"{Num(o.TotalAmount)} {currency}", true));
        }
        return new PrintDocument(null, lines);
    }

    private static string Num(double v) => Math.Round(v, 2).ToString("0.##", CultureInfo.InvariantCulture);

    private static string? When(string? iso) =>
        DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)
            ? at.ToLocalTime().ToString("dd.MM HH:mm", CultureInfo.InvariantCulture)
            : null;
}
