// Stand-in for the Garvora cloud's RPC endpoints ({ApiBase}/rpc/{name}): a generic store. Each call is kept in
// order on disk (rpc/{name}.jsonl) with its number, time and staff member, and read back as stored. Area routes
// ({ApiBase}/cash-shift, {ApiBase}/receipts, …) keep their records here through Append/Read.
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal sealed class RpcStore(string root)
{
    private readonly object _gate = new();

    private string FileOf(string name) =>
        Path.Combine(root, string.Concat(name.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' or '.' ? c : '_')) + ".jsonl");

    public IReadOnlyList<JsonObject> Read(string name)
    {
        lock (_gate)
        {
            var file = FileOf(name);
            return File.Exists(file)
                ? File.ReadLines(file).Select(l => JsonNode.Parse(l)!.AsObject()).ToList()
                : [];
        }
    }

    /// <summary>The bodies of one journal's calls, in order (area routes count their state from them).</summary>
    public List<JsonObject> Bodies(string name) => Read(name).Select(r => r["body"] as JsonObject).OfType<JsonObject>().ToList();

    /// <summary>Stores one call and answers the stored record (with its number "seq").</summary>
    public JsonObject Append(string name, JsonNode? body, Staff? staff)
    {
        lock (_gate)
        {
            var record = new JsonObject
            {
                ["seq"] = Read(name).Count + 1,
                ["at"] = DateTimeOffset.UtcNow.ToString("O"),
                ["staff"] = staff?.Id,
                ["body"] = body?.DeepClone(),
            };
            Directory.CreateDirectory(root);
            File.AppendAllText(FileOf(name), record.ToJsonString() + "\n");
            return record;
        }
    }

    /// <summary>Seed journals ("name": [bodies]) at first start: a journal that already has a file is left as it is.</summary>
    public void Seed(JsonObject? journals)
    {
        foreach (var (name, bodies) in journals ?? new JsonObject())
            if (!File.Exists(FileOf(name)))
                foreach (var body in bodies?.AsArray() ?? []) Append(name, body, null);
    }

    public void Map(WebApplication app, Accounts accounts)
    {
        app.MapPost("/api/rpc/{name}", async (HttpRequest req, string name) =>
            accounts.Check(req) is { } staff
                ? Results.Json(Append(name, await AuthRoutes.Body(req), staff))
                : Results.Unauthorized());

        // Error reports come before sign-in too: kept as the "telemetry" journal.
        app.MapPost("/api/telemetry", async (HttpRequest req) =>
            Results.Json(Append("telemetry", await AuthRoutes.Body(req), accounts.Check(req))));

        app.MapGet("/api/rpc/{name}", (HttpRequest req, string name, int? after) =>
            accounts.Check(req) is null
                ? Results.Unauthorized()
                : Results.Json(new JsonArray(Read(name).Where(r => (int)r["seq"]! > (after ?? 0)).Select(r => (JsonNode)r.DeepClone()).ToArray())));
    }
}
