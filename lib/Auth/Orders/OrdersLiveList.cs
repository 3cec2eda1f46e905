using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using Garvora.Core.Support;

namespace Garvora.Auth.Orders;

/// <summary>Адрес API и id-токен текущего входа для списка заказов.</summary>
public sealed class SessionOrdersListAuth(SessionManager sessions)
{
    public async Task<string> ApiBaseAsync(CancellationToken ct) => (await sessions.BrandAsync(ct)).ApiBase.TrimEnd('/');

    public Task<string?> IdTokenAsync(CancellationToken ct) => sessions.CurrentIdTokenAsync(ct);
}

/// <summary>
/// Последний полученный список заказов на диске (в кэше аккаунта): показывается сразу, пока идёт свежий запрос
/// (stale-while-revalidate), и когда облако не отвечает.
/// </summary>
public sealed class SwrOrdersStore(AuthCache cache)
{
    private string PathOf() => Path.Combine(cache.Root, "orders-aggregate.json");

    public void Save(string text)
    {
        var path = PathOf();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", text);
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>Сохранённый список и его возраст; null — ничего не сохранено.</summary>
    public (string Text, TimeSpan Age)? Peek()
    {
        var path = PathOf();
        if (!File.Exists(path)) return null;
        try
        {
            return (File.ReadAllText(path), DateTime.UtcNow - File.GetLastWriteTimeUtc(path));
        }
        catch (IOException)
        {
            return null;
        }
    }
}

/// <summary>
/// Список заказов аккаунта ({ApiBase}/orders/aggregate): свежий ответ облака кладётся в <see cref="SwrOrdersStore"/>;
/// облако не ответило — список читается напрямую из бакета (<c>direct</c>), а нет и его — ошибка облака.
/// </summary>
public sealed class OrdersLiveList(
    SessionOrdersListAuth auth,
    SwrOrdersStore store,
    Func<CancellationToken, Task<string>> direct,
    HttpClient http,
    ICoreLog log)
{
    public async Task<string> FetchAggregateTextAsync(CancellationToken ct)
    {
        string text;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, await auth.ApiBaseAsync(ct) + "/orders/aggregate");
            if (await auth.IdTokenAsync(ct) is { } token)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var res = await http.SendAsync(request, ct);
            res.EnsureSuccessStatusCode();
            text = await res.Content.ReadAsStringAsync(ct);
            // Ответ, который не разбирается, не должен затереть сохранённый список.
            _ = JsonNode.Parse(text) as JsonObject ?? throw new InvalidDataException("список заказов: не объект");
        }
        catch (Exception e) when (e is HttpRequestException or InvalidDataException or System.Text.Json.JsonException
                                   || e is TaskCanceledException && !ct.IsCancellationRequested)
        {
            log.Warn("orders", "список заказов облака не получен, читаем бакет", e);
            text = await direct(ct);
        }
        store.Save(text);
        return text;
    }

    /// <summary>
    /// Личные данные гостя заказа (поле customer: имя, телефон, адрес) прямо из облака, мимо сохранённого списка:
    /// папка точки (orders/{точка}) и id заказа; заказа или гостя нет — null.
    /// </summary>
    public async Task<JsonObject?> FetchOrderPiiAsync(string folder, string orderId, CancellationToken ct)
    {
        var loc = folder.TrimEnd('/').Split('/')[^1];
        using var request = new HttpRequestMessage(HttpMethod.Get,
            await auth.ApiBaseAsync(ct) + "/orders?locationId=" + Uri.EscapeDataString(loc) + "&status=all");
        if (await auth.IdTokenAsync(ct) is { } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var res = await http.SendAsync(request, ct);
        res.EnsureSuccessStatusCode();
        var order = (JsonNode.Parse(await res.Content.ReadAsStringAsync(ct)) as JsonArray ?? []).OfType<JsonObject>()
            .FirstOrDefault(o => (string?)o["orderId"] == orderId);
        return order?["customer"]?.DeepClone() as JsonObject;
    }

    /// <summary>Последний сохранённый список с возрастом, без сети; null — его нет.</summary>
    public Task<(string Text, TimeSpan Age)?> PeekAggregateTextAgedAsync(CancellationToken ct) => Task.FromResult(store.Peek());
}
