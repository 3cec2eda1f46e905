using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Pos.Service.LabelPrint;
using Garvora.Print.Bridge;
using Garvora.Sync;

namespace Garvora.Pos.Print.Client;

/// <summary>Что печать кассы берёт у сеанса: путь к мосту и папка данных кассы (очередь повтора этикеток).</summary>
public sealed record PosPrintSettings(Func<CancellationToken, bool, Task<BridgeLink>> Link, string DataRoot);

/// <summary>Принтер этикеток на мосту: есть ли он в списке устройств моста (GET /devices) и исправен ли.</summary>
public sealed class LabelDeviceTransport(PosPrintSettings settings, Func<string?> printer, Func<string> bucket)
{
    /// <summary>true — принтер на месте и исправен, false — его нет или он неисправен, null — мост не ответил.</summary>
    public async Task<bool?> ReadyAsync(CancellationToken ct)
    {
        var link = await settings.Link(ct, false);
        if (await link.Send("GET", "/devices", null, TimeSpan.FromSeconds(5), ct) is not BridgeHttpReply.Answered { Status: 200 } ok)
            return null;
        var id = printer() ?? RasterDevicePrinter.LabelPrinter;
        var device = (JsonNode.Parse(ok.Body)?["devices"] as JsonArray ?? []).OfType<JsonObject>()
            .FirstOrDefault(d => (string?)d["id"] == id);
        return device is not null && (string?)device["health"] is null or "ok";
    }
}

/// <summary>Состояние принтера этикеток для пошаговой печати.</summary>
public sealed class GarvoraApiDeviceStatusSource(LabelDeviceTransport transport)
{
    public Task<bool?> ReadyAsync(CancellationToken ct) => transport.ReadyAsync(ct);
}

/// <summary>
/// Этикетки, которые не напечатались: на диске кассы (label-retry.json в папке данных), по владельцу, чтобы их
/// напечатать, когда принтер вернётся.
/// </summary>
public sealed class PrintRetryQueue(PosPrintSettings settings, Func<string?> owner)
{
    private static readonly object Gate = new();
    private string PathOf() => Path.Combine(settings.DataRoot, "label-retry.json");

    /// <summary>Ставит недопечатанные копии задания в очередь.</summary>
    public void Add(LabelJob job, int missing, string reason)
    {
        lock (Gate)
        {
            var all = Read();
            all.Add(new JsonObject
            {
                ["owner"] = owner(),
                ["productId"] = job.Product.Id,
                ["name"] = job.Product.Name,
                ["copies"] = missing,
                ["reason"] = reason,
                ["at"] = DateTimeOffset.UtcNow.ToString("O"),
            });
            Directory.CreateDirectory(settings.DataRoot);
            File.WriteAllText(PathOf(), all.ToJsonString());
        }
    }

    /// <summary>Сколько копий владельца ждут повтора.</summary>
    public int Count
    {
        get
        {
            lock (Gate) return Read().OfType<JsonObject>().Where(e => (string?)e["owner"] == owner()).Sum(e => (int?)e["copies"] ?? 0);
        }
    }

    private JsonArray Read()
    {
        try
        {
            return File.Exists(PathOf()) ? JsonNode.Parse(File.ReadAllText(PathOf())) as JsonArray ?? [] : [];
        }
        catch (System.Text.Json.JsonException)
        {
            return [];
        }
    }
}

/// <summary>
/// Товары, ушедшие без этикетки: владелец видит их в облаке (users/{владелец}/labels-missing.json в бакете данных:
/// товар → сколько этикеток не напечатано).
/// </summary>
public sealed class PosNoLabelGuardStore(IS3Storing storage, string bucket, Func<string?> owner)
{
    public async Task RecordAsync(IReadOnlyList<(LabelJob Job, int Missing)> missing, CancellationToken ct)
    {
        if (missing.Count == 0 || owner() is not { } who) return;
        var key = $"users/{who}/labels-missing.json";
        JsonObject doc;
        try
        {
            doc = JsonNode.Parse(await storage.DownloadTextAsync(bucket, key, ct)) as JsonObject ?? new JsonObject();
        }
        catch (HttpRequestException e) when (e.StatusCode is System.Net.HttpStatusCode.NotFound)
        {
            doc = new JsonObject();
        }
        foreach (var (job, n) in missing)
        {
            doc[job.Product.Id] = ((int?)doc[job.Product.Id] ?? 0) + n;
        }
        await storage.PutBytesAsync(bucket, key, Encoding.UTF8.GetBytes(doc.ToJsonString()), ct);
    }
}

/// <summary>Где пошаговая печать: печатает, ждёт повтора, этикетки ушли в очередь, всё напечатано.</summary>
public enum PosLabelStepState
{
    Printing,
    Retrying,
    Queued,
    Done,
}

/// <summary>Шаг печати: сколько заданий пройдено и сколько напечатано целиком; когда следующий повтор.</summary>
public sealed record PosLabelStep(int Done, int Succeeded, PosLabelStepState State, DateTimeOffset? NextRetry);

/// <summary>Ход печати для окна этикеток.</summary>
public sealed record PosLabelProgress(int Total, int Done, int Succeeded, PosLabelStepState State);

/// <summary>Строка хода печати в окне этикеток.</summary>
public static class PosPrintStepTexts
{
    public static string Status(PosLabelProgress p, PosLabelPrintTexts t, DateTimeOffset? nextRetry) => p.State switch
    {
        PosLabelStepState.Retrying when nextRetry is { } at =>
            t.StepRetry.Replace("{time}", at.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture), StringComparison.Ordinal),
        PosLabelStepState.Queued =>
            t.StepQueued.Replace("{n}", (p.Total - p.Succeeded).ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal),
        _ => t.StepPrinted.Replace("{done}", p.Done.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("{total}", p.Total.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal),
    };
}

/// <summary>
/// Печать этикеток по заданию: принтер не готов — задания сразу в очередь повтора; иначе каждое печатается, а
/// недопечатанное повторяется (до <see cref="Attempts"/> раз с паузой); что так и не вышло — в очередь повтора и в
/// облако как товары без этикетки. Каждый шаг сообщается.
/// </summary>
public sealed class PosLabelPrintStepper(GarvoraApiDeviceStatusSource status, PrintRetryQueue retry, PosNoLabelGuardStore guard)
{
    public const int Attempts = 3;
    public static TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>Ответ — сколько заданий напечатано целиком.</summary>
    public async Task<int> RunAsync(IReadOnlyList<LabelJob> jobs, Func<LabelJob, Task<int>> print, Func<bool> stop,
        CancellationToken ct, Action<PosLabelStep> step)
    {
        var missing = new List<(LabelJob, int)>();
        var done = 0;
        var succeeded = 0;
        if (await status.ReadyAsync(ct) is false)
        {
            foreach (var job in jobs)
            {
                retry.Add(job, job.Copies, "not ready");
                missing.Add((job, job.Copies));
            }
            step(new PosLabelStep(jobs.Count, 0, PosLabelStepState.Queued, null));
            await guard.RecordAsync(missing, ct);
            return 0;
        }
        foreach (var job in jobs)
        {
            if (stop()) break;
            step(new PosLabelStep(done, succeeded, PosLabelStepState.Printing, null));
            var left = job.Copies;
            for (var attempt = 1; left > 0; attempt++)
            {
                left -= await print(left == job.Copies ? job : job with { Copies = left });
                if (left <= 0 || attempt >= Attempts || stop()) break;
                var next = DateTimeOffset.Now + RetryDelay;
                step(new PosLabelStep(done, succeeded, PosLabelStepState.Retrying, next));
                await Task.Delay(RetryDelay, ct);
            }
            done++;
            if (left <= 0) succeeded++;
            else
            {
                retry.Add(job, left, "not printed");
                missing.Add((job, left));
            }
        }
        await guard.RecordAsync(missing, ct);
        step(new PosLabelStep(done, succeeded, missing.Count > 0 ? PosLabelStepState.Queued : PosLabelStepState.Done, null));
        return succeeded;
    }
}
