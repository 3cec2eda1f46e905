using System.Globalization;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

/// <summary>Чек на доставку: начало, данные гостя и адреса, расчёт зоны по найденному адресу, цена.</summary>
public sealed partial class PosOrderController
{
    /// <summary>
    /// Делает новый чек чеком на доставку (адрес — сохранённый адрес гостя, если известен). False — доставка у точки
    /// выключена или на экране сохранённый заказ.
    /// </summary>
    public bool StartDeliveryTicket(string? address, string? addressId)
    {
        var t = Taking.Value;
        if (t.TargetOrder is not null || t.Location?.DeliveryConfig?.Delivery is not { Enabled: true }) return false;
        Set(x => x with
        {
            OrderType = "delivery",
            Delivery = new PosDeliveryDetails { Address = address?.Trim() ?? "", AddressId = addressId },
            DeliveryQuote = null,
        });
        return true;
    }

    /// <summary>
    /// Данные доставки из формы. Цена: если поле правили — введённая (пусто — снова по прайсу), иначе прежняя.
    /// Новый адрес снова можно искать.
    /// </summary>
    public void SetDeliveryDetails(string name, string phone, string address, string notes, string pay, string fee, bool feeEdited)
    {
        Set(x =>
        {
            if (x.Delivery is not { } d) return x;
            var addr = address.Trim();
            double? manual = d.ManualFee;
            if (feeEdited)
                manual = double.TryParse(fee.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v >= 0
                    ? Math.Round(v, 2) : null;
            return x with
            {
                Customer = phone.Trim().Length > 0
                    ? new PosTicketCustomer(phone.Trim(), string.IsNullOrWhiteSpace(name) ? null : name.Trim())
                    : null,
                Delivery = d with
                {
                    Address = addr,
                    AddressId = addr == d.Address ? d.AddressId : null,
                    Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
                    PayMethod = pay,
                    ManualFee = manual,
                    GeocodeMissed = addr == d.Address && d.GeocodeMissed,
                },
            };
        });
    }

    /// <summary>Цена снова по прайсу: введённая кассиром отбрасывается.</summary>
    public void RecalcDeliveryFee() =>
        Set(x => x.Delivery is { } d ? x with { Delivery = d with { ManualFee = null } } : x);

    /// <summary>Пора считать: точка считает доставку, адрес есть, поиск не идёт и не провалился, а расчёта для
    /// этого адреса нет.</summary>
    public static bool DeliveryQuoteDue(TakingUi t) =>
        t.DeliveryCanQuote && t.Delivery is { Geocoding: false, GeocodeMissed: false } d && d.Address.Trim().Length > 0
        && (t.DeliveryQuote is null || t.DeliveryStale);

    /// <summary>
    /// Ищет адрес чека и считает зону доставки. Адрес не найден — <see cref="PosDeliveryDetails.GeocodeMissed"/>;
    /// сбой поиска — в журнал, расчёт прежний. Адрес, изменённый за время поиска, расчёт не получает.
    /// </summary>
    public async Task QuoteDeliveryAsync(Func<string, CancellationToken, Task<string?>> geocoder, CancellationToken ct)
    {
        var t = Taking.Value;
        if (!t.DeliveryCanQuote || t.Delivery is not { Geocoding: false } d || d.Address.Trim().Length == 0) return;
        var address = d.Address.Trim();
        var settings = t.Location!.DeliveryConfig!.Delivery!;
        Set(x => x.Delivery is { } cur ? x with { Delivery = cur with { Geocoding = true } } : x);
        (double Lat, double Lon)? at = null;
        var failed = false;
        try
        {
            at = PosGeocoder.Parse(await geocoder(address, ct));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            failed = true;
            _options.OnError?.Invoke(e, "поиск адреса доставки");
        }
        Set(x =>
        {
            if (x.Delivery is not { } cur) return x;
            var same = cur.Address.Trim() == address;
            return x with
            {
                Delivery = cur with { Geocoding = false, GeocodeMissed = same && !failed && at is null },
                DeliveryQuote = same && at is { } p ? PosDeliveryQuote.Of(settings, address, p.Lat, p.Lon) : x.DeliveryQuote,
            };
        });
    }
}
