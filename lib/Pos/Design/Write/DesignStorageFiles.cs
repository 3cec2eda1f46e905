/*
 * Adapts the S3-style store to the design-file interface, using each object's etag with its quotes
 * stripped as the version key. ReadAsync returns null when no object has the exact path.
 * WriteAsync given a key first compares it with the current etag and returns Stale without
 * writing; with a null key it writes unchecked.
 */
using System.Net;
using System.Text;
using Garvora.Sync;

namespace Garvora.Pos.Design.Write;

/// <summary>
/// Файлы настройки в корзине данных бренда. Ключ версии — etag объекта из списка корзины; запись
/// с ключом сначала сверяет его с текущим etag и не пишет поверх чужого изменения.
/// </summary>
public sealed class DesignStorageFiles : IPosDesignFiles
{
    private readonly IS3Storing _storage;
    private readonly Func<string> _bucket;

    public DesignStorageFiles(IS3Storing storage, Func<string> bucket)
    {
        _storage = storage;
        _bucket = bucket;
    }

    /// <summary>
    /// A prefix listing can return longer keys, so only the exact path counts; trimming quotes
    /// makes this match the trimmed etag returned after a put.
    /// </summary>
    private async Task<string?> ETagAsync(string path, CancellationToken ct) =>
        (await _storage.ListAsync(_bucket(), path, ct)).FirstOrDefault(o => o.Key == path)?.ETag.Trim('"');

    public async Task<PosDesignFileText?> ReadAsync(string path, CancellationToken ct)
    {
        if (await ETagAsync(path, ct) is not { } etag) return null;
        return new PosDesignFileText(await _storage.DownloadTextAsync(_bucket(), path, ct), etag);
    }

    public async Task<PosDesignPut> WriteAsync(string path, string text, string? ifKey, CancellationToken ct)
    {
        try
        {
            if (ifKey is not null && await ETagAsync(path, ct) is { } now && now != ifKey) return new PosDesignPut(PosDesignPutResult.Stale);
            var etag = await _storage.PutBytesAsync(_bucket(), path, Encoding.UTF8.GetBytes(text), ct);
            return new PosDesignPut(PosDesignPutResult.Written, etag?.Trim('"'));
        }
        catch (HttpRequestException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized)
        {
            // Only 401 and 403 become Forbidden; other request failures reach the caller.
            return new PosDesignPut(PosDesignPutResult.Forbidden);
        }
    }
}
