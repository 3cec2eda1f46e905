namespace Garvora.Pos.Taking;

/// <summary>Подписи команд кассы на ПК и экрана запора по языку (ru, иначе en).</summary>
public sealed partial record PosPcCommandTexts(
    string Lock, string LockTitle, string LockHint, string LockedBy, string LockSignOut, string LockSignOutHint,
    string DrawerOpen, string PriceCheck, string ItemInfo, string ItemInfoPickHint, string ItemInfoCancel,
    string DineIn, string ToGo, string CreditCheckedAt)
{
    public static PosPcCommandTexts ForLocale(string? locale) =>
        (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    public static string Fill(string template, string key, string value) => template.Replace("{" + key + "}", value);

    private static readonly PosPcCommandTexts En = new(
        "Lock", "Register locked", "Enter the PIN of any staff member of this location to unlock.", "Locked by {name}",
        "Sign out", "The lock is lifted and the account signs out; signing in again is needed.",
        "Open drawer", "Price check", "Item info", "Tap an item to see its details.", "Cancel",
        "Dine in", "To go", "checked {date}");

    private static readonly PosPcCommandTexts Ru = new(
        "Запереть", "Касса заперта", "Чтобы открыть, введите PIN любого сотрудника точки.", "Заперто: {name}",
        "Выйти", "Запор снимается, учётная запись выходит; нужно будет войти заново.",
        "Открыть ящик", "Проверка цены", "О товаре", "Нажмите на товар, чтобы увидеть подробности.", "Отмена",
        "В зале", "С собой", "проверено {date}");
}
