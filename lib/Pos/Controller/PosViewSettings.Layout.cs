using System.Text.Json.Nodes;
using Garvora.Pos.Catalog;
using Garvora.Pos.Design.Model;
using Garvora.Pos.Display;
using Garvora.UI.Theme;

namespace Garvora.Pos.Controller;

/// <summary>Вид экрана точки: раскладка профиля, плитки, геометрия, схема цветов, дополнения меню.</summary>
public sealed partial record PosViewSettings
{
    /// <summary>Профиль точки, показанный на кассе, и профили для переключения.</summary>
    public PosActiveWorkspace Workspace { get; init; } = PosActiveWorkspace.None;
    /// <summary>Все профили точки; null — у точки нет файла вида.</summary>
    public PosActiveWorkspace? Workspaces => Workspace.Workspaces.Count > 0 ? Workspace : null;
    /// <summary>Экран по показанному профилю (его базовая часть).</summary>
    public PosScreenView Screen { get; init; } = PosScreenView.None;
    /// <summary>Вид плиток меню (блок "tileLook").</summary>
    public PosTileLook TileLook { get; init; } = PosTileLook.Default;
    /// <summary>Геометрия экрана заказа, заданная точкой (блок "geometry").</summary>
    public PosTakingGeometry Geometry { get; init; } = PosTakingGeometry.Default;
    /// <summary>Схема цветов точки (блок "theme": id, base, accent "#RRGGBB").</summary>
    public PosThemeSource ThemeSource { get; init; } = new(null, "light", null);
    /// <summary>Дополнения меню (блок "menuExtras").</summary>
    public PosMenuExtras MenuExtras { get; init; } = PosMenuExtras.Default;

    /// <summary>Вкладки быстрого меню (блок "quickMenu"): вкладка — строки по порядку (id товара или "qt:id" плитки).</summary>
    public IReadOnlyList<IReadOnlyList<string>> QuickMenuTabs { get; init; } = [];
    /// <summary>Плитки быстрого меню (блок "quickTiles") по id.</summary>
    public IReadOnlyDictionary<string, PosQuickTile> QuickTiles { get; init; } = new Dictionary<string, PosQuickTile>();
    /// <summary>Признаки экрана точки (блок "screenFlags": {"признак": true|false}).</summary>
    public PosScreenFlags ScreenFlags { get; init; } = PosScreenFlags.None;
    /// <summary>Курсы подачи точки (блок "coursing").</summary>
    public PosCoursing Coursing { get; init; } = PosCoursing.Default;
    /// <summary>Экран покупателя с сайта (блок "customerScreen"); null — точка его не настраивала.</summary>
    public CustomerScreenSiteSource? CustomerScreen { get; init; }
    /// <summary>Код счёта (для оплаты по нему) на пречеке.</summary>
    public bool PrecheckBillCode { get; init; }

    /// <summary>Разбор блоков вида экрана из файла точки.</summary>
    private static PosViewSettings WithLayout(PosViewSettings view, JsonObject o)
    {
        var workspace = PosActiveWorkspace.Of(o, null, null);
        return view with
        {
            Workspace = workspace,
            Screen = PosScreenView.Of(workspace.Workspace?.Layout?["base"] as JsonObject, null),
            TileLook = PosTileLook.Parse(o["tileLook"] as JsonObject),
            Geometry = PosTakingGeometry.Parse(o["geometry"] as JsonObject),
            ThemeSource = ThemeOf(o["theme"] as JsonObject),
            MenuExtras = PosMenuExtras.Parse(o["menuExtras"] as JsonObject),
            QuickMenuTabs = PosQuickTiles.ReadTabs(o["quickMenu"]),
            QuickTiles = PosQuickTiles.Read(o["quickTiles"]),
            ScreenFlags = PosScreenFlags.Parse(o["screenFlags"] as JsonObject),
            Coursing = PosCoursing.Parse(o["coursing"] as JsonObject),
            CustomerScreen = CustomerScreenOf(o["customerScreen"] as JsonObject),
            PrecheckBillCode = o["precheckBillCode"] is JsonValue b && b.TryGetValue(out bool on) && on,
        };
    }

    /// <summary>Экран покупателя: общая настройка ("default") и по профилям ("workspaces").</summary>
    private static CustomerScreenSiteSource? CustomerScreenOf(JsonObject? o)
    {
        if (o is null) return null;
        var byWorkspace = new Dictionary<string, CustomerScreenConfig>(StringComparer.Ordinal);
        if (o["workspaces"] is JsonObject ws)
            foreach (var (id, node) in ws)
                if (ConfigOf(node as JsonObject) is { } c) byWorkspace[id] = c;
        return new CustomerScreenSiteSource(ConfigOf(o["default"] as JsonObject), byWorkspace);

        static CustomerScreenConfig? ConfigOf(JsonObject? c)
        {
            if (c is null) return null;
            bool Flag(JsonNode? n) => n is JsonValue v && v.TryGetValue(out bool b) && b;
            double? Num(JsonNode? n) => n is JsonValue v && v.TryGetValue(out double d) ? d : null;
            var idle = c["idle"] as JsonObject;
            var thanks = c["thanks"] as JsonObject;
            return new CustomerScreenConfig(
                Flag(c["enabled"]), PosDesignJson.Int(c["rev"]) ?? 0, PosDesignJson.Str(c["theme"]),
                PosDesignJson.Str(c["side"]) ?? "auto", Num(c["textScale"]) ?? 1,
                c["blocks"] is JsonArray ? PosDesignJson.Strings(c["blocks"]) : null,
                Flag(c["itemImages"]), PosDesignJson.Str(c["name"]) ?? "",
                idle is null ? null : new CustomerScreenIdle(PosDesignJson.Str(idle["mode"]) ?? "logo",
                    PosDesignJson.Strings(idle["slides"]), PosDesignJson.Int(idle["intervalSec"]) ?? 8,
                    PosDesignJson.Str(idle["video"]), PosDesignJson.Str(idle["poster"]), PosDesignJson.Str(idle["text"])),
                thanks is null ? null : new CustomerScreenThanks(Flag(thanks["on"]), PosDesignJson.Int(thanks["seconds"]),
                    PosDesignJson.Str(thanks["text"])),
                c["platforms"] is JsonArray ? PosDesignJson.Strings(c["platforms"]) : null);
        }
    }

    private static PosThemeSource ThemeOf(JsonObject? t)
    {
        if (t is null) return new PosThemeSource(null, "light", null);
        var accent = PosDesignJson.Str(t["accent"]) is { Length: 7 } hex && hex[0] == '#'
            && uint.TryParse(hex[1..], System.Globalization.NumberStyles.HexNumber, null, out var rgb) ? rgb : (uint?)null;
        return new PosThemeSource(PosDesignJson.Str(t["id"]), PosDesignJson.Str(t["base"]) == "dark" ? "dark" : "light", accent);
    }
}

/// <summary>Признаки экрана точки: включён ли элемент, который включается признаком.</summary>
public sealed record PosScreenFlags(IReadOnlyDictionary<string, bool> Flags)
{
    public static PosScreenFlags None { get; } = new(new Dictionary<string, bool>());

    /// <summary>Признак элемента, заданный точкой; не задан — как у элемента по умолчанию.</summary>
    public bool On(PosScreenElement element) => Flags.TryGetValue(element.Flag, out var on) ? on : element.DefaultOn;

    public static PosScreenFlags Parse(JsonObject? o) => o is null ? None
        : new PosScreenFlags(o.Where(f => f.Value is JsonValue v && v.TryGetValue(out bool _))
            .ToDictionary(f => f.Key, f => f.Value!.GetValue<bool>(), StringComparer.Ordinal));
}

/// <summary>Курсы подачи точки: включены ли и свои названия курсов по номеру (1 — первый).</summary>
public sealed record PosCoursing(bool On, IReadOnlyList<string> Names)
{
    public static PosCoursing Default { get; } = new(false, []);

    public static PosCoursing Parse(JsonObject? o) => o is null ? Default
        : new PosCoursing(o["on"] is JsonValue v && v.TryGetValue(out bool on) && on, PosDesignJson.Strings(o["names"]));
}

/// <summary>Дополнения меню точки: общий терминал, выбор SKU касанием плитки, первая непустая вкладка быстрого меню.</summary>
public sealed partial record PosMenuExtras
{
    public static PosMenuExtras Default { get; } = new();

    public Garvora.Pos.Taking.PosSharedTerminal SharedTerminal { get; init; } = new();
    /// <summary>Касание плитки товара с матрицей SKU открывает выбор SKU.</summary>
    public bool SkuPickOnTap { get; init; }
    /// <summary>Быстрое меню открывается на первой непустой вкладке.</summary>
    public bool QuickMenuFirstNonEmpty { get; init; }

    public static PosMenuExtras Parse(JsonObject? o)
    {
        if (o is null) return Default;
        bool Flag(JsonNode? n) => n is JsonValue v && v.TryGetValue(out bool b) && b;
        var shared = o["sharedTerminal"] as JsonObject;
        return new PosMenuExtras
        {
            SharedTerminal = new Garvora.Pos.Taking.PosSharedTerminal
            {
                On = Flag(shared?["on"]),
                AskOnSave = Flag(shared?["askOnSave"]),
                ParkOnly = Flag(shared?["parkOnly"]),
                LockAfterSave = Flag(shared?["lockAfterSave"]),
            },
            SkuPickOnTap = Flag(o["skuPickOnTap"]),
            QuickMenuFirstNonEmpty = Flag(o["quickMenuFirstNonEmpty"]),
        };
    }
}
