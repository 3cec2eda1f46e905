/*
 * Holds the strings of the advance-taking screen in Russian and English, one shared instance per
 * language. A locale starting with "ru" in any case selects Russian; anything else, including null
 * or empty, selects English. Each reason an advance is blocked maps to a message through Why, and
 * templates containing "{0}" are completed by Fill.
 */
namespace Garvora.Pos.Money.Advance;

/// <summary>Тексты приёма аванса по языку интерфейса; английский, когда язык не русский.</summary>
public sealed record PosAdvanceTexts
{
    public string Command { get; init; } = "";
    public string Title { get; init; } = "";
    public string Hint { get; init; } = "";
    public string Loading { get; init; } = "";
    public string Saving { get; init; } = "";
    public string Prepaid { get; init; } = "";
    public string Remaining { get; init; } = "";
    public string AmountLabel { get; init; } = "";
    public string TooMuch { get; init; } = "";
    public string Method { get; init; } = "";
    public string Cash { get; init; } = "";
    public string Card { get; init; } = "";
    public string CardNote { get; init; } = "";
    public string Confirm { get; init; } = "";
    public string Cancel { get; init; } = "";
    public string Close { get; init; } = "";
    public string Retry { get; init; } = "";
    public string Taken { get; init; } = "";
    /// <summary>
    /// Besides its own use, this is the fallback text Why returns for any block reason without an
    /// entry.
    /// </summary>
    public string Error { get; init; } = "";
    /// <summary>Название строки чека ККТ.</summary>
    public string LineName { get; init; } = "";
    /// <summary>«{0}» — ошибка ККТ.</summary>
    public string FiscalFailed { get; init; } = "";
    /// <summary>«{0}» — что ответило облако.</summary>
    public string NotSignalled { get; init; } = "";
    /// <summary>
    /// The init accessor is private, so only the two instances below can set this table; both cover
    /// every AdvanceBlock value except None.
    /// </summary>
    private IReadOnlyDictionary<AdvanceBlock, string> Blocks { get; init; } = new Dictionary<AdvanceBlock, string>();

    /// <summary>
    /// A reason missing from the table falls back to Error; for example Why(AdvanceBlock.None)
    /// returns "Advance not taken" in the English set.
    /// </summary>
    public string Why(AdvanceBlock block) => Blocks.TryGetValue(block, out var s) ? s : Error;

    /// <summary>Подставляет значение вместо «{0}»; пусто — без хвоста.</summary>
    public static string Fill(string template, string? value) => template.Replace("{0}", value ?? "").TrimEnd(' ', ':');

    /// <summary>
    /// "".StartsWith("ru") is false, so a null locale yields En.
    /// </summary>
    public static PosAdvanceTexts ForLocale(string? locale) => (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    /// <summary>
    /// FiscalFailed and NotSignalled end in ": {0}"; when Fill gets null it removes the placeholder
    /// and trims trailing spaces and colons, so no dangling colon is left.
    /// </summary>
    private static readonly PosAdvanceTexts Ru = new()
    {
        Command = "Аванс", Title = "Аванс на заказ", Hint = "Предоплата по заказу: на неё пробивается чек «аванс».",
        Loading = "Загрузка…", Saving = "Сохраняю аванс…", Prepaid = "Уже внесено", Remaining = "Осталось оплатить:",
        AmountLabel = "Сумма аванса", TooMuch = "Больше остатка по заказу.", Method = "Способ", Cash = "Наличные", Card = "Карта",
        CardNote = "Картой — через терминал, после подтверждения.", Confirm = "Внести", Cancel = "Отмена", Close = "Закрыть",
        Retry = "Повторить", Taken = "Аванс внесён.", Error = "Аванс не принят", LineName = "Аванс по заказу",
        FiscalFailed = "Аванс внесён, чек ККТ не пробит: {0}", NotSignalled = "Облако не подтвердило аванс: {0}",
        Blocks = new Dictionary<AdvanceBlock, string>
        {
            [AdvanceBlock.UnsavedLines] = "Сначала сохраните заказ: в чеке есть несохранённые позиции.",
            [AdvanceBlock.NoOrder] = "Выберите сохранённый заказ, на который вносится аванс.",
            [AdvanceBlock.Offline] = "Нет связи с облаком — аванс принять нельзя.",
            [AdvanceBlock.NoShift] = "Откройте кассовую смену.",
            [AdvanceBlock.PriceMissing] = "У заказа нет суммы к оплате.",
            [AdvanceBlock.FullyPaid] = "Заказ уже оплачен полностью.",
        },
    };

    /// <summary>
    /// For example, Fill(FiscalFailed, null) turns "Advance taken, fiscal receipt not printed: {0}"
    /// into "Advance taken, fiscal receipt not printed", while Fill(FiscalFailed, "timeout") gives
    /// "Advance taken, fiscal receipt not printed: timeout".
    /// </summary>
    private static readonly PosAdvanceTexts En = new()
    {
        Command = "Advance", Title = "Advance on order", Hint = "A prepayment on the order; an advance receipt is printed.",
        Loading = "Loading…", Saving = "Saving the advance…", Prepaid = "Already paid", Remaining = "Left to pay:",
        AmountLabel = "Advance amount", TooMuch = "More than is left on the order.", Method = "Method", Cash = "Cash", Card = "Card",
        CardNote = "By card: through the terminal once confirmed.", Confirm = "Take", Cancel = "Cancel", Close = "Close",
        Retry = "Retry", Taken = "Advance taken.", Error = "Advance not taken", LineName = "Advance on order",
        FiscalFailed = "Advance taken, fiscal receipt not printed: {0}", NotSignalled = "The cloud did not confirm the advance: {0}",
        Blocks = new Dictionary<AdvanceBlock, string>
        {
            [AdvanceBlock.UnsavedLines] = "Save the order first: the ticket has unsaved lines.",
            [AdvanceBlock.NoOrder] = "Choose the saved order the advance is for.",
            [AdvanceBlock.Offline] = "No connection to the cloud; an advance cannot be taken.",
            [AdvanceBlock.NoShift] = "Open a cash shift.",
            [AdvanceBlock.PriceMissing] = "The order has nothing to pay.",
            [AdvanceBlock.FullyPaid] = "The order is already paid in full.",
        },
    };
}
