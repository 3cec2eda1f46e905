using System.Text;
using System.Text.Json;
using Garvora.Auth;
using Garvora.Auth.Storage;
using Garvora.Sync;

namespace Garvora.Pos.Hall;

/// <summary>
/// Документы зала в бакете данных владельца (users/{owner}/…): схема, столы, брони, лист ожидания, статусы
/// столов. Читаются и пишутся целиком, JSON в camelCase; документа нет — значение по умолчанию.
/// </summary>
internal sealed class HallDocs(IS3Storing storage, SessionManager sessions)
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private async Task<(string Bucket, string Key)> WhereAsync(string path, CancellationToken ct)
    {
        var owner = await sessions.CurrentOwnerIdAsync(ct) ?? throw new InvalidOperationException("нет входа");
        return ((await sessions.BrandAsync(ct)).DataBucket, $"users/{owner}/{path}");
    }

    public async Task<T> ReadAsync<T>(string path, Func<T> empty, CancellationToken ct)
    {
        var (bucket, key) = await WhereAsync(path, ct);
        try
        {
            return JsonSerializer.Deserialize<T>(await storage.DownloadTextAsync(bucket, key, ct), Json) ?? empty();
        }
        catch (HttpRequestException e) when (StorageErrors.IsNotFound(e))
        {
            return empty();
        }
    }

    /// <summary>
    /// Чтение с отметкой, откуда оно: поверх копирующего хранилища без связи отдаётся машинная копия (с временем
    /// копии); документа нет — значение по умолчанию; ни облака, ни копии — Value null и ошибка.
    /// </summary>
    public async Task<CopyRead<T>> ReadCopyAsync<T>(string path, Func<T> empty, CancellationToken ct)
    {
        if (storage is not CopyingStorage copying) return new CopyRead<T>(await ReadAsync(path, empty, ct), CopyState.Fresh, null, null);
        var (bucket, key) = await WhereAsync(path, ct);
        var read = await copying.ReadAsync(bucket, key, ct);
        var value = read.Value is { } bytes ? JsonSerializer.Deserialize<T>(bytes, Json) ?? empty()
            : read.State == CopyState.Missing ? empty() : default;
        return new CopyRead<T>(value, read.State, read.Error, read.CopiedAt);
    }

    public async Task WriteAsync<T>(string path, T value, CancellationToken ct)
    {
        var (bucket, key) = await WhereAsync(path, ct);
        await storage.PutBytesAsync(bucket, key, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, Json)), ct);
    }
}
