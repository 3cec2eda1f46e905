using Garvora.Auth;
using Garvora.Auth.Storage;
using Garvora.Sync;
using Garvora.Orders.Hall;

namespace Garvora.Pos.Data;

/// <summary>
/// Меню точки из бакета данных владельца (users/{owner}/locations/{loc}/menu.json). Каждое прочитанное меню
/// кладётся в кэш входа; без сети отдаётся копия из кэша с временем, когда её взяли.
/// </summary>
public sealed class MenuRepository
{
    private readonly IS3Storing _storage;
    private readonly SessionManager _sessions;
    private readonly AuthCache _cache;

    public MenuRepository(IS3Storing storage, SessionManager sessions, AuthCache cache)
    {
        _storage = storage;
        _sessions = sessions;
        _cache = cache;
    }

    public static string PathOf(string ownerId, string locationId) => $"users/{ownerId}/locations/{locationId}/menu.json";

    /// <summary>Меню и время копии из кэша (мс Unix; null — меню прочитано из облака).</summary>
    public async Task<(CdnMenu Menu, long? CachedAtMs)> ReadAsync(string locationId, CancellationToken ct)
    {
        var owner = await _sessions.CurrentOwnerIdAsync(ct) ?? throw new InvalidOperationException("нет входа");
        var file = Path.Combine(_cache.Root, "menu", locationId + ".json");
        string json;
        try
        {
            var brand = await _sessions.BrandAsync(ct);
            json = await _storage.DownloadTextAsync(brand.DataBucket, PathOf(owner, locationId), ct);
        }
        catch (HttpRequestException e) when (!StorageErrors.IsNotFound(e) && File.Exists(file))
        {
            return (CdnMenu.Parse(await File.ReadAllTextAsync(file, ct)),
                new DateTimeOffset(File.GetLastWriteTimeUtc(file)).ToUnixTimeMilliseconds());
        }
        var menu = CdnMenu.Parse(json);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        await File.WriteAllTextAsync(file, json, ct);
        return (menu, null);
    }
}

/// <summary>Меню для контроллера заказа из <see cref="MenuRepository"/>.</summary>
public sealed class MenuRepositorySource(MenuRepository repository) : Controller.IMenuSource
{
    public async Task<CdnMenu> LoadAsync(string locationId, CancellationToken ct) =>
        (await repository.ReadAsync(locationId, ct)).Menu;
}
