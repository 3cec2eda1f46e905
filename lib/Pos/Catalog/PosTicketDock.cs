using Garvora.Pos.Taking;

namespace Garvora.Pos.Catalog;

/// <summary>
/// Нижняя панель чека по зоне "ticketDock" экрана: раскладка своя (<see cref="CompactPay"/>), какие ключи денег идут
/// группой под ней (<see cref="MoneyGroup"/>), заменяют ли они кнопку отправки.
/// </summary>
public sealed record PosTicketDockPlan(bool CompactPay, IReadOnlyList<string> MoneyGroup, bool SendReplaced)
{
    /// <summary>Панель без раскладки экрана: отправка и оплата как всегда.</summary>
    public static PosTicketDockPlan Legacy { get; } = new(false, [], false);

    public bool HasMoney => MoneyGroup.Count > 0;
}

/// <summary>Правила нижней панели чека.</summary>
public static class PosTicketDock
{
    /// <summary>Ключи денег панели: наличные, карта, счёт по QR и «ещё способы оплаты».</summary>
    private static readonly HashSet<string> Money = new(StringComparer.Ordinal) { "payCash", "payCard", "billQr", "payButton" };

    /// <summary>
    /// План панели по зоне "ticketDock" экрана. Без раскладки или с пустой зоной — <see cref="PosTicketDockPlan.Legacy"/>.
    /// Чек доставки деньги на кассе не берёт: его ключи денег не показываются. Кнопку отправки заменяют ключи оплаты,
    /// когда зона её не ставит.
    /// </summary>
    public static PosTicketDockPlan Plan(PosScreenView screen, PosCommandContext ctx, bool delivery)
    {
        var zone = screen.Zone("ticketDock");
        if (!screen.HasLayout || zone.Count == 0) return PosTicketDockPlan.Legacy;
        var money = delivery ? [] : zone.Where(Money.Contains).Distinct(StringComparer.Ordinal)
            .Where(id => id == "payButton" || PosScreenCommands.State(id, ctx) is not null).ToList();
        var replaced = money.Any(id => id is "payCash" or "payCard") && !zone.Contains("sendKitchen");
        return new PosTicketDockPlan(true, money, replaced);
    }

    /// <summary>Команды полосы чека без тех, что панель уже показывает ключами денег.</summary>
    public static IReadOnlyList<PosCommandState> Row(IReadOnlyList<PosCommandState> items, PosTicketDockPlan plan) =>
        plan.HasMoney ? items.Where(c => !plan.MoneyGroup.Contains(c.Id)).ToList() : items;

    /// <summary>Способ оплаты ключа: payCash — «cash», payCard — «card».</summary>
    public static string MethodOf(string id) => id == "payCard" ? "card" : "cash";

    /// <summary>
    /// Короткая подпись команды в сжатой полосе чека: карта — короткое слово, у подписи со значком — только значок;
    /// счётчик — через точку.
    /// </summary>
    public static string CompactLabel(string id, string label, int badge, PosTicketDockTexts texts)
    {
        var tail = badge > 0 ? " · " + badge : "";
        if (id == "payCard") return "💳 " + texts.PayCard + tail;
        var space = label.IndexOf(' ');
        return (space > 0 && !char.IsLetterOrDigit(label, 0) ? label[..space] : label) + tail;
    }
}
