using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Auth.Storage;
using Garvora.Pos.Catalog;
using Garvora.Sync;

namespace Garvora.Pos.Service.QuickMenu;

/// <summary>
/// Чем кончилась запись быстрого меню: записано; правка отказала сама (вкладка полна, предел плиток); файл успел
/// смениться (ключ версии устарел); запись запрещена; нет сети; нет файла точки; прочий сбой.
/// </summary>
public enum QuickMenuSaveKind { Written, Refused, Stale, Denied, Offline, MenuFailed, Failed }

/// <summary>
/// Итог записи: вид, текст записанного файла, записанные разделы, новый ключ версии, постановка плитки (если
/// правка её делала) и причина отказа правки.
/// </summary>
public sealed record QuickMenuSave(QuickMenuSaveKind Kind, string? Text, IReadOnlyList<string>? Sections, string? Key,
    PosQuickTilePlacement? Placed, PosQuickTileSaveResult? Refused);

/// <summary>
/// Правка быстрого меню: новые вкладки и плитки (null — плитки прежние). Refused — правка отказала, файл не
/// пишется; Placed — постановка плитки, которую правка сделала.
/// </summary>
public sealed record QuickMenuEdit(IReadOnlyList<IReadOnlyList<string>> Tabs, IReadOnlyDictionary<string, PosQuickTile>? Tiles,
    PosQuickTileSaveResult? Refused = null, PosQuickTilePlacement? Placed = null);

/// <summary>
/// Пишет быстрое меню (блоки "quickMenu" и "quickTiles", ревизия "rev") в файл точки в бакете данных поверх той
/// версии, которую видела касса, и объявляет другим кассам, что файл сменился.
/// </summary>
public sealed class PosQuickMenuWriter(IS3Storing storage, Func<string> bucket,
    Func<JsonObject, CancellationToken, Task<bool>>? send, Action<string, long>? applied, Action<Exception>? announceFailed,
    Func<CancellationToken, Task<string?>>? ownerOf)
{
    private static readonly IReadOnlyList<string> Sections = ["quickMenu", "quickTiles"];

    /// <summary>
    /// Правит быстрое меню точки <paramref name="loc"/>: читает файл, отдаёт его вкладки и плитки правке и пишет
    /// итог, если файл всё ещё той версии <paramref name="key"/>, что видела касса.
    /// </summary>
    public async Task<QuickMenuSave> SaveAsync(string key, string loc,
        Func<IReadOnlyList<IReadOnlyList<string>>, IReadOnlyDictionary<string, PosQuickTile>, QuickMenuEdit> edit, CancellationToken ct)
    {
        StorageObject? found;
        JsonObject file;
        try
        {
            found = await FindAsync(key, loc, ct);
            if (found is null) return Result(QuickMenuSaveKind.MenuFailed);
            if (found.ETag.Trim('"') != key) return Result(QuickMenuSaveKind.Stale);
            file = JsonNode.Parse(await storage.DownloadTextAsync(bucket(), found.Key, ct)) as JsonObject ?? new();
        }
        catch (HttpRequestException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized)
        { return Result(QuickMenuSaveKind.Denied); }
        catch (HttpRequestException e) when (e.StatusCode is null) { return Result(QuickMenuSaveKind.Offline); }
        catch (Exception e) when (e is HttpRequestException or System.Text.Json.JsonException) { return Result(QuickMenuSaveKind.MenuFailed); }

        var change = edit(PosQuickTiles.ReadTabs(file["quickMenu"]), PosQuickTiles.Read(file["quickTiles"]));
        if (change.Refused is { } refused)
            return new QuickMenuSave(QuickMenuSaveKind.Refused, null, null, null, change.Placed, refused);
        var rev = (file["rev"] is JsonValue v && v.TryGetValue(out long r) ? r : 0) + 1;
        file["quickMenu"] = PosQuickTiles.WriteTabs(change.Tabs);
        if (change.Tiles is { } tiles) file["quickTiles"] = PosQuickTiles.Write(tiles);
        file["rev"] = rev;
        var text = file.ToJsonString();
        string? etag;
        try
        {
            // Запись условная: файл, сменившийся после чтения, не затирается.
            if ((await storage.ListAsync(bucket(), found.Key, ct)).FirstOrDefault(o => o.Key == found.Key) is { } now
                && now.ETag.Trim('"') != key)
                return Result(QuickMenuSaveKind.Stale);
            etag = (await storage.PutBytesAsync(bucket(), found.Key, Encoding.UTF8.GetBytes(text), ct))?.Trim('"');
        }
        catch (HttpRequestException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized)
        { return Result(QuickMenuSaveKind.Denied); }
        catch (HttpRequestException e) when (e.StatusCode is HttpStatusCode.PreconditionFailed)
        { return Result(QuickMenuSaveKind.Stale); }
        catch (HttpRequestException e) when (e.StatusCode is null) { return Result(QuickMenuSaveKind.Offline); }
        catch (HttpRequestException) { return Result(QuickMenuSaveKind.Failed); }
        applied?.Invoke(loc, rev);
        if (send is not null)
        {
            // Объявление — не часть записи: без него другие кассы увидят меню при следующем чтении файла.
            try
            {
                await send(new JsonObject
                {
                    ["type"] = "pos.settings.changed",
                    ["file"] = "pos-settings",
                    ["locationId"] = loc,
                    ["rev"] = rev,
                    ["sections"] = new JsonArray(Sections.Select(s => (JsonNode)s).ToArray()),
                }, ct);
            }
            catch (Exception e) when (e is HttpRequestException or IOException or InvalidOperationException) { announceFailed?.Invoke(e); }
        }
        return new QuickMenuSave(QuickMenuSaveKind.Written, text, Sections, etag, change.Placed, null);
    }

    private static QuickMenuSave Result(QuickMenuSaveKind kind) => new(kind, null, null, null, null, null);

    /// <summary>
    /// Файл точки в бакете: по владельцу, если он известен; иначе среди файлов точек (users/*/locations/{loc}/) —
    /// тот, чья версия совпадает с ключом, или единственный.
    /// </summary>
    private async Task<StorageObject?> FindAsync(string key, string loc, CancellationToken ct)
    {
        if (ownerOf is not null)
        {
            if (await ownerOf(ct) is not { Length: > 0 } owner) return null;
            var path = PosViewSettingsRepository.LocationPath(owner, loc);
            return (await storage.ListAsync(bucket(), path, ct)).FirstOrDefault(o => o.Key == path);
        }
        var suffix = "/locations/" + loc + "/pos-settings.json";
        var files = (await storage.ListAsync(bucket(), "users/", ct)).Where(o => o.Key.EndsWith(suffix, StringComparison.Ordinal)).ToList();
        return files.FirstOrDefault(o => o.ETag.Trim('"') == key) ?? (files.Count == 1 ? files[0] : null);
    }
}
