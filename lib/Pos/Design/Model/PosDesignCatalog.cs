namespace Garvora.Pos.Design.Model;

/// Зона экрана продажи: порядок свободный (free), неизменный (fixed) или по рядам (rows).
public sealed record PosDesignZoneInfo(string Id, string Order, IReadOnlyDictionary<string, string[]>? Rows = null);

/// Элемент экрана продажи: зона по умолчанию, ряд (для зон по рядам), денежный ли он.
public sealed partial record PosDesignElement(string Id, string Zone, string? Row = null, bool Money = false)
{
    /// Блок экрана (block) или команда (command).
    public string Kind => Zone is "saleTop" or "saleMain" ? "block" : "command";
}

/// <summary>
/// Каталог экрана продажи для режима настройки: зоны с их порядком и блоки экрана. Команды
/// (кнопки лент и панели функций) в каталог не входят, кроме денежных.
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

    private static readonly Dictionary<string, PosDesignElement> Elements = SaleRows
        .SelectMany(r => r.Value.Select(id => new PosDesignElement(id, "saleTop", r.Key)))
        .Concat(new[] { "catalogGrid", "ticketLines", "numpad", "favoriteDock", "upsell", "orderNote" }.Select(id => new PosDesignElement(id, "saleMain")))
        .Concat(new[] { "pay", "mixedTender", "corporateTender", "cashDrawerOpen", "discount", "refund" }.Select(id => new PosDesignElement(id, "functionPad", null, true)))
        .ToDictionary(e => e.Id, StringComparer.Ordinal);

    /// Блоки экрана продажи по зонам.
    public static IReadOnlyList<string> Blocks { get; } = Elements.Values.Where(e => e.Kind == "block").Select(e => e.Id).ToList();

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
