using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Taking;

/// <summary>Как устроена шапка чека: потоком (что не влезло — под «⋯»), одной закреплённой строкой с переносом,
/// или для большого монитора — всё видно сразу, без «⋯».</summary>
public enum PosTicketHeaderMode
{
    Flow,
    FixedBarWrap,
    Monitor,
}

/// <summary>Внешний вид точки (appearance) в части шапки чека.</summary>
internal static class PosTicketWebAppearance
{
    /// <summary>Ключ внешнего вида точки (appearance): "ticketHeader": "flow" | "fixedBarWrap" | "monitor";
    /// "upsellFold": true (свернуть допродажу в кнопку) | "submit" (только когда под чеком кнопки отправки).</summary>
    internal static JsonObject? Parse(string? appearanceJson)
    {
        if (string.IsNullOrWhiteSpace(appearanceJson)) return null;
        try { return JsonNode.Parse(appearanceJson) as JsonObject; }
        catch (JsonException) { return null; }
    }
}
