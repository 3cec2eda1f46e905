using System.Net;
using Garvora.Auth.Storage;

namespace Garvora.Sync;

/// <summary>Откуда ответ чтения: облако сейчас, машинная копия, объекта нет, или ни облака, ни копии.</summary>
public enum CopyState
{
    Fresh,
    Copy,
    Missing,
    Unavailable,
}

/// <summary>Прочитанное значение с тем, откуда оно; Value null — прочесть не вышло (см. Error).</summary>
public sealed record CopyRead<T>(T? Value, CopyState State, Exception? Error, long? CopiedAt);

/// <summary>
/// Хранилище бакетов поверх облака с машинной копией: прочитанное из облака копируется, записанное —
/// тоже; когда облако не отвечает (сеть, 5xx), чтение берётся из копии. Отсутствие объекта (404) копию
/// снимает и уходит вызывающему как есть.
/// </summary>
public sealed class CopyingStorage(IS3Storing cloud, SessionLocalCopy copy) : IS3Storing
{
    /// <summary>Облако не ответило (а не отказало).</summary>
    internal static bool IsUnreachable(Exception e) =>
        e is HttpRequestException { StatusCode: null or >= HttpStatusCode.InternalServerError } or TaskCanceledException or IOException;

    /// <summary>Чтение с отметкой, откуда оно.</summary>
    public async Task<CopyRead<byte[]>> ReadAsync(string bucket, string key, CancellationToken ct)
    {
        try
        {
            var bytes = await cloud.GetBytesAsync(bucket, key, ct);
            copy.Save(bucket, key, bytes);
            return new CopyRead<byte[]>(bytes, CopyState.Fresh, null, null);
        }
        catch (Exception e) when (StorageErrors.IsNotFound(e))
        {
            copy.Remove(bucket, key);
            return new CopyRead<byte[]>(null, CopyState.Missing, e, null);
        }
        catch (Exception e) when (IsUnreachable(e) && !ct.IsCancellationRequested)
        {
            return copy.TryRead(bucket, key) is { } kept
                ? new CopyRead<byte[]>(kept.Bytes, CopyState.Copy, e, kept.SavedAt)
                : new CopyRead<byte[]>(null, CopyState.Unavailable, e, null);
        }
    }

    public async Task<byte[]> GetBytesAsync(string bucket, string key, CancellationToken ct = default)
    {
        var read = await ReadAsync(bucket, key, ct);
        return read.Value ?? throw read.Error!;
    }

    public async Task<string> DownloadTextAsync(string bucket, string key, CancellationToken ct = default)
        => System.Text.Encoding.UTF8.GetString(await GetBytesAsync(bucket, key, ct));

    public async Task<string?> PutBytesAsync(string bucket, string key, byte[] bytes, CancellationToken ct = default)
    {
        var etag = await cloud.PutBytesAsync(bucket, key, bytes, ct);
        copy.Save(bucket, key, bytes);
        return etag;
    }

    public Task<IReadOnlyList<StorageObject>> ListAsync(string bucket, string prefix, CancellationToken ct = default)
        => cloud.ListAsync(bucket, prefix, ct);

    public string? PeekText(string bucket, string key)
        => copy.TryRead(bucket, key) is { } kept ? System.Text.Encoding.UTF8.GetString(kept.Bytes) : null;
}

/// <summary>Чтение текстового объекта с отметкой, откуда он (через копию, если хранилище её держит).</summary>
public static class CanonRead
{
    public sealed record Result(CopyState State, string Text, Exception? Error);

    /// <summary><paramref name="maxCopyAge"/> — копия старше этого не годится (null — любая).</summary>
    public static async Task<Result> ReadAsync(IS3Storing storage, string bucket, string key, TimeSpan? maxCopyAge, CancellationToken ct)
    {
        CopyRead<byte[]> read;
        if (storage is CopyingStorage copying)
        {
            read = await copying.ReadAsync(bucket, key, ct);
        }
        else
        {
            try
            {
                read = new CopyRead<byte[]>(await storage.GetBytesAsync(bucket, key, ct), CopyState.Fresh, null, null);
            }
            catch (Exception e) when (StorageErrors.IsNotFound(e))
            {
                read = new CopyRead<byte[]>(null, CopyState.Missing, e, null);
            }
            catch (Exception e) when (CopyingStorage.IsUnreachable(e) && !ct.IsCancellationRequested)
            {
                read = new CopyRead<byte[]>(null, CopyState.Unavailable, e, null);
            }
        }
        if (read.State == CopyState.Copy && maxCopyAge is { } age && read.CopiedAt is { } at
            && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - at > age.TotalMilliseconds)
        {
            return new Result(CopyState.Unavailable, "", read.Error);
        }
        return new Result(read.State, read.Value is null ? "" : System.Text.Encoding.UTF8.GetString(read.Value), read.Error);
    }
}
