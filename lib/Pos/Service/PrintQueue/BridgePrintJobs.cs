using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Print.Bridge;

namespace Garvora.Pos.Service.PrintQueue;

/// <summary>Задание печати, ждущее в очереди моста. <see cref="Retry"/> — ещё одна попытка (есть у задания, которое
/// уже не вышло хотя бы раз).</summary>
public sealed record BridgePrintJob(string OpId, string? DeviceId, string? Role, int Attempts, string? LastErr, DateTimeOffset QueuedAt)
{
    /// <summary>Как задание называется в списке: принтер, роль или ключ операции.</summary>
    public string Name => DeviceId ?? Role ?? OpId;

    public Func<Task>? Retry { get; init; }
}

/// <summary>Очередь моста: ответил ли мост, знает ли он очередь (старый мост — нет) и что в ней.</summary>
public sealed record BridgeJobsRead(bool Reachable, bool Unsupported, IReadOnlyList<BridgePrintJob> Jobs);

/// <summary>Вызов моста по пути, который выбирает <see cref="BridgeLink"/> на каждый запрос.</summary>
public sealed class BridgeLinkJobsTransport(Func<CancellationToken, Task<BridgeLink>> link)
{
    public async Task<BridgeHttpReply> SendAsync(string method, string path, CancellationToken ct) =>
        await (await link(ct)).Send(method, path, null, TimeSpan.FromSeconds(10), ct);
}

/// <summary>Очередь печати моста: GET /print/jobs и повтор задания POST /print/jobs/{opId}/retry.</summary>
public sealed class BridgeJobsClient(BridgeLinkJobsTransport transport)
{
    public async Task<BridgeJobsRead> ListAsync(CancellationToken ct)
    {
        switch (await transport.SendAsync("GET", "/print/jobs", ct))
        {
            case BridgeHttpReply.Answered { Status: 404 or 405 }:
                return new BridgeJobsRead(true, true, []);
            case BridgeHttpReply.Answered { Status: >= 200 and < 300 } ok:
                var jobs = (JsonNode.Parse(ok.Body)?["jobs"] as JsonArray ?? []).OfType<JsonObject>().Select(j =>
                {
                    var job = new BridgePrintJob((string?)j["opId"] ?? "", (string?)j["deviceId"], (string?)j["role"],
                        (int?)j["attempts"] ?? 0, (string?)j["lastErr"],
                        DateTimeOffset.TryParse((string?)j["queuedAt"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at) ? at : DateTimeOffset.UtcNow);
                    return job.Attempts > 0 ? job with { Retry = () => RetryAsync(job.OpId, ct) } : job;
                }).ToList();
                return new BridgeJobsRead(true, false, jobs);
            default:
                return new BridgeJobsRead(false, false, []);
        }
    }

    /// <summary>Ещё одна попытка задания; мост не ответил или не знает задания — исключение.</summary>
    public async Task RetryAsync(string opId, CancellationToken ct)
    {
        if (await transport.SendAsync("POST", "/print/jobs/" + Uri.EscapeDataString(opId) + "/retry", ct) is not BridgeHttpReply.Answered { Status: >= 200 and < 300 } )
            throw new InvalidOperationException("мост не повторил задание " + opId);
    }
}

/// <summary>Счёт времени заданий очереди.</summary>
public static class BridgePrintJobs
{
    /// <summary>Сколько полных минут задание ждёт.</summary>
    public static int WaitedMinutes(BridgePrintJob job, DateTimeOffset now) => Math.Max(0, (int)(now - job.QueuedAt).TotalMinutes);
}

/// <summary>Строки списка очереди моста.</summary>
public static class PrintQueueWording
{
    /// <summary>По строке на задание: принтер, сколько ждёт, сколько попыток, последняя ошибка.</summary>
    public static IReadOnlyList<string> JobRows(IReadOnlyList<BridgePrintJob> jobs, PrintQueueTexts t)
    {
        var now = DateTimeOffset.UtcNow;
        return jobs.Select(j => string.Join(" · ", new[]
        {
            j.Name,
            PrintQueueTexts.Fill(t.Waiting, "n", BridgePrintJobs.WaitedMinutes(j, now).ToString(CultureInfo.CurrentCulture)),
            j.Attempts > 1 ? PrintQueueTexts.Fill(t.Attempts, "n", j.Attempts.ToString(CultureInfo.CurrentCulture)) : null,
            j.LastErr,
        }.Where(s => !string.IsNullOrWhiteSpace(s)))).ToList();
    }
}

/// <summary>Слова очереди печати.</summary>
public sealed record PrintQueueTexts(string Title, string Close, string NeedBridge, string BridgeSection, string Hint, string Empty,
    string Waiting, string Attempts, string Queued, string Retry, string FailedSection, string FailedHint, string FailedEmpty,
    string FailedCount, string PickOne, string RetrySelected, string RetriedSome, string Offline, string PrinterFailed)
{
    public static PrintQueueTexts ForLocale(string? locale) => locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true
        ? new("Print queue", "Close", "Needs the bridge", "Waiting on the bridge",
            "Jobs the bridge could not print yet; it keeps trying. Older than {n} min — check the printer.", "The bridge queue is empty.",
            "waiting {n} min", "{n} attempts", "In the queue: {n}", "Retry", "Did not print on this till",
            "Documents this till could not hand to the printer. Pick and print again.", "Nothing failed.", "Failed: {n}",
            "Pick", "Print picked again", "Printed again: {n}", "no link to the printer", "printer error")
        : new("Очередь печати", "Закрыть", "Нужен мост", "Ждут на мосту",
            "Задания, которые мост ещё не напечатал; он пробует снова. Дольше {n} мин — проверьте принтер.", "Очередь моста пуста.",
            "ждёт {n} мин", "попыток: {n}", "В очереди: {n}", "Повторить", "Не вышли с этой кассы",
            "Документы, которые касса не смогла отдать принтеру. Отметьте и напечатайте снова.", "Сбоев нет.", "Не вышло: {n}",
            "Выбрать", "Напечатать выбранные", "Напечатано повторно: {n}", "нет связи с принтером", "ошибка принтера");

    public static string Fill(string text, string name, string value) => text.Replace("{" + name + "}", value, StringComparison.Ordinal);
}
