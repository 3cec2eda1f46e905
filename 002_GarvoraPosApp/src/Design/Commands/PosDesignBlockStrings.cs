/*
 * Supplies the labels for the block property sheets in Russian or English, picked once from the
 * register's locale. Fixed captions are properties, while names for codes (views, sizes, sorts,
 * fields, geometry keys and values, block ids, auto-layout reasons) are built by joining a prefix
 * to the code. A key missing from the chosen table is looked up in English. After that, captions
 * fall back to the key itself and code names fall back to the raw code, so an unknown code still
 * shows something readable.
 */
namespace Garvora.Pos.App.Design.Commands;

/// <summary>
/// Строки листов свойств блоков (каталог, список, экран) на языке кассы; неизвестный язык — английский.
/// </summary>
public sealed class PosDesignBlockStrings
{
    /// <summary>
    /// One of the two shared static tables below, picked by For; instances hold a reference, not a
    /// copy.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _t;

    private PosDesignBlockStrings(IReadOnlyDictionary<string, string> t) => _t = t;

    /// <summary>
    /// Keys are case-sensitive (ordinal). Prefixed keys must match the codes used by the block
    /// rules, such as "view.grid" or "geo.layoutMode.atSide".
    /// </summary>
    private static readonly Dictionary<string, string> Ru = new(StringComparer.Ordinal)
    {
        ["ActCatalog"] = "Плитки меню", ["ActList"] = "Вид списка", ["ActScreen"] = "Раскладка экрана",
        ["Auto"] = "Авто", ["Columns"] = "Колонки", ["DeviceOwn"] = "У этой кассы своя настройка",
        ["FieldName"] = "Товар", ["FieldOrder"] = "Порядок полей", ["NameLines"] = "Строк названия",
        ["Photo"] = "Фото", ["Preview"] = "Образец", ["Price"] = "Цена", ["TileSize"] = "Размер плиток",
        ["ToastCatalog"] = "Плитки меню", ["ToastList"] = "Список", ["ToastScreen"] = "Экран",
        ["Unsaved"] = "Есть несохранённые правки",
        ["view.grid"] = "Плитки", ["view.list"] = "Список", ["view.compact"] = "Компактно",
        ["size.sm"] = "Мелкие", ["size.md"] = "Средние", ["size.lg"] = "Крупные",
        ["sort.added"] = "По добавлению", ["sort.name"] = "По названию", ["sort.course"] = "По подаче",
        ["field.name"] = "Название", ["field.qty"] = "Количество", ["field.price"] = "Цена", ["field.modifiers"] = "Модификаторы",
        ["field.note"] = "Комментарий", ["field.remove"] = "Удаление",
        ["block.catalogGrid"] = "Меню", ["block.ticketLines"] = "Строки чека", ["block.search"] = "Поиск", ["block.scan"] = "Сканер",
        ["block.categoryStrip"] = "Категории", ["block.quickMenu"] = "Быстрое меню", ["block.numpad"] = "Цифры",
        ["block.guestCount"] = "Гости", ["block.guestAssign"] = "Гости по позициям", ["block.table"] = "Стол",
        ["block.orderType"] = "Тип заказа", ["block.serviceMode"] = "Обслуживание", ["block.creditAvailable"] = "Кредит",
        ["block.hallPanel"] = "Зал", ["block.upsell"] = "Допродажа", ["block.orderNote"] = "Комментарий к заказу",
        ["block.favoriteDock"] = "Избранное",
        ["auto"] = "раскладка выбрана автоматически: {0}",
        ["geo.ticketSide"] = "Сторона чека", ["geo.uiScale"] = "Масштаб", ["geo.ticketWidth"] = "Ширина чека", ["geo.layoutMode"] = "Место чека",
        ["geo.ticketSide.right"] = "Справа", ["geo.ticketSide.left"] = "Слева", ["geo.uiScale.md"] = "Обычный", ["geo.uiScale.lg"] = "Крупный",
        ["geo.ticketWidth.auto"] = "Авто", ["geo.layoutMode.auto"] = "Авто", ["geo.layoutMode.atSide"] = "Сбоку", ["geo.layoutMode.onTop"] = "Сверху",
        ["geo.layoutMode.below"] = "Под меню", ["geo.layoutMode.dock"] = "Панелью",
        ["why.phone"] = "узкое окно, чек открывается листом", ["why.narrow"] = "рядом с чеком не помещаются две колонки плиток",
        ["why.short"] = "чек сверху не помещается по высоте",
        ["style.split"] = "Кнопка с выбором", ["style.sheet"] = "Лист выбора", ["style.pinned"] = "Закреплённые варианты",
    };

    /// <summary>
    /// This table is also the fallback for any key missing from the Russian table, so every key
    /// should exist here.
    /// </summary>
    private static readonly Dictionary<string, string> En = new(StringComparer.Ordinal)
    {
        ["ActCatalog"] = "Menu tiles", ["ActList"] = "List view", ["ActScreen"] = "Screen layout",
        ["Auto"] = "Auto", ["Columns"] = "Columns", ["DeviceOwn"] = "This register has its own setting",
        ["FieldName"] = "Item", ["FieldOrder"] = "Field order", ["NameLines"] = "Name lines",
        ["Photo"] = "Photo", ["Preview"] = "Preview", ["Price"] = "Price", ["TileSize"] = "Tile size",
        ["ToastCatalog"] = "Menu tiles", ["ToastList"] = "List", ["ToastScreen"] = "Screen",
        ["Unsaved"] = "There are unsaved changes",
        ["view.grid"] = "Tiles", ["view.list"] = "List", ["view.compact"] = "Compact",
        ["size.sm"] = "Small", ["size.md"] = "Medium", ["size.lg"] = "Large",
        ["sort.added"] = "As added", ["sort.name"] = "By name", ["sort.course"] = "By course",
        ["field.name"] = "Name", ["field.qty"] = "Quantity", ["field.price"] = "Price", ["field.modifiers"] = "Modifiers",
        ["field.note"] = "Note", ["field.remove"] = "Remove",
        ["block.catalogGrid"] = "Menu", ["block.ticketLines"] = "Ticket lines", ["block.search"] = "Search", ["block.scan"] = "Scanner",
        ["block.categoryStrip"] = "Categories", ["block.quickMenu"] = "Quick menu", ["block.numpad"] = "Numpad",
        ["block.guestCount"] = "Guests", ["block.guestAssign"] = "Guest seats", ["block.table"] = "Table",
        ["block.orderType"] = "Order type", ["block.serviceMode"] = "Service", ["block.creditAvailable"] = "Credit",
        ["block.hallPanel"] = "Hall", ["block.upsell"] = "Upsell", ["block.orderNote"] = "Order note",
        ["block.favoriteDock"] = "Favourites",
        ["auto"] = "layout chosen automatically: {0}",
        ["geo.ticketSide"] = "Ticket side", ["geo.uiScale"] = "Scale", ["geo.ticketWidth"] = "Ticket width", ["geo.layoutMode"] = "Ticket place",
        ["geo.ticketSide.right"] = "Right", ["geo.ticketSide.left"] = "Left", ["geo.uiScale.md"] = "Normal", ["geo.uiScale.lg"] = "Large",
        ["geo.ticketWidth.auto"] = "Auto", ["geo.layoutMode.auto"] = "Auto", ["geo.layoutMode.atSide"] = "Beside", ["geo.layoutMode.onTop"] = "On top",
        ["geo.layoutMode.below"] = "Below the menu", ["geo.layoutMode.dock"] = "Docked",
        ["why.phone"] = "narrow window, the ticket opens as a sheet", ["why.narrow"] = "two tile columns do not fit beside the ticket",
        ["why.short"] = "the ticket on top does not fit the height",
        ["style.split"] = "Split button", ["style.sheet"] = "Choice sheet", ["style.pinned"] = "Pinned options",
    };

    /// <summary>
    /// Only the first two letters are compared, ignoring case: "ru-RU" and "RU" choose Russian,
    /// while null, "r" or "uk" choose English.
    /// </summary>
    public static PosDesignBlockStrings For(string? locale) =>
        new(locale is { Length: >= 2 } l && l[..2].Equals("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En);

    /// <summary>
    /// Chosen table, then English, then the key itself, so a caption is never null.
    /// </summary>
    private string T(string key) => _t.GetValueOrDefault(key) ?? En.GetValueOrDefault(key) ?? key;
    /// <summary>
    /// Like T but returns null when neither table has the key, letting callers substitute the code
    /// or report no name.
    /// </summary>
    private string? Maybe(string key) => _t.GetValueOrDefault(key) ?? En.GetValueOrDefault(key);

    /// <summary>
    /// Fixed captions; each read does a dictionary lookup and returns no cached value.
    /// </summary>
    public string ActCatalog => T("ActCatalog");
    public string ActList => T("ActList");
    public string ActScreen => T("ActScreen");
    public string Auto => T("Auto");
    public string Columns => T("Columns");
    public string DeviceOwn => T("DeviceOwn");
    public string FieldName => T("FieldName");
    public string FieldOrder => T("FieldOrder");
    public string NameLines => T("NameLines");
    public string Photo => T("Photo");
    public string Preview => T("Preview");
    public string Price => T("Price");
    public string TileSize => T("TileSize");
    public string ToastCatalog => T("ToastCatalog");
    public string ToastList => T("ToastList");
    public string ToastScreen => T("ToastScreen");
    public string Unsaved => T("Unsaved");

    /// <summary>
    /// Unknown codes come back unchanged, e.g. ViewName("tiles") returns "tiles".
    /// </summary>
    public string ViewName(string v) => Maybe("view." + v) ?? v;
    public string SizeName(string v) => Maybe("size." + v) ?? v;
    public string SortName(string v) => Maybe("sort." + v) ?? v;
    public string StyleName(string v) => Maybe("style." + v) ?? v;
    /// <summary>
    /// Named FieldNameOf to keep it apart from the FieldName caption property, which is the item
    /// column heading.
    /// </summary>
    public string FieldNameOf(string id) => Maybe("field." + id) ?? id;
    public string GeoKey(string key) => Maybe("geo." + key) ?? key;
    /// <summary>
    /// The key is "geo." + key + "." + value; the numeric widths have no entry, so
    /// GeoValue("ticketWidth", "380") returns "380", while "auto" finds a label.
    /// </summary>
    public string GeoValue(string key, string value) => Maybe("geo." + key + "." + value) ?? value;
    /// <summary>
    /// Fills the "auto" template's single {0} with the reason text. In English, "narrow" gives
    /// "layout chosen automatically: two tile columns do not fit beside the ticket"; an unknown
    /// reason is inserted as its raw code.
    /// </summary>
    public string AutoWhy(string why) => string.Format(System.Globalization.CultureInfo.CurrentCulture, T("auto"), Maybe("why." + why) ?? why);

    /// Название блока экрана или null.
    public string? BlockName(string id) => Maybe("block." + id);
}
