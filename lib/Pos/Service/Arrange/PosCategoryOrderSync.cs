using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Auth.Storage;
using Garvora.Sync;

namespace Garvora.Pos.Service.Arrange;

/// <summary>Чем кончилась запись порядка категорий в файл точки.</summary>
public enum CategoryOrderSaveKind { Done, Conflict, NoFile, Denied, Local, Error }

/// <summary>Итог записи: вид и ревизия файла после неё (0 — не записан).</summary>
public sealed record CategoryOrderSave(CategoryOrderSaveKind Kind, long Rev = 0)
{
    public bool Done => Kind == CategoryOrderSaveKind.Done;
}

/// <summary>
/// Пишет порядок категорий в файл точки (блок "categoryOrder", ревизия "rev") в бакете данных и объявляет
/// другим кассам, что файл сменился.
/// </summary>
public sealed class PosCategoryOrderWriter(IS3Storing storage, Func<string> bucket,
    Func<JsonObject, CancellationToken, Task<bool>>? send)
{
    /// <summary>Накладывает правки на порядок файла и пишет его.</summary>
    public Task<CategoryOrderSave> WriteAsync(string path, string loc, IReadOnlyList<CategoryOrderChange> edits, CancellationToken ct) =>
        PosLocationFileGate.RunAsync(bucket(), path, () => WriteFileAsync(path, loc, edits, ct), ct);

    private async Task<CategoryOrderSave> WriteFileAsync(string path, string loc, IReadOnlyList<CategoryOrderChange> edits, CancellationToken ct)
    {
        JsonObject file;
        try
        {
            file = JsonNode.Parse(await storage.DownloadTextAsync(bucket(), path, ct)) as JsonObject ?? new();
        }
        catch (HttpRequestException e) when (StorageErrors.IsNotFound(e)) { return new(CategoryOrderSaveKind.NoFile); }
        catch (HttpRequestException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized)
        { return new(CategoryOrderSaveKind.Denied); }
        catch (HttpRequestException e) when (e.StatusCode is null) { return new(CategoryOrderSaveKind.Local); }

        var order = PosCategoryOrder.Read(file["categoryOrder"]);
        foreach (var change in edits)
        {
            order = change.Reset ? PosCategoryOrder.None : PosCategoryOrder.SetParent(order, change.Parent, change.Ids);
            if (change is { Reset: true, TileOrder: true }) file.Remove("tileOrder");
        }
        var rev = (file["rev"] is JsonValue v && v.TryGetValue(out long r) ? r : 0) + 1;
        file["categoryOrder"] = PosCategoryOrder.Write(order);
        file["rev"] = rev;
        try
        {
            await storage.PutBytesAsync(bucket(), path, Encoding.UTF8.GetBytes(file.ToJsonString()), ct);
        }
        catch (HttpRequestException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized)
        { return new(CategoryOrderSaveKind.Denied); }
        catch (HttpRequestException e) when (e.StatusCode is HttpStatusCode.PreconditionFailed)
        { return new(CategoryOrderSaveKind.Conflict); }
        catch (HttpRequestException e) when (e.StatusCode is null) { return new(CategoryOrderSaveKind.Local); }
        if (send is not null)
        {
            // Объявление — не часть записи: без него другие кассы увидят файл при следующем чтении.
            try
            {
                await send(new JsonObject
                {
                    ["type"] = "pos.settings.changed",
                    ["file"] = "pos-settings",
                    ["locationId"] = loc,
                    ["rev"] = rev,
                    ["sections"] = new JsonArray("categoryOrder"),
                }, ct);
            }
            catch (Exception e) when (e is HttpRequestException or IOException or InvalidOperationException) { }
        }
        return new(CategoryOrderSaveKind.Done, rev);
    }
}

/// <summary>Записывает накопленные правки точки из <see cref="PosCategoryOrderLocal"/> в её файл.</summary>
public sealed class PosCategoryOrderSync(PosCategoryOrderWriter writer, PosCategoryOrderLocal local)
{
    public async Task<CategoryOrderSave> FlushAsync(string path, string loc, CancellationToken ct)
    {
        var edits = local.Edits(loc);
        if (edits.Count == 0) return new(CategoryOrderSaveKind.Done);
        var save = await writer.WriteAsync(path, loc, edits, ct);
        // Записанные правки снимаются; пришедшие за время записи остаются до следующей.
        if (save.Done) local.Drop(loc, edits.Count);
        return save;
    }
}
