namespace Garvora.Pos.App.Session;

/// <summary>Слова листа «Печать документов» (en/ru).</summary>
public sealed record PosPrintDocsTexts
{
    public required string Title, ListEmpty, Level, LevelPoint, LevelWorkspace, LevelDevice, ScopeWorkspace, Overridden, NotOnRegister,
        Enabled, FontSize, FontSizeLess, FontSizeMore, FontFace, FontA, FontB, ItemsSize, SizeSmall, SizeNormal, SizeLarge, SizeXl,
        Channel, ChannelAll, ChannelHall, ChannelTakeaway, ChannelDelivery, ChannelAggregator, Header, HeaderHint, Footer, FooterHint,
        Copies, ImageTop, ImageBottom, ImageNone, ImageLogo, ImageUpload, ImageRemove, ImageFailed, LangPrimary, LangSecond,
        LangLocation, LangUi, LangGuest, LangNone, AutoHint, Rotate, RotateHint, PaperWidth, PaperAuto, PaperHint, Preview,
        PreviewWidth, Printer, PrinterAsk, PrinterByStation, PrinterGroup, PrinterRole, TabLook, TabBlocks, TabPrinter, TabAuto,
        FieldReset, Reset, Save, TestPrint, Approve, Denied, DiscardTitle, DiscardDrop, DiscardKeep, LocalDrop, LocalDropConfirm,
        LocalDropYes, LocalKeep, Saved, Pending, SaveFailed, TestOk, TestQueued, TestFailed, FromCatalog, Sample, SampleItem, Total, FontSizeHint;

    /// <summary>Название или подсказка документа каталога по ключу (receipt, receipt.hint…); неизвестный ключ — сам ключ.</summary>
    public required IReadOnlyDictionary<string, string> Docs { get; init; }

    public static PosPrintDocsTexts ForLocale(string? locale) => locale?.StartsWith("ru", StringComparison.OrdinalIgnoreCase) == true ? Ru : En;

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
        PreviewWidth = "Preview width", Printer = "Printer", PrinterAsk = "Ask every time", PrinterByStation = "By station",
        PrinterGroup = "Printer group", PrinterRole = "Receipt printer", TabLook = "Look", TabBlocks = "Blocks", TabPrinter = "Printer",
        TabAuto = "Auto print", FieldReset = "Take from above", Reset = "Reset this level", Save = "Save", TestPrint = "Test print",
        Approve = "Ask a manager", Denied = "A manager must allow changes to printing.", DiscardTitle = "Drop the unsaved changes?",
        DiscardDrop = "Drop", DiscardKeep = "Keep editing", LocalDrop = "Drop local copy", LocalDropConfirm = "Drop the copy kept on this till?",
        LocalDropYes = "Drop", LocalKeep = "Keep", Saved = "Saved", Pending = "Saved on this till, waiting for the cloud",
        SaveFailed = "Not saved", TestOk = "Test page printed", TestQueued = "Test page waits in the print queue",
        TestFailed = "Test page did not print", FromCatalog = "default", Sample = "SAMPLE", SampleItem = "Sample item", Total = "TOTAL",
        FontSizeHint = "Letters about {mm} mm high on the tape.",
        Docs = new Dictionary<string, string>
        {
            ["receipt"] = "Receipt", ["receipt.hint"] = "The guest's receipt after payment.",
            ["precheck"] = "Bill", ["precheck.hint"] = "The bill before payment.",
            ["kitchen"] = "Kitchen ticket", ["kitchen.hint"] = "What the kitchen cooks.",
            ["slip"] = "Delivery slip", ["slip.hint"] = "Guest, time and amount for the courier.",
            ["pos"] = "Till", ["delivery"] = "Delivery", ["sale"] = "after a sale", ["refund"] = "after a refund",
            ["order.save"] = "when an order is sent",
        },
    };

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
        PaperHint = "Колонок на ленте.", Preview = "Образец", PreviewWidth = "Ширина образца", Printer = "Принтер",
        PrinterAsk = "Спрашивать каждый раз", PrinterByStation = "По станции", PrinterGroup = "Группа принтеров",
        PrinterRole = "Чековый принтер", TabLook = "Вид", TabBlocks = "Блоки", TabPrinter = "Принтер", TabAuto = "Автопечать",
        FieldReset = "Взять сверху", Reset = "Сбросить уровень", Save = "Сохранить", TestPrint = "Пробная печать",
        Approve = "Позвать менеджера", Denied = "Менять печать может только менеджер.", DiscardTitle = "Отбросить несохранённое?",
        DiscardDrop = "Отбросить", DiscardKeep = "Продолжить", LocalDrop = "Убрать копию кассы", LocalDropConfirm = "Убрать копию, сохранённую на кассе?",
        LocalDropYes = "Убрать", LocalKeep = "Оставить", Saved = "Сохранено", Pending = "Сохранено на кассе, ждёт облака",
        SaveFailed = "Не сохранено", TestOk = "Пробная страница напечатана", TestQueued = "Пробная страница ждёт в очереди печати",
        TestFailed = "Пробная страница не вышла", FromCatalog = "по умолчанию", Sample = "ОБРАЗЕЦ", SampleItem = "Позиция", Total = "ИТОГО",
        FontSizeHint = "Буквы на ленте высотой около {mm} мм.",
        Docs = new Dictionary<string, string>
        {
            ["receipt"] = "Чек", ["receipt.hint"] = "Чек гостя после оплаты.",
            ["precheck"] = "Счёт", ["precheck.hint"] = "Счёт до оплаты.",
            ["kitchen"] = "Бегунок на кухню", ["kitchen.hint"] = "Что готовит кухня.",
            ["slip"] = "Лист доставки", ["slip.hint"] = "Гость, время и сумма для курьера.",
            ["pos"] = "Касса", ["delivery"] = "Доставка", ["sale"] = "после продажи", ["refund"] = "после возврата",
            ["order.save"] = "когда заказ отправлен",
        },
    };
}
