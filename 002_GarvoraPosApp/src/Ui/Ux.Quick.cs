using Avalonia.Controls;
using Garvora.Pos.App.Strings;

namespace Garvora.Pos.App.Ui;

public static partial class Ux
{
    /// <summary>Текст таблицы строк кассы по ключу (на языке кассы); ключа нет — сам ключ.</summary>
    public static string Tr(string key) => PosAppStrings.Table.Get(key);
}

/// <summary><see cref="Ux.Wide{T}"/> как метод самого элемента: <c>Button(...).Wide(0)</c>.</summary>
public static class UxWideExtensions
{
    public static T Wide<T>(this T control, double bottom = 8) where T : Control => Ux.Wide(control, bottom);
}
