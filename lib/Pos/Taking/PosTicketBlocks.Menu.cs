using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;

namespace Garvora.Pos.Taking;

/// <summary>Пречек, напечатанный по заказу: какой заказ и когда (ISO UTC).</summary>
public sealed record PosPrecheckMark(string OrderId, string At);

public static partial class PosTicketBlocks
{
    private static JsonNode? Look(string? appearanceJson, string key) => PosTicketWebAppearance.Parse(appearanceJson)?[key];

    private static bool Flag(string? appearanceJson, string key, bool fallback) =>
        Look(appearanceJson, key) is JsonValue v && v.TryGetValue(out bool b) ? b : fallback;

    /// <summary>Отправленные строки под замком (appearance "sentLock"; без ключа — под замком).</summary>
    public static bool SentLockOn(PosViewSettings view) => Flag(view.AppearanceJson, "sentLock", true);

    /// <summary>Блоки чека в порядке веб-раскладки (appearance "blockOrder": "web").</summary>
    public static bool WebBlockOrder(PosViewSettings view) => (string?)Look(view.AppearanceJson, "blockOrder") == "web";

    /// <summary>Полоса «кому строка» в чеке — когда гости включены и заказ за столом.</summary>
    public static bool GuestAssignOn(TakingUi ui, bool guests, PosServiceMode mode) =>
        guests && mode == PosServiceMode.Table && ui.Active;

    /// <summary>Счёт по гостю — когда гостей хотя бы двое.</summary>
    public static bool GuestBillOn(int guests) => guests >= 2;

    /// <summary>Фишки строки гостей ("guestCount", "tableTimer") — те, что есть, в порядке раскладки экрана.</summary>
    public static IReadOnlyList<string> GuestsRow(PosScreenView screen, IReadOnlySet<string> present) =>
        PosScreenBlocks.Arrange(screen, ((string[])["guestCount", "tableTimer"]).Where(present.Contains));

    /// <summary>Таймер стола — у сохранённого заказа за столом.</summary>
    public static bool TableTimerOn(TakingUi ui, PosServiceMode mode) =>
        mode == PosServiceMode.Table && ui.Active && ui.TargetOrder is not null && ui.OrderType == "dine-in";

    /// <summary>Через сколько минут без изменений стол считается простаивающим (appearance "tableIdleMinutes");
    /// null — правила нет.</summary>
    public static int? TableIdleMinutes(string? appearanceJson) =>
        Look(appearanceJson, "tableIdleMinutes") is JsonValue v && v.TryGetValue(out int n) && n > 0 ? n : null;

    /// <summary>Плашка таймера стола: «⏱ 1:05».</summary>
    public static string TableTimerLabel(PosBillTimer t) =>
        "⏱ " + (t.Minutes / 60).ToString(CultureInfo.InvariantCulture) + ":" + (t.Minutes % 60).ToString("00", CultureInfo.InvariantCulture);

    /// <summary>Чаевые в чеке: у точки есть свои проценты чаевых или внешний вид их включает (appearance "ticketTips").</summary>
    public static bool TipsOn(TakingUi ui) =>
        ui.Active && (ui.Location?.TipPresets is { Count: > 0 } || Flag(ui.View.AppearanceJson, "ticketTips", false));

    /// <summary>По заказу на экране напечатан пречек: его строки держит напечатанный счёт.</summary>
    public static bool PrecheckHolds(TakingUi ui) =>
        ui.TargetOrder is { } order && ui.Precheck is { } mark && mark.OrderId == order.OrderId;

    /// <summary>Только значок подписи команды («🖨 Пречек» → «🖨»); подпись без значка — как есть.</summary>
    public static string IconOnly(string label)
    {
        var at = label.IndexOf(' ');
        if (at <= 0) return label;
        var head = label[..at];
        return head.Any(char.IsLetterOrDigit) ? label : head;
    }
}
