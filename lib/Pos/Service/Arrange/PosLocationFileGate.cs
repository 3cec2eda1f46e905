using System.Collections.Concurrent;

namespace Garvora.Pos.Service.Arrange;

/// <summary>
/// Одна запись файла точки за раз на этой кассе: порядок плиток и порядок категорий читают файл, меняют свой блок и
/// пишут файл целиком, так что две записи вперемешку затёрли бы одна другую.
/// </summary>
internal static class PosLocationFileGate
{
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.Ordinal);

    public static async Task<T> RunAsync<T>(string bucket, string path, Func<Task<T>> write, CancellationToken ct)
    {
        var gate = Gates.GetOrAdd(bucket + "/" + path, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try { return await write(); }
        finally { gate.Release(); }
    }
}
