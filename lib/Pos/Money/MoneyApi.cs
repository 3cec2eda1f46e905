using System.Text.Json.Nodes;
using Garvora.Core.Staff;

namespace Garvora.Pos.Money;

/// <summary>Запись в денежное API облака ({ApiBase}/…) от имени текущего входа: POST JSON, ответ — JSON или null.</summary>
public sealed class MoneyPost
{
    private readonly StaffApi _api;

    public MoneyPost(StaffApi api) => _api = api;

    public Task<JsonNode?> PostAsync(string path, JsonNode? body, CancellationToken ct) => _api.PostAsync(path, body, ct);
}

public static class MoneyApi
{
    public static MoneyPost Of(StaffApi api) => new(api);
}
