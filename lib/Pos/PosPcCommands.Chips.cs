using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos;

public static partial class PosPcCommands
{
    /// <summary>Что известно о чеке для фишек шапки: права зала, клиент, время заказа, доставка.</summary>
    public sealed record ChipFacts(bool HallAdmin, bool HasCustomer, bool Scheduled, bool Delivery);

    private static readonly string[] AllChips =
        ["serviceMode", "customerContext", "creditAvailable", "birthdayOffer", "scheduleChip", "hallPanel", "shiftChip"];

    /// <summary>
    /// Фишки шапки чека по порядку: какие — из внешнего вида точки (appearance "headerChips": [...], без ключа — все),
    /// и только те, что к чеку относятся: режим обслуживания — не у доставки, клиент, его кредит и подарок — с клиентом,
    /// время — у заказа на время, зал — с правами зала; скрытые на экране (в режиме настройки) — нет.
    /// </summary>
    public static IReadOnlyList<string> Chips(Controller.PosViewSettings view, ChipFacts facts)
    {
        IEnumerable<string> wanted = AllChips;
        if (Appearance(view.AppearanceJson)?["headerChips"] is JsonArray a)
            wanted = a.Select(n => n is JsonValue v && v.TryGetValue(out string? s) ? s : null).OfType<string>()
                .Where(AllChips.Contains).Distinct();
        return wanted.Where(id => !view.Screen.Hides(id)).Where(id => id switch
        {
            "serviceMode" => !facts.Delivery,
            "customerContext" or "creditAvailable" or "birthdayOffer" => facts.HasCustomer,
            "scheduleChip" => facts.Scheduled,
            "hallPanel" => facts.HallAdmin,
            _ => true,
        }).ToList();
    }

    private static JsonObject? Appearance(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonNode.Parse(json) as JsonObject; }
        catch (JsonException) { return null; }
    }
}
