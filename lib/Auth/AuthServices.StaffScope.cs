using System.Text.Json.Nodes;

namespace Garvora.Auth;

public sealed partial class AuthServices
{
    /// <summary>
    /// Точки, назначенные вошедшему сотруднику (поле locations его записи в users/{владелец}/staff.json); null —
    /// ему открыты все точки владельца (владелец, управляющий, запись без списка или справочника нет).
    /// </summary>
    /// <remarks>Справочник читается через <paramref name="storage"/> (у кассы — с машинной копией: без облака точки назначены по копии).</remarks>
    public async Task<IReadOnlyList<string>?> StaffScope(Garvora.Sync.IS3Storing storage, CancellationToken ct)
    {
        if (Sessions.Tokens.Current is not { } t || t.Role is "owner" or "manager") return null;
        string text;
        try
        {
            text = await storage.DownloadTextAsync(Sessions.Brand.DataBucket, $"users/{t.OwnerId}/staff.json", ct);
        }
        catch (HttpRequestException e) when (Garvora.Auth.Storage.StorageErrors.IsNotFound(e))
        {
            return null;
        }
        var entry = (JsonNode.Parse(text)?["staff"] as JsonArray ?? []).OfType<JsonObject>()
            .FirstOrDefault(s => (string?)s["id"] == t.StaffId);
        return entry?["locations"] is JsonArray list ? list.Select(n => (string?)n ?? "").Where(s => s.Length > 0).ToList() : null;
    }
}
