using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.Controller;

namespace Garvora.Pos.Host;

/// <summary>Правила экрана приёма заказа, которые считаются из его состояния: что можно нажать, что показать.</summary>
public static class TakingScreen
{
    /// <summary>Сколько держится «отменить» после удаления строки.</summary>
    public static readonly TimeSpan UndoWindow = TimeSpan.FromSeconds(5);
    /// <summary>Пауза набора в поиске, после которой ищется.</summary>
    public static readonly TimeSpan SearchDebounce = TimeSpan.FromMilliseconds(250);

    /// <summary>Отправить можно новые строки; черновик дополнения — и без них (заметки, гости).</summary>
    public static bool CanSubmit(TakingUi ui) =>
        ui.Active && ui.Location is not null && !ui.Loading
        && (ui.Lines.Count > 0 || (ui.DraftMode && ui.TargetOrder is not null));

    /// <summary>К оплате — чек, где есть что оплачивать.</summary>
    public static bool CanPay(TakingUi ui) =>
        ui.Active && ui.Location is not null && !ui.Submitting && ui.AllLines.Any(l => !l.IsCompanion) && ui.Total > 0;

    /// <summary>Лист чека открывается, когда в нём есть строки, а с заметками к заказу — и пустым.</summary>
    public static bool CanOpenTicket(TakingUi ui, bool orderNotes) =>
        ui.Lines.Count > 0 || ui.SentLines.Count > 0 || (orderNotes && ui.Active);

    /// <summary>Цена при оплате наличными со скидкой точки; null — скидки нет.</summary>
    public static double? CashPrice(double subtotal, double cashDiscountPercent) =>
        cashDiscountPercent > 0 && subtotal > 0
            ? Math.Round(subtotal * (1 - Math.Min(cashDiscountPercent, 100) / 100), 2, MidpointRounding.AwayFromZero)
            : null;

    /// <summary>Гостей на одного меньше; с одного — «не задано».</summary>
    public static int? GuestsMinus(int? guests) => guests is > 1 ? guests - 1 : null;

    public static int GuestsPlus(int? guests) => (guests ?? 0) + 1;

    /// <summary>Товар нельзя продать: он в стоп-листе.</summary>
    public static bool IsDisabled(CdnMenuItem item) => item.Stoplist;

    /// <summary>То же для чека: ещё и когда экран занят отправкой или меню не загружено.</summary>
    public static bool IsDisabled(CdnMenuItem item, TakingUi ui) => IsDisabled(item) || !ui.Active || ui.Submitting;

    /// <summary>Товар без выбора: ни вариантов, ни добавок, ни модификаторов.</summary>
    public static bool IsPlain(CdnMenuItem item) =>
        item.VariantGroups.Count == 0 && item.Addons.Count == 0 && item.Modifiers.All(g => g.Options.Count == 0);

    /// <summary>Количество в чеке по товарам.</summary>
    public static IReadOnlyDictionary<string, double> QtyByItem(IEnumerable<TicketLine> lines) =>
        lines.Where(l => !l.IsCompanion).GroupBy(l => l.ItemId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity), StringComparer.Ordinal);

    /// <summary>Позиций в чеке: штуки, весовая строка — одна позиция.</summary>
    public static int TicketCount(IEnumerable<TicketLine> lines) =>
        (int)lines.Where(l => !l.IsCompanion).Sum(l => l.SoldByWeight ? 1 : Math.Ceiling(l.Quantity));

    public static int SentCount(IEnumerable<TicketLine> lines) =>
        TicketCount(lines.Where(l => l.WorkflowStatus is not ("cancelled" or "rejected")));

    /// <summary>Строка, которую убавляет «−» на плитке товара: последняя штучная строка этого товара.</summary>
    public static string? MinusLineId(IReadOnlyList<TicketLine> lines, string itemId) =>
        lines.LastOrDefault(l => l.ItemId == itemId && !l.IsCompanion && !l.SoldByWeight)?.LineId;

    /// <summary>Заголовок чека: новый заказ, дополнение заказа или черновик дополнения с номером.</summary>
    public static string Title(TakingUi ui, string newOrder, string addItems, Func<int, string> draftAppend) =>
        ui.TargetOrder is not { } order ? newOrder
        : ui.DraftMode && order.OrderNumber > 0 ? draftAppend(order.OrderNumber)
        : addItems;

    public static string OrderTypeValue(TakingUi ui) => ui.OrderType;

    /// <summary>Буквы на плитке без фото: первые буквы двух первых слов названия.</summary>
    public static string Monogram(string name) =>
        string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => char.IsLetterOrDigit(w[0]))
            .Take(2).Select(w => char.ToUpperInvariant(w[0])));

    private static readonly uint[] Placeholders =
        [0xFFE57373, 0xFFF06292, 0xFFBA68C8, 0xFF7986CB, 0xFF4FC3F7, 0xFF4DB6AC, 0xFF81C784, 0xFFFFB74D, 0xFFA1887F, 0xFF90A4AE];

    /// <summary>Цвет плитки без фото: один и тот же для одного товара.</summary>
    public static uint PlaceholderArgb(string id)
    {
        uint h = 2166136261;
        foreach (var c in id) h = (h ^ c) * 16777619;
        return Placeholders[h % (uint)Placeholders.Length];
    }
}
