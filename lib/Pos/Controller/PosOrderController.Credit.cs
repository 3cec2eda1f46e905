using System.Text.Json.Nodes;
using Garvora.Pos.Money;

namespace Garvora.Pos.Controller;

/// <summary>Счёт гостя чека: журнал долгов точки в облаке.</summary>
public sealed partial class PosOrderController
{
    /// <summary>Счёт гостя по телефону (только цифры) в точке; без облака — null.</summary>
    public async Task<CustomerCredit?> LoadCustomerCreditAsync(string locationId, string phone, CancellationToken ct)
    {
        if (_services.Cloud is not { } cloud) return null;
        var rows = (await cloud.GetAsync("/rpc/debts-" + Uri.EscapeDataString(locationId), ct)) as JsonArray ?? [];
        var records = rows.OfType<JsonObject>().Select(r => r["body"] as JsonObject).OfType<JsonObject>()
            .Select(b => new DebtRecord((string?)b["phone"] ?? "", (string?)b["name"], (double?)b["amount"] ?? 0, (string?)b["orderId"]))
            .ToList();
        return CustomerCredit.Of(records, phone, DateTimeOffset.UtcNow);
    }
}
