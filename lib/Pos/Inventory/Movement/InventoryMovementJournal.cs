using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Pos.Service.LabelPrint;
using Garvora.Sync;

namespace Garvora.Pos.Inventory.Movement;

/// <summary>
/// Журнал движения товара кассы: этикетки, напечатанные на товар, — записи на диске кассы (открытые, пока не
/// досланы), которые досылаются в облако владельца (users/{владелец}/inventory-movements.json в бакете данных).
/// Записи, которые не ушли (нет сети), остаются открытыми и уходят при следующей досылке.
/// </summary>
public sealed class InventoryMovementJournal(string path, IS3Storing storage, Func<string> bucket,
    Func<CancellationToken, Task<string?>> owner, Func<string?> locationId)
{
    // Одна запись файла журнала за раз — у каждого файла своя очередь, чужой журнал её не держит.
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.Ordinal);

    private SemaphoreSlim Gate => Gates.GetOrAdd(Path.GetFullPath(path), _ => new SemaphoreSlim(1, 1));

    /// <summary>Напечатанные задания — открытыми записями журнала (товар, ключ цены строки, копии, точка, время).</summary>
    public static async Task RecordPrintedAsync(InventoryMovementJournal journal, IReadOnlyList<LabelJob> jobs,
        PosLabelContext ctx, CancellationToken ct)
    {
        await journal.Gate.WaitAsync(ct);
        try
        {
            var all = journal.Read();
            foreach (var job in jobs)
            {
                all.Add(new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString("N"),
                    ["kind"] = "label.printed",
                    ["productId"] = job.Product.Id,
                    ["key"] = ctx.BucketKey(job.Line),
                    ["copies"] = job.Copies,
                    ["locationId"] = journal.LocationId(),
                    ["at"] = DateTimeOffset.UtcNow.ToString("O"),
                    ["state"] = "open",
                });
            }
            journal.Write(all);
        }
        finally
        {
            journal.Gate.Release();
        }
    }

    /// <summary>
    /// Досылает открытые записи в облако и закрывает их; облако не ответило — записи ждут следующей досылки.
    /// Ответ — сколько записей дослано.
    /// </summary>
    public static async Task<int> FinalizeAbandonedAsync(InventoryMovementJournal journal)
    {
        await journal.Gate.WaitAsync();
        try
        {
            var all = journal.Read();
            var open = all.OfType<JsonObject>().Where(e => (string?)e["state"] == "open").ToList();
            if (open.Count == 0 || await journal.Owner(CancellationToken.None) is not { } who) return 0;
            var key = $"users/{who}/inventory-movements.json";
            JsonArray cloud;
            try
            {
                cloud = JsonNode.Parse(await journal.Storage.DownloadTextAsync(journal.Bucket(), key))?["movements"]?.DeepClone() as JsonArray ?? [];
            }
            catch (HttpRequestException e) when (e.StatusCode is System.Net.HttpStatusCode.NotFound)
            {
                cloud = [];
            }
            var known = cloud.OfType<JsonObject>().Select(e => (string?)e["id"]).ToHashSet();
            foreach (var e in open.Where(e => !known.Contains((string?)e["id"])))
            {
                var sent = (JsonObject)e.DeepClone();
                sent.Remove("state");
                cloud.Add(sent);
            }
            try
            {
                await journal.Storage.PutBytesAsync(journal.Bucket(), key,
                    Encoding.UTF8.GetBytes(new JsonObject { ["movements"] = cloud }.ToJsonString()));
            }
            catch (HttpRequestException)
            {
                return 0;
            }
            foreach (var e in open) e["state"] = "sent";
            journal.Write(all);
            return open.Count;
        }
        finally
        {
            journal.Gate.Release();
        }
    }

    private IS3Storing Storage => storage;
    private Func<string> Bucket => bucket;
    private Func<CancellationToken, Task<string?>> Owner => owner;
    private Func<string?> LocationId => locationId;

    private JsonArray Read()
    {
        try
        {
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonArray ?? [] : [];
        }
        catch (System.Text.Json.JsonException)
        {
            return [];
        }
    }

    private void Write(JsonArray all)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path + ".tmp", all.ToJsonString());
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
