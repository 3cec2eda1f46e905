/*
 * Maps each icon name to a path-data string drawn as a stroked outline, and turns a name written
 * in settings into an icon. A configured name goes through TryParse first, and the resulting icon
 * is passed to PathData for its outline. TryParse trims the text, turns hyphens into underscores
 * and ignores case, so "file-edit", "file_edit" and "File_edit" all resolve to the same icon.
 */
namespace Garvora.Pos.Icons;

/// <summary>Линейные значки кассы (контур 24×24, обводка без заливки).</summary>
public enum PosIconName
{
    Building,
    Card,
    Cash,
    Clock,
    CreditCard,
    Customer,
    Delivery,
    DeviceInfo,
    DevicesCheck,
    Disc,
    /// <summary>
    /// The underscore is what lets hyphenated names match, since TryParse replaces '-' with '_'
    /// before parsing; renaming this member changes which settings strings resolve to it.
    /// </summary>
    File_edit,
    Fiscal,
    Gift,
    Globe,
    Info,
    Kanban,
    Layout,
    Lock,
    Minimize,
    Money,
    Palette,
    Print,
    Receipt,
    Refresh,
    Save,
    Scan,
    Screen,
    ScreenshotCopy,
    Search,
    Shuffle,
    Store,
    Support,
    Swap,
    Update,
}

/// <summary>Контуры значков и их имена в настройках ("file-edit", "file_edit" и "File_edit" — одно и то же).</summary>
public static class PosIcons
{
    /// <summary>
    /// Each enum member currently has an entry. PathData reads this table by indexer, so a member
    /// added to the enum without a path here throws KeyNotFoundException.
    /// </summary>
    private static readonly IReadOnlyDictionary<PosIconName, string> Paths = new Dictionary<PosIconName, string>
    {
        [PosIconName.Building] = "M4 21V4h10v17 M14 9h6v12 M2 21h20 M7 8h1 M10 8h1 M7 12h1 M10 12h1 M7 16h1 M10 16h1",
        [PosIconName.Card] = "M3 6h18v12H3z M3 10h18 M7 15h3",
        [PosIconName.Cash] = "M2 7h20v10H2z M12 9a3 3 0 1 0 0.01 0 M5 10v4 M19 10v4",
        [PosIconName.Clock] = "M12 3a9 9 0 1 0 0.01 0 M12 7v5l3 2",
        [PosIconName.CreditCard] = "M3 5h18v14H3z M3 9h18 M3 12h18 M6 16h4",
        [PosIconName.Customer] = "M12 4a4 4 0 1 0 0.01 0 M4 21c0-4 4-6 8-6s8 2 8 6",
        [PosIconName.Delivery] = "M2 6h11v10H2z M13 10h4l3 3v3h-7 M6 19a2 2 0 1 0 0.01 0 M17 19a2 2 0 1 0 0.01 0",
        [PosIconName.DeviceInfo] = "M6 2h12v20H6z M12 8v6 M12 17v0.5",
        [PosIconName.DevicesCheck] = "M2 5h14v10H2z M6 19h6 M9 15v4 M15 18l2 2 4-4",
        [PosIconName.Disc] = "M12 3a9 9 0 1 0 0.01 0 M12 10a2 2 0 1 0 0.01 0",
        [PosIconName.File_edit] = "M14 3H6v18h5 M14 3l5 5v3 M14 3v5h5 M13 21l1-4 6-6 3 3-6 6z",
        [PosIconName.Fiscal] = "M5 2h14v20l-3-2-2 2-2-2-2 2-2-2-3 2z M8 7h8 M8 11h8 M8 15h5",
        [PosIconName.Gift] = "M3 8h18v4H3z M5 12v9h14v-9 M12 8v13 M12 8c-2-4-6-4-6-1s6 1 6 1 M12 8c2-4 6-4 6-1s-6 1-6 1",
        [PosIconName.Globe] = "M12 3a9 9 0 1 0 0.01 0 M3 12h18 M12 3c3 3 3 15 0 18 M12 3c-3 3-3 15 0 18",
        [PosIconName.Info] = "M12 3a9 9 0 1 0 0.01 0 M12 11v6 M12 7.5v0.5",
        [PosIconName.Kanban] = "M3 4h18v16H3z M9 4v16 M15 4v16 M5 8h2 M11 8h2 M17 8h2",
        [PosIconName.Layout] = "M3 3h18v18H3z M3 9h18 M9 9v12",
        [PosIconName.Lock] = "M5 11h14v10H5z M8 11V7a4 4 0 0 1 8 0v4 M12 15v2",
        [PosIconName.Minimize] = "M4 14h6v6 M20 10h-6V4 M14 10l7-7 M3 21l7-7",
        [PosIconName.Money] = "M12 2v20 M17 6H9.5a3.5 3.5 0 0 0 0 7h5a3.5 3.5 0 0 1 0 7H6",
        [PosIconName.Palette] = "M12 3a9 9 0 1 0 0 18c1 0 2-1 1-2s0-3 2-3h2a4 4 0 0 0 4-4c0-5-4-9-9-9 M7 11v0.5 M10 7v0.5 M15 7v0.5",
        [PosIconName.Print] = "M6 9V3h12v6 M4 9h16v8h-2 M6 17H4 M6 14h12v7H6z",
        [PosIconName.Receipt] = "M5 2h14v20l-3-2-2 2-2-2-2 2-2-2-3 2z M9 8h6 M9 12h6",
        [PosIconName.Refresh] = "M20 11a8 8 0 0 0-14.5-4.5L3 9 M3 4v5h5 M4 13a8 8 0 0 0 14.5 4.5L21 15 M21 20v-5h-5",
        [PosIconName.Save] = "M4 3h13l3 3v15H4z M7 3v6h9V3 M7 21v-7h10v7",
        [PosIconName.Scan] = "M3 7V3h4 M17 3h4v4 M21 17v4h-4 M7 21H3v-4 M7 8v8 M10 8v8 M13 8v8 M17 8v8",
        [PosIconName.Screen] = "M2 4h20v13H2z M8 21h8 M12 17v4",
        [PosIconName.ScreenshotCopy] = "M8 8h13v13H8z M16 8V3H3v13h5",
        [PosIconName.Search] = "M10 3a7 7 0 1 0 0.01 0 M15 15l6 6",
        [PosIconName.Shuffle] = "M3 6h4l10 12h4 M3 18h4l3-3.5 M14 9.5L17 6h4 M18 3l3 3-3 3 M18 15l3 3-3 3",
        [PosIconName.Store] = "M3 9l2-6h14l2 6 M3 9h18 M5 9v12h14V9 M10 21v-6h4v6",
        [PosIconName.Support] = "M4 14v-2a8 8 0 0 1 16 0v2 M4 14h3v6H4z M17 14h3v6h-3z",
        [PosIconName.Swap] = "M4 8h15 M15 4l4 4-4 4 M20 16H5 M9 12l-4 4 4 4",
        [PosIconName.Update] = "M12 3v12 M7 10l5 5 5-5 M4 21h16",
    };

    /// <summary>
    /// Throws KeyNotFoundException for any value with no entry, such as an integer cast to
    /// PosIconName that is not a member.
    /// </summary>
    public static string PathData(PosIconName name) => Paths[name];

    public static bool TryParse(string? name, out PosIconName icon)
    {
        // Every false return leaves the default value (Building), so callers must check the
        // returned bool rather than the out value.
        icon = default;
        if (string.IsNullOrWhiteSpace(name)) return false;
        // For example, " File-Edit " becomes "File_Edit", which the case-insensitive parse below
        // matches to File_edit.
        var key = name.Trim().Replace('-', '_');
        // Enum.TryParse also accepts numeric text; IsDefined rejects numbers outside the members,
        // and the int.TryParse check rejects any purely numeric key, so "3" fails even though 3 is
        // a member's value.
        return Enum.TryParse(key, ignoreCase: true, out icon) && Enum.IsDefined(icon) && !int.TryParse(key, out _);
    }
}
