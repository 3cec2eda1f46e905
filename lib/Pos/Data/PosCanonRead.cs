using Garvora.Sync;

namespace Garvora.Pos.Data;

/// <summary>Чтение настроек кассы из данных владельца с разбором: нет объекта — значение по умолчанию,
/// нет ни облака, ни копии — значения нет (Error объясняет).</summary>
public static class PosCanonRead
{
    public static async Task<CopyRead<T>> ReadAsync<T>(
        IS3Storing storage, string bucket, string key, T missing, Func<string?, T> parse, TimeSpan? maxCopyAge, CancellationToken ct)
    {
        var read = await CanonRead.ReadAsync(storage, bucket, key, maxCopyAge, ct);
        if (read.State == CopyState.Unavailable)
        {
            return new CopyRead<T>(default, read.State, read.Error, null);
        }
        if (read.State == CopyState.Missing)
        {
            return new CopyRead<T>(missing, read.State, null, null);
        }
        try
        {
            return new CopyRead<T>(parse(read.Text), read.State, read.Error, null);
        }
        catch (System.Text.Json.JsonException e)
        {
            return new CopyRead<T>(default, read.State, e, null);
        }
    }
}
