using System.Globalization;

namespace Garvora.Pos.App.Design.Fit;

/// Ступени раскладки режима настройки по размеру окна.
public enum PosDesignLayoutMode { Wide, Medium, Narrow, Narrowest, TooSmall }

public enum PosDesignViewKind { Screen, List }

/// Где стоит панель действий при списке: сбоку или внизу поверх списка.
public enum PosDesignPanelPlacement { Side, Bottom }

/// Решение о раскладке: ступень, окно, минимальная цель касания и размеры списка.
public sealed record PosDesignFitLayout(PosDesignLayoutMode Mode, double Width, double Height, double MinTargetDip,
    PosDesignPanelPlacement ListPanel, double SidePanelWidth, double ListWidth, double RowHeight, double MmPerDip = 0)
{
    public string Code => Mode.ToString().ToLowerInvariant();

    /// Узкие ступени открываются списком, широкие — экраном.
    public PosDesignViewKind DefaultView => PosDesignFit.StartView(Mode, null);
}

/// Зона на экране: видимые элементы и не вместившиеся.
public sealed record PosDesignZoneFit(string Zone, IReadOnlyList<string> Visible, IReadOnlyList<string> Overflow)
{
    public int Shown => Visible.Count;
    public int Total => Visible.Count + Overflow.Count;
    public bool Warn => Overflow.Count > 0;
}

public enum PosDesignWarningKind { Small, SizeUnknown, Overflow }

public sealed record PosDesignWarning(PosDesignWarningKind Kind, string? Id, string? Zone, double? Mm, bool Money)
{
    /// Хвост automation id строки предупреждения.
    public string Tail => Kind.ToString().ToLowerInvariant() + (Id is null ? "" : "-" + Id);
}

/// Кнопка режима на экране: automation id, положение, размер и лежит ли она в прокрутке.
public sealed record PosDesignUiTarget(string AutomationId, double X, double Y, double W, double H, bool InScroller);

public sealed record PosDesignUiProblem(string AutomationId, string Problem);

/// Правила раскладки режима настройки по окну и плотности экрана.
public static class PosDesignFit
{
    /// Минимум касания в мм на сенсорном экране; для денег больше.
    public const double TouchMm = 9, MoneyMm = 11;

    /// <summary>
    /// Раскладка для окна width×height. На сенсорном экране с известной плотностью цель не меньше
    /// 9 мм; пороги ступеней растут вместе с целью.
    /// </summary>
    public static PosDesignFitLayout Of(double width, double height, string? sizeId = null, bool touch = false,
        double? dipPerMm = null, double target = 36)
    {
        var min = touch && dipPerMm is > 0 ? Math.Max(target, Math.Ceiling(TouchMm * dipPerMm.Value)) : target;
        var k = min / 36;
        var mode = width < 480 * k || height < 360 * k ? PosDesignLayoutMode.TooSmall
            : width < 640 * k ? PosDesignLayoutMode.Narrowest
            : width < 900 * k ? PosDesignLayoutMode.Narrow
            : width < 1200 * k ? PosDesignLayoutMode.Medium
            : PosDesignLayoutMode.Wide;
        var side = mode is PosDesignLayoutMode.Wide or PosDesignLayoutMode.Medium;
        var sideWidth = Math.Min(420, Math.Round(width * 0.35));
        return new PosDesignFitLayout(mode, width, height, min,
            side ? PosDesignPanelPlacement.Side : PosDesignPanelPlacement.Bottom, sideWidth,
            side ? width - sideWidth : width, min + 8, dipPerMm is > 0 ? 1 / dipPerMm.Value : 0);
    }

    /// Размер экрана неизвестен: сенсорный экран без определённого размера.
    public static bool SizeUnknown(bool touch, string? source) =>
        touch && (string.IsNullOrEmpty(source) || string.Equals(source, "unknown", StringComparison.OrdinalIgnoreCase));

    public static string ViewCode(PosDesignViewKind view) => view == PosDesignViewKind.List ? "list" : "screen";

    public static PosDesignViewKind? ParseView(string? code) => code switch
    {
        "list" => PosDesignViewKind.List,
        "screen" => PosDesignViewKind.Screen,
        _ => null,
    };

    /// Начальный вид: сохранённый в предпочтениях, иначе вид ступени.
    public static PosDesignViewKind StartView(PosDesignLayoutMode mode, string? saved) =>
        ParseView(saved) ?? (mode is PosDesignLayoutMode.Narrow or PosDesignLayoutMode.Narrowest ? PosDesignViewKind.List : PosDesignViewKind.Screen);

    /// Зона по порядку: что на экране, что нет.
    public static PosDesignZoneFit ZoneFit(string zone, IReadOnlyList<string> order, Func<string, bool> onScreen) =>
        new(zone, order.Where(onScreen).ToList(), order.Where(id => !onScreen(id)).ToList());

    /// Мелкая цель в мм или null: только на сенсорном экране с известной плотностью.
    public static double? SmallMm(bool touch, double? dipPerMm, double w, double h, bool money)
    {
        if (!touch || dipPerMm is not > 0) return null;
        var mm = Math.Min(w, h) / dipPerMm.Value;
        return mm < (money ? MoneyMm : TouchMm) ? Math.Round(mm, 1) : null;
    }

    public static IEnumerable<PosDesignWarning> Warnings(bool touch, string? sizeSource, double? dipPerMm,
        IReadOnlyList<PosDesignZoneFit> zones, IReadOnlyDictionary<string, (double W, double H)> sizes, Func<string, bool> money)
    {
        if (SizeUnknown(touch, sizeSource)) yield return new PosDesignWarning(PosDesignWarningKind.SizeUnknown, null, null, null, false);
        foreach (var z in zones)
        {
            foreach (var id in z.Overflow) yield return new PosDesignWarning(PosDesignWarningKind.Overflow, id, z.Zone, null, money(id));
            foreach (var id in z.Visible)
                if (sizes.TryGetValue(id, out var s) && SmallMm(touch, dipPerMm, s.W, s.H, money(id)) is { } mm)
                    yield return new PosDesignWarning(PosDesignWarningKind.Small, id, z.Zone, mm, money(id));
        }
    }

    /// Проблемы кнопок режима: меньше цели касания или за краем окна (кроме лежащих в прокрутке).
    public static IReadOnlyList<PosDesignUiProblem> Audit(IReadOnlyList<PosDesignUiTarget> targets, double width, double height, double min)
    {
        var list = new List<PosDesignUiProblem>();
        foreach (var t in targets)
        {
            if (t.W < min - 0.5 || t.H < min - 0.5)
                list.Add(new PosDesignUiProblem(t.AutomationId, string.Create(CultureInfo.InvariantCulture, $"small{t.W:0}x{t.H:0}")));
            if (!t.InScroller && (t.X < -0.5 || t.Y < -0.5 || t.X + t.W > width + 0.5 || t.Y + t.H > height + 0.5))
                list.Add(new PosDesignUiProblem(t.AutomationId, "clipped"));
        }
        return list;
    }
}
