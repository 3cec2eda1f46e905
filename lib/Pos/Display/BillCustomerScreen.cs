using System.Globalization;
using Garvora.Orders.Bill;

namespace Garvora.Pos.Display;

/// <summary>Счёт стола на экране покупателя: позиции, скидка и сборы, итог, сколько осталось и QR оплаты.</summary>
public static class BillCustomerScreen
{
    /// <summary>Подписи сумм счёта на языке экрана.</summary>
    public sealed record Labels(string Discount, string Service, string Delivery, string Packaging, string Tip, string Total, string Due,
        string DisplayHint);

    /// <summary>Счёт с QR оплаты: гость видит, что платит, и наводит камеру на код.</summary>
    public static CustomerScreenInput QrPayInput(TableBill bill, Labels labels, string url, string hint, CustomerScreenSiteSource? site,
        string? workspaceId, string? placeName, string? locale = null)
    {
        string Money(double v) => v.ToString("0.00", CultureInfo.InvariantCulture) + " " + bill.Currency;
        var items = bill.Lines.Select(l => new CustomerScreenRow(l.Qty.ToString("0.###", CultureInfo.InvariantCulture) + "× ",
            l.Options is { Length: > 0 } o ? $"{l.Name} ({o})" : l.Name, Money(l.Total))).ToList();
        List<CustomerScreenAmount> savings = bill.Discount > 0 ? [new(labels.Discount, "−" + Money(bill.Discount))] : [];
        List<CustomerScreenAmount> fees = bill.ServiceFee > 0 ? [new(labels.Service, Money(bill.ServiceFee))] : [];
        var total = bill.Paid > 0 ? new CustomerScreenAmount(labels.Due, Money(bill.Due)) : new CustomerScreenAmount(labels.Total, Money(bill.Total));
        var ticket = new CustomerScreenTicket(items, savings, fees, [], "", total, new CustomerScreenQr(url, hint));
        var lines = items.Select(i => i.Qty + i.Name + "\t" + i.Amount).Append(total.Label + "\t" + total.Amount).ToList();
        return new CustomerScreenInput(lines, true, false, site, workspaceId, placeName, locale, null, ticket);
    }
}
