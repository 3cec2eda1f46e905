/*
 * Runs the support-diagnostics flow for one device on top of StaffApi. While the app is in the
 * foreground, a timer polls the cloud for support requests. The first request that is unhandled
 * and unexpired either becomes the Prompt or is declined at once when Busy reports true. SendAsync
 * and DeclineAsync act on that prompt and record its id so later polls skip it; every prompt
 * change raises Changed, and each outcome raises Result. SendSelfReportAsync lets the cashier file
 * a report directly, falling back to a JSON file in the save directory when the cloud can't be
 * reached.
 */
using System.Net;
using System.Text.Json.Nodes;
using Garvora.Core.Staff;
using Garvora.Core.Support;

namespace Garvora.Core.SupportDiag;

/// <summary>Запрос поддержки прислать диагностику этой кассы: кто просит, нужен ли мост, заметка, до какого времени.</summary>
public sealed record DiagRequest(string Id, string OperatorName, bool WantsBridge, string? Note, DateTimeOffset? ExpiresAt);

/// <summary>Запрос на экране согласия; <see cref="Sending"/> — диагностика уходит.</summary>
public sealed record DiagPrompt(DiagRequest Request, bool Sending);

/// <summary>Шаги отправки по порядку (экран сравнивает их как числа).</summary>
public enum DiagSendStep
{
    Request,
    Pos,
    Bridge,
    Complete,
}

public enum DiagSelfStatus
{
    /// <summary>Ушло в поддержку, есть номер обращения.</summary>
    Sent,
    /// <summary>Облако недоступно — сохранено на кассе.</summary>
    Saved,
    /// <summary>
    /// Covers both a cloud refusal (a 4xx status) and a failed disk write; FailureCode tells them
    /// apart ("http_…" or "disk").
    /// </summary>
    Failed,
}

/// <summary>Чем кончилось обращение кассира в поддержку.</summary>
public sealed record DiagSelfReport
{
    public DiagSelfStatus Status { get; init; }
    public string? Ref { get; init; }
    public string? FailureCode { get; init; }
    public DateTimeOffset At { get; init; }
    public bool PosSent { get; init; }
    /// <summary>null — часть моста не отправлялась.</summary>
    public bool? BridgeSent { get; init; }
    public string? SavedPath { get; init; }
}

/// <summary>Итог запроса поддержки для всплывающей строки.</summary>
public abstract record DiagResult
{
    public sealed record Sent(string Ref, bool Bridge) : DiagResult;
    public sealed record Declined : DiagResult;
    public sealed record Expired : DiagResult;
    public sealed record Refused(string Reason) : DiagResult;
    public sealed record Failed(string Code) : DiagResult;
}

/// <summary>
/// Диагностика для поддержки: пока касса на экране, спрашивает облако о запросах поддержки и показывает
/// согласие; с согласия отправляет журнал кассы (и моста) и получает номер обращения. Кассир может отправить
/// её и сам, с описанием; без сети обращение сохраняется на кассе.
/// </summary>
public sealed class DiagController : IDisposable
{
    public static readonly TimeSpan PollPeriod = TimeSpan.FromSeconds(20);

    private readonly StaffApi _api;
    private readonly string _device;
    private readonly Func<JsonObject> _pos;
    private readonly Func<bool> _bridgeKnown;
    private readonly Func<CancellationToken, Task<JsonObject?>> _bridge;
    private readonly string _saveDir;
    private readonly ICoreLog _log;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Ids of requests that were expired, declined, auto-declined or sent. Nothing removes entries,
    /// so an id the cloud returns again is skipped for this object's lifetime.
    /// </summary>
    private readonly HashSet<string> _handled = new(StringComparer.Ordinal);
    private Timer? _poll;
    /// <summary>
    /// A 0/1 gate flipped with Interlocked so that a timer tick and a manual call never run two
    /// polls at once.
    /// </summary>
    private int _polling;

    public DiagController(StaffApi api, string device, Func<JsonObject> pos, Func<bool> bridgeKnown,
        Func<CancellationToken, Task<JsonObject?>> bridge, string saveDir, ICoreLog log, Func<DateTimeOffset>? now = null)
    {
        _api = api;
        _device = device;
        _pos = pos;
        _bridgeKnown = bridgeKnown;
        _bridge = bridge;
        _saveDir = saveDir;
        _log = log;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public DateTimeOffset Now => _now();

    public DiagPrompt? Prompt { get; private set; }

    /// <summary>Касса занята (идёт оплата): запрос поддержки отклоняется сам.</summary>
    public Func<bool>? Busy { get; set; }

    /// <summary>Будет ли отправлена часть моста (мост кассе известен).</summary>
    public bool WillSendBridge => _bridgeKnown();

    public event Action? Changed;
    public event Action<DiagResult>? Result;

    /// <summary>Запросы спрашиваются, только пока касса на экране.</summary>
    public void SetForeground(bool on)
    {
        _poll?.Dispose();
        // The old timer is disposed first so only one runs. A zero due time makes the first poll
        // immediate; later polls follow every PollPeriod.
        _poll = on ? new Timer(_ => _ = PollAsync(), null, TimeSpan.Zero, PollPeriod) : null;
    }

    public async Task PollAsync()
    {
        // If a poll is already running, this call returns at once instead of waiting.
        if (Interlocked.Exchange(ref _polling, 1) == 1) return;
        try
        {
            // An open prompt whose ExpiresAt has passed is closed and reported as Expired. A
            // prompt that is being sent is left alone even after expiry.
            if (Prompt is { Sending: false, Request.ExpiresAt: { } until } open && until <= Now)
            {
                _handled.Add(open.Request.Id);
                Set(null);
                Result?.Invoke(new DiagResult.Expired());
            }
            // While any prompt is on screen, including one being sent, no new requests are
            // fetched.
            if (Prompt is not null) return;
            var list = await _api.GetAsync("diag/requests?device=" + Uri.EscapeDataString(_device), CancellationToken.None).ConfigureAwait(false);
            // A non-array reply counts as empty, and entries without an id are dropped. The first
            // remaining entry in server order that is unhandled and either has no expiry or
            // expires after now wins.
            var next = (list as JsonArray ?? []).OfType<JsonObject>().Select(Parse)
                .FirstOrDefault(r => r is not null && !_handled.Contains(r.Id) && (r.ExpiresAt is null || r.ExpiresAt > Now));
            if (next is null) return;
            if (Busy?.Invoke() == true)
            {
                // The id is marked before the decline call, so even if the call fails this request
                // is not prompted again. Refused is raised only when the call succeeds.
                _handled.Add(next.Id);
                await _api.PostAsync($"diag/requests/{Uri.EscapeDataString(next.Id)}/decline", new JsonObject { ["reason"] = "busy" },
                    CancellationToken.None).ConfigureAwait(false);
                Result?.Invoke(new DiagResult.Refused("busy"));
                return;
            }
            Set(new DiagPrompt(next, false));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            _log.Warn("diag", "запросы поддержки", e);
        }
        finally
        {
            _polling = 0;
        }
    }

    /// <summary>
    /// A missing or unparsable expiresAt becomes null, meaning no expiry. wantsBridge counts only
    /// when it is literally true.
    /// </summary>
    private static DiagRequest? Parse(JsonObject o) => (string?)o["id"] is { } id
        ? new DiagRequest(id, (string?)o["operatorName"] ?? "", (bool?)o["wantsBridge"] == true, (string?)o["note"],
            DateTimeOffset.TryParse((string?)o["expiresAt"], out var at) ? at : null)
        : null;

    private void Set(DiagPrompt? prompt)
    {
        Prompt = prompt;
        Changed?.Invoke();
    }

    /// <summary>Согласие: журнал кассы (и моста, если просили) уходит в поддержку.</summary>
    public async Task SendAsync()
    {
        // A second tap while sending, or a tap with no prompt, does nothing.
        if (Prompt is not { Sending: false } p) return;
        // Setting Sending before the awaits keeps PollAsync from expiring the prompt and blocks
        // DeclineAsync.
        Set(p with { Sending = true });
        try
        {
            // The bridge part is fetched only if the request asks for it and the bridge is known.
            // A null from the fetch is reported as Bridge = false.
            var bridge = p.Request.WantsBridge && WillSendBridge ? await _bridge(CancellationToken.None).ConfigureAwait(false) : null;
            var answer = await _api.PostAsync("diag/upload", Bundle(p.Request.Id, null, _pos(), bridge), CancellationToken.None).ConfigureAwait(false);
            _handled.Add(p.Request.Id);
            Set(null);
            Result?.Invoke(new DiagResult.Sent((string?)answer?["ref"] ?? "", bridge is not null));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            _log.Warn("diag", "диагностика не отправлена", e);
            // On failure the prompt reopens without its id being marked handled, so the cashier
            // can retry or decline.
            Set(p with { Sending = false });
            Result?.Invoke(new DiagResult.Failed(Code(e)));
        }
    }

    public async Task DeclineAsync()
    {
        if (Prompt is not { Sending: false } p) return;
        // The prompt closes and Declined is reported before the cloud is told. A failed post is
        // only logged, and the request still won't reappear here.
        _handled.Add(p.Request.Id);
        Set(null);
        Result?.Invoke(new DiagResult.Declined());
        try
        {
            await _api.PostAsync($"diag/requests/{Uri.EscapeDataString(p.Request.Id)}/decline", new JsonObject { ["reason"] = "declined" },
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            _log.Warn("diag", "отказ не передан", e);
        }
    }

    /// <summary>Обращение кассира: описание и журнал кассы (и моста) — в поддержку, без сети — в файл на кассе.</summary>
    public async Task<DiagSelfReport> SendSelfReportAsync(string? note, IProgress<DiagSendStep>? progress)
    {
        var at = Now;
        progress?.Report(DiagSendStep.Request);
        // The POS data and the bridge flag are taken once, up front, so a saved file holds the
        // same data the upload attempted.
        var pos = _pos();
        var withBridge = WillSendBridge;
        JsonObject? bridge = null;
        string? id = null;
        try
        {
            var created = await _api.PostAsync("diag/requests", new JsonObject { ["device"] = _device, ["self"] = true, ["note"] = note },
                CancellationToken.None).ConfigureAwait(false);
            // The id stays null if the reply has no id or if creation itself failed; the bundle
            // then carries a null requestId.
            id = (string?)created?["id"];
            progress?.Report(DiagSendStep.Pos);
            if (withBridge)
            {
                progress?.Report(DiagSendStep.Bridge);
                bridge = await _bridge(CancellationToken.None).ConfigureAwait(false);
            }
            var answer = await _api.PostAsync("diag/upload", Bundle(id, note, pos, bridge), CancellationToken.None).ConfigureAwait(false);
            progress?.Report(DiagSendStep.Complete);
            return new DiagSelfReport
            {
                Status = DiagSelfStatus.Sent, Ref = (string?)answer?["ref"], At = at, PosSent = true,
                BridgeSent = withBridge ? bridge is not null : null,
            };
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            _log.Warn("diag", "обращение в поддержку не отправлено", e);
            // Облако отказало — это не сеть: сохранять нечего ждать.
            if (e is HttpRequestException { StatusCode: { } status } && status != HttpStatusCode.ServiceUnavailable && (int)status < 500)
                return new DiagSelfReport { Status = DiagSelfStatus.Failed, FailureCode = Code(e), At = at };
            // Reached for timeouts, errors with no status, 503 and every 5xx. For example, a 502
            // saves the bundle with FailureCode "http_502", while a 404 has already returned
            // Failed.
            try
            {
                Directory.CreateDirectory(_saveDir);
                var path = Path.Combine(_saveDir, $"diag-{at:yyyyMMdd-HHmmss}.json");
                // bridge is null here if the failure came before or during the bridge fetch.
                await File.WriteAllTextAsync(path, Bundle(id, note, pos, bridge).ToJsonString()).ConfigureAwait(false);
                progress?.Report(DiagSendStep.Complete);
                return new DiagSelfReport { Status = DiagSelfStatus.Saved, FailureCode = Code(e), At = at, SavedPath = path };
            }
            catch (IOException io)
            {
                _log.Warn("diag", "обращение не сохранено", io);
                return new DiagSelfReport { Status = DiagSelfStatus.Failed, FailureCode = "disk", At = at };
            }
        }
    }

    /// <summary>
    /// pos and bridge are deep-cloned because a JsonNode can belong to only one parent; this lets
    /// the same pos go into both the upload attempt and the saved file. "at" is the time of
    /// bundling, not the start of the report.
    /// </summary>
    private JsonObject Bundle(string? requestId, string? note, JsonObject pos, JsonObject? bridge) => new()
    {
        ["requestId"] = requestId,
        ["device"] = _device,
        ["note"] = note,
        ["at"] = Now.ToString("O"),
        ["pos"] = pos.DeepClone(),
        ["bridge"] = bridge?.DeepClone(),
    };

    /// <summary>
    /// For example, a 404 gives "http_404", a timeout gives "timeout", and a connection failure
    /// without a status gives "network".
    /// </summary>
    private static string Code(Exception e) => e switch
    {
        HttpRequestException { StatusCode: { } s } => "http_" + (int)s,
        TaskCanceledException => "timeout",
        _ => "network",
    };

    /// <summary>
    /// Disposing stops the polling timer; a poll already in flight still finishes.
    /// </summary>
    public void Dispose() => SetForeground(false);
}
