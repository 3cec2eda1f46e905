namespace Garvora.Pos.Design.Model;

/// Зона экрана продажи: порядок свободный (free), неизменный (fixed) или по рядам (rows).
public sealed record PosDesignZoneInfo(string Id, string Order, IReadOnlyDictionary<string, string[]>? Rows = null);

/// Элемент экрана продажи: зона по умолчанию, ряд (для зон по рядам), денежный ли он.
public sealed partial record PosDesignElement(string Id, string Zone, string? Row = null, bool Money = false)
{
    /// Блок экрана (block) или команда (command).
    public string Kind => Zone is "saleTop" or "saleMain" or "menuBlocks" ? "block" : "command";
}

/// <summary>
/// Каталог экрана продажи для режима настройки: зоны с их порядком, блоки экрана и команды кассы
/// (кнопки лент и панели функций) с зоной по умолчанию.
/// </summary>
public static class PosDesignCatalog
{
    private static readonly Dictionary<string, string[]> SaleRows = new(StringComparer.Ordinal)
    {
        ["tools"] = ["search", "scan", "categoryStrip", "quickMenu"],
        ["order"] = ["orderType", "serviceMode", "table", "guestCount", "guestAssign", "creditAvailable", "hallPanel"],
    };

    private static readonly Dictionary<string, PosDesignZoneInfo> Zones = new PosDesignZoneInfo[]
    {
        new("menuBar", "free"),
        new("menuMore", "free"),
        new("ticketBar", "free"),
        new("ticketMore", "free"),
        new("functionPad", "free"),
        new("saleTop", "rows", SaleRows),
        new("saleMain", "fixed"),
    }.ToDictionary(z => z.Id, StringComparer.Ordinal);

    /// Команды кассы, у которых есть обработчик, с их зоной по умолчанию (кроме денежных): их предлагает библиотека.
    private static readonly Dictionary<string, string[]> CommandZones = new(StringComparer.Ordinal)
    {
        ["menuBar"] = ["newOrder", "openOrders", "customerLookup", "receiptsHistory", "switchCashier"],
        ["menuMore"] = ["xReport", "cashIn", "cashOut", "cashDrop", "closeCashShift", "lastReceipt", "receiptSend", "giftCardSale",
            "debtRepay", "reservationsOpen", "onlineOrdersOpen", "readyQueue", "stopList", "refreshPosData", "hardware",
            "offlineQueueStatus", "posWriteoff", "daySummary", "staffTimeClock", "staffBreak", "tableTimeline", "waitlistOpen",
            "kitchenPause", "orderReadyCall", "lastCaller", "managerAssist", "printQueueOpen", "keypad", "arrange", "quickMenuEdit",
            "trainingToggle", "webLinks", "adScreen", "lockScreen", "designMode", "returnNetwork", "returnCredit", "giftCardLoad",
            "giftCardBalance", "membershipSale", "schoolPay", "taxFree", "stockTools", "tipsDeclare", "tipAfter", "fiscalOps",
            "fiscalDebts", "bookVisit", "appointmentCheckout", "parcelHandover", "priceCheck", "touchNumpad", "riskHistory"],
        ["ticketBar"] = ["parkTicket", "precheck", "qtyMultiplier", "clearTicket"],
        ["ticketMore"] = ["moveLines", "repeatRound", "reseat", "splitBill", "kitchenMsg", "fireCourse", "printReceipt", "code",
            "customerLast", "refundQuick", "merge", "repeat", "sendKitchen", "rush", "kitchenReprint", "comboConfigure", "compItem",
            "staffMealOrder", "lineDiscount", "promoCode", "precheckLang", "openAmountItem", "linePriceOverride", "itemInfo",
            "dineInToGo", "skuPick", "stickyVariant", "quickTileSave", "serialCapture", "assignStaff", "labelPrint", "billQr",
            "stockReserve", "networkStock", "roomCharge", "barPreauth", "giftReceipt", "advance", "layaway", "payLinkSend",
            "paymentAdjust", "cancelOrder", "completeNoPayment", "reopen", "bnplPay", "payConfirmReceived", "fastCheckout",
            "payCash", "payCard"],
        ["functionPad"] = ["giftCardRedeem", "debtTender", "qrPay", "equalSplit"],
    };

    private static readonly Dictionary<string, PosDesignElement> Elements = SaleRows
        .SelectMany(r => r.Value.Select(id => new PosDesignElement(id, "saleTop", r.Key)))
        .Concat(new[] { "catalogGrid", "ticketLines", "favoriteDock", "upsell", "orderNote" }.Select(id => new PosDesignElement(id, "saleMain")))
        // Цифры экран ставит под меню ("menuBlocks") или над чеком ("ticketBlocks"), в зону, которую называет раскладка.
        .Append(new PosDesignElement("numpad", "menuBlocks"))
        .Concat(new[] { "pay", "mixedTender", "corporateTender", "cashDrawerOpen", "discount", "refund" }.Select(id => new PosDesignElement(id, "functionPad", null, true)))
        .Concat(CommandZones.SelectMany(z => z.Value.Select(id => new PosDesignElement(id, z.Key))))
        .ToDictionary(e => e.Id, StringComparer.Ordinal);

    /// Блоки экрана продажи по зонам.
    public static IReadOnlyList<string> Blocks { get; } = Elements.Values.Where(e => e.Kind == "block").Select(e => e.Id).ToList();

    /// Команды кассы, у которых есть обработчик (и денежные из них).
    public static IReadOnlyList<string> Commands { get; } =
        [.. CommandZones.Values.SelectMany(ids => ids), "mixedTender", "corporateTender", "cashDrawerOpen", "discount"];

    public static PosDesignZoneInfo? Zone(string zone) => Zones.GetValueOrDefault(zone);

    public static PosDesignElement? Element(string id) => Elements.GetValueOrDefault(id);

    /// Элемент экрана продажи по id: блок, денежная команда или, для прочих, команда без зоны по умолчанию.
    public static PosDesignElement? SaleElement(string id) =>
        Element(id) ?? (string.IsNullOrEmpty(id) ? null : new PosDesignElement(id, ""));

    /// Значок своей кнопки по её виду.
    public static string? CustomButtonIcon(string kind) => kind switch
    {
        "dish" => "food",
        "category" => "folder",
        "quickSet" => "grid",
        "link" => "link",
        _ => null,
    };
}
