// Stand-in for the Garvora cloud's kitchen print ({ApiBase}/kitchen-print) as a shared terminal uses it. Lines a till
// sends to the kitchen are "printed" at once (a parked bill's when it is sent): the kitchen ticket's text is appended
// to kitchen-print/tickets.txt in the data folder.
// While a till holds printing (it is asking the waiter what to print), its saves wait as "asked" until the till says
// print them or drop them. A request prints an order's waiting changes ("server-amendment") or its precheck.
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class KitchenPrintRoutes
{
    private static readonly object Gate = new();
    private static readonly HashSet<string> Held = [];
    private static readonly Dictionary<string, List<JsonObject>> Asked = [];
    private static string _file = "";

    public static void Map(WebApplication app, Accounts accounts, string data, Buckets buckets)
    {
        _file = Path.Combine(data, "kitchen-print", "tickets.txt");

        app.MapPost("/api/kitchen-print/hold", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            var on = (bool?)(await AuthRoutes.Body(req))?["on"] == true;
            lock (Gate)
            {
                if (on) Held.Add(staff.Id);
                else Held.Remove(staff.Id);
            }
            return Results.Json(new JsonObject { ["on"] = on });
        });

        app.MapPost("/api/kitchen-print/asked/drop", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is null) return Results.Unauthorized();
            if ((string?)(await AuthRoutes.Body(req))?["orderId"] is not { Length: > 0 } id) return Results.BadRequest();
            lock (Gate) Asked.Remove(id);
            return Results.Json(new JsonObject { ["dropped"] = id });
        });

        app.MapPost("/api/kitchen-print/asked/print", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is null) return Results.Unauthorized();
            if ((string?)(await AuthRoutes.Body(req))?["orderId"] is not { Length: > 0 } id) return Results.BadRequest();
            return Results.Json(new JsonObject { ["made"] = PrintAsked(id) });
        });

        app.MapPost("/api/kitchen-print/requests", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is null) return Results.Unauthorized();
            var body = await AuthRoutes.Body(req);
            if ((string?)body?["orderId"] is not { Length: > 0 } id) return Results.BadRequest();
            switch ((string?)body["kind"])
            {
                case "server-amendment":
                    return Results.Json(new JsonObject { ["made"] = PrintAsked(id) });
                case "precheck":
                    var order = OrderOf(buckets, id);
                    if (order is null) return Results.NotFound();
                    Print($"PRECHECK #{(int?)order["orderNumber"]} {(double?)order["totalAmount"] ?? 0:0.00}",
                        order["lines"]?.AsArray().OfType<JsonObject>() ?? []);
                    return Results.Json(new JsonObject { ["made"] = 1 });
                default:
                    return Results.BadRequest();
            }
        });
    }

    /// <summary>A till sent lines of an order to the kitchen: printed now, or kept as asked while that till holds printing.</summary>
    public static void Saved(string staffId, JsonObject order, JsonArray? lines)
    {
        var list = (lines ?? []).OfType<JsonObject>().Select(l => (JsonObject)l.DeepClone()).ToList();
        if (list.Count == 0) return;
        var id = (string)order["orderId"]!;
        lock (Gate)
        {
            if (Held.Contains(staffId))
            {
                if (!Asked.TryGetValue(id, out var waiting)) Asked[id] = waiting = [];
                waiting.AddRange(list);
                return;
            }
        }
        Print($"KITCHEN #{(int?)order["orderNumber"]}", list);
    }

    /// <summary>A stored order by id, in whichever location's folder it is.</summary>
    private static JsonObject? OrderOf(Buckets buckets, string id) =>
        buckets.List("garvora-orders", "orders/").Select(e => (string)e!["key"]!)
            .Where(k => k.EndsWith("/" + id + ".json", StringComparison.Ordinal))
            .Select(k => JsonNode.Parse(File.ReadAllText(buckets.PathOf("garvora-orders", k)!)) as JsonObject)
            .FirstOrDefault();

    private static int PrintAsked(string id)
    {
        List<JsonObject>? lines;
        lock (Gate)
        {
            if (!Asked.Remove(id, out lines)) return 0;
        }
        Print("KITCHEN " + id, lines);
        return 1;
    }

    private static void Print(string head, IEnumerable<JsonObject> lines)
    {
        var text = head + Environment.NewLine + string.Concat(lines.Select(l =>
            $"  {(double?)l["quantity"] ?? 1} x {(string?)l["name"]}{Environment.NewLine}")) + Environment.NewLine;
        lock (Gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.AppendAllText(_file, text);
        }
    }
}
