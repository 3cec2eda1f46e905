/*
 * Decides when each order-level paper applies and prints it: order ticket, expo sheet, delivery
 * slip and online order, plus the open-bills list, the gift-card voucher and the Wi‑Fi slip. The
 * order predicates share Live, which demands items and a status other than cancelled or rejected.
 * Most papers are built as a PrintDocument and go through PrintAsync to the session's slip
 * printer. The delivery slip goes through TemplatedAsync instead, so its saved template, channel
 * texts and printer pick apply. Each outcome that comes back ends in a flash line chosen by Flash.
 */
using Garvora.Core.Models;
using Garvora.Orders.Bill;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Strings;
using Garvora.Pos.Money.Paper;
using Garvora.Pos.Paper;
using Garvora.Pos.Print;

namespace Garvora.Pos.App.Session;

/// <summary>
/// Бумага по заказу целиком (заказ, лист раздачи, лист доставки, онлайн-заказ) и листок Wi‑Fi: когда документ
/// уместен и его печать на чековый принтер кассы. Итог печати — во всплывающей строке.
/// </summary>
public static partial class PosPaperDocs
{
    /// <summary>
    /// Button captions use the interface language, not the session locale; any kind not listed,
    /// unknown ones included, falls back to the online-order caption.
    /// </summary>
    public static string Label(string kind) => kind switch
    {
        "delivery.slip" => "🛵 " + new PosPrintDocsWords(GarvoraLocale).Slip,
        "money.open-bills" => "🖨 " + new PosPrintDocsWords(GarvoraLocale).OpenBills,
        "money.day-summary" => "🖨 " + new PosPrintDocsWords(GarvoraLocale).DaySummary,
        "money.waiter-report" => "🖨 " + new PosPrintDocsWords(GarvoraLocale).WaiterReport,
        _ => "🖨 " + new PosPrintDocsWords(GarvoraLocale).OnlineOrder,
    };

    private static string GarvoraLocale => Garvora.UI.Localization.GarvoraLanguage.Current;

    /// <summary>
    /// An order with no items, or one that is cancelled or rejected, gets no paper at all.
    /// </summary>
    private static bool Live(OrderSummary o) => o.ItemIds.Count > 0 && o.Status is not ("cancelled" or "rejected");

    public static bool OrderTicketOn(PosSession s, OrderSummary o) => Live(o);

    /// <summary>Раздача — пока заказ не выдан и не закрыт.</summary>
    public static bool ExpoOn(PosSession s, OrderSummary o) => Live(o) && !o.HandedOver && o.Status is not ("paid" or "completed" or "closed");

    /// <summary>
    /// Only orders whose type is exactly "delivery" get a slip.
    /// </summary>
    public static bool DeliverySlipOn(PosSession s, OrderSummary o) => Live(o) && o.OrderType == "delivery";

    /// <summary>Заказ с витрины (онлайн).</summary>
    public static bool OnlineOrderOn(PosSession s, OrderSummary o) => Live(o) && !string.IsNullOrEmpty(o.FrontDomain);

    /// <summary>Документ есть у вертикали точки: открытые счета — там, где счёт ведут по столам, не в магазине и не в записи к мастеру.</summary>
    public static bool ForVertical(string kind, string? businessType) => kind switch
    {
        "money.open-bills" => businessType is not ("retail" or "shop" or "beauty" or "booking_services"),
        _ => true,
    };

    /// <summary>Открытые счета точки: номер, стол, официант и сумма каждого, внизу итог.</summary>
    public static Task OpenBillsAsync(PosSession s, LocationInfo loc, IReadOnlyList<OrderSummary> bills)
    {
        var w = new PosPrintDocsWords(s.Locale);
        var lines = new List<PrintLine>
        {
            PrintLine.Of(w.OpenBills, "center", true),
            PrintLine.Of(loc.DisplayName, "center"),
            PrintLine.Of(DateTimeOffset.Now.ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture), "center"),
            PrintLine.Rule,
        };
        // Each bill gives one row and, when a waiter is named, a second line under it.
        foreach (var o in bills)
        {
            // The table suffix appears only when the QR code name is not blank, giving a row such
            // as "Order #12 · Table 5".
            var table = string.IsNullOrWhiteSpace(o.QrCodeName) ? "" : $" · {w.Table} {o.QrCodeName}";
            lines.Add(PrintLine.Cols($"{w.Order} #{o.OrderNumber}{table}", Garvora.Pos.App.Ui.Ux.Price(o.TotalAmount, loc.Currency)));
            if (!string.IsNullOrWhiteSpace(o.WaiterName)) lines.Add(PrintLine.Of($"{w.Waiter}: {o.WaiterName}"));
        }
        lines.Add(PrintLine.Rule);
        // The count and sum cover every bill passed in; an empty list still prints a total line of
        // zero with (0).
        lines.Add(PrintLine.Cols($"{w.Total} ({bills.Count})", Garvora.Pos.App.Ui.Ux.Price(bills.Sum(o => o.TotalAmount), loc.Currency), true));
        return PrintAsync(s, loc.Id, new PrintDocument(null, lines));
    }

    public static bool WifiOn(PosSession s, string? locationId) => !string.IsNullOrWhiteSpace(locationId);

    /// <summary>Сертификат проданной подарочной карты печатается, когда точка известна.</summary>
    public static bool VoucherOn(PosSession s, string? locationId) => !string.IsNullOrWhiteSpace(locationId);

    /// <summary>Сертификат проданной подарочной карты: код, сумма, чем оплачен, когда.</summary>
    public static Task VoucherAsync(PosSession s, string? locationId, string currency, IssuedGiftCardView issued, string method)
    {
        var w = new PosPrintDocsWords(s.Locale);
        // The code is printed three times: as large bold text, as a Code 128 barcode, and in the
        // code row. The payment methods "card" and "cash" get localized words; any other method is
        // printed as given.
        return PrintAsync(s, locationId, new PrintDocument(null,
        [
            PrintLine.Of(w.VoucherTitle, "center", true),
            PrintLine.Rule,
            new PrintLine { Text = issued.Code, Align = "center", Bold = true, Size = 2 },
            new PrintLine { Type = "barcode", Code = issued.Code, Symbology = "code128", Align = "center" },
            PrintLine.Cols(w.VoucherCode, issued.Code),
            PrintLine.Cols(w.VoucherAmount, Garvora.Pos.App.Ui.Ux.Price(issued.Amount, currency), true),
            PrintLine.Cols(w.VoucherPaid, method == "card" ? w.VoucherCard : method == "cash" ? w.VoucherCash : method),
            PrintLine.Of(DateTimeOffset.Now.ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture), "center"),
        ]));
    }

    public static Task OrderTicketAsync(PosSession s, OrderSummary o) => PrintAsync(s, o.LocationId, OrderDoc(s, o, PosOrderPaper.Format.Ticket));

    public static Task ExpoAsync(PosSession s, OrderSummary o) => PrintAsync(s, o.LocationId, OrderDoc(s, o, PosOrderPaper.Format.Expo));

    public static async Task DeliverySlipAsync(PosSession s, OrderSummary o)
    {
        // A null outcome means the printer pick was closed, so nothing is printed and no flash
        // appears.
        if (await TemplatedAsync(s, "delivery.slip", o.LocationId, PosGuestPaper.Channel(o), OrderDoc(s, o, PosOrderPaper.Format.DeliverySlip)) is { } outcome)
            Flash(s, outcome);
    }

    /// <summary>
    /// Uses the same ticket format as the order ticket; only the availability check differs.
    /// </summary>
    public static Task OnlineOrderAsync(PosSession s, OrderSummary o) => PrintAsync(s, o.LocationId, OrderDoc(s, o, PosOrderPaper.Format.Ticket));

    public static Task WifiAsync(PosSession s, string locationId, string ssid, string password)
    {
        var w = new PosPrintDocsWords(s.Locale);
        return PrintAsync(s, locationId, WifiSlipPaper.Of(w.WifiTitle, w.WifiSsid, w.WifiPassword, ssid, password));
    }

    private static PrintDocument OrderDoc(PosSession s, OrderSummary o, PosOrderPaper.Format format)
    {
        var (w, t) = (new PosPrintDocsWords(s.Locale), PrecheckTexts.ForLocale(s.Locale));
        // Item names come from the menu, falling back to the raw item id when the menu has no such
        // item; money uses the currency of the order's location.
        return PosOrderPaper.Of(o, format, id => s.Controller.MenuItem(id)?.Name ?? id,
            new PosOrderPaper.Words(w.Order, w.Expo, w.Slip, w.Table, w.Guests, w.Waiter, w.Guest, w.When, w.Asap, w.Total, w.Address, w.Phone,
                t.Subtotal, t.Discount, t.Delivery),
            s.CurrencyOf(o.LocationId));
    }

    /// <summary>
    /// Every untemplated paper ends here: the slip printer gets a fresh operation id and the
    /// session lifetime, and its outcome goes straight to the flash line.
    /// </summary>
    private static async Task PrintAsync(PosSession s, string? locationId, PrintDocument doc) =>
        Flash(s, await s.SlipPrinter.PrintAsync(locationId, doc, SlipPrinter.NewOpId(), s.PrecheckText(), s.Life));

    /// <summary>
    /// Failed shows its reason; queued prints and register prints get their own messages; any other
    /// outcome reads as printed.
    /// </summary>
    private static void Flash(PosSession s, PrecheckOutcome outcome) => s.ShowFlash(outcome switch
    {
        PrecheckOutcome.Failed f => PosAppStrings.BillPrintFailed(f.Reason),
        PrecheckOutcome.Queued => PosAppStrings.BillPrintQueued,
        PrecheckOutcome.Fiscal => PosAppStrings.BillPrintedOnRegister,
        _ => new PosPrintDocsWords(s.Locale).Printed,
    });
}

/// <summary>Запомненное для документов точки на этой кассе: сеть и пароль листка Wi‑Fi.</summary>
public static partial class PosPrintDocsModels
{
    /// <summary>
    /// Reads the network and password remembered in this till's preferences for the location.
    /// </summary>
    public static (string Ssid, string Password)? Wifi(PosSession s, string locationId) => s.Prefs.WifiSlip(locationId);

    /// <summary>Запомнить (ssid null — забыть) сеть листка Wi‑Fi точки.</summary>
    public static void SaveWifi(PosSession s, string locationId, string? ssid, string password) =>
        s.Prefs.SetWifiSlip(locationId, ssid, ssid is null ? "" : password);
}
