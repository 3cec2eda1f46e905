// Part of the bridge stand-in: the card terminal's void of a charge by the till's operation id. Only a charge the
// terminal approved (card.log) can be voided; a second void of the same id answers the same; the void is logged.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Garvora.BridgeStandIn;

public sealed partial class BridgeStandIn
{
    private void MapCardVoid(WebApplication app) => app.MapPost("/card/void", async (HttpRequest request) =>
    {
        var opId = (string?)(await JsonNode.ParseAsync(request.Body))?["opId"];
        if (string.IsNullOrEmpty(opId)) return Results.BadRequest();
        lock (_gate)
        {
            var log = Path.Combine(_o.DataDir, "card.log");
            var lines = File.Exists(log) ? File.ReadAllLines(log) : [];
            if (lines.Any(l => l.EndsWith(" voided " + opId, StringComparison.Ordinal))) return Results.Json(new { voided = true });
            if (!lines.Any(l => l.EndsWith(" approved " + opId, StringComparison.Ordinal)))
                return Results.Json(new { error = "unknown_op" }, statusCode: 409);
            File.AppendAllText(log, $"{DateTime.UtcNow:O} 0 voided {opId}\n");
            return Results.Json(new { voided = true });
        }
    });
}
