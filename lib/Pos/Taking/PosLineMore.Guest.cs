using Garvora.Orders.Taking;

namespace Garvora.Pos.Taking;

/// <summary>Пункт меню ⋯ строки чека.</summary>
public enum PosLineMoreItem
{
    ItemInfo,
    PrepAhead,
    Workflow,
    LineDiscountSet,
    LineDiscountRemove,
    LineNote,
}

/// <summary>
/// Что известно о строке для меню ⋯: отменена, чек сохранён в заказ, кассир — администратор зала, заметки строк
/// включены, скидки показаны и чек не заперт, товар есть в меню, строка ждёт курса, строка уже в заказе, у строки
/// есть скидка.
/// </summary>
public sealed record PosLineMoreFacts(
    bool Cancelled,
    bool HasOrder,
    bool HallAdmin,
    bool NotesOn,
    bool DiscountsOn,
    bool InMenu,
    bool Held,
    bool Saved,
    bool HasDiscount);

public static partial class PosLineMore
{
    /// <summary>
    /// Пункты меню ⋯ по порядку: карточка товара (товар есть в меню); заранее на кухню (строка в заказе ждёт курса);
    /// шаги кухни (строка в заказе уже на кухне, только администратору зала); скидка строки — поставить или убрать
    /// (скидки показаны); заметка (строка ещё не в заказе). Отменённая строка — только карточка товара.
    /// </summary>
    public static IReadOnlyList<PosLineMoreItem> Items(PosLineMoreFacts f)
    {
        var list = new List<PosLineMoreItem>();
        if (f.InMenu) list.Add(PosLineMoreItem.ItemInfo);
        if (f.Cancelled) return list;
        var sent = f.HasOrder && f.Saved;
        if (sent && f.Held) list.Add(PosLineMoreItem.PrepAhead);
        if (sent && !f.Held && f.HallAdmin) list.Add(PosLineMoreItem.Workflow);
        if (f.DiscountsOn) list.Add(f.HasDiscount ? PosLineMoreItem.LineDiscountRemove : PosLineMoreItem.LineDiscountSet);
        if (f.NotesOn && !f.Saved) list.Add(PosLineMoreItem.LineNote);
        return list;
    }

    /// <summary>Кнопка ⋯ видна, когда у строки есть хоть один пункт.</summary>
    public static bool Shown(PosLineMoreFacts f) => Items(f).Count > 0;

    /// <summary>Подпись состояния строки на кухне; незнакомое состояние — как есть.</summary>
    public static string StateLabel(PosLineMoreTexts t, string status) =>
        t.States.TryGetValue(status, out var s) ? s : status;

    /// <summary>Подпись шага по ключу из <see cref="Transitions"/>; незнакомый ключ — как есть.</summary>
    public static string ActionLabel(PosLineMoreTexts t, string labelKey) =>
        t.Actions.TryGetValue(labelKey, out var s) ? s : labelKey;
}
