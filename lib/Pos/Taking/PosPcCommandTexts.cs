/*
 * Supplies the labels for the PC register's commands and its lock screen in two fixed sets,
 * Russian and English, which ForLocale chooses by locale. Texts that carry a slot such as {name},
 * {date} or {sum} are completed through Fill. Both sets are built positionally, so each argument
 * in En and Ru lands in the parameter at the same place in the record's list.
 */
namespace Garvora.Pos.Taking;

/// <summary>Подписи команд кассы на ПК и экрана запора по языку (ru, иначе en).</summary>
public sealed partial record PosPcCommandTexts(
    string Lock, string LockTitle, string LockHint, string LockedBy, string LockSignOut, string LockSignOutHint,
    string DrawerOpen, string PriceCheck, string ItemInfo, string ItemInfoPickHint, string ItemInfoCancel,
    string DineIn, string ToGo, string CreditCheckedAt,
    string Cancel, string ReasonChange, string ReasonCashCheck, string ReasonMistake, string ReasonOther,
    string DrawerTitle, string DrawerHint, string DrawerReason, string DrawerComment, string DrawerCommentRequired,
    string DrawerConfirm, string DrawerOpened, string DrawerFailed, string NeedBridge,
    string PriceTitle, string PriceIntro, string PricePlaceholder, string PriceNotAdded, string PriceClose, string PriceNone,
    string CreditAvailable, string CreditDebt, string CreditNone, string CreditFailed, string CreditLoading, string CreditTip)
{
    /// <summary>
    /// Only a locale starting with "ru", in any case (for example "ru-RU"), gets Russian; null,
    /// empty and every other locale fall back to English, and the same shared instance is returned
    /// on each call.
    /// </summary>
    public static PosPcCommandTexts ForLocale(string? locale) =>
        (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    /// <summary>
    /// Replaces every occurrence of the braced key, e.g. Fill(CreditDebt, "sum", "120") gives "Owes
    /// 120" in English; a template without that slot comes back unchanged.
    /// </summary>
    public static string Fill(string template, string key, string value) => template.Replace("{" + key + "}", value);

    /// <summary>
    /// Arguments follow the constructor order exactly; inserting or moving one shifts every text
    /// after it, so En and Ru have to change together.
    /// </summary>
    private static readonly PosPcCommandTexts En = new(
        "Lock", "Register locked", "Enter the PIN of any staff member of this location to unlock.", "Locked by {name}",
        "Sign out", "The lock is lifted and the account signs out; signing in again is needed.",
        "Open drawer", "Price check", "Item info", "Tap an item to see its details.", "Cancel",
        "Dine in", "To go", "checked {date}",
        "Cancel", "Change", "Cash check", "Mistake", "Other",
        "Open the cash drawer", "The drawer opens without a sale; the opening is written to the journal.", "Reason",
        "Comment", "Say why the drawer is opened", "Open", "Drawer opened", "The drawer did not open",
        "No hardware bridge: the drawer can't be opened",
        "Price check", "Find an item by name or code to see its price.", "Name or code", "Nothing is added to the ticket.",
        "Close", "Nothing found",
        "Prepaid {sum}", "Owes {sum}", "No balance", "Balance unknown", "Balance…", "Guest balance: {sum}");

    /// <summary>
    /// Uses the same slot names as En ({name}, {date}, {sum}), so one Fill call serves both
    /// languages.
    /// </summary>
    private static readonly PosPcCommandTexts Ru = new(
        "Запереть", "Касса заперта", "Чтобы открыть, введите PIN любого сотрудника точки.", "Заперто: {name}",
        "Выйти", "Запор снимается, учётная запись выходит; нужно будет войти заново.",
        "Открыть ящик", "Проверка цены", "О товаре", "Нажмите на товар, чтобы увидеть подробности.", "Отмена",
        "В зале", "С собой", "проверено {date}",
        "Отмена", "Размен", "Проверка кассы", "Ошибка", "Другое",
        "Открыть денежный ящик", "Ящик откроется без продажи; открытие попадёт в журнал.", "Причина",
        "Комментарий", "Напишите, зачем открыт ящик", "Открыть", "Ящик открыт", "Ящик не открылся",
        "Нет моста оборудования: ящик не открыть",
        "Проверка цены", "Найдите товар по названию или коду, чтобы увидеть цену.", "Название или код",
        "В чек ничего не добавляется.", "Закрыть", "Ничего не найдено",
        "Аванс {sum}", "Долг {sum}", "Без счёта", "Счёт не получен", "Счёт…", "Счёт гостя: {sum}");
}
