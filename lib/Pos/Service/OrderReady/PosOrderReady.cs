using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Models;

namespace Garvora.Pos.Service.OrderReady;

public enum PosCallState
{
    Preparing,
    Ready,
}

/// <summary>Заказ, который можно вызвать: сам заказ, его номер для табло и готов ли он.</summary>
public sealed record PosCallOrder(OrderSummary Order, string Number, PosCallState State);

/// <summary>Номер на табло очереди: чья витрина (домен) и номер заказа.</summary>
public sealed record PosQueueEntry(string Domain, int OrderNumber);

/// <summary>Табло очереди точки: включено ли, показывает ли доставку; готовые и готовящиеся номера.</summary>
public sealed record PosQueueBoard(bool Enabled, bool IncludeDelivery)
{
    public IReadOnlyList<PosQueueEntry> Ready { get; init; } = [];
    public IReadOnlyList<int> Preparing { get; init; } = [];
}

/// <summary>Ответ на запланированный вызов: прошёл ли он и почему нет.</summary>
public sealed class PosCallScheduledEventArgs(bool ok, string? error) : EventArgs
{
    public bool Ok { get; } = ok;
    public string? Error { get; } = error;
}

/// <summary>
/// Вызов готового заказа: номер на табло очереди и голосом. Готовые — заказы в статусе "ready", готовящиеся —
/// принятые кухней; выданные, закрытые и (если табло так настроено) доставка не показываются.
/// </summary>
public static partial class PosOrderReady
{
    /// <summary>Насколько давние заказы показывает табло.</summary>
    public static readonly TimeSpan BoardRecent = TimeSpan.FromHours(2);

    private static readonly HashSet<string> PreparingStatuses = new(StringComparer.OrdinalIgnoreCase)
        { "new", "accepted", "cooking", "preparing", "open" };

    private static bool IsDelivery(OrderSummary o) => string.Equals(o.OrderType, "delivery", StringComparison.OrdinalIgnoreCase);

    private static PosCallState? StateOf(OrderSummary o) =>
        o.HandedOver ? null
        : string.Equals(o.Status, "ready", StringComparison.OrdinalIgnoreCase) ? PosCallState.Ready
        : PreparingStatuses.Contains(o.Status) ? PosCallState.Preparing
        : null;

    private static bool Recent(OrderSummary o, DateTimeOffset now) =>
        !DateTimeOffset.TryParse(o.UpdatedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
        || now - at <= BoardRecent;

    /// <summary>Номер для табло: положительный номер заказа; иначе null.</summary>
    public static string? DisplayNumber(int? orderNumber) =>
        orderNumber is > 0 ? orderNumber.Value.ToString(CultureInfo.InvariantCulture) : null;

    public static int? Parse(int? orderNumber) => orderNumber is > 0 ? orderNumber : null;

    /// <summary>Номер, набранный кассиром: только цифры, без ведущих нулей, до 6 знаков; иначе null.</summary>
    public static string? NormalizeNumber(string? raw)
    {
        var s = (raw ?? "").Trim().TrimStart('#');
        if (s.Length == 0 || s.Length > 6 || !s.All(char.IsAsciiDigit)) return null;
        s = s.TrimStart('0');
        return s.Length == 0 ? null : s;
    }

    /// <summary>Заказы точки, которые можно вызвать, по порядку номеров.</summary>
    public static IReadOnlyList<PosCallOrder> Callable(IEnumerable<OrderSummary> orders, string locationId, DateTimeOffset now,
        bool includeDelivery) =>
        orders.Where(o => o.LocationId == locationId && o.OrderNumber > 0 && (includeDelivery || !IsDelivery(o)) && Recent(o, now))
            .Select(o => StateOf(o) is { } st ? new PosCallOrder(o, DisplayNumber(o.OrderNumber)!, st) : null)
            .OfType<PosCallOrder>()
            .OrderBy(c => c.Order.OrderNumber)
            .ToList();

    /// <summary>Поля, которые отмечают заказ готовым; null — он уже готов или закрыт.</summary>
    public static JsonObject? ReadySignal(string? status, IEnumerable<object>? items) =>
        status is null || status.Equals("ready", StringComparison.OrdinalIgnoreCase)
            || status is "completed" or "closed" or "paid" or "cancelled"
            ? null
            : new JsonObject { ["status"] = "ready", ["readyAt"] = DateTimeOffset.UtcNow.ToString("O") };

    /// <summary>Настройки табло из настроек точки: {"orderReady": {"board": true, "includeDelivery": false}}.</summary>
    public static PosQueueBoard BoardOf(string? json)
    {
        var node = string.IsNullOrWhiteSpace(json) ? null : JsonNode.Parse(json);
        var s = node?["orderReady"] as JsonObject;
        return new PosQueueBoard((bool?)s?["board"] ?? false, (bool?)s?["includeDelivery"] ?? false);
    }

    /// <summary>
    /// Табло из заказов облака: готовые (последние сверху, не больше <paramref name="max"/>) и готовящиеся.
    /// <paramref name="state"/> — настройки табло точки (как в <see cref="BoardOf"/>); null — табло со всеми заказами.
    /// </summary>
    public static PosQueueBoard BoardFrom(IEnumerable<OrderSummary> orders, string? state, int max)
    {
        var board = state is null ? new PosQueueBoard(true, true) : BoardOf(state);
        var now = DateTimeOffset.UtcNow;
        var shown = orders.Where(o => o.OrderNumber > 0 && (board.IncludeDelivery || !IsDelivery(o)) && Recent(o, now)).ToList();
        return board with
        {
            Ready = shown.Where(o => StateOf(o) == PosCallState.Ready)
                .OrderByDescending(o => o.UpdatedAt, StringComparer.Ordinal)
                .Take(max)
                .Select(o => new PosQueueEntry(o.FrontDomain ?? o.LocationId, o.OrderNumber))
                .ToList(),
            Preparing = shown.Where(o => StateOf(o) == PosCallState.Preparing).Select(o => o.OrderNumber).Order().ToList(),
        };
    }

    /// <summary>Кадр вызова для облака (табло и голос на других устройствах); null — нечего вызывать.</summary>
    public static string? CallFrame(string? domain, string? number) =>
        string.IsNullOrWhiteSpace(domain) || NormalizeNumber(number) is not { } n ? null
        : new JsonObject
        {
            ["type"] = "queue.call",
            ["domain"] = domain,
            ["number"] = n,
            ["at"] = DateTimeOffset.UtcNow.ToString("O"),
        }.ToJsonString();

    /// <summary>Вызов из кадра облака или строки "домен:номер"; null — не вызов.</summary>
    public static (string Domain, string Number)? ParseCommand(string? text)
    {
        var s = (text ?? "").Trim();
        if (s.StartsWith('{'))
        {
            try
            {
                var o = JsonNode.Parse(s) as JsonObject;
                return (string?)o?["type"] == "queue.call" && (string?)o["domain"] is { Length: > 0 } d
                    && NormalizeNumber((string?)o["number"]) is { } n ? (d, n) : null;
            }
            catch (System.Text.Json.JsonException) { return null; }
        }
        var cut = s.LastIndexOf(':');
        return cut > 0 && NormalizeNumber(s[(cut + 1)..]) is { } num ? (s[..cut], num) : null;
    }

    public static string SpeakText(PosOrderReadyTexts t, string? locale, string number) =>
        PosOrderReadyTexts.Fill(t.Speak, "n", number);

    public static string SpeakText(PosOrderReadyTexts t, string? locale, int number) =>
        SpeakText(t, locale, number.ToString(CultureInfo.InvariantCulture));

    public static string LedText(PosOrderReadyTexts t, string number) => PosOrderReadyTexts.Fill(t.Led, "n", number);

    public static string LedText(PosOrderReadyTexts t, int number) => LedText(t, number.ToString(CultureInfo.InvariantCulture));

    /// <summary>Страница настройки табло в кабинете владельца.</summary>
    public static string IntegrationsUrl(string adminWebBase, string? locale) =>
        adminWebBase.TrimEnd('/') + "/" + (locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? "en" : "ru")
        + "/integrations/queue-board";
}
