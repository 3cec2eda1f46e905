using Garvora.Pos.App.Strings;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.App.Ui;

/// <summary>Тексты размера экрана в меню устройства.</summary>
internal static class PosScreenSizeTexts
{
    /// <summary>Название класса («Авто», «Малый», …).</summary>
    public static string Choice(string id) => PosAppStrings.Table.Get("WinScreenSizeClass_" + id);

    /// <summary>Строка состояния: класс и откуда он.</summary>
    public static string Status(PosScreenSize size) => PosAppStrings.Table.Format(
        size.Chosen ? "WinScreenSizeStatusChosen" : "WinScreenSizeStatusAuto", ("size", Choice(size.Class)));

    /// <summary>Откуда диагональ: введена, измерена или неизвестна.</summary>
    public static string DiagSource(PosScreenSize size) => size.DiagonalIn is { } d
        ? PosAppStrings.Table.Format("WinScreenDiagSource_" + size.Source, ("in", PosScreenDiag.Format(d)))
        : PosAppStrings.Table.Get("WinScreenDiagSource_none");

    /// <summary>Измеренная диагональ говорит о другом классе, чем выбран; null — спора нет.</summary>
    public static string? Conflict(double? measured, string? chosen)
    {
        if (measured is not { } d || chosen is null || chosen == "auto") return null;
        var real = PosScreenSizeClass.OfDiagonal(d);
        return real == chosen ? null : PosAppStrings.Table.Format("WinScreenSizeConflict",
            ("in", PosScreenDiag.Format(d)), ("size", Choice(real)));
    }
}
