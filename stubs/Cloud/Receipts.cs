// Stand-in for the Garvora cloud's receipt registry ({ApiBase}/receipts): a till records a sale or asks for a refund
// of a stored sale. Receipts are numbered per location and kept in one SQLite file per location, which is also put
// into the "db.receipts.example" bucket (users/{owner}/receipts/{location}.db) for the tills to read. A refund is
// checked against what is left of the sale (409 when it asks for more); the same receipt or refund id asked again
// answers the stored one and writes nothing. A refund to store credit ("giftcard") gets a credit code, a card of the
// "giftcards" rpc journal holding the refunded amount; a loyalty claim puts the guest's phone on a sale once; a refund
// without a receipt is stored with its own lines. An order stored as paid gets its sale receipt here (once); a tip
// added to it after payment goes onto that receipt.
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Garvora.CloudStub;

internal static class ReceiptRoutes
{
    private const string Bucket = "db.receipts.example";
    private static readonly object Gate = new();

    public static void Map(WebApplication app, Buckets buckets, Accounts accounts, RpcStore rpc, string dir)
    {
        // An order that became paid gets its sale receipt: lines, totals and payments as the tills stored them.
        buckets.Written += (bucket, key, _) =>
        {
            if (bucket != "garvora-orders" || !key.StartsWith("orders/", StringComparison.Ordinal) || buckets.PathOf(bucket, key) is not { } path
                || !File.Exists(path) || JsonNode.Parse(File.ReadAllText(path)) is not JsonObject order
                || (string?)order["status"] != "paid" || (string?)order["locationId"] is not { Length: > 0 } loc)
                return;
            lock (Gate)
                Write(buckets, accounts, dir, loc, db => SaleOf(db, loc, order, accounts));
        };
        app.MapPost("/api/receipts", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject body) return Results.BadRequest();
            lock (Gate)
            {
                return (string?)body["op"] switch
                {
                    "record" when body["receipt"] is JsonObject r && (string?)r["locationId"] is { Length: > 0 } loc =>
                        Write(buckets, accounts, dir, loc, db => Record(db, loc, (JsonObject)r.DeepClone(), staff)),
                    "refund" when (string?)body["locationId"] is { Length: > 0 } loc =>
                        Write(buckets, accounts, dir, loc, db => Refund(db, loc, body, staff, rpc)),
                    "refund-free" when (string?)body["locationId"] is { Length: > 0 } loc =>
                        Write(buckets, accounts, dir, loc, db => FreeRefund(db, loc, body, staff)),
                    "loyalty-claim" when (string?)body["locationId"] is { Length: > 0 } loc =>
                        Write(buckets, accounts, dir, loc, db => Claim(db, body)),
                    _ => Results.BadRequest(),
                };
            }
        });
    }

    private static IResult Write(Buckets buckets, Accounts accounts, string dir, string loc, Func<SqliteConnection, IResult> change)
    {
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, string.Concat(loc.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_')) + ".db");
        IResult result;
        using (var db = new SqliteConnection($"Data Source={file};Pooling=False"))
        {
            db.Open();
            Exec(db, "CREATE TABLE IF NOT EXISTS receipts (id TEXT PRIMARY KEY, location_id TEXT NOT NULL, number INTEGER NOT NULL, issued_at TEXT NOT NULL, body TEXT NOT NULL)");
            result = change(db);
        }
        buckets.Put(Bucket, $"users/{accounts.OwnerId}/receipts/{loc}.db", File.ReadAllBytes(file));
        return result;
    }

    private static IResult Record(SqliteConnection db, string loc, JsonObject receipt, Staff staff)
    {
        var id = (string?)receipt["id"] is { Length: > 0 } given ? given : Guid.NewGuid().ToString("N");
        if (Find(db, id) is { } known) return Results.Text(known.ToJsonString(), "application/json");
        receipt["id"] = id;
        receipt["type"] = "sale";
        if ((string?)receipt["cashier"]?["name"] is null) receipt["cashier"] = new JsonObject { ["sub"] = staff.Id, ["name"] = staff.Name };
        return Results.Text(Insert(db, loc, receipt).ToJsonString(), "application/json");
    }

    /// <summary>Refund of the given lines (or of all that is left when "full"), each no more than is left of it.</summary>
    private static IResult Refund(SqliteConnection db, string loc, JsonObject body, Staff staff, RpcStore rpc)
    {
        var id = (string?)body["refundId"] is { Length: > 0 } given ? given : Guid.NewGuid().ToString("N");
        if (Find(db, id) is { } known) return Results.Text(known.ToJsonString(), "application/json");
        if ((string?)body["saleId"] is not { } saleId || Find(db, saleId) is not { } sale || (string?)sale["type"] != "sale")
            return Results.NotFound();
        var left = new Dictionary<int, double>();
        foreach (var item in sale["items"]!.AsArray().OfType<JsonObject>())
            left[(int)item["idx"]!] = (double)item["qty"]!;
        foreach (var refund in All(db).Where(r => (string?)r["originalReceiptId"] == saleId))
        foreach (var item in refund["items"]!.AsArray().OfType<JsonObject>())
            left[(int)item["idx"]!] -= Math.Abs((double)item["qty"]!);
        var asked = body["items"] is JsonArray lines
            ? lines.OfType<JsonObject>().ToDictionary(l => (int)l["idx"]!, l => (double)l["qty"]!)
            : [];
        if (asked.Count == 0 || asked.Any(kv => !left.TryGetValue(kv.Key, out var rest) || kv.Value > rest + 1e-9))
            return Results.Conflict(new JsonObject { ["error"] = "exceeds" });
        var items = new JsonArray();
        double total = 0;
        foreach (var item in sale["items"]!.AsArray().OfType<JsonObject>())
        {
            if (!asked.TryGetValue((int)item["idx"]!, out var qty) || qty <= 0) continue;
            var line = Math.Round(-qty * (double)item["unitPrice"]!, 2);
            total += line;
            var back = (JsonObject)item.DeepClone();
            back["qty"] = qty;
            back["lineTotal"] = line;
            items.Add(back);
        }
        // A refund to store credit gets a credit code: a card in the gift-card journal holding what was refunded.
        var credit = (string?)body["payMethod"] == "giftcard" ? Convert.ToHexString(Guid.NewGuid().ToByteArray())[..10] : null;
        if (credit is not null)
            rpc.Append("giftcards", new JsonObject
            {
                ["code"] = credit, ["cardId"] = "gc-" + id[..Math.Min(12, id.Length)], ["last4"] = credit[^4..],
                ["amountMinor"] = (long)Math.Round(-total * 100), ["expiresAt"] = DateTimeOffset.UtcNow.AddYears(1).ToString("O"),
                ["locationId"] = loc, ["opId"] = id, ["credit"] = true,
            }, staff);
        return Results.Text(Insert(db, loc, new JsonObject
        {
            ["id"] = id,
            ["type"] = "refund",
            ["locationId"] = loc,
            ["shiftId"] = body["shiftId"]?.DeepClone(),
            ["orderId"] = sale["orderId"]?.DeepClone(),
            ["originalReceiptId"] = saleId,
            ["cashier"] = new JsonObject { ["sub"] = staff.Id, ["name"] = staff.Name },
            ["audit"] = body["audit"]?.DeepClone(),
            ["items"] = items,
            ["subtotal"] = Math.Round(total, 2),
            ["total"] = Math.Round(total, 2),
            ["currency"] = sale["currency"]?.DeepClone(),
            ["payMethod"] = body["payMethod"]?.DeepClone(),
            ["reason"] = body["reason"]?.DeepClone(),
            ["restock"] = body["restock"]?.DeepClone(),
            // An e-mail given with a credit code counts as sent.
            ["creditCode"] = credit,
            ["creditEmailed"] = (string?)body["payMethod"] == "giftcard" && ((string?)body["creditEmail"])?.Contains('@') == true,
        }).ToJsonString(), "application/json");
    }

    /// <summary>A refund without a receipt: its own lines (no sale behind it), each with a quantity and price above zero.</summary>
    private static IResult FreeRefund(SqliteConnection db, string loc, JsonObject body, Staff staff)
    {
        var id = (string?)body["refundId"] is { Length: > 0 } given ? given : Guid.NewGuid().ToString("N");
        if (Find(db, id) is { } known) return Results.Text(known.ToJsonString(), "application/json");
        var lines = (body["items"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        if (lines.Count == 0 || lines.Any(l => ((double?)l["qty"] ?? 0) <= 0 || ((double?)l["unitPrice"] ?? 0) <= 0))
            return Results.BadRequest();
        var items = new JsonArray();
        double total = 0;
        for (var i = 0; i < lines.Count; i++)
        {
            var line = Math.Round(-(double)lines[i]["qty"]! * (double)lines[i]["unitPrice"]!, 2);
            total += line;
            var item = (JsonObject)lines[i].DeepClone();
            item["idx"] = i;
            item["lineTotal"] = line;
            items.Add(item);
        }
        return Results.Text(Insert(db, loc, new JsonObject
        {
            ["id"] = id,
            ["type"] = "refund",
            ["shiftId"] = body["shiftId"]?.DeepClone(),
            ["cashier"] = new JsonObject { ["sub"] = staff.Id, ["name"] = staff.Name },
            ["audit"] = body["audit"]?.DeepClone(),
            ["items"] = items,
            ["subtotal"] = Math.Round(total, 2),
            ["total"] = Math.Round(total, 2),
            ["currency"] = body["currency"]?.DeepClone(),
            ["payMethod"] = body["payMethod"]?.DeepClone(),
            ["reason"] = body["reason"]?.DeepClone(),
            ["restock"] = body["restock"]?.DeepClone(),
        }).ToJsonString(), "application/json");
    }

    /// <summary>The sale receipt of a paid order (once per order): its lines, discount, total and how it was paid.</summary>
    private static IResult SaleOf(SqliteConnection db, string loc, JsonObject order, Accounts accounts)
    {
        var orderId = (string?)order["orderId"] ?? "";
        var payments = (order["payments"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        var tips = Math.Round(payments.Sum(p => (double?)p["tip"] ?? 0), 2);
        if (All(db).FirstOrDefault(r => (string?)r["type"] == "sale" && (string?)r["orderId"] == orderId) is { } sold)
        {
            // A tip added after payment goes onto the order's sale receipt: its tip and what was paid with it.
            var added = Math.Round(tips - ((double?)sold["tip"] ?? 0), 2);
            if (added <= 0) return Results.Ok();
            sold["tip"] = tips;
            sold["total"] = Math.Round(((double?)sold["total"] ?? 0) + added, 2);
            using var update = db.CreateCommand();
            update.CommandText = "UPDATE receipts SET body = $body WHERE id = $id";
            update.Parameters.AddWithValue("$body", sold.ToJsonString());
            update.Parameters.AddWithValue("$id", (string)sold["id"]!);
            update.ExecuteNonQuery();
            return Results.Ok();
        }
        var all = (order["lines"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        // A combo's parts ride on as lines of their own for the kitchen ("{combo's lineId}:{slot}", no price); the
        // receipt has them under the combo (its options), not again as items. A cancelled line is not sold.
        var lines = all.Where(l => (string?)l["workflowStatus"] is not ("cancelled" or "rejected")
            && !all.Any(c => ((string?)l["lineId"])?.StartsWith((string?)c["lineId"] + ":", StringComparison.Ordinal) == true)).ToList();
        var items = new JsonArray();
        for (var i = 0; i < lines.Count; i++)
        {
            var qty = (double?)lines[i]["quantity"] ?? 1;
            var total = (double?)lines[i]["lineTotal"] ?? qty * ((double?)lines[i]["itemPrice"] ?? 0);
            items.Add(new JsonObject
            {
                ["idx"] = i,
                ["itemId"] = lines[i]["itemId"]?.DeepClone(),
                ["name"] = lines[i]["name"]?.DeepClone(),
                ["options"] = lines[i]["options"] is JsonArray o && o.Count > 0 ? string.Join(", ", o.Select(n => (string?)n)) : null,
                ["qty"] = qty,
                ["unitPrice"] = qty > 0 ? Math.Round(total / qty, 2) : total,
                ["lineTotal"] = total,
            });
        }
        var subtotal = Math.Round(lines.Sum(l => (double?)l["lineTotal"] ?? 0), 2);
        var checkDiscount = (double?)order["discountAmount"] ?? 0;
        var method = payments.Select(p => (string?)p["method"]).FirstOrDefault(m => m is not null) ?? "cash";
        var staff = accounts.Staff.FirstOrDefault(s => s.Id == (string?)payments.LastOrDefault()?["staff"]);
        Insert(db, loc, new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString("N"),
            ["type"] = "sale",
            ["orderId"] = orderId,
            ["orderNumber"] = order["orderNumber"]?.ToString(),
            ["shiftId"] = payments.Select(p => (string?)p["shiftId"]).LastOrDefault(x => x is not null),
            ["cashier"] = new JsonObject { ["sub"] = staff?.Id, ["name"] = staff?.Name },
            ["tableLabel"] = order["tableName"]?.DeepClone() ?? order["tableCode"]?.DeepClone(),
            ["items"] = items,
            ["subtotal"] = subtotal,
            // The check discount and a cash discount the payments took (their discount less the rounding folded into it).
            ["discount"] = Math.Round(checkDiscount + payments.Sum(p => ((double?)p["discount"] ?? 0) + ((double?)p["rounding"] ?? 0)), 2),
            ["serviceFee"] = OrderRoutes.ServiceFee(order, subtotal - checkDiscount),
            ["deliveryFee"] = (double?)order["delivery"]?["fee"] ?? 0,
            // What the guest paid, as on the fiscal receipt: the bill after a cash discount or rounding, tips and a donation on top.
            ["tip"] = tips,
            ["donation"] = Math.Round(payments.Sum(p => (double?)p["donation"] ?? 0), 2),
            ["rounding"] = Math.Round(payments.Sum(p => (double?)p["rounding"] ?? 0), 2),
            ["total"] = payments.Count > 0 ? Math.Round(payments.Sum(p => (double?)p["amount"] ?? 0), 2) : (double?)order["totalAmount"] ?? 0,
            ["currency"] = order["currency"]?.DeepClone(),
            ["payMethod"] = method is "cash" or "card" or "giftcard" ? method : "externalOnline",
        });
        return Results.Ok();
    }

    /// <summary>Loyalty points of a sale go to the guest's phone, once.</summary>
    private static IResult Claim(SqliteConnection db, JsonObject body)
    {
        if ((string?)body["receiptId"] is not { } id || Find(db, id) is not { } sale || (string?)sale["type"] != "sale")
            return Results.NotFound();
        if (sale["loyaltyPhone"] is not null) return Results.Conflict(new JsonObject { ["error"] = "claimed" });
        sale["loyaltyPhone"] = body["phone"]?.DeepClone();
        using var update = db.CreateCommand();
        update.CommandText = "UPDATE receipts SET body = $body WHERE id = $id";
        update.Parameters.AddWithValue("$body", sale.ToJsonString());
        update.Parameters.AddWithValue("$id", id);
        update.ExecuteNonQuery();
        return Results.Text(sale.ToJsonString(), "application/json");
    }

    private static JsonObject Insert(SqliteConnection db, string loc, JsonObject receipt)
    {
        using var next = db.CreateCommand();
        next.CommandText = "SELECT COALESCE(MAX(number), 0) + 1 FROM receipts WHERE location_id = $loc";
        next.Parameters.AddWithValue("$loc", loc);
        receipt["number"] = Convert.ToInt32(next.ExecuteScalar(), CultureInfo.InvariantCulture);
        receipt["locationId"] = loc;
        receipt["issuedAt"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        using var insert = db.CreateCommand();
        insert.CommandText = "INSERT INTO receipts (id, location_id, number, issued_at, body) VALUES ($id, $loc, $n, $at, $body)";
        insert.Parameters.AddWithValue("$id", (string)receipt["id"]!);
        insert.Parameters.AddWithValue("$loc", loc);
        insert.Parameters.AddWithValue("$n", (int)receipt["number"]!);
        insert.Parameters.AddWithValue("$at", (string)receipt["issuedAt"]!);
        insert.Parameters.AddWithValue("$body", receipt.ToJsonString());
        insert.ExecuteNonQuery();
        return receipt;
    }

    private static JsonObject? Find(SqliteConnection db, string id)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT body FROM receipts WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        return cmd.ExecuteScalar() is string body ? JsonNode.Parse(body)!.AsObject() : null;
    }

    private static List<JsonObject> All(SqliteConnection db)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT body FROM receipts";
        using var reader = cmd.ExecuteReader();
        var list = new List<JsonObject>();
        while (reader.Read()) list.Add(JsonNode.Parse(reader.GetString(0))!.AsObject());
        return list;
    }

    private static void Exec(SqliteConnection db, string sql)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}
