using Garvora.Auth.Storage;

namespace Garvora.Sync;

/// <summary>Хранилище бакетов бренда, как его видят хранилища данных кассы (облако или копия поверх него).</summary>
public interface IS3Storing
{
    Task<byte[]> GetBytesAsync(string bucket, string key, CancellationToken ct = default);

    Task<string> DownloadTextAsync(string bucket, string key, CancellationToken ct = default);

    Task<string?> PutBytesAsync(string bucket, string key, byte[] bytes, CancellationToken ct = default);

    Task<IReadOnlyList<StorageObject>> ListAsync(string bucket, string prefix, CancellationToken ct = default);

    /// <summary>Текст объекта из машинной копии, без сети; копии нет (или хранилище её не держит) — null.</summary>
    string? PeekText(string bucket, string key) => null;
}
