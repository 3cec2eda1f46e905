/*
 * Holds the fixed wording of the print-documents sheet in English and Russian, chosen by locale
 * prefix through ForLocale. The English set is built in full with an object initializer. The
 * Russian set is a `with` copy of it that overrides fields and supplies its own Docs dictionary.
 * The public constructor starts from a copy of the set for the current language and adds four menu
 * strings from the till's string table; the two static sets leave those strings empty. The model
 * reads single strings from the fields and looks up document, block, option and code-variable
 * names in Docs by dotted keys.
 */
namespace Garvora.Pos.App.Session;

/// <summary>Слова листа «Печать документов» (en/ru).</summary>
public sealed record PosPrintDocsTexts
{
    /// <summary>
    /// These are plain public fields marked required. An object initializer that uses the
    /// parameterless constructor must set each of them or the code does not compile; the `with`
    /// copy in Ru and the copy made by the public constructor need not. Some texts carry braced
    /// placeholders ({name}, {n}, {mm}, {field}). CodeError replaces {field} in CodeUnknownField
    /// with the unknown name, matching ordinally. CodeEmpty, CodeTooLong, CodeUnknownField and
    /// CodeBarcodeChars begin in lower case and are the strings CodeError returns.
    /// </summary>
    public required string Title, ListEmpty, Level, LevelPoint, LevelWorkspace, LevelDevice, ScopeWorkspace, Overridden, NotOnRegister,
        Enabled, FontSize, FontSizeLess, FontSizeMore, FontFace, FontA, FontB, ItemsSize, SizeSmall, SizeNormal, SizeLarge, SizeXl,
        Channel, ChannelAll, ChannelHall, ChannelTakeaway, ChannelDelivery, ChannelAggregator, Header, HeaderHint, Footer, FooterHint,
        Copies, ImageTop, ImageBottom, ImageNone, ImageLogo, ImageUpload, ImageRemove, ImageFailed, LangPrimary, LangSecond,
        LangLocation, LangUi, LangGuest, LangNone, AutoHint, Rotate, RotateHint, PaperWidth, PaperAuto, PaperHint, Preview,
        PreviewWidth, Printer, PrinterAsk, PrinterByStation, PrinterGroup, PrinterRole, TabLook, TabBlocks, TabPrinter, TabAuto,
        FieldReset, Reset, Save, TestPrint, Approve, Denied, DiscardTitle, DiscardDrop, DiscardKeep, LocalDrop, LocalDropConfirm,
        LocalDropYes, LocalKeep, Saved, Pending, SaveFailed, TestOk, TestQueued, TestFailed, FromCatalog, Sample, SampleItem, Total, FontSizeHint,
        CodeEmpty, CodeTooLong, CodeUnknownField, CodeBarcodeChars, NoticeLocal, NoticeInUse;

    /// <summary>Название или подсказка документа каталога по ключу (receipt, receipt.hint…); неизвестный ключ — сам ключ.</summary>
    public required IReadOnlyDictionary<string, string> Docs { get; init; }

    /// <summary>Вход в лист из меню и из выбора принтера, долгое нажатие на кнопке печати (из таблицы строк кассы).</summary>
    public string Configure = "", MenuEntry = "", LongPress = "", LongPressHint = "";

    /// <summary>
    /// Private, so sets are made only by the static initializers here, by `with` copies and by the
    /// public constructor. It carries no SetsRequiredMembers, which is what makes the compiler hold
    /// En to every required field.
    /// </summary>
    private PosPrintDocsTexts() { }

    /// <summary>Слова языка кассы вместе со словами меню из таблицы строк.</summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public PosPrintDocsTexts(Garvora.Pos.PosText text) : this(ForLocale(Garvora.UI.Localization.GarvoraLanguage.Current))
    {
        // this(ForLocale(...)) calls the record's copy constructor. Every field is copied from En
        // or Ru, and Docs is copied as a reference, so this instance shares that dictionary with
        // the static set. The four menu strings are then overwritten here. In En and Ru they keep
        // the empty string from their field initializers, so a set taken straight from ForLocale
        // shows nothing for them.
        Configure = text["PrintDocsConfigure"];
        // Each assignment changes only this instance's own field. The static En and Ru stay empty
        // because the copy constructor gave this object separate fields.
        MenuEntry = text["PrintDocsMenuEntry"];
        LongPress = text["PrintDocsLongPress"];
        LongPressHint = text["PrintDocsLongPressHint"];
    }

    /// <summary>
    /// Only the prefix counts, case-insensitively: "ru", "ru-RU" and "RU" give Ru, while null, "",
    /// "en-GB" or "uk" give En, the fallback for any other locale. CodeError and the public
    /// constructor pass GarvoraLanguage.Current on each call. A language change therefore shows in
    /// the next message or new instance, while an existing instance keeps its words.
    /// </summary>
    public static PosPrintDocsTexts ForLocale(string? locale) => locale?.StartsWith("ru", StringComparison.OrdinalIgnoreCase) == true ? Ru : En;

    /// <summary>
    /// The complete English set, and the base that Ru copies. Static fields initialise in text
    /// order, so En must stay declared above Ru: Ru's `with` reads En, and if En were still null at
    /// that point the copy would throw. The model builds Docs keys from a prefix and a value, such
    /// as "v2." + field, "codeKind." + kind, "codeVar." + name, "codePreset." + id and "sheet." +
    /// key. Each key here must match what the model builds; for example, V2FieldTitle("cut") needs
    /// "v2.cut".
    /// </summary>
    private static readonly PosPrintDocsTexts En = new()
    {
        Title = "Document printing", ListEmpty = "Pick a document on the left.", Level = "Applies to", LevelPoint = "All locations",
        LevelWorkspace = "This location", LevelDevice = "This till", ScopeWorkspace = "Location {name}", Overridden = "changed here",
        NotOnRegister = "This document does not print on this till.", Enabled = "Print", FontSize = "Font size", FontSizeLess = "Smaller",
        FontSizeMore = "Larger", FontFace = "Font", FontA = "Font A", FontB = "Font B", ItemsSize = "Item lines", SizeSmall = "Small",
        SizeNormal = "Normal", SizeLarge = "Large", SizeXl = "Extra large", Channel = "Channel", ChannelAll = "All",
        ChannelHall = "Dine-in", ChannelTakeaway = "Takeaway", ChannelDelivery = "Delivery", ChannelAggregator = "Aggregator",
        Header = "Header", HeaderHint = "Lines above the document.", Footer = "Footer", FooterHint = "Lines below the document.",
        Copies = "Copies", ImageTop = "Image above", ImageBottom = "Image below", ImageNone = "None", ImageLogo = "Logo",
        ImageUpload = "Upload image", ImageRemove = "Remove image", ImageFailed = "The image could not be used.",
        LangPrimary = "Language", LangSecond = "Second language", LangLocation = "Location's", LangUi = "Till's", LangGuest = "Guest's",
        LangNone = "None", AutoHint = "Print by itself when", Rotate = "Rotate", RotateHint = "Print turned by 90°.",
        PaperWidth = "Paper width", PaperAuto = "As the printer says", PaperHint = "Columns on the tape.", Preview = "Preview",
        PreviewWidth = "{n} mm", Printer = "Printer", PrinterAsk = "Ask every time", PrinterByStation = "By station",
        PrinterGroup = "Printer group", PrinterRole = "Receipt printer", TabLook = "Look", TabBlocks = "Blocks", TabPrinter = "Printer",
        TabAuto = "Auto print", FieldReset = "Take from above", Reset = "Reset this level", Save = "Save", TestPrint = "Test print",
        Approve = "Ask a manager", Denied = "A manager must allow changes to printing.", DiscardTitle = "Drop the unsaved changes?",
        DiscardDrop = "Drop", DiscardKeep = "Keep editing", LocalDrop = "Drop local copy", LocalDropConfirm = "Drop the copy kept on this till?",
        LocalDropYes = "Drop", LocalKeep = "Keep", Saved = "Saved", Pending = "Saved on this till, waiting for the cloud",
        SaveFailed = "Not saved", TestOk = "Test page printed", TestQueued = "Test page waits in the print queue",
        TestFailed = "Test page did not print", FromCatalog = "default", Sample = "SAMPLE", SampleItem = "Sample item", Total = "TOTAL",
        FontSizeHint = "Letters about {mm} mm high on the tape.",
        CodeEmpty = "it holds nothing", CodeTooLong = "it is too long", CodeUnknownField = "there is no field {field}",
        CodeBarcodeChars = "a barcode takes Latin letters, digits and signs only",
        NoticeLocal = "Saved on this till only: it goes to the cloud when the cloud answers.",
        NoticeInUse = "This document was changed elsewhere after you opened it. Reopen it to see the changes.",
        Docs = new Dictionary<string, string>
        {
            ["receipt"] = "Receipt", ["receipt.hint"] = "The guest's receipt after payment.",
            ["precheck"] = "Bill", ["precheck.hint"] = "The bill before payment.",
            ["kitchen"] = "Kitchen ticket", ["kitchen.hint"] = "What the kitchen cooks.",
            ["slip"] = "Delivery slip", ["slip.hint"] = "Guest, time and amount for the courier.",
            ["pos"] = "Till", ["delivery"] = "Delivery", ["sale"] = "after a sale", ["refund"] = "after a refund",
            ["order.save"] = "when an order is sent",
            ["block.table"] = "Table", ["block.waiter"] = "Waiter", ["block.taxes"] = "Taxes", ["block.billCode"] = "Bill code",
            ["block.tips"] = "Tip suggestions", ["block.itemCodes"] = "Item codes", ["block.review"] = "Review link",
            ["v2.codes"] = "Codes", ["v2.feedTop"] = "Blank lines before", ["v2.markup"] = "Markup in texts",
            ["v2.fallback"] = "Spare printer", ["v2.beep"] = "Beep", ["v2.drawer"] = "Open the drawer", ["v2.cut"] = "Cut",
            ["v2.kitchen"] = "Kitchen ticket", ["v2.autoWhen"] = "Print by itself only", ["v2.prepLead"] = "Minutes before the time",
            ["cut.full"] = "Full", ["cut.partial"] = "Partial", ["cut.none"] = "None",
            ["codeKind.qr"] = "QR code", ["codeKind.barcode"] = "Barcode", ["codeSize.s"] = "Small", ["codeSize.m"] = "Medium",
            ["codeSize.l"] = "Large", ["align.left"] = "Left", ["align.center"] = "Centre", ["align.right"] = "Right",
            ["codePlace.top"] = "Above", ["codePlace.bottom"] = "Below",
            ["codePreset.receiptQr"] = "QR with the receipt number", ["codePreset.orderBarcode"] = "Barcode of the order",
            ["codeVar.number"] = "receipt number", ["codeVar.order"] = "order number", ["codeVar.total"] = "total",
            ["codeVar.date"] = "date", ["codeVar.table"] = "table", ["codeVar.location"] = "location",
            ["payMethod.cash"] = "Cash", ["payMethod.card"] = "Card", ["payMethod.other"] = "Other",
            ["autoWhen.channels"] = "Channels", ["autoWhen.payMethods"] = "Paid by", ["autoWhen.skipIfDigital"] = "Not when the receipt went by e-mail",
            ["autoWhen.ask"] = "Ask before printing",
            ["kitchenSort.course"] = "By course", ["kitchenSort.station"] = "By station", ["kitchenSort.added"] = "As added",
            ["kitchenSplit.none"] = "One ticket", ["kitchenSplit.course"] = "A ticket per course", ["kitchenSplit.item"] = "A ticket per item",
            ["kitchenChanges.mark"] = "Mark changes", ["kitchenChanges.only"] = "Changes only",
            ["kitchenModifiers.under"] = "Under the item", ["kitchenModifiers.inline"] = "In the item line",
            ["preset.compact"] = "Compact", ["preset.large"] = "Large print",
            ["labels"] = "Labels", ["labelKind.price"] = "Price tag", ["labelKind.price.hint"] = "Shelf price tag of an item.",
            ["labelKind.item"] = "Item label", ["labelKind.item.hint"] = "Label on a packed item: weight, price, dates.",
            ["label.width"] = "Width", ["label.height"] = "Height", ["label.sizeCustom"] = "Own size", ["label.orientation"] = "Orientation",
            ["label.orientation.portrait"] = "Portrait", ["label.orientation.landscape"] = "Landscape", ["label.textSize"] = "Text size",
            ["label.textSize.s"] = "Small", ["label.textSize.m"] = "Medium", ["label.textSize.l"] = "Large", ["label.count"] = "How many",
            ["label.count.perLabel"] = "As many as asked", ["label.count.perQuantity"] = "One per unit", ["label.output"] = "Print on",
            ["label.output.thermal"] = "Label printer", ["label.output.sheet"] = "Sheet of labels", ["label.copies"] = "Copies",
            ["label.fields"] = "What to print", ["label.name"] = "Name", ["label.price"] = "Price", ["label.unitPrice"] = "Price per kg",
            ["label.weight"] = "Weight", ["label.barcode"] = "Barcode", ["label.date"] = "Date", ["label.store"] = "Store name",
            ["label.shelfLife"] = "Best before", ["label.unitKg"] = "kg",
            ["sheet.paper"] = "Paper", ["sheet.paper.tape"] = "Tape", ["sheet.paper.sheet"] = "Sheet", ["sheet.size"] = "Sheet size",
            ["sheet.orientation"] = "Orientation", ["sheet.orientation.portrait"] = "Portrait", ["sheet.orientation.landscape"] = "Landscape",
            ["sheet.margins"] = "Margins, mm", ["sheet.logo"] = "Logo", ["sheet.requisites"] = "Company details", ["sheet.printer"] = "Print with",
            ["sheet.printer.browser"] = "System printing", ["sheet.printer.role"] = "Sheet printer", ["sheet.printer.ask"] = "Ask every time",
            ["kitchen.mergeSame"] = "Merge same items", ["kitchen.cutByCourse"] = "Cut between courses", ["kitchen.count"] = "Count of items",
        },
    };

    /// <summary>
    /// Starts as a copy of En, so any field not listed here keeps its English wording. Docs is
    /// replaced by a new dictionary rather than merged: a key present only in En's dictionary is
    /// missing from the Russian set, so every new key must be added to both. Configure, MenuEntry,
    /// LongPress and LongPressHint are not set here either and stay empty, as in En.
    /// </summary>
    private static readonly PosPrintDocsTexts Ru = En with
    {
        Title = "Печать документов", ListEmpty = "Выберите документ слева.", Level = "Для кого", LevelPoint = "Все точки",
        LevelWorkspace = "Эта точка", LevelDevice = "Эта касса", ScopeWorkspace = "Точка {name}", Overridden = "изменён здесь",
        NotOnRegister = "Этот документ не печатается на этой кассе.", Enabled = "Печатать", FontSize = "Размер шрифта",
        FontSizeLess = "Меньше", FontSizeMore = "Больше", FontFace = "Шрифт", FontA = "Шрифт A", FontB = "Шрифт B",
        ItemsSize = "Строки позиций", SizeSmall = "Мелко", SizeNormal = "Обычно", SizeLarge = "Крупно", SizeXl = "Очень крупно",
        Channel = "Канал", ChannelAll = "Все", ChannelHall = "В зале", ChannelTakeaway = "С собой", ChannelDelivery = "Доставка",
        ChannelAggregator = "Агрегатор", Header = "Шапка", HeaderHint = "Строки над документом.", Footer = "Подвал",
        FooterHint = "Строки под документом.", Copies = "Копий", ImageTop = "Картинка сверху", ImageBottom = "Картинка снизу",
        ImageNone = "Нет", ImageLogo = "Логотип", ImageUpload = "Загрузить картинку", ImageRemove = "Убрать картинку",
        ImageFailed = "Картинку не удалось взять.", LangPrimary = "Язык", LangSecond = "Второй язык", LangLocation = "Точки",
        LangUi = "Кассы", LangGuest = "Гостя", LangNone = "Нет", AutoHint = "Печатать само, когда", Rotate = "Повернуть",
        RotateHint = "Печать с поворотом на 90°.", PaperWidth = "Ширина ленты", PaperAuto = "Как скажет принтер",
        PaperHint = "Колонок на ленте.", Preview = "Образец", PreviewWidth = "{n} мм", Printer = "Принтер",
        PrinterAsk = "Спрашивать каждый раз", PrinterByStation = "По станции", PrinterGroup = "Группа принтеров",
        PrinterRole = "Чековый принтер", TabLook = "Вид", TabBlocks = "Блоки", TabPrinter = "Принтер", TabAuto = "Автопечать",
        FieldReset = "Взять сверху", Reset = "Сбросить уровень", Save = "Сохранить", TestPrint = "Пробная печать",
        Approve = "Позвать менеджера", Denied = "Менять печать может только менеджер.", DiscardTitle = "Отбросить несохранённое?",
        DiscardDrop = "Отбросить", DiscardKeep = "Продолжить", LocalDrop = "Убрать копию кассы", LocalDropConfirm = "Убрать копию, сохранённую на кассе?",
        LocalDropYes = "Убрать", LocalKeep = "Оставить", Saved = "Сохранено", Pending = "Сохранено на кассе, ждёт облака",
        SaveFailed = "Не сохранено", TestOk = "Пробная страница напечатана", TestQueued = "Пробная страница ждёт в очереди печати",
        TestFailed = "Пробная страница не вышла", FromCatalog = "по умолчанию", Sample = "ОБРАЗЕЦ", SampleItem = "Позиция", Total = "ИТОГО",
        FontSizeHint = "Буквы на ленте высотой около {mm} мм.",
        CodeEmpty = "в нём ничего нет", CodeTooLong = "он слишком длинный", CodeUnknownField = "нет поля {field}",
        CodeBarcodeChars = "в штрихкоде только латиница, цифры и знаки",
        NoticeLocal = "Сохранено только на этой кассе: уйдёт в облако, когда оно ответит.",
        NoticeInUse = "Документ изменили в другом месте после открытия. Откройте его заново, чтобы увидеть изменения.",
        Docs = new Dictionary<string, string>
        {
            ["receipt"] = "Чек", ["receipt.hint"] = "Чек гостя после оплаты.",
            ["precheck"] = "Счёт", ["precheck.hint"] = "Счёт до оплаты.",
            ["kitchen"] = "Бегунок на кухню", ["kitchen.hint"] = "Что готовит кухня.",
            ["slip"] = "Лист доставки", ["slip.hint"] = "Гость, время и сумма для курьера.",
            ["pos"] = "Касса", ["delivery"] = "Доставка", ["sale"] = "после продажи", ["refund"] = "после возврата",
            ["order.save"] = "когда заказ отправлен",
            ["block.table"] = "Стол", ["block.waiter"] = "Официант", ["block.taxes"] = "Налоги", ["block.billCode"] = "Код счёта",
            ["block.tips"] = "Чаевые", ["block.itemCodes"] = "Коды позиций", ["block.review"] = "Ссылка на отзыв",
            ["v2.codes"] = "Коды", ["v2.feedTop"] = "Пустых строк до", ["v2.markup"] = "Разметка в текстах",
            ["v2.fallback"] = "Запасной принтер", ["v2.beep"] = "Сигнал", ["v2.drawer"] = "Открыть ящик", ["v2.cut"] = "Отрез",
            ["v2.kitchen"] = "Бегунок", ["v2.autoWhen"] = "Печатать само только", ["v2.prepLead"] = "Минут до времени",
            ["cut.full"] = "Полный", ["cut.partial"] = "Частичный", ["cut.none"] = "Без отреза",
            ["codeKind.qr"] = "QR-код", ["codeKind.barcode"] = "Штрихкод", ["codeSize.s"] = "Мелкий", ["codeSize.m"] = "Средний",
            ["codeSize.l"] = "Крупный", ["align.left"] = "Слева", ["align.center"] = "По центру", ["align.right"] = "Справа",
            ["codePlace.top"] = "Сверху", ["codePlace.bottom"] = "Снизу",
            ["codePreset.receiptQr"] = "QR с номером чека", ["codePreset.orderBarcode"] = "Штрихкод заказа",
            ["codeVar.number"] = "номер чека", ["codeVar.order"] = "номер заказа", ["codeVar.total"] = "итог",
            ["codeVar.date"] = "дата", ["codeVar.table"] = "стол", ["codeVar.location"] = "точка",
            ["payMethod.cash"] = "Наличные", ["payMethod.card"] = "Карта", ["payMethod.other"] = "Другое",
            ["autoWhen.channels"] = "Каналы", ["autoWhen.payMethods"] = "Оплата", ["autoWhen.skipIfDigital"] = "Не печатать, если чек ушёл на почту",
            ["autoWhen.ask"] = "Спросить перед печатью",
            ["kitchenSort.course"] = "По курсам", ["kitchenSort.station"] = "По цехам", ["kitchenSort.added"] = "Как добавлены",
            ["kitchenSplit.none"] = "Одним бегунком", ["kitchenSplit.course"] = "Бегунок на курс", ["kitchenSplit.item"] = "Бегунок на позицию",
            ["kitchenChanges.mark"] = "Отмечать изменения", ["kitchenChanges.only"] = "Только изменения",
            ["kitchenModifiers.under"] = "Под позицией", ["kitchenModifiers.inline"] = "В строке позиции",
            ["preset.compact"] = "Компактно", ["preset.large"] = "Крупно",
            ["labels"] = "Этикетки", ["labelKind.price"] = "Ценник", ["labelKind.price.hint"] = "Ценник товара на полку.",
            ["labelKind.item"] = "Этикетка товара", ["labelKind.item.hint"] = "Этикетка на фасованный товар: вес, цена, даты.",
            ["label.width"] = "Ширина", ["label.height"] = "Высота", ["label.sizeCustom"] = "Свой размер", ["label.orientation"] = "Ориентация",
            ["label.orientation.portrait"] = "Книжная", ["label.orientation.landscape"] = "Альбомная", ["label.textSize"] = "Размер текста",
            ["label.textSize.s"] = "Мелкий", ["label.textSize.m"] = "Средний", ["label.textSize.l"] = "Крупный", ["label.count"] = "Сколько",
            ["label.count.perLabel"] = "Сколько попросят", ["label.count.perQuantity"] = "По одной на единицу", ["label.output"] = "Куда",
            ["label.output.thermal"] = "Принтер этикеток", ["label.output.sheet"] = "Лист этикеток", ["label.copies"] = "Копий",
            ["label.fields"] = "Что печатать", ["label.name"] = "Название", ["label.price"] = "Цена", ["label.unitPrice"] = "Цена за кг",
            ["label.weight"] = "Вес", ["label.barcode"] = "Штрихкод", ["label.date"] = "Дата", ["label.store"] = "Название магазина",
            ["label.shelfLife"] = "Годен до", ["label.unitKg"] = "кг",
            ["sheet.paper"] = "Бумага", ["sheet.paper.tape"] = "Лента", ["sheet.paper.sheet"] = "Лист", ["sheet.size"] = "Размер листа",
            ["sheet.orientation"] = "Ориентация", ["sheet.orientation.portrait"] = "Книжная", ["sheet.orientation.landscape"] = "Альбомная",
            ["sheet.margins"] = "Поля, мм", ["sheet.logo"] = "Логотип", ["sheet.requisites"] = "Реквизиты", ["sheet.printer"] = "Чем печатать",
            ["sheet.printer.browser"] = "Системная печать", ["sheet.printer.role"] = "Принтер листов", ["sheet.printer.ask"] = "Спрашивать каждый раз",
            ["kitchen.mergeSame"] = "Сводить одинаковые", ["kitchen.cutByCourse"] = "Отрез между курсами", ["kitchen.count"] = "Число позиций",
        },
    };
}
