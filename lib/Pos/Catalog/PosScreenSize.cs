using System.Globalization;

namespace Garvora.Pos.Catalog;

/// <summary>
/// Размер экрана кассы: класс (small/medium/large), диагональ и откуда она (введена руками, измерена по монитору,
/// неизвестна), выбран ли класс руками.
/// </summary>
public sealed record PosScreenSize(string Class, double? DiagonalIn, string Source, bool Chosen)
{
    /// <summary>Диагональ задана вручную — измерение не спорит с ней.</summary>
    public bool ManualDiagonal => Source == "manual";

    /// <summary>Что отличает один размер от другого для раскладки: класс и диагональ.</summary>
    public string Id => Class + "|" + DiagonalIn?.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Класс: выбранный на кассе, иначе по диагонали (ручной прежде измеренной), без неё — средний.
    /// </summary>
    public static PosScreenSize Of(string? chosen, double? manual, double? measured)
    {
        var (diag, source) = manual is { } m ? (m, "manual") : measured is { } p ? (p, "passport") : ((double?)null, "none");
        var cls = chosen is not null && PosScreenSizeClass.Choices.Contains(chosen) && chosen != "auto"
            ? chosen
            : diag is { } d ? PosScreenSizeClass.OfDiagonal(d) : "medium";
        return new PosScreenSize(cls, diag, source, chosen is not null && chosen != "auto");
    }
}

/// <summary>Классы размера экрана по диагонали.</summary>
public static class PosScreenSizeClass
{
    /// <summary>Что можно выбрать на кассе; "auto" — по диагонали.</summary>
    public static readonly IReadOnlyList<string> Choices = ["auto", "small", "medium", "large"];

    /// <summary>До 12″ — малый, до 17″ — средний, больше — большой.</summary>
    public static string OfDiagonal(double inches) => inches < 12 ? "small" : inches < 17 ? "medium" : "large";

    /// <summary>Диагональ в дюймах по физическому размеру; вне 5…100″ (мусор в EDID/xrandr) — null.</summary>
    public static double? DiagonalFromMm(double widthMm, double heightMm)
    {
        if (widthMm <= 0 || heightMm <= 0) return null;
        var inches = Math.Round(Math.Sqrt(widthMm * widthMm + heightMm * heightMm) / 25.4, 1);
        return inches is >= PosScreenDiag.Min and <= PosScreenDiag.Max ? inches : null;
    }
}

/// <summary>Диагональ, введённая руками: разбор, запись и ходовые размеры.</summary>
public static class PosScreenDiag
{
    public const double Min = 5;
    public const double Max = 100;

    public static readonly IReadOnlyList<double> Common = [10.1, 12.1, 14, 15.6, 17, 21.5, 24];

    /// <summary>«15.6», «15,6», «15.6″» → 15.6; вне 5…100 или не число — null.</summary>
    public static double? Parse(string? text)
    {
        var t = (text ?? "").Trim().TrimEnd('″', '"', '\'').Trim().Replace(',', '.');
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v is >= Min and <= Max
            ? Math.Round(v, 1) : null;
    }

    /// <summary>15.6 → «15.6», 14 → «14».</summary>
    public static string Format(double inches) => Math.Round(inches, 1).ToString("0.#", CultureInfo.InvariantCulture);
}

/// <summary>Диагональ, сохранённая на кассе руками.</summary>
public sealed record PosScreenManualDiag(double In);
