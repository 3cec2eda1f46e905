// Stand-in for the Garvora cloud's receipt sending ({ApiBase}/receipt-send): no e-mail or SMS leaves this machine.
// Each send is recorded in the RPC store ("receipt-sends") as what would have gone out; the same operation id asked again
// answers the recorded send; a channel is refused (429) once a receipt reached its send limit. Every answer carries the
// receipt's link on this program (/r/{receiptId}).
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class ReceiptSendRoutes
{
    private static readonly object Gate = new();

    public static void Map(WebApplication app, Accounts accounts, RpcStore rpc)
    {
        app.MapPost("/api/receipt-send", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject body || (string?)body["receiptId"] is not { Length: > 0 } receiptId
                || (string?)body["channel"] is not { } channel)
                return Results.BadRequest();
            var link = $"{req.Scheme}://{req.Host}/r/{Uri.EscapeDataString(receiptId)}";
            if (channel == "link") return Results.Json(new JsonObject { ["sent"] = 0, ["link"] = link });
            var to = (string?)body["to"] ?? "";
            if (to.Length == 0) return Results.BadRequest();
            lock (Gate)
            {
                var sends = rpc.Read("receipt-sends").Select(r => r["body"] as JsonObject).OfType<JsonObject>()
                    .Where(s => (string?)s["receiptId"] == receiptId && (string?)s["channel"] == channel).ToList();
                var op = (string?)body["opId"];
                var count = sends.Count;
                if (op is null || sends.All(s => (string?)s["opId"] != op))
                {
                    if (count >= ((int?)body["max"] ?? 5)) return Results.StatusCode(429);
                    rpc.Append("receipt-sends", body, staff);
                    count++;
                }
                return Results.Json(new JsonObject { ["sent"] = count, ["toMasked"] = Mask(to), ["link"] = link });
            }
        });
    }

    private static string Mask(string to) =>
        to.IndexOf('@') is > 0 and var at ? to[..1] + "***" + to[at..] : to.Length > 4 ? new string('•', to.Length - 4) + to[^4..] : to;
}
