/*
 * Holds the shared-terminal strings in two fixed instances, Russian and English: the kitchen-print
 * question after a bill is saved, the lock notes, and the notes for another waiter's bill. The
 * {n}, {table} and {waiter} placeholders stay in the text for the caller to fill.
 */
namespace Garvora.Pos.Taking;

/// <summary>Тексты общего терминала (вопрос о печати, блокировка, чужой счёт) по языку интерфейса; английский, когда язык не русский.</summary>
public sealed record PosSharedTerminalTexts
{
    /// <summary>
    /// Every property is required, so an initializer that leaves any of them out does not compile.
    /// That keeps the Ru and En sets complete.
    /// </summary>
    public required string AskTitle { get; init; }
    public required string AskHint { get; init; }
    public required string AskNone { get; init; }
    public required string AskChanges { get; init; }
    public required string WholeOrder { get; init; }
    public required string PrecheckGuest { get; init; }
    /// <summary>Записка блокировки; {n} — номер счёта.</summary>
    public required string LockSaved { get; init; }
    /// <summary>Записка блокировки со столом; {table}, {n}.</summary>
    public required string LockSavedTable { get; init; }
    /// <summary>Чужой счёт, только просмотр; {waiter} — официант счёта.</summary>
    public required string ForeignView { get; init; }
    /// <summary>Счёт другого официанта, открыт свободно; {waiter}.</summary>
    public required string ForeignLead { get; init; }
    /// <summary>
    /// Unlike its neighbours, this button label has no placeholder.
    /// </summary>
    public required string ForeignUnlock { get; init; }
    /// <summary>Подсказка к PIN старшего; {waiter}.</summary>
    public required string ForeignPinHint { get; init; }

    /// <summary>
    /// Matching ignores case: "ru-RU" and "RU" give Russian, while "en-US", "de" and null (treated
    /// as "") give English. Each call returns one of the two shared instances.
    /// </summary>
    public static PosSharedTerminalTexts ForLocale(string? locale) => (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    /// <summary>
    /// Both instances are static and readonly, so callers share them. Because the properties are
    /// init-only, changing one means making a `with` copy.
    /// </summary>
    private static readonly PosSharedTerminalTexts Ru = new()
    {
        AskTitle = "Печать на кухню",
        AskHint = "Счёт сохранён. Что напечатать по нему?",
        AskNone = "Ничего",
        AskChanges = "Только изменения",
        WholeOrder = "Весь заказ",
        PrecheckGuest = "Пречек гостю",
        LockSaved = "Счёт №{n} сохранён",
        LockSavedTable = "Стол {table}: счёт №{n} сохранён",
        ForeignView = "Счёт официанта {waiter}: только просмотр",
        ForeignLead = "Счёт официанта {waiter}",
        ForeignUnlock = "Открыть",
        ForeignPinHint = "PIN старшего, чтобы менять счёт официанта {waiter}",
    };

    private static readonly PosSharedTerminalTexts En = new()
    {
        AskTitle = "Kitchen print",
        AskHint = "The bill is saved. What should print for it?",
        AskNone = "Nothing",
        AskChanges = "Changes only",
        WholeOrder = "Whole order",
        PrecheckGuest = "Guest precheck",
        LockSaved = "Bill #{n} saved",
        LockSavedTable = "Table {table}: bill #{n} saved",
        ForeignView = "{waiter}'s bill: view only",
        ForeignLead = "{waiter}'s bill",
        ForeignUnlock = "Unlock",
        ForeignPinHint = "Manager PIN to change {waiter}'s bill",
    };
}
