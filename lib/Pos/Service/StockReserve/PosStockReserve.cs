using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Service.StockReserve;

/// <summary>Остаток товара на точке сети: на складе, в резерве.</summary>
public sealed record PosLocationQty(string LocationId, string LocationName, double Qty, double Reserved);

/// <summary>Наличие товара (SKU) по точкам; Tracked — склад его ведёт.</summary>
public sealed record PosProductAvailability(string Sku, string? Name, string? Unit, bool Tracked, IReadOnlyList<PosLocationQty> Locations);

/// <summary>Перевод под резерв между точками: откуда, куда, отправлен ли.</summary>
public sealed record PosReserveTransfer(string SourceLocationId, string SourceLocationName, string ToLocationId, string ToLocationName, bool Sent);

/// <summary>Резерв товара под клиента: где держат (AtLocation), откуда заказан (FromLocation), до какого дня (yyyy-MM-dd).</summary>
public sealed record PosReservation(string Id, string Sku, string ItemId, string? VariantId, string ItemName, double Qty,
    string AtLocationId, string AtLocationName, string FromLocationId, string FromLocationName, string CustomerName,
    string? CustomerPhone, string Until, string? Note, string? ByName, PosReserveTransfer? Transfer);

/// <summary>Черновик резерва в форме: точка, количество, клиент, до какого дня.</summary>
public sealed record PosReserveDraft(string Place, double Qty, string CustomerName, string Until);

/// <summary>Запрос резерва: попытка (AttemptId) одна, сколько бы раз её ни отправили.</summary>
public sealed record PosReserveInput(string OwnerId, string LocationId, string AttemptId, string AtLocationId, string ItemId,
    string? VariantId, string ItemName, double Qty, string CustomerName, string? CustomerPhone, string Until, string? Note,
    bool WantTransfer, string? RequestedBy);

/// <summary>Ответ склада на резерв: встал ли, ведёт ли склад товар, сколько свободно.</summary>
public sealed record PosReserveResult(bool Reserved, bool Tracked, double? Available, string? Id);

/// <summary>Выданный в чек резерв: при оплате чека резерв закрывается.</summary>
public sealed record PosReserveLink(string Id, string AtLocationId, string Sku, string CustomerName);

/// <summary>Строка чека для проверки резервов перед оплатой.</summary>
public sealed record PosReserveGuardLine(string ItemId, string? VariantId, double Quantity, string Name)
{
    public string Sku => PosStockReserve.LineSku(ItemId, VariantId);
}

/// <summary>Вопросы проверки перед оплатой: подтверждение (заголовок, текст, да, нет) и предупреждение.</summary>
public sealed record PosReserveGuardUi(Func<string, string, string, string, Task<bool>> Confirm, Func<string, string, Task> Alert);

/// <summary>Ошибка черновика резерва.</summary>
public enum PosReserveError { NoPlace, Quantity, TooMany, Name, Until }

/// <summary>Резервы списка по группам: держим здесь, отправить отсюда, заказаны отсюда.</summary>
public sealed record PosReserveGroups(IReadOnlyList<PosReservation> Here, IReadOnlyList<PosReservation> ToSend, IReadOnlyList<PosReservation> Mine);

/// <summary>Правила резерва: SKU строки, свободный остаток, проверка черновика, даты, количества, группы списка.</summary>
public static class PosStockReserve
{
    public static string LineSku(string itemId, string? variantId) => string.IsNullOrEmpty(variantId) ? itemId : itemId + ":" + variantId;

    /// <summary>Свободно = на складе − в резерве, не меньше нуля.</summary>
    public static double AvailableQty(PosLocationQty l) => Math.Max(0, Math.Round(l.Qty - l.Reserved, 3));

    public static double ParseQty(string? text) =>
        double.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v)
            ? Math.Round(v, 3) : 0;

    /// <summary>
    /// Черновик годен: точка выбрана, количество больше нуля и не больше свободного там (available null — не известно),
    /// клиент назван, дата не раньше сегодня (обе yyyy-MM-dd). Null — ошибок нет.
    /// </summary>
    public static PosReserveError? Validate(PosReserveDraft d, string today, double? available)
    {
        if (string.IsNullOrEmpty(d.Place)) return PosReserveError.NoPlace;
        if (!(d.Qty > 0)) return PosReserveError.Quantity;
        if (available is { } a && d.Qty > a + 1e-9) return PosReserveError.TooMany;
        if (string.IsNullOrWhiteSpace(d.CustomerName)) return PosReserveError.Name;
        if (!DateOnly.TryParseExact(d.Until, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
            || string.CompareOrdinal(d.Until, today) < 0)
            return PosReserveError.Until;
        return null;
    }

    public static string ErrorText(PosStockReserveTexts t, PosReserveError e) => e switch
    {
        PosReserveError.NoPlace => t.ErrPlace,
        PosReserveError.Quantity => t.ErrQty,
        PosReserveError.TooMany => t.ErrTooMany,
        PosReserveError.Name => t.ErrName,
        _ => t.ErrUntil,
    };

    /// <summary>Подставляет значения в {имя}.</summary>
    public static string Fill(string template, params (string Name, string Value)[] values) =>
        values.Aggregate(template, (s, v) => s.Replace("{" + v.Name + "}", v.Value, StringComparison.Ordinal));

    public static string FormatQty(double qty, string? unit, string? locale, PosStockUnitTexts units)
    {
        var n = qty.ToString("0.###", CultureInfo.GetCultureInfo(string.IsNullOrEmpty(locale) ? "en" : locale));
        return n + " " + units.Of(unit);
    }

    public static string FormatDay(string day, string? locale) =>
        DateOnly.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("d MMM", CultureInfo.GetCultureInfo(string.IsNullOrEmpty(locale) ? "en" : locale))
            : day;

    public static string AddDaysIso(string day, int days) =>
        DateOnly.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static string NewReservationId() => "rsv_" + Guid.NewGuid().ToString("N")[..16];

    /// <summary>Своя точка первой, затем по свободному остатку.</summary>
    public static IReadOnlyList<PosLocationQty> SortLocations(IReadOnlyList<PosLocationQty> locs, string here) =>
        locs.OrderByDescending(l => string.Equals(l.LocationId, here, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(AvailableQty).ThenBy(l => l.LocationName, StringComparer.CurrentCulture).ToList();

    /// <summary>Точка по умолчанию: своя, если там свободно; иначе первая со свободным остатком.</summary>
    public static string? DefaultPlace(IReadOnlyList<PosLocationQty> locs, string here) =>
        locs.FirstOrDefault(l => string.Equals(l.LocationId, here, StringComparison.OrdinalIgnoreCase) && AvailableQty(l) > 0)?.LocationId
        ?? locs.FirstOrDefault(l => AvailableQty(l) > 0)?.LocationId;

    public static PosReserveGroups Group(IReadOnlyList<PosReservation> list, string here)
    {
        bool Is(string? a) => string.Equals(a, here, StringComparison.OrdinalIgnoreCase);
        var toSend = list.Where(r => r.Transfer is { Sent: false } t && Is(t.SourceLocationId)).ToList();
        var heldHere = list.Where(r => Is(r.AtLocationId) && (r.Transfer is null || r.Transfer.Sent)).ToList();
        var mine = list.Where(r => Is(r.FromLocationId) && !heldHere.Contains(r) && !toSend.Contains(r)).ToList();
        return new PosReserveGroups(heldHere, toSend, mine);
    }

    /// <summary>Срок резерва словами и тон: просрочен (danger), сегодня (warning), позже (info).</summary>
    public static (string Text, string Tone) Due(PosStockReserveTexts t, string today, string until)
    {
        var c = string.CompareOrdinal(until, today);
        return c < 0 ? (t.DueOverdue, "danger") : c == 0 ? (t.DueToday, "warning") : (t.DueLater, "info");
    }
}

/// <summary>Резервы и наличие в облаке ({ApiBase}/stock-reserve): один POST с действием.</summary>
public sealed class PosStockReserveClient(Func<string, JsonNode?, CancellationToken, Task<JsonNode?>> post)
{
    public async Task<PosProductAvailability> AvailabilityAsync(string ownerId, string sku, CancellationToken ct)
    {
        var j = (await post("/stock-reserve", new JsonObject { ["action"] = "availability", ["ownerId"] = ownerId, ["sku"] = sku }, ct))!;
        return new PosProductAvailability(sku, (string?)j["name"], (string?)j["unit"], (bool?)j["tracked"] ?? false,
            (j["locations"]?.AsArray() ?? []).OfType<JsonObject>().Select(l => new PosLocationQty((string)l["locationId"]!,
                (string?)l["locationName"] ?? (string)l["locationId"]!, (double?)l["qty"] ?? 0, (double?)l["reserved"] ?? 0)).ToList());
    }

    public async Task<IReadOnlyList<PosReservation>> ListAsync(string ownerId, string locationId, string? sku, CancellationToken ct) =>
        ((await post("/stock-reserve", new JsonObject { ["action"] = "list", ["ownerId"] = ownerId, ["locationId"] = locationId, ["sku"] = sku }, ct))?
            ["reservations"]?.AsArray() ?? []).OfType<JsonObject>().Select(ReservationOf).ToList();

    public async Task<PosReserveResult> ReserveAsync(PosReserveInput i, CancellationToken ct)
    {
        var j = (await post("/stock-reserve", new JsonObject
        {
            ["action"] = "reserve", ["ownerId"] = i.OwnerId, ["locationId"] = i.LocationId, ["attemptId"] = i.AttemptId,
            ["atLocationId"] = i.AtLocationId, ["itemId"] = i.ItemId, ["variantId"] = i.VariantId, ["itemName"] = i.ItemName,
            ["qty"] = i.Qty, ["customerName"] = i.CustomerName.Trim(), ["customerPhone"] = i.CustomerPhone, ["until"] = i.Until,
            ["note"] = i.Note, ["wantTransfer"] = i.WantTransfer, ["requestedBy"] = i.RequestedBy,
        }, ct))!;
        return new PosReserveResult((bool?)j["reserved"] ?? false, (bool?)j["tracked"] ?? false, (double?)j["available"], (string?)j["id"]);
    }

    /// <summary>Действие над резервом: release, sent, fulfil.</summary>
    public Task ActionAsync(string ownerId, string locationId, string id, string atLocationId, string action, CancellationToken ct) =>
        post("/stock-reserve", new JsonObject
        {
            ["action"] = action, ["ownerId"] = ownerId, ["locationId"] = locationId, ["id"] = id, ["atLocationId"] = atLocationId,
        }, ct);

    /// <summary>Сети нет (до ответа сервера не дошло).</summary>
    public static bool IsUnavailable(Exception ex) => ex is HttpRequestException { StatusCode: null } or TaskCanceledException;

    public static int? StatusOf(Exception ex) => ex is HttpRequestException { StatusCode: HttpStatusCode code } ? (int)code : null;

    private static PosReservation ReservationOf(JsonObject r) => new((string)r["id"]!, (string?)r["sku"] ?? "", (string?)r["itemId"] ?? "",
        (string?)r["variantId"], (string?)r["itemName"] ?? "", (double?)r["qty"] ?? 0, (string?)r["atLocationId"] ?? "",
        (string?)r["atLocationName"] ?? "", (string?)r["fromLocationId"] ?? "", (string?)r["fromLocationName"] ?? "",
        (string?)r["customerName"] ?? "", (string?)r["customerPhone"], (string?)r["until"] ?? "", (string?)r["note"],
        (string?)r["requestedBy"], r["transfer"] is JsonObject t
            ? new PosReserveTransfer((string?)t["sourceLocationId"] ?? "", (string?)t["sourceLocationName"] ?? "",
                (string?)t["toLocationId"] ?? "", (string?)t["toLocationName"] ?? "", (bool?)t["sent"] ?? false)
            : null);
}
