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

    /// <summary>Товары из стоп-листа точки отмечены <see cref="CdnMenuItem.Stoplist"/>; без стоп-листа (или без связи и его копии)
    /// — меню как есть.</summary>
    private async Task<CdnMenu> WithStopsAsync(CdnMenu menu, string owner, string locationId, CancellationToken ct)
    {
        string? stops;
        try
        {
            stops = await _storage.DownloadTextAsync((await _sessions.BrandAsync(ct)).DataBucket, Catalog.PosItemStop.PathOf(owner, locationId), ct);
        }
        catch (Exception e) when (StorageErrors.IsNotFound(e) || CopyingStorage.IsUnreachable(e) && !ct.IsCancellationRequested)
        {
            return menu;
        }
        var stopped = Catalog.PosItemStop.StoppedNow(stops, DateTimeOffset.UtcNow);
        if (stopped.Count == 0) return menu;
        CdnMenuItem Mark(CdnMenuItem i) => stopped.Contains(i.Id) ? i with { Stoplist = true } : i;
        return menu with
        {
            Items = menu.Items.Select(Mark).ToList(),
            Categories = menu.Categories.Select(c => c with { Items = c.Items.Select(Mark).ToList() }).ToList(),
        };
    }

    /// <summary>Товары вне текущего периода меню (по часам кассы — она стоит в точке) отмечены
    /// <see cref="CdnMenuItem.OffPeriod"/>; без файла периодов (или без связи и его копии) — меню как есть.</summary>
    private async Task<CdnMenu> WithPeriodAsync(CdnMenu menu, string owner, string locationId, CancellationToken ct)
    {
        string json;
        try
        {
            json = await _storage.DownloadTextAsync((await _sessions.BrandAsync(ct)).DataBucket, Catalog.PosMenuPeriod.PathOf(owner, locationId), ct);
        }
        catch (Exception e) when (StorageErrors.IsNotFound(e) || CopyingStorage.IsUnreachable(e) && !ct.IsCancellationRequested)
        {
            return menu;
        }
        var file = Catalog.PosMenuPeriod.Parse(json);
        var now = DateTimeOffset.UtcNow;
        if (file.Periods.Count == 0) return menu;
        // Меню верно до ближайшей смены периода (ручной смены или по расписанию) — тогда касса его перечитает.
        var until = Catalog.PosMenuPeriod.ActiveOverride(file, now)?.Until ?? Catalog.PosMenuPeriod.NextSwitch(file.Periods, now, null);
        return Catalog.PosMenuPeriod.MarkOffPeriod(menu, Catalog.PosMenuPeriod.CurrentId(file, now, null)) with { FreshUntil = until };
    }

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
        return (await WithPeriodAsync(await WithStopsAsync(menu, owner, locationId, ct), owner, locationId, ct), null);
    }
}

/// <summary>Меню для контроллера заказа из <see cref="MenuRepository"/>.</summary>
public sealed class MenuRepositorySource(MenuRepository repository) : Controller.IMenuSource
{
    public async Task<CdnMenu> LoadAsync(string locationId, CancellationToken ct) =>
        (await repository.ReadAsync(locationId, ct)).Menu;
}
