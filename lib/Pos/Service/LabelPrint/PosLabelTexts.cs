/*
 * Supplies the fixed English and Russian wording for label printing: the ticket command, the print
 * window, price tags, price notes and shelf-life notes. Each class holds two static instances
 * built by object initialisers, and ForLocale picks one: a locale starting with "en" in any letter
 * case gives English, anything else, null included, gives Russian. Texts carrying placeholders in
 * braces, such as {n}, are filled by the Fill helpers, which replace the named placeholder by
 * exact match. Setters are private init, so only each class itself builds instances and outside
 * code can only read the two sets.
 */
namespace Garvora.Pos.Service.LabelPrint;

/// <summary>Слова команды «Этикетки» в чеке.</summary>
public sealed class PosLabelCommandTexts
{
    /// <summary>
    /// Name of the command on the ticket.
    /// </summary>
    public string Labels { get; private init; } = "";
    public string LabelsEmpty { get; private init; } = "";
    public string LabelsLoadFailed { get; private init; } = "";
    /// <summary>
    /// Fits the case where TicketProductsAsync finds no ticket line in the menu and returns an
    /// empty list.
    /// </summary>
    public string LabelsNoStock { get; private init; } = "";

    /// <summary>
    /// All four texts are set here, so none of them stays empty in English.
    /// </summary>
    private static readonly PosLabelCommandTexts En = new()
    {
        Labels = "Labels",
        LabelsEmpty = "The ticket is empty: nothing to label",
        LabelsLoadFailed = "Could not load the products for labels",
        LabelsNoStock = "No product of the ticket is in the menu",
    };

    /// <summary>
    /// A property added to the class but not set here stays "" for Russian.
    /// </summary>
    private static readonly PosLabelCommandTexts Ru = new()
    {
        Labels = "Этикетки",
        LabelsEmpty = "Чек пуст: печатать нечего",
        LabelsLoadFailed = "Не удалось загрузить товары для этикеток",
        LabelsNoStock = "Ни одного товара чека нет в меню",
    };

    /// <summary>
    /// The "== true" turns a null from "?." into false. Examples: "en-US" and "EN" give English;
    /// "ru-RU", "de-DE", "" and null give Russian.
    /// </summary>
    public static PosLabelCommandTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;
}

/// <summary>Слова окна печати этикеток.</summary>
public sealed partial class PosLabelPrintTexts
{
    public string PrintLabels { get; private init; } = "";
    public string PrintAction { get; private init; } = "";
    public string Cancel { get; private init; } = "";
    public string TextOk { get; private init; } = "";
    public string Printing { get; private init; } = "";
    public string Loading { get; private init; } = "";
    /// <summary>
    /// Unit suffix for millimetre fields.
    /// </summary>
    public string Mm { get; private init; } = "";
    /// <summary>
    /// A single word with no plural forms, so the Russian form is the same whatever the count.
    /// </summary>
    public string LabelsCount { get; private init; } = "";
    public string Preview { get; private init; } = "";
    public string ThermalAsciiNote { get; private init; } = "";
    public string OutputThermal { get; private init; } = "";
    public string OutputSheet { get; private init; } = "";
    /// <summary>
    /// These three names follow the LabelTemplate values Warehouse, Price and Shelf.
    /// </summary>
    public string TplWarehouse { get; private init; } = "";
    public string TplPrice { get; private init; } = "";
    public string TplShelf { get; private init; } = "";
    /// <summary>
    /// Inside this class the simple names LabelTemplate, LabelOutput and Symbology resolve to these
    /// string properties, so the enums of the same names must be written with their namespace here.
    /// </summary>
    public string LabelTemplate { get; private init; } = "";
    public string LabelOutput { get; private init; } = "";
    /// <summary>
    /// Matches PosLabelStore, which keeps settings in the labels.json under the location folder.
    /// </summary>
    public string LabelOutputHint { get; private init; } = "";
    public string LabelSize { get; private init; } = "";
    public string Width { get; private init; } = "";
    public string Height { get; private init; } = "";
    public string SheetLayout { get; private init; } = "";
    public string PageSize { get; private init; } = "";
    public string Columns { get; private init; } = "";
    public string Rows { get; private init; } = "";
    public string Margins { get; private init; } = "";
    public string Gutter { get; private init; } = "";
    public string FieldsSection { get; private init; } = "";
    public string FieldName { get; private init; } = "";
    public string FieldPrice { get; private init; } = "";
    public string FieldBarcode { get; private init; } = "";
    public string FieldBarcodeText { get; private init; } = "";
    public string FieldQr { get; private init; } = "";
    public string FieldUnit { get; private init; } = "";
    public string FieldCategory { get; private init; } = "";
    public string FieldStorage { get; private init; } = "";
    public string FieldExpiry { get; private init; } = "";
    public string FieldPacked { get; private init; } = "";
    public string FieldSupplier { get; private init; } = "";
    /// <summary>
    /// Matches Symbology.Auto, which picks EAN-13 or CODE128 from the code itself.
    /// </summary>
    public string Auto { get; private init; } = "";
    public string Symbology { get; private init; } = "";
    public string AutoInternalBarcode { get; private init; } = "";
    /// <summary>
    /// Label for PosLabelSettings.FontScale, which multiplies the font height of every block in
    /// PosLabelSheet.Blocks.
    /// </summary>
    public string FontScale { get; private init; } = "";
    public string Products { get; private init; } = "";
    public string Copies { get; private init; } = "";

    /// <summary>
    /// Also sets the step and design texts declared in the other part of this partial class; their
    /// private init is reachable because the initialiser sits inside the class.
    /// </summary>
    private static readonly PosLabelPrintTexts En = new()
    {
        PrintLabels = "Print labels",
        PrintAction = "Print",
        Cancel = "Cancel",
        TextOk = "OK",
        Printing = "Printing…",
        StepPrinted = "Printed {done} of {total}",
        StepRetry = "The label printer did not answer; retrying at {time}",
        StepQueued = "The label printer is not ready: {n} labels wait for a retry",
        ExtrasShift = "Extras {sum} are added to the price on every label",
        DesignTitle = "Product label",
        DesignTemplates = "Templates",
        DesignSave = "Save for the product",
        DesignAsTemplate = "Save as a template",
        DesignFrom = "Category: {name}",
        Loading = "Loading…",
        Mm = "mm",
        LabelsCount = "labels",
        Preview = "Preview",
        ThermalAsciiNote = "Some label printers print Latin letters and digits only.",
        OutputThermal = "Label printer",
        OutputSheet = "Sheet (A4/Letter)",
        TplWarehouse = "Warehouse",
        TplPrice = "Price tag",
        TplShelf = "Shelf tag",
        LabelTemplate = "Label",
        LabelOutput = "Print on",
        LabelOutputHint = "The template is kept for this location.",
        LabelSize = "Size",
        Width = "Width",
        Height = "Height",
        SheetLayout = "Sheet",
        PageSize = "Page",
        Columns = "Columns",
        Rows = "Rows",
        Margins = "Margins",
        Gutter = "Gap",
        FieldsSection = "Fields",
        FieldName = "Name",
        FieldPrice = "Price",
        FieldBarcode = "Barcode",
        FieldBarcodeText = "Code under the barcode",
        FieldQr = "QR",
        FieldUnit = "Unit",
        FieldCategory = "Category",
        FieldStorage = "Storage",
        FieldExpiry = "Best before",
        FieldPacked = "Packed",
        FieldSupplier = "Supplier",
        Auto = "Auto",
        Symbology = "Barcode type",
        AutoInternalBarcode = "Internal barcode (weight and amount for by-weight items)",
        FontScale = "Text size",
        Products = "Products",
        Copies = "Copies",
    };

    /// <summary>
    /// Placeholders {done}, {total}, {time}, {n}, {sum} and {name} keep the same spelling as in
    /// English, so one filling routine serves both languages.
    /// </summary>
    private static readonly PosLabelPrintTexts Ru = new()
    {
        PrintLabels = "Печать этикеток",
        PrintAction = "Печать",
        Cancel = "Отмена",
        TextOk = "ОК",
        Printing = "Печать…",
        StepPrinted = "Напечатано {done} из {total}",
        StepRetry = "Принтер этикеток не ответил, повтор в {time}",
        StepQueued = "Принтер этикеток не готов: {n} этикеток ждут повтора",
        ExtrasShift = "Добавки {sum} прибавлены к цене каждой этикетки",
        DesignTitle = "Этикетка товара",
        DesignTemplates = "Шаблоны",
        DesignSave = "Сохранить для товара",
        DesignAsTemplate = "Сохранить как шаблон",
        DesignFrom = "Категория: {name}",
        Loading = "Загрузка…",
        Mm = "мм",
        LabelsCount = "этикеток",
        Preview = "Образец",
        ThermalAsciiNote = "Некоторые принтеры этикеток печатают только латиницу и цифры.",
        OutputThermal = "Принтер этикеток",
        OutputSheet = "Лист (A4/Letter)",
        TplWarehouse = "Складская",
        TplPrice = "Ценник",
        TplShelf = "Полочный",
        LabelTemplate = "Этикетка",
        LabelOutput = "Печать на",
        LabelOutputHint = "Шаблон сохраняется для этой точки.",
        LabelSize = "Размер",
        Width = "Ширина",
        Height = "Высота",
        SheetLayout = "Лист",
        PageSize = "Страница",
        Columns = "Столбцы",
        Rows = "Строки",
        Margins = "Поля",
        Gutter = "Зазор",
        FieldsSection = "Поля этикетки",
        FieldName = "Название",
        FieldPrice = "Цена",
        FieldBarcode = "Штрихкод",
        FieldBarcodeText = "Цифры под штрихкодом",
        FieldQr = "QR",
        FieldUnit = "Единица",
        FieldCategory = "Категория",
        FieldStorage = "Хранение",
        FieldExpiry = "Годен до",
        FieldPacked = "Дата фасовки",
        FieldSupplier = "Поставщик",
        Auto = "Авто",
        Symbology = "Тип штрихкода",
        AutoInternalBarcode = "Внутренний штрихкод (вес и сумма у весовых)",
        FontScale = "Размер текста",
        Products = "Товары",
        Copies = "Копий",
    };

    /// <summary>
    /// Same locale rule as the other text classes.
    /// </summary>
    public static PosLabelPrintTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;
}

/// <summary>Слова ценников.</summary>
public sealed class PosPriceTagTexts
{
    /// <summary>
    /// The unit words begin with "/" so they read as a suffix after a price.
    /// </summary>
    public string PerKg { get; private init; } = "";
    public string Per100g { get; private init; } = "";
    public string PerL { get; private init; } = "";
    /// <summary>
    /// {n} is a per-page count; SheetCapacity gives one, e.g. 70×37 mm on A4 with 8 mm margins and
    /// a 2 mm gap: floor(196/72)=2 columns and floor(283/39)=7 rows, so 14.
    /// </summary>
    public string PerSheet { get; private init; } = "";
    /// <summary>
    /// Holds two placeholders, {fit} and {n}; Fill replaces one name per call, so two calls are
    /// needed.
    /// </summary>
    public string SheetOverflow { get; private init; } = "";
    public string PdfHint { get; private init; } = "";
    /// <summary>
    /// Agrees with ShelfPrice, whose value is the menu price of the product.
    /// </summary>
    public string WhichPrice { get; private init; } = "";
    public string TplPromo { get; private init; } = "";
    public string SizeSheet { get; private init; } = "";
    public string SizeRoll { get; private init; } = "";
    public string StyleSection { get; private init; } = "";
    public string PromoText { get; private init; } = "";
    /// <summary>
    /// Holds true in PosLabelSheet.Blocks, where the promo block is added first, only for the price
    /// template with promo on and non-empty text.
    /// </summary>
    public string PromoHint { get; private init; } = "";
    public string UnitPrice { get; private init; } = "";
    public string UnitPriceHint { get; private init; } = "";
    public string StoreName { get; private init; } = "";
    public string CutLines { get; private init; } = "";
    /// <summary>
    /// In BulkCopies terms, changed means no printed bucket at the current menu price, with or
    /// without a weight suffix, holds at least one label.
    /// </summary>
    public string FilterChanged { get; private init; } = "";
    public string FilterAll { get; private init; } = "";
    public string FilterChangedHint { get; private init; } = "";
    public string AllCategories { get; private init; } = "";
    public string Category { get; private init; } = "";
    public string SelectedCount { get; private init; } = "";
    public string SelectNone { get; private init; } = "";
    public string SelectAll { get; private init; } = "";
    public string EmptyChanged { get; private init; } = "";
    public string NothingSelected { get; private init; } = "";
    /// <summary>
    /// A product without a price never counts as printed at its price, so it is never dropped by
    /// the changed-only filter.
    /// </summary>
    public string NoPrice { get; private init; } = "";

    /// <summary>
    /// English price-tag texts; every property declared above gets a value.
    /// </summary>
    private static readonly PosPriceTagTexts En = new()
    {
        PerKg = "/kg",
        Per100g = "/100 g",
        PerL = "/l",
        PerSheet = "{n} per sheet",
        SheetOverflow = "Only {fit} of {n} labels fit on the page",
        PdfHint = "The sheet opens in the browser: print it from there.",
        WhichPrice = "The price is the menu price of the location.",
        TplPromo = "Promo",
        SizeSheet = "On a sheet",
        SizeRoll = "On a roll",
        StyleSection = "Look",
        PromoText = "Promo text",
        PromoHint = "Shown above the name.",
        UnitPrice = "Price per unit",
        UnitPriceHint = "Per kg, 100 g or litre.",
        StoreName = "Store name",
        CutLines = "Cut lines",
        FilterChanged = "Changed ({n})",
        FilterAll = "All ({n})",
        FilterChangedHint = "Products whose price changed since the last print here.",
        AllCategories = "All",
        Category = "Category",
        SelectedCount = "{n} picked",
        SelectNone = "Pick none",
        SelectAll = "Pick all",
        EmptyChanged = "No price changed since the last print.",
        NothingSelected = "Nothing is picked.",
        NoPrice = "no price",
    };

    /// <summary>
    /// Russian price-tag texts; placeholders must match the English names, such as {fit} and {n}.
    /// </summary>
    private static readonly PosPriceTagTexts Ru = new()
    {
        PerKg = "/кг",
        Per100g = "/100 г",
        PerL = "/л",
        PerSheet = "{n} на листе",
        SheetOverflow = "На страницу входит только {fit} из {n} этикеток",
        PdfHint = "Лист откроется в браузере: печатайте из него.",
        WhichPrice = "Цена — цена меню точки.",
        TplPromo = "Акция",
        SizeSheet = "На листе",
        SizeRoll = "На рулоне",
        StyleSection = "Оформление",
        PromoText = "Текст акции",
        PromoHint = "Печатается над названием.",
        UnitPrice = "Цена за единицу",
        UnitPriceHint = "За кг, 100 г или литр.",
        StoreName = "Название магазина",
        CutLines = "Линии реза",
        FilterChanged = "Изменились ({n})",
        FilterAll = "Все ({n})",
        FilterChangedHint = "Товары, цена которых изменилась с прошлой печати здесь.",
        AllCategories = "Все",
        Category = "Категория",
        SelectedCount = "выбрано {n}",
        SelectNone = "Снять все",
        SelectAll = "Выбрать все",
        EmptyChanged = "С прошлой печати цены не менялись.",
        NothingSelected = "Ничего не выбрано.",
        NoPrice = "без цены",
    };

    /// <summary>
    /// Same locale rule as the other text classes.
    /// </summary>
    public static PosPriceTagTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    /// <summary>
    /// Example: Fill("Only {fit} of {n} labels fit on the page", "fit", "14") gives "Only 14 of {n}
    /// labels fit on the page". Every occurrence is replaced; a name not present, or one differing
    /// in case such as "N", leaves the text unchanged.
    /// </summary>
    public static string Fill(string text, string name, string value) => text.Replace("{" + name + "}", value, StringComparison.Ordinal);
}

/// <summary>Пояснения к цене на этикетке.</summary>
public sealed partial class PosLabelPriceNoteTexts
{
    /// <summary>
    /// Both notes carry one {n} placeholder for a count of labels.
    /// </summary>
    public string LabelsOverrideNote { get; private init; } = "";
    public string LabelsStaleNote { get; private init; } = "";

    /// <summary>
    /// English notes.
    /// </summary>
    private static readonly PosLabelPriceNoteTexts En = new()
    {
        LabelsOverrideNote = "{n} labels use a price set by hand",
        LabelsStaleNote = "{n} labels show an old price",
    };

    /// <summary>
    /// Russian notes; the count sits at the start for the English order and inside the sentence for
    /// the Russian one, so the text must be filled whole, not built from parts.
    /// </summary>
    private static readonly PosLabelPriceNoteTexts Ru = new()
    {
        LabelsOverrideNote = "На {n} этикетках цена задана вручную",
        LabelsStaleNote = "На {n} этикетках старая цена",
    };

    /// <summary>
    /// Same locale rule as the other text classes.
    /// </summary>
    public static PosLabelPriceNoteTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    /// <summary>
    /// Same exact, case-sensitive replacement as the price-tag Fill.
    /// </summary>
    public static string Fill(string text, string name, string value) => text.Replace("{" + name + "}", value, StringComparison.Ordinal);
}

/// <summary>Слова сроков годности на этикетках.</summary>
public sealed class PosLabelShelfLifeTexts
{
    /// <summary>
    /// {n} counts products listed in PosShelfLifeRules.TrackedIds, which Tracked checks by ordinal
    /// id match.
    /// </summary>
    public string BulkTrackedSkipped { get; private init; } = "";

    /// <summary>
    /// English shelf-life text.
    /// </summary>
    private static readonly PosLabelShelfLifeTexts En = new()
    {
        BulkTrackedSkipped = "{n} products have their own shelf life: their date is not printed here",
    };

    /// <summary>
    /// Russian shelf-life text.
    /// </summary>
    private static readonly PosLabelShelfLifeTexts Ru = new()
    {
        BulkTrackedSkipped = "У {n} товаров свой срок годности: дата здесь не печатается",
    };

    /// <summary>
    /// Same locale rule as the other text classes.
    /// </summary>
    public static PosLabelShelfLifeTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    /// <summary>
    /// Same exact, case-sensitive replacement as the other Fill helpers.
    /// </summary>
    public static string Fill(string text, string name, string value) => text.Replace("{" + name + "}", value, StringComparison.Ordinal);
}
