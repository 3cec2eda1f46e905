// Stand-in for the Garvora cloud's school accounts on the till ({ApiBase}/school-pos, one POST with an action).
// Families and their invoices are the RPC journal "school-accounts" (accountId, label, phone, students, invoices with
// id/number/period/kind/amountMinor/dueDate/void, debtLimitMinor; seed it by POSTing to /api/rpc/school-accounts);
// payments and refunds are kept in "school-ledger". Remaining sums, the family balance and what is still refundable are
// counted from them; a refund over what is left of its payment is refused (409); the same opId records once.
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class SchoolPosRoutes
{
    private const string Accounts = "school-accounts";
    private const string Ledger = "school-ledger";
    private static readonly object Gate = new();

    public static void Map(WebApplication app, Accounts accounts, RpcStore rpc)
    {
        app.MapPost("/api/school-pos", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject body) return Results.BadRequest();
            lock (Gate)
            {
                var families = rpc.Bodies(Accounts).GroupBy(a => (string?)a["accountId"] ?? "").Select(g => g.Last()).ToList();
                var ledger = rpc.Bodies(Ledger);
                JsonObject? Family(string? id) => families.FirstOrDefault(f => (string?)f["accountId"] == id);
                switch ((string?)body["action"])
                {
                    case "search":
                    {
                        var q = ((string?)body["q"] ?? "").Trim();
                        var byNumber = families.Where(f => Invoices(f).Any(i => (string?)i["number"] == q)).ToList();
                        var found = byNumber.Count > 0 || (bool?)body["numberOnly"] == true || q.Length == 0 ? byNumber
                            : families.Where(f => ((string?)f["label"] ?? "").Contains(q, StringComparison.CurrentCultureIgnoreCase)
                                || q.Any(char.IsDigit) && ((string?)f["phone"] ?? "").Contains(new string(q.Where(char.IsDigit).ToArray()), StringComparison.Ordinal)).ToList();
                        return Results.Json(new JsonObject
                        {
                            ["total"] = found.Count,
                            ["families"] = new JsonArray(found.Take(10).Select(f => (JsonNode)new JsonObject
                            {
                                ["accountId"] = (string?)f["accountId"], ["label"] = (string?)f["label"],
                                ["debtMinor"] = Math.Max(0, -Balance(f, ledger)), ["students"] = f["students"]?.DeepClone(),
                            }).ToArray()),
                        });
                    }
                    case "account":
                        return Family((string?)body["accountId"]) is { } shown ? Results.Json(View(shown, ledger, (string?)body["searched"])) : Results.NotFound();
                    case "pay":
                    {
                        if (Family((string?)body["accountId"]) is not { } fam) return Results.NotFound();
                        var amount = (long?)body["amountMinor"] ?? 0;
                        if (amount <= 0 || ((long?)body["cashMinor"] ?? 0) + ((long?)body["cardMinor"] ?? 0) != amount) return Results.BadRequest();
                        var op = (string?)body["opId"];
                        if (op is null || ledger.All(e => (string?)e["opId"] != op))
                            rpc.Append(Ledger, new JsonObject
                            {
                                ["event"] = "pay", ["entryId"] = "sp_" + Guid.NewGuid().ToString("N")[..12], ["accountId"] = (string?)fam["accountId"],
                                ["invoiceRef"] = (string?)body["invoiceRef"], ["amountMinor"] = amount, ["cashMinor"] = (long?)body["cashMinor"],
                                ["cardMinor"] = (long?)body["cardMinor"], ["card"] = body["card"]?.DeepClone(), ["opId"] = op,
                                ["locationId"] = (string?)body["locationId"], ["at"] = DateTimeOffset.UtcNow.ToString("O"),
                            }, staff);
                        return Results.Json(View(fam, rpc.Bodies(Ledger), null));
                    }
                    case "refund":
                    {
                        if (Family((string?)body["accountId"]) is not { } fam) return Results.NotFound();
                        var target = (string?)body["target"];
                        if (ledger.FirstOrDefault(e => (string?)e["event"] == "pay" && (string?)e["entryId"] == target) is not { } paid) return Results.NotFound();
                        var op = (string?)body["opId"];
                        if (op is null || ledger.All(e => (string?)e["opId"] != op))
                        {
                            var amount = (long?)body["amountMinor"] ?? 0;
                            if (amount <= 0 || amount > Refundable(paid, ledger)) return Results.Conflict();
                            rpc.Append(Ledger, new JsonObject
                            {
                                ["event"] = "refund", ["accountId"] = (string?)fam["accountId"], ["target"] = target, ["amountMinor"] = amount,
                                ["method"] = (string?)body["method"], ["reason"] = (string?)body["reason"], ["opId"] = op,
                                ["at"] = DateTimeOffset.UtcNow.ToString("O"),
                            }, staff);
                        }
                        return Results.Json(View(fam, rpc.Bodies(Ledger), null));
                    }
                    default:
                        return Results.BadRequest();
                }
            }
        });
    }

    private static IEnumerable<JsonObject> Invoices(JsonObject fam) => (fam["invoices"]?.AsArray() ?? []).OfType<JsonObject>();

    private static IEnumerable<JsonObject> Pays(JsonObject fam, List<JsonObject> ledger) =>
        ledger.Where(e => (string?)e["event"] == "pay" && (string?)e["accountId"] == (string?)fam["accountId"]);

    private static long Refunded(JsonObject pay, List<JsonObject> ledger) =>
        ledger.Where(e => (string?)e["event"] == "refund" && (string?)e["target"] == (string?)pay["entryId"]).Sum(e => (long?)e["amountMinor"] ?? 0);

    private static long Refundable(JsonObject pay, List<JsonObject> ledger) => Math.Max(0, ((long?)pay["amountMinor"] ?? 0) - Refunded(pay, ledger));

    /// <summary>Paid on an invoice: its payments less what was refunded of them.</summary>
    private static long PaidOn(JsonObject inv, JsonObject fam, List<JsonObject> ledger) =>
        Pays(fam, ledger).Where(p => (string?)p["invoiceRef"] == ((string?)inv["ref"] ?? (string?)inv["id"])).Sum(p => Refundable(p, ledger));

    /// <summary>Balance: everything paid and not refunded less everything invoiced (plus is advance, minus is debt).</summary>
    private static long Balance(JsonObject fam, List<JsonObject> ledger) =>
        Pays(fam, ledger).Sum(p => Refundable(p, ledger)) - Invoices(fam).Where(i => (bool?)i["void"] != true).Sum(i => (long?)i["amountMinor"] ?? 0);

    private static JsonObject View(JsonObject fam, List<JsonObject> ledger, string? searched)
    {
        var today = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd");
        var balance = Balance(fam, ledger);
        var matched = searched is null ? null : Invoices(fam).FirstOrDefault(i => (string?)i["number"] == searched);
        string Status(JsonObject i) => (bool?)i["void"] == true ? "void" : ((long?)i["amountMinor"] ?? 0) - PaidOn(i, fam, ledger) <= 0 ? "paid" : "open";
        return new JsonObject
        {
            ["id"] = (string?)fam["accountId"], ["label"] = (string?)fam["label"], ["balanceMinor"] = balance,
            ["debtOverLimit"] = (long?)fam["debtLimitMinor"] is { } limit && -balance > limit,
            ["invoices"] = new JsonArray(Invoices(fam).Where(i => Status(i) == "open").Select(i =>
            {
                var remaining = ((long?)i["amountMinor"] ?? 0) - PaidOn(i, fam, ledger);
                return (JsonNode)new JsonObject
                {
                    ["id"] = (string?)i["id"], ["ref"] = (string?)i["ref"] ?? (string?)i["id"], ["number"] = (string?)i["number"],
                    ["period"] = (string?)i["period"], ["kind"] = (string?)i["kind"] ?? "invoice", ["remainingMinor"] = remaining,
                    ["overdue"] = string.CompareOrdinal((string?)i["dueDate"] ?? "9999", today) < 0,
                };
            }).ToArray()),
            ["payments"] = new JsonArray(Pays(fam, ledger).Where(p => Refundable(p, ledger) > 0).Reverse().Select(p => (JsonNode)new JsonObject
            {
                ["entryId"] = (string?)p["entryId"],
                ["invoiceNumber"] = Invoices(fam).FirstOrDefault(i => ((string?)i["ref"] ?? (string?)i["id"]) == (string?)p["invoiceRef"])?["number"]?.DeepClone(),
                ["amountMinor"] = (long?)p["amountMinor"], ["refundableMinor"] = Refundable(p, ledger), ["at"] = (string?)p["at"],
                ["method"] = ((long?)p["cardMinor"] ?? 0) > 0 ? ((long?)p["cashMinor"] ?? 0) > 0 ? "split" : "card" : "cash",
            }).ToArray()),
            ["matchedInvoiceId"] = (string?)matched?["id"], ["matchedStatus"] = matched is null ? null : Status(matched),
        };
    }
}
