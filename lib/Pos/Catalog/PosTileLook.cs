namespace Garvora.Pos.Catalog;

/// <summary>Плотность плиток меню.</summary>
public enum PosTileDensity { Comfortable, Compact }

/// <summary>Размер плитки: от него наименьшая ширина колонки.</summary>
public enum PosTileSize { Sm, Md, Lg }

/// <summary>Выравнивание подписи плитки.</summary>
public enum PosTileTextAlign { Start, Center }

/// <summary>Вид плитки: плоская или приподнятая (тень при наведении).</summary>
public enum PosTileStyle { Flat, Raised }

/// <summary>Окраска плиток: по теме или цветом категории.</summary>
public enum PosTileColorMode { Theme, Category }

/// <summary>Как фото вписано в рамку плитки.</summary>
public enum PosImageFit { Cover, Contain }

/// <summary>Что в рамке плитки без фото: цветная заливка, инициалы или значок.</summary>
public enum PosTilePlaceholder { Color, Initials, Icon }

/// <summary>
/// Вид плиток меню экрана приёма заказа (блок "tileLook" файла настроек точки). Чего в блоке нет, то по умолчанию.
/// </summary>
public sealed record PosTileLook
{
    public static PosTileLook Default { get; } = new();

    public PosTileDensity Density { get; init; }
    public PosTileSize Size { get; init; } = PosTileSize.Md;
    public bool ShowImages { get; init; } = true;
    public bool ShowPrices { get; init; } = true;
    public bool ShowCartBadge { get; init; } = true;
    /// <summary>Строк названия (1…3).</summary>
    public int NameLines { get; init; } = 2;
    public PosTileTextAlign TextAlign { get; init; }
    public PosTileStyle Style { get; init; }
    /// <summary>Скругление плитки в dip; null — как в теме.</summary>
    public double? RadiusDip { get; init; }
    /// <summary>Промежуток между плитками в dip.</summary>
    public double Gap { get; init; } = 8;
    public PosTileColorMode ColorMode { get; init; }
    public PosImageFit ImageFit { get; init; }
    public PosTilePlaceholder Placeholder { get; init; }
    /// <summary>Множитель шрифта подписи и цены (0.85…1.3).</summary>
    public double FontScale { get; init; } = 1;
    /// <summary>Колонок плиток; 0 — по ширине.</summary>
    public int Columns { get; init; }

    /// <summary>Наименьшая ширина плитки в dip при масштабе токенов <paramref name="scale"/>.</summary>
    public double MinTileWidth(double scale) => Math.Round(Size switch
    {
        PosTileSize.Sm => 120,
        PosTileSize.Lg => 180,
        _ => 148,
    } * (Density == PosTileDensity.Compact ? 0.85 : 1) * scale);

    /// <summary>Высота фото для внутренней ширины плитки: рамка 4:3.</summary>
    public double PhotoHeight(double innerWidth) => Math.Max(0, Math.Round(innerWidth * 3 / 4));

    /// <summary>Плитка целиком окрашена цветом категории: режим категорий, без фото и категория известна.</summary>
    public bool CategoryTint(string? categoryId) =>
        ColorMode == PosTileColorMode.Category && !ShowImages && !string.IsNullOrEmpty(categoryId);

    private static readonly uint[] LightPalette =
        [0xFFFDE2E4, 0xFFE2ECE9, 0xFFDDEBF7, 0xFFFFF1C1, 0xFFEADCF8, 0xFFFCE5CD, 0xFFD9F2E6, 0xFFE8E8F4];

    private static readonly uint[] DarkPalette =
        [0xFF6B2C39, 0xFF2F5249, 0xFF2B4C6F, 0xFF6B5A1E, 0xFF4E3470, 0xFF6E4421, 0xFF285C44, 0xFF3D3F63];

    /// <summary>Цвет категории (ARGB): один и тот же для её id в светлой и своей — в тёмной теме.</summary>
    public static uint CategoryArgb(string categoryId, bool dark)
    {
        // FNV-1a: стабильно между запусками (string.GetHashCode — нет).
        var h = 2166136261u;
        foreach (var ch in categoryId) h = (h ^ ch) * 16777619u;
        var palette = dark ? DarkPalette : LightPalette;
        return palette[h % (uint)palette.Length];
    }

    /// <summary>Цвет текста на плитке цвета категории.</summary>
    public static uint CategoryTextArgb(bool dark) => dark ? 0xFFF5F5F5 : 0xFF1F2328;

    /// <summary>Инициалы названия: первые буквы двух первых слов, заглавными («Cafe latte» → «CL»).</summary>
    public static string Initials(string? name)
    {
        var words = (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(w => char.IsLetterOrDigit(w[0])).Take(2).ToList();
        return words.Count == 0 ? "?" : string.Concat(words.Select(w => char.ToUpperInvariant(w[0])));
    }

    /// <summary>Вид из блока "tileLook"; неизвестные значения — по умолчанию.</summary>
    public static PosTileLook Parse(System.Text.Json.Nodes.JsonObject? o)
    {
        var d = Default;
        if (o is null) return d;
        bool Flag(string key, bool def) => o[key] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue(out bool b) ? b : def;
        double? Num(string key) => o[key] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue(out double n) ? n : null;
        T Code<T>(string key, T def) where T : struct, Enum =>
            o[key] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue(out string? s) && PosLookCodes.Parse<T>(s) is { } e ? e : def;
        return new PosTileLook
        {
            Density = Code("density", d.Density),
            Size = Code("size", d.Size),
            ShowImages = Flag("images", d.ShowImages),
            ShowPrices = Flag("prices", d.ShowPrices),
            ShowCartBadge = Flag("cartBadge", d.ShowCartBadge),
            NameLines = Math.Clamp((int)(Num("nameLines") ?? d.NameLines), 1, 3),
            TextAlign = Code("align", d.TextAlign),
            Style = Code("style", d.Style),
            RadiusDip = Num("radius") is { } r and >= 0 ? r : null,
            Gap = Math.Clamp(Num("gap") ?? d.Gap, 0, 32),
            ColorMode = Code("color", d.ColorMode),
            ImageFit = Code("imageFit", d.ImageFit),
            Placeholder = Code("placeholder", d.Placeholder),
            FontScale = Math.Clamp(Num("fontScale") ?? d.FontScale, 0.85, 1.3),
            Columns = Math.Max(0, (int)(Num("columns") ?? 0)),
        };
    }
}

/// <summary>Коды значений вида в файле настроек и в метках для автоматизации: имя значения с маленькой буквы.</summary>
public static class PosLookCodes
{
    /// <summary>PosTileDensity.Compact → «compact», PosTicketSide.Left → «left».</summary>
    public static string Code<T>(T value) where T : struct, Enum
    {
        var name = value.ToString();
        return name.Length == 0 ? name : char.ToLowerInvariant(name[0]) + name[1..];
    }

    /// <summary>Значение по коду (без учёта регистра); неизвестный код — null.</summary>
    public static T? Parse<T>(string? code) where T : struct, Enum =>
        !string.IsNullOrWhiteSpace(code) && !char.IsDigit(code.Trim()[0]) && Enum.TryParse<T>(code.Trim(), true, out var v) ? v : null;
}
