#pragma warning disable CS1591

using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

namespace Garvora.UI.Strings;

/// <summary>
/// Strings shared by every screen: dialog buttons, language, theme and size pickers.
/// </summary>
public static class UiStrings
{
    /// <summary>The shared table for the ui account.</summary>
    public static readonly GarvoraStringTable Table = new(typeof(UiStrings).Assembly, ResourceBaseName, "ui");

    /// <summary>
    /// Every property runs its table lookup on each read, so a language switch shows on the next
    /// read. A format passes each value under its parameter's name, and the resource text holds a
    /// placeholder of exactly that name.
    /// </summary>
    public static string Ok => Table.Get("Ok");
    public static string Yes => Table.Get("Yes");
    public static string No => Table.Get("No");
    public static string Cancel => Table.Get("Cancel");
    public static string Close => Table.Get("Close");
    public static string StaffNoLocations => Table.Get("StaffNoLocations");
    public static string StaffLocationsFailed => Table.Get("StaffLocationsFailed");
    public static string LanguageTitle => Table.Get("LanguageTitle");
    public static string LanguageSystem => Table.Get("LanguageSystem");
    public static string LanguageHint => Table.Get("LanguageHint");
    public static string ThemeTitle => Table.Get("ThemeTitle");
    public static string ThemeSystem => Table.Get("ThemeSystem");
    public static string ThemeLight => Table.Get("ThemeLight");
    public static string ThemeDark => Table.Get("ThemeDark");
    public static string SizeTitle => Table.Get("SizeTitle");
    public static string SizeNormal => Table.Get("SizeNormal");
    public static string SizeLarger => Table.Get("SizeLarger");

    private const string ResourceBaseName = "Garvora.UI.Strings.UiStrings";

    /// <summary>Registers the table as the assembly loads, before anything reads it.</summary>
    [ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);
}
