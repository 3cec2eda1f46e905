using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Sync;
using Microsoft.Data.Sqlite;

namespace Garvora.Pos.Money;

/// <summary>Копия реестра чеков точки (чтение).</summary>
public interface IReceiptsDb : IDisposable
{
    /// <summary>Чеки точки (JSON), новые первыми.</summary>
    IReadOnlyList<string> ReceiptJson(string locationId);
}

/// <summary>
/// Реестр чеков точки — файл SQLite, который облако кладёт в хранилище (ключ <see cref="KeyOf"/>); касса берёт копию
/// в кэш и читает её. Таблица receipts(id, location_id, issued_at, body).
/// </summary>
public sealed class SqliteReceiptsDb : IReceiptsDb
{
    private readonly SqliteConnection _db;

    private SqliteReceiptsDb(SqliteConnection db) => _db = db;

    /// <summary>Ключ реестра точки в хранилище.</summary>
    public static string KeyOf(string ownerId, string locationId) => $"users/{ownerId}/receipts/{locationId}.db";

    public static SqliteReceiptsDb Open(string path)
    {
        var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        db.Open();
        return new SqliteReceiptsDb(db);
    }

    /// <summary>Скачанный реестр ложится в кэш (receipts-db/{точка}.db) и открывается оттуда; у каждой загрузки свой
    /// временный файл, так что две загрузки сразу не пишут одну копию.</summary>
    public static SqliteReceiptsDb FromBytes(byte[] bytes, string cacheDir, string locationId)
    {
        var dir = Path.Combine(cacheDir, "receipts-db");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, string.Concat(locationId.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_')) + ".db");
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, path, true);
        return Open(path);
    }

    public IReadOnlyList<string> ReceiptJson(string locationId)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT body FROM receipts WHERE location_id = $loc ORDER BY issued_at DESC, id";
        cmd.Parameters.AddWithValue("$loc", locationId);
        using var reader = cmd.ExecuteReader();
        var list = new List<string>();
        while (reader.Read()) list.Add(reader.GetString(0));
        return list;
    }

    public void Dispose() => _db.Dispose();
}

/// <summary>Чтение чеков реестра.</summary>
public static class ReceiptsClient
{
    public static Receipt ParseReceipt(string json) => JsonSerializer.Deserialize<Receipt>(json, RefundSagaStore.Json)!;

    public static IReadOnlyList<Receipt> ParseReceipts(IReceiptsDb db, string locationId) =>
        db.ReceiptJson(locationId).Select(ParseReceipt).ToList();

    public static JsonNode ToJson<T>(T value) => JsonSerializer.SerializeToNode(value, RefundSagaStore.Json)!;
}

/// <summary>
/// Записи в реестр чеков ("rpc:receipts") через журнал команд: запись ложится в журнал с ключом операции, досылка
/// будится, ответ облака ждётся не дольше заданного. Повтор с тем же ключом облако не выполняет второй раз.
/// </summary>
public sealed class ReceiptsJournal
{
    public const string Route = "rpc:receipts";
    private readonly Func<SyncEngine?> _engine;
    private readonly Func<string, string?> _takeResponse;
    private readonly long _waitMs;

    public ReceiptsJournal(Func<SyncEngine?> engine, Func<string, string?> takeResponse, long waitMs)
    {
        _engine = engine;
        _takeResponse = takeResponse;
        _waitMs = waitMs;
    }

    /// <summary>Ответ облака (JSON); null — за отведённое время ответа нет (запись осталась в журнале).
    /// Отказ облака — <see cref="ReceiptsRejectedException"/> (запись снимается с журнала: её решает вызывающий).</summary>
    public Task<string?> SendAsync(string operationId, JsonObject body, CancellationToken ct) =>
        ShiftJournal.SendAsync(_engine, Route, _takeResponse, _waitMs, operationId, body,
            (conflict, error) => new ReceiptsRejectedException(conflict, error), ct);

    /// <summary>Снимает с журнала ещё не отправленную запись операции; false — её там нет.</summary>
    public async Task<bool> DiscardAsync(string operationId) =>
        _engine() is { } engine && await engine.Journal.DiscardPendingAsync(operationId);
}

/// <summary>Реестр отказал записи: Conflict — не сходится с тем, что в реестре (например, возврат сверх остатка).</summary>
public sealed class ReceiptsRejectedException(bool conflict, string? detail) : Exception("реестр чеков отказал: " + detail)
{
    public bool Conflict { get; } = conflict;
}
