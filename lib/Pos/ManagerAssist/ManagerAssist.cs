using System.Net;
using System.Text.Json.Nodes;

namespace Garvora.Pos.ManagerAssist;

/// <summary>Выход клиента в облако: GET и POST пути {ApiBase}/… от имени текущего входа.</summary>
public sealed record AssistPorts(
    Func<string, CancellationToken, Task<JsonNode?>> Get,
    Func<string, JsonNode?, CancellationToken, Task<JsonNode?>> Post);

public enum AssistOutcomeKind
{
    /// <summary>Зов ушёл; <see cref="AssistOutcome.Called"/> — скольким менеджерам.</summary>
    Sent,
    /// <summary>На точке нет менеджера, которого можно позвать.</summary>
    Nobody,
    /// <summary>Касса только что звала: пауза ещё идёт.</summary>
    Cooldown,
    /// <summary>Облако отказало: с этой точки только что звали.</summary>
    SendCooldown,
    OfflineNow,
    Failed,
}

/// <summary>Чем кончился зов менеджера; <see cref="Code"/> — код сбоя для журнала.</summary>
public sealed record AssistOutcome(AssistOutcomeKind Kind, int Called = 0, string? Code = null);

/// <summary>Правила зова: пауза между зовами одной кассы.</summary>
public static class ManagerAssistLogic
{
    public static readonly TimeSpan Cooldown = TimeSpan.FromSeconds(60);

    /// <summary>Ответ облака {"called": n} → итог.</summary>
    public static AssistOutcome FromReply(JsonNode? reply) =>
        (int?)reply?["called"] is { } n
            ? n > 0 ? new AssistOutcome(AssistOutcomeKind.Sent, n) : new AssistOutcome(AssistOutcomeKind.Nobody)
            : new AssistOutcome(AssistOutcomeKind.Failed, Code: "reply");
}

/// <summary>
/// Зов менеджера к кассе: облако ({ApiBase}/manager-assist) шлёт его менеджерам точки. Пока зов в пути — занят,
/// после отправленного зова — пауза <see cref="ManagerAssistLogic.Cooldown"/>.
/// </summary>
public sealed class ManagerAssistClient
{
    private readonly AssistPorts _ports;
    private readonly Func<bool> _online;
    private readonly Func<DateTimeOffset> _now;
    private DateTimeOffset? _sentAt;

    public ManagerAssistClient(AssistPorts ports, Func<bool> online, Func<DateTimeOffset>? now = null)
    {
        _ports = ports;
        _online = online;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public bool Busy { get; private set; }

    public bool CoolingDown => _sentAt is { } at && _now() - at < ManagerAssistLogic.Cooldown;

    public async Task<AssistOutcome> CallAsync(string locationId, string? locationName, string? caller, string message,
        CancellationToken ct)
    {
        if (Busy || CoolingDown) return new AssistOutcome(AssistOutcomeKind.Cooldown);
        if (!_online()) return new AssistOutcome(AssistOutcomeKind.OfflineNow);
        Busy = true;
        try
        {
            var outcome = ManagerAssistLogic.FromReply(await _ports.Post("manager-assist", new JsonObject
            {
                ["locationId"] = locationId,
                ["locationName"] = locationName,
                ["caller"] = caller,
                ["message"] = message,
            }, ct));
            if (outcome.Kind == AssistOutcomeKind.Sent) _sentAt = _now();
            return outcome;
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.TooManyRequests)
        {
            return new AssistOutcome(AssistOutcomeKind.SendCooldown);
        }
        catch (HttpRequestException e)
        {
            return e.StatusCode is null
                ? new AssistOutcome(AssistOutcomeKind.OfflineNow, Code: e.Message)
                : new AssistOutcome(AssistOutcomeKind.Failed, Code: ((int)e.StatusCode).ToString());
        }
        catch (Exception e) when (e is IOException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            return new AssistOutcome(AssistOutcomeKind.OfflineNow, Code: e.GetType().Name);
        }
        finally
        {
            Busy = false;
        }
    }
}
