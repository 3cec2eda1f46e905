using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Support;

namespace Garvora.Core.Telemetry;

/// <summary>Куда и с какими метками слать отчёты.</summary>
/// <param name="QueueDirectory">Очередь на диске: отчёт лежит там, пока облако его не приняло.</param>
/// <param name="Endpoint">Адрес приёма; null — отправлять некуда, отчёты ждут.</param>
/// <param name="Release">Версия приложения.</param>
/// <param name="Tags">Метки каждого отчёта (приложение, ОС, канал).</param>
public sealed record TelemetryOptions(
    string QueueDirectory,
    Func<Uri?> Endpoint,
    string Release,
    IReadOnlyDictionary<string, string> Tags)
{
    /// <summary>Больше отчётов в очереди не держится: старейшие уходят.</summary>
    public int MaxQueued { get; init; } = 200;

    /// <summary>Сколько последних шагов пользователя идёт с отчётом об ошибке.</summary>
    public int MaxBreadcrumbs { get; init; } = 50;
}

/// <summary>Отправка одного отчёта; ответ — код HTTP.</summary>
public delegate Task<HttpStatusCode> TelemetrySender(Uri endpoint, JsonObject report, CancellationToken ct);

/// <summary>
/// Отчёты об ошибках: каждый сначала ложится файлом в очередь на диске, затем уходит POST-запросом.
/// Не принятое облаком остаётся до следующей отправки (в том числе после перезапуска).
/// </summary>
public sealed class ErrorTelemetry
{
    private readonly TelemetryOptions _options;
    private readonly TelemetrySender _send;
    private readonly ICoreLog? _log;
    private readonly Lock _lock = new();
    private readonly Queue<JsonObject> _breadcrumbs = new();
    private readonly SemaphoreSlim _sending = new(1, 1);
    private long _seq;

    public ErrorTelemetry(TelemetryOptions options, TelemetrySender sender, ICoreLog? log = null)
    {
        _options = options;
        _send = sender;
        _log = log;
    }

    /// <summary>Отправка JSON через <paramref name="http"/>.</summary>
    public static TelemetrySender HttpSender(HttpClient http) => async (endpoint, report, ct) =>
    {
        using var response = await http.PostAsJsonAsync(endpoint, report, ct).ConfigureAwait(false);
        return response.StatusCode;
    };

    /// <summary>Необработанные исключения домена и потерянные исключения задач идут в отчёты.</summary>
    public void InstallGlobalHandlers()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex)
            {
                // The process is going down: the report is only queued, it is sent on the next start.
                Queue(Report(ex, "appdomain", false, "fatal", null));
            }
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Capture(e.Exception, "task.unobserved", true);
            e.SetObserved();
        };
    }

    public void AddBreadcrumb(string category, string message)
    {
        using (_lock.EnterScope())
        {
            _breadcrumbs.Enqueue(new JsonObject
            {
                ["at"] = DateTimeOffset.UtcNow.ToString("O"),
                ["category"] = category,
                ["message"] = message,
            });
            while (_breadcrumbs.Count > _options.MaxBreadcrumbs)
            {
                _breadcrumbs.Dequeue();
            }
        }
    }

    /// <summary>Ставит отчёт об исключении в очередь и отправляет очередь в фоне.</summary>
    public void Capture(Exception error, string source, bool handled = false, string level = "error",
        IReadOnlyDictionary<string, string>? tags = null)
    {
        Queue(Report(error, source, handled, level, tags));
        _ = SendPendingAsync();
    }

    /// <summary>Отчёт без исключения (предупреждение о сбое шага).</summary>
    public void CaptureMessage(string message, string level, IReadOnlyDictionary<string, string>? tags, string source)
    {
        var report = Base("message", source, level, tags);
        report["message"] = message;
        Queue(report);
        _ = SendPendingAsync();
    }

    /// <summary>Кладёт готовую запись в очередь (журналы устройства идут тем же путём).</summary>
    internal void Queue(JsonObject report)
    {
        try
        {
            Directory.CreateDirectory(_options.QueueDirectory);
            var name = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Environment.ProcessId}-{Interlocked.Increment(ref _seq):D6}.json";
            var tmp = Path.Combine(_options.QueueDirectory, name + ".tmp");
            File.WriteAllText(tmp, report.ToJsonString());
            File.Move(tmp, Path.Combine(_options.QueueDirectory, name));
            var queued = Pending();
            for (var i = 0; i < queued.Length - _options.MaxQueued; i++)
            {
                File.Delete(queued[i]);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log?.Warn("telemetry", "отчёт не записан в очередь", e);
        }
    }

    /// <summary>Отправляет очередь по порядку (одна отправка за раз). 2xx и отказ 4xx (кроме 408/429) снимают отчёт;
    /// остальные ответы и сбои сети оставляют его и останавливают отправку до следующего раза.</summary>
    public async Task SendPendingAsync(CancellationToken ct = default)
    {
        // A send already running is waited for, so the caller's reports are in the next pass.
        await _sending.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_options.Endpoint() is not { } endpoint)
            {
                return;
            }

            foreach (var file in Pending())
            {
                JsonObject? report;
                try
                {
                    report = JsonNode.Parse(await File.ReadAllTextAsync(file, ct).ConfigureAwait(false)) as JsonObject;
                }
                catch (JsonException)
                {
                    report = null;
                }
                catch (FileNotFoundException)
                {
                    continue;
                }

                if (report is not null)
                {
                    HttpStatusCode status;
                    try
                    {
                        status = await _send(endpoint, report, ct).ConfigureAwait(false);
                    }
                    catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
                    {
                        _log?.Warn("telemetry", "отправка отложена: " + e.Message);
                        return;
                    }

                    var code = (int)status;
                    if (code is < 200 or >= 500 or 408 or 429 || (code >= 300 && code < 400))
                    {
                        _log?.Warn("telemetry", $"отправка отложена: HTTP {code}");
                        return;
                    }

                    if (code >= 400)
                    {
                        _log?.Warn("telemetry", $"отчёт отклонён: HTTP {code}");
                    }
                }

                File.Delete(file);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log?.Warn("telemetry", "очередь отчётов не читается", e);
        }
        finally
        {
            _sending.Release();
        }
    }

    private string[] Pending()
        => Directory.Exists(_options.QueueDirectory)
            ? Directory.GetFiles(_options.QueueDirectory, "*.json").Order(StringComparer.Ordinal).ToArray()
            : [];

    private JsonObject Report(Exception error, string source, bool handled, string level, IReadOnlyDictionary<string, string>? tags)
    {
        var report = Base("error", source, level, tags);
        report["handled"] = handled;
        report["type"] = error.GetType().FullName;
        report["message"] = error.Message;
        report["stack"] = error.ToString();
        using (_lock.EnterScope())
        {
            report["breadcrumbs"] = new JsonArray(_breadcrumbs.Select(b => b.DeepClone()).ToArray());
        }

        return report;
    }

    internal JsonObject Base(string kind, string source, string level, IReadOnlyDictionary<string, string>? tags)
    {
        var all = new JsonObject();
        foreach (var (k, v) in _options.Tags)
        {
            all[k] = v;
        }

        foreach (var (k, v) in tags ?? new Dictionary<string, string>())
        {
            all[k] = v;
        }

        return new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString("N"),
            ["kind"] = kind,
            ["at"] = DateTimeOffset.UtcNow.ToString("O"),
            ["release"] = _options.Release,
            ["level"] = level,
            ["source"] = source,
            ["tags"] = all,
        };
    }
}
