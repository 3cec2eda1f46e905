/*
 * Holds the key-layout screen strings as an immutable record with two shared instances, Russian
 * and English, built once by object initializers; ForLocale hands out one of them. Every string
 * property defaults to empty, so a record built without values shows blanks rather than nulls.
 * Action labels come from a private dictionary keyed by action id, so callers ask Action for an id
 * instead of reading the table. Templates such as Detected and Imported carry {trigger} and
 * {count} placeholders that the caller replaces. The same initializers also set the ArrangeHint,
 * ArrangePicked and ArrangeLocalOnly hints declared in the Arrange file.
 */
namespace Garvora.Pos.Service.Keypad;

/// <summary>Тексты раскладки клавиш на языке кассы (русский; английский для "en").</summary>
public sealed partial record PosKeypadTexts
{
    public string Title { get; init; } = "";
    public string Help { get; init; } = "";
    public string NoBindings { get; init; } = "";
    public string AddBinding { get; init; } = "";
    public string Edit { get; init; } = "";
    public string Remove { get; init; } = "";
    public string Save { get; init; } = "";
    public string Cancel { get; init; } = "";
    public string Done { get; init; } = "";
    /// <summary>
    /// Listen, Listening and Recapture label the capture button in its three states: before
    /// recording, while waiting for a key, and after a trigger has been recorded.
    /// </summary>
    public string Listen { get; init; } = "";
    public string Listening { get; init; } = "";
    public string Recapture { get; init; } = "";
    /// <summary>«Записано: {trigger}».</summary>
    public string Detected { get; init; } = "";
    /// <summary>
    /// Shown when a capture ends with no trigger.
    /// </summary>
    public string CaptureTimeout { get; init; } = "";
    public string PickAction { get; init; } = "";
    public string ArgDish { get; init; } = "";
    public string ArgCategory { get; init; } = "";
    public string ArgPercent { get; init; } = "";
    public string SearchPlaceholder { get; init; } = "";
    /// <summary>
    /// DuplicateWarn is paired with Overwrite, the button that replaces the existing assignment.
    /// </summary>
    public string DuplicateWarn { get; init; } = "";
    public string Overwrite { get; init; } = "";
    public string Import { get; init; } = "";
    public string Export { get; init; } = "";
    /// <summary>«Загружено: {count}».</summary>
    public string Imported { get; init; } = "";
    public string ImportError { get; init; } = "";
    /// <summary>
    /// NeedRight and Unavailable are short refusals for actions the operator may not run or that
    /// the till cannot run.
    /// </summary>
    public string NeedRight { get; init; } = "";
    public string Unavailable { get; init; } = "";
    /// <summary>
    /// ArrangeTiles starts tile arrangement. ArrangeTilesOnly and ArrangeOffline explain when it is
    /// limited, and TileOrderSaveError reports a failed save.
    /// </summary>
    public string ArrangeTiles { get; init; } = "";
    public string ArrangeTilesOnly { get; init; } = "";
    public string ArrangeOffline { get; init; } = "";
    public string TileOrderSaveError { get; init; } = "";
    /// <summary>
    /// Because the init accessor is private, only the initializers in this type can fill the map; a
    /// with expression outside the type cannot. The empty default makes Action return "" on a
    /// record built without it.
    /// </summary>
    private IReadOnlyDictionary<string, string> Actions { get; init; } = new Dictionary<string, string>();

    /// <summary>Название действия; неизвестное — пустая строка.</summary>
    public string Action(string? id) => id is not null && Actions.TryGetValue(id, out var s) ? s : "";

    /// <summary>
    /// The prefix test ignores case, so "en", "en-GB" and "EN" select English, while null, "", "ru"
    /// and "de" fall back to Russian. Each call returns the same shared instance.
    /// </summary>
    public static PosKeypadTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    /// <summary>
    /// The action ids here and in En are the same eleven keys, so a known id gets a label in either
    /// language.
    /// </summary>
    private static readonly PosKeypadTexts Ru = new()
    {
        Title = "Раскладка клавиш",
        Help = "Назначьте клавишу или макрос программируемой клавиатуры на действие кассы.",
        NoBindings = "Клавиши ещё не назначены.",
        AddBinding = "Добавить клавишу",
        Edit = "Изменить",
        Remove = "Удалить",
        Save = "Сохранить",
        Cancel = "Отмена",
        Done = "Готово",
        Listen = "Записать клавишу",
        Listening = "Нажмите клавишу…",
        Recapture = "Записать заново",
        Detected = "Записано: {trigger}",
        CaptureTimeout = "Клавиша не нажата. Попробуйте ещё раз.",
        PickAction = "Действие",
        ArgDish = "Блюдо",
        ArgCategory = "Категория",
        ArgPercent = "Скидка, %",
        SearchPlaceholder = "Поиск",
        DuplicateWarn = "Эта клавиша уже назначена на другое действие.",
        Overwrite = "Заменить",
        Import = "Загрузить",
        Export = "Выгрузить",
        Imported = "Загружено: {count}",
        ImportError = "Файл раскладки не прочитан.",
        NeedRight = "Нужны права менеджера.",
        Unavailable = "Это действие на кассе недоступно.",
        ArrangeTiles = "Расставить плитки",
        ArrangeTilesOnly = "Расставлять можно только плитки: включите вид «Плитки».",
        ArrangeOffline = "Нет сети: порядок плиток сохранится, когда связь вернётся.",
        TileOrderSaveError = "Не удалось сохранить порядок плиток.",
        ArrangeHint = "Коснитесь плитки, затем места, куда её поставить.",
        ArrangePicked = "«{name}»: коснитесь места, куда её поставить.",
        ArrangeLocalOnly = "Порядок плиток сохранён только на этой кассе: в файл точки записать нельзя.",
        Actions = new Dictionary<string, string>
        {
            ["dish.add"] = "Добавить блюдо",
            ["category.select"] = "Открыть категорию",
            ["search.focus"] = "Поиск",
            ["search.clear"] = "Очистить поиск",
            ["payment.open"] = "Оплата",
            ["order.save"] = "Отложить чек",
            ["order.cancel"] = "Очистить чек",
            ["discount.apply"] = "Скидка на чек",
            ["drawer.open"] = "Открыть денежный ящик",
            ["operator.switch"] = "Сменить кассира",
            ["settings.hardware"] = "Оборудование",
        },
    };

    /// <summary>
    /// The English values keep the same placeholders as the Russian ones ({trigger}, {count},
    /// {name}), so the same substitution code works for both locales.
    /// </summary>
    private static readonly PosKeypadTexts En = new()
    {
        Title = "Key layout",
        Help = "Assign a key or a programmable keyboard macro to a till action.",
        NoBindings = "No keys assigned yet.",
        AddBinding = "Add key",
        Edit = "Edit",
        Remove = "Remove",
        Save = "Save",
        Cancel = "Cancel",
        Done = "Done",
        Listen = "Record key",
        Listening = "Press a key…",
        Recapture = "Record again",
        Detected = "Recorded: {trigger}",
        CaptureTimeout = "No key was pressed. Try again.",
        PickAction = "Action",
        ArgDish = "Dish",
        ArgCategory = "Category",
        ArgPercent = "Discount, %",
        SearchPlaceholder = "Search",
        DuplicateWarn = "This key is already assigned to another action.",
        Overwrite = "Replace",
        Import = "Import",
        Export = "Export",
        Imported = "Imported: {count}",
        ImportError = "The layout file could not be read.",
        NeedRight = "Manager rights needed.",
        Unavailable = "This action is not available on the till.",
        ArrangeTiles = "Arrange tiles",
        ArrangeTilesOnly = "Only tiles can be arranged: switch to the Tiles view.",
        ArrangeOffline = "Offline: the tile order is saved when the connection is back.",
        TileOrderSaveError = "Could not save the tile order.",
        ArrangeHint = "Tap a tile, then the place to put it.",
        ArrangePicked = "“{name}”: tap the place to put it.",
        ArrangeLocalOnly = "The tile order is kept on this till only: the location file cannot be written.",
        Actions = new Dictionary<string, string>
        {
            ["dish.add"] = "Add dish",
            ["category.select"] = "Open category",
            ["search.focus"] = "Search",
            ["search.clear"] = "Clear search",
            ["payment.open"] = "Payment",
            ["order.save"] = "Park ticket",
            ["order.cancel"] = "Clear ticket",
            ["discount.apply"] = "Check discount",
            ["drawer.open"] = "Open cash drawer",
            ["operator.switch"] = "Switch cashier",
            ["settings.hardware"] = "Hardware",
        },
    };
}
