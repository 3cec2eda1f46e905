/*
 * Talks to the cloud hotel service through one injected POST callback, always on the "/hotel"
 * path, with an "action" field and the location id in each request body. Reading folios, saving a
 * hold and settling each turn the returned JSON into PosFolio records through one shared parser.
 * The room call returns room names and the ids of occupied rooms. The client keeps no state of its
 * own besides the callback.
 */
using System.Text.Json.Nodes;

namespace Garvora.Pos.Hotel;

/// <summary>
/// Гостиница точки в облаке ({ApiBase}/hotel, один POST с действием): счета гостей с начислениями, оплатами и холдами,
/// номера и занятые номера, запись холда и расчёта по счёту.
/// </summary>
public sealed class HotelClient(Func<string, JsonNode?, CancellationToken, Task<JsonNode?>> post)
{
    /// <summary>
    /// A null response or one without a "folios" array gives an empty list, and array items that
    /// aren't objects are skipped.
    /// </summary>
    public async Task<IReadOnlyList<PosFolio>> FoliosAsync(string locationId, CancellationToken ct) =>
        ((await post("/hotel", new JsonObject { ["action"] = "folios", ["locationId"] = locationId }, ct))?["folios"]?.AsArray() ?? [])
            .OfType<JsonObject>().Select(FolioOf).ToList();

    /// <summary>Номера точки: id → название, и занятые сейчас.</summary>
    public async Task<(IReadOnlyDictionary<string, string> Names, IReadOnlyCollection<string> Occupied)> RoomsAsync(string locationId,
        CancellationToken ct)
    {
        // Uses the same tolerance as folios: no response or no "rooms" array means no rooms, and
        // non-object items are dropped.
        var rooms = ((await post("/hotel", new JsonObject { ["action"] = "rooms", ["locationId"] = locationId }, ct))?["rooms"]?.AsArray() ?? [])
            .OfType<JsonObject>().ToList();
        // A room without a name is shown by its id, and a room counts as occupied only when
        // "occupied" is literally true. Duplicate ids make ToDictionary throw.
        return (rooms.ToDictionary(r => (string)r["id"]!, r => (string?)r["name"] ?? (string)r["id"]!),
            rooms.Where(r => (bool?)r["occupied"] == true).Select(r => (string)r["id"]!).ToHashSet());
    }

    /// <summary>
    /// Hold properties go out under shorter keys (brand, last4, auth, releasedBy), the same keys
    /// the parser reads back. The response is expected to be the whole updated folio as an object.
    /// </summary>
    public async Task<PosFolio> SaveHoldAsync(string locationId, string folioId, FolioHold h, string? by, CancellationToken ct) =>
        FolioOf((await post("/hotel", new JsonObject
        {
            ["action"] = "hold", ["locationId"] = locationId, ["folioId"] = folioId, ["by"] = by,
            ["hold"] = new JsonObject
            {
                ["opId"] = h.OpId, ["amountMinor"] = h.AmountMinor, ["currency"] = h.Currency, ["status"] = h.Status, ["at"] = h.At,
                ["deviceId"] = h.DeviceId, ["vendor"] = h.Vendor, ["brand"] = h.CardBrand, ["last4"] = h.CardLast4, ["auth"] = h.AuthCode,
                ["releasedBy"] = h.ReleasedBySub,
            },
        }, ct))!.AsObject());

    /// <summary>Записывает оплаты расчёта (операция — один раз) и, если это не оплата проживания, закрывает счёт.</summary>
    public async Task<PosFolio> SettleAsync(string locationId, string folioId, string op, IReadOnlyList<JsonObject> payments, bool close,
        CancellationToken ct) =>
        FolioOf((await post("/hotel", new JsonObject
        {
            ["action"] = "settle", ["locationId"] = locationId, ["folioId"] = folioId, ["op"] = op, ["close"] = close,
            ["payments"] = new JsonArray(payments.Select(p => p.DeepClone()).ToArray()),
        }, ct))!.AsObject());

    /// <summary>
    /// Only "id" is required. Missing strings become empty and missing amounts 0, a missing
    /// "closed" means open, and a missing "creditLimit" means no limit. Non-object entries in the
    /// charges, payments and holds arrays are skipped.
    /// </summary>
    private static PosFolio FolioOf(JsonObject f) => new((string)f["id"]!, (string?)f["locationId"] ?? "", (string?)f["label"] ?? "",
        (string?)f["currency"] ?? "", (string?)f["roomId"])
    {
        Closed = (bool?)f["closed"] ?? false,
        CreditLimit = (double?)f["creditLimit"],
        Charges = (f["charges"]?.AsArray() ?? []).OfType<JsonObject>().Select(c => new FolioCharge((string?)c["id"] ?? "", (double?)c["amount"] ?? 0,
            (string?)c["orderId"], (string?)c["note"], (string?)c["at"])).ToList(),
        Payments = (f["payments"]?.AsArray() ?? []).OfType<JsonObject>().Select(p => new FolioPayment((double?)p["amount"] ?? 0,
            (string?)p["method"] ?? "", (string?)p["op"], (string?)p["at"])).ToList(),
        Holds = (f["holds"]?.AsArray() ?? []).OfType<JsonObject>().Select(h => new FolioHold((string?)h["opId"] ?? "", (long?)h["amountMinor"] ?? 0,
            (string?)h["currency"] ?? "", (string?)h["status"] ?? "", (string?)h["at"] ?? "", (string?)h["deviceId"], (string?)h["vendor"])
        {
            CardBrand = (string?)h["brand"], CardLast4 = (string?)h["last4"], AuthCode = (string?)h["auth"], ReleasedBySub = (string?)h["releasedBy"],
        }).ToList(),
    };
}
