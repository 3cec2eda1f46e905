using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Models;

namespace Garvora.Pos.Taking;

/// <summary>
/// Доставка чека: адрес (и id сохранённого адреса гостя), заметки курьеру, как платит гость ("cash",
/// "card-on-delivery", "online"), цена доставки, поставленная кассиром вручную, и идёт ли поиск адреса.
/// </summary>
public sealed record PosDeliveryDetails
{
    public string Address { get; init; } = "";
    public string? AddressId { get; init; }
    public string? Notes { get; init; }
    public string PayMethod { get; init; } = "cash";
    /// <summary>Цена, введённая кассиром; null — по прайсу зоны.</summary>
    public double? ManualFee { get; init; }
    public bool Geocoding { get; init; }
    /// <summary>Адрес искали и не нашли (до следующей правки адреса).</summary>
    public bool GeocodeMissed { get; init; }
}

/// <summary>Что показать под доставкой: адрес вне зон, заказ меньше минимального, доставка бесплатна от порога.</summary>
public sealed record PosDeliveryNotices(bool OutsideZone, double? BelowMinOrder, double? FreeByThreshold)
{
    public static readonly PosDeliveryNotices None = new(false, null, null);
}

/// <summary>
/// Расчёт доставки по адресу: для какого адреса, зона (null — вне зон), расстояние от точки, время в пути, цена
/// зоны, минимальный заказ и порог бесплатной доставки.
/// </summary>
public sealed record PosDeliveryQuote(string Address, string? Zone, double DistanceKm, int? EtaMinutes, double? Fee,
    double? MinOrder, double? FreeFrom)
{
    /// <summary>Зона по расстоянию от точки до адреса (по прямой): ближайшая, что его покрывает.</summary>
    public static PosDeliveryQuote Of(DeliverySettings s, string address, double lat, double lon)
    {
        var km = Math.Round(GreatCircleKm(s.Lat ?? 0, s.Lon ?? 0, lat, lon), 1);
        var zone = s.Zones.FirstOrDefault(z => km <= z.RadiusKm);
        return new PosDeliveryQuote(address, zone?.Name, km, zone?.EtaMinutes, zone?.Fee,
            zone?.MinOrder ?? s.MinOrder, zone?.FreeFrom ?? s.FreeFrom);
    }

    /// <summary>Расстояние по большому кругу, км.</summary>
    public static double GreatCircleKm(double lat1, double lon1, double lat2, double lon2)
    {
        static double Rad(double d) => d * Math.PI / 180;
        var a = Math.Pow(Math.Sin(Rad(lat2 - lat1) / 2), 2)
                + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Pow(Math.Sin(Rad(lon2 - lon1) / 2), 2);
        return 2 * 6371 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    /// <summary>«Зона A · 3,2 км · 40 мин»: что известно; без расчёта — пусто. Шаблоны с {n}.</summary>
    public static string Badge(PosDeliveryQuote? q, string zoneLabel, string distanceKm, string etaMinutes)
    {
        if (q is null) return "";
        var parts = new List<string>();
        if (q.Zone is { Length: > 0 } zone) parts.Add(zoneLabel + " " + zone);
        parts.Add(distanceKm.Replace("{n}", q.DistanceKm.ToString("0.#", CultureInfo.CurrentCulture), StringComparison.Ordinal));
        if (q.EtaMinutes is { } eta) parts.Add(etaMinutes.Replace("{n}", eta.ToString(CultureInfo.CurrentCulture), StringComparison.Ordinal));
        return string.Join(" · ", parts);
    }
}

/// <summary>Поиск адреса: сервис из настройки GARVORA_GEO_URL (GET {url}/search?q=…&amp;format=json&amp;limit=1, ответ —
/// массив мест с "lat" и "lon").</summary>
public static class PosGeocoder
{
    public const string UrlEnv = "GARVORA_GEO_URL";

    /// <summary>Функция поиска на языке <paramref name="lang"/>: "lat,lon" (инвариантно) или null — не найден.
    /// Без настройки или при сбое сервиса — <see cref="HttpRequestException"/>.</summary>
    public static Func<string, CancellationToken, Task<string?>> HttpGet(HttpClient http, string lang) => async (address, ct) =>
    {
        if (!Uri.TryCreate(Environment.GetEnvironmentVariable(UrlEnv), UriKind.Absolute, out var root))
            throw new HttpRequestException("поиск адреса не настроен (" + UrlEnv + ")");
        var url = new Uri(root, "search?format=json&limit=1&accept-language=" + Uri.EscapeDataString(lang) + "&q=" + Uri.EscapeDataString(address));
        using var res = await http.GetAsync(url, ct);
        res.EnsureSuccessStatusCode();
        if (JsonNode.Parse(await res.Content.ReadAsStringAsync(ct)) is not JsonArray { Count: > 0 } hits || hits[0] is not JsonObject hit)
            return null;
        return Coordinate(hit["lat"]) is { } lat && Coordinate(hit["lon"]) is { } lon
            ? lat.ToString(CultureInfo.InvariantCulture) + "," + lon.ToString(CultureInfo.InvariantCulture)
            : null;
    };

    /// <summary>"lat,lon" → координаты; не разобрать — null.</summary>
    public static (double Lat, double Lon)? Parse(string? latLon)
    {
        var p = latLon?.Split(',');
        return p is { Length: 2 } && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
               && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon)
            ? (lat, lon) : null;
    }

    private static double? Coordinate(JsonNode? n) => n is JsonValue v
        ? v.TryGetValue<double>(out var d) ? d
        : v.TryGetValue<string>(out var s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : null
        : null;
}
