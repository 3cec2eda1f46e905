using Garvora.Pos.Display;

namespace Garvora.Pos.Catalog;

/// <summary>
/// Где чек относительно меню: полосой сбоку (AtSide), полосой под меню (OnTop — меню сверху), закрыт и открывается
/// листом снизу (Below) или закреплён у края окна (Dock — в файле точки; раскладка ставит его полосой сбоку).
/// </summary>
public enum PosTicketPlacement { AtSide, OnTop, Below, Dock }

/// <summary>Класс окна для раскладки экрана заказа.</summary>
public enum PosWebLayoutKind { Phone, TabletNarrow, TabletWide, Desktop }

/// <summary>Насколько подробна шапка чека: узкая, обычная или с подробностями в строку.</summary>
public enum PosTicketHeaderDensity { Narrow, Regular, Details }

/// <summary>
/// Геометрия экрана заказа, заданная точкой (блок "geometry") с выбором кассы поверх (см. PosPrefs.TakingGeometry):
/// масштаб, сторона чека, размещение (null — по окну), ширина чека (dip; null — по окну).
/// </summary>
public sealed record PosTakingGeometry
{
    public static PosTakingGeometry Default { get; } = new();

    public PosUiScale UiScale { get; init; } = PosUiScale.Md;
    public PosTicketSide TicketSide { get; init; } = PosTicketSide.Right;
    public PosTicketPlacement? Placement { get; init; }
    public double? TicketWidth { get; init; }

    /// <summary>Геометрия из блока "geometry"; неизвестные значения — по умолчанию.</summary>
    public static PosTakingGeometry Parse(System.Text.Json.Nodes.JsonObject? o)
    {
        if (o is null) return Default;
        string? Str(string key) => o[key] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue(out string? s) ? s : null;
        return new PosTakingGeometry
        {
            UiScale = PosLookCodes.Parse<PosUiScale>(Str("uiScale")) ?? PosUiScale.Md,
            TicketSide = PosLookCodes.Parse<PosTicketSide>(Str("ticketSide")) ?? PosTicketSide.Right,
            Placement = PosLookCodes.Parse<PosTicketPlacement>(Str("placement")),
            TicketWidth = o["ticketWidth"] is System.Text.Json.Nodes.JsonValue w && w.TryGetValue(out double d) && d > 0 ? d : null,
        };
    }
}

/// <summary>
/// Раскладка экрана заказа для окна: класс окна, где чек, его сторона и ширина, доля высоты чека под меню,
/// ширина меню, сжатый ли чек, виден ли он рядом с меню, и пришлось ли отступить от заданного размещения.
/// </summary>
public sealed record PosTakingLayout(
    PosWebLayoutKind Kind,
    PosTicketPlacement Placement,
    PosTicketSide TicketSide,
    double TicketWidth,
    double TicketHeightShare,
    double MenuWidth,
    bool TicketCompact,
    bool Fallback)
{
    /// <summary>Чек на экране вместе с меню (а не листом).</summary>
    public bool TicketInline => Placement is PosTicketPlacement.AtSide or PosTicketPlacement.OnTop or PosTicketPlacement.Dock;
}

/// <summary>Масштаб токенов темы.</summary>
public static class PosTakingLayouts
{
    /// <summary>Во сколько раз крупнее размеры темы: обычный масштаб — 1, крупный — 1.15.</summary>
    public static double TokenScale(PosUiScale scale) => scale == PosUiScale.Lg ? 1.15 : 1.0;
}

/// <summary>Экран для раскладки: класс размера, сенсор и размер окна в dip (до замера — по монитору).</summary>
public sealed record PosWebLayoutEnv(string SizeClass, bool Touch, double Width, double Height)
{
    public static PosWebLayoutEnv Of(PosScreenSize size, PosScreenProbe probe, bool touch, double w, double h)
    {
        var scale = probe.Scale is > 0 ? probe.Scale.Value : 1;
        return new PosWebLayoutEnv(size.Class, touch,
            w > 0 ? w : probe.WidthPx > 0 ? probe.WidthPx / scale : 1280,
            h > 0 ? h : probe.HeightPx > 0 ? probe.HeightPx / scale : 800);
    }
}

/// <summary>Элемент ряда с переносом: естественная ширина, наименьшая, растёт ли до конца строки.</summary>
public sealed record PosFlowItem(double Width, double MinWidth, bool Grow);

/// <summary>Место элемента в ряду с переносом: x, ширина и строка.</summary>
public sealed record PosFlowPlace(double X, double Width, int Line);

/// <summary>Нижний ряд чека: «Сохранить» после команд или под ними, «Оплатить» рядом или отдельной строкой.</summary>
public sealed record PosDockFlow(bool SaveAfterCommands, double SaveX, double SaveWidth, bool PayBesideSave, double PayWidth);
