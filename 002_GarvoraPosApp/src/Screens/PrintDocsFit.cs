using System;
using Garvora.Pos.App.Session;

namespace Garvora.Pos.App.Screens;

// Given the hosting window width, match the designer layout.
internal static class PrintDocsFit {
    /// <summary>
    /// Duo needs at least this width. A Duo choice at 700 falls back to Steps.
    /// </summary>
    public const double DuoMinWindow = 720.0;
    public const double SheetMinHeight = 560.0;
    /// <summary>
    /// Example: a 900 window gives (560, 852). A 500 window gives (452, 452). A 150 window clamps
    /// to (160, 160).
    /// </summary>
    public const double WindowMargin = 48.0;
    /// <summary>
    /// A height of 599 is compact. A height of 0 (unreported) is not.
    /// </summary>
    public const double CompactBelow = 600.0;
    // The layout this session opens with: the model's choice, falling back to steps when the window is too narrow for duo.
    public static PrintDocsLayout Layout(double windowWidth) { var l = PosPrintDocsModel.LayoutFor(windowWidth); return l == PrintDocsLayout.Duo && windowWidth < DuoMinWindow ? PrintDocsLayout.Steps : l; }
    // min/max form height for the sheet body; a window with no reported height keeps the minimum and no cap.
    public static (double Min, double Max) Height(double windowHeight) => windowHeight <= 0
        ? (SheetMinHeight, double.PositiveInfinity)
        : (Math.Min(SheetMinHeight, Math.Max(160, windowHeight - WindowMargin)), Math.Max(160, windowHeight - WindowMargin));
    // Short-window fallback: below CompactBelow only, and only when the window reports a height.
    public static bool Compact(double windowHeight) => windowHeight > 0 && windowHeight < CompactBelow;
}

// Docs sheet captions in the user's language (en/ru/ka).
internal sealed class PrintDocsFitWords(string locale) {
    const string RU = "ru", KA = "ka";
    readonly string _l = Lang(locale);
    static string Lang(string l) {
        // "ru-RU" becomes "ru" and "KA_GE" becomes "ka". Null, empty or any other language falls
        // back to English.
        l = string.IsNullOrEmpty(l) ? "en" : l.ToLowerInvariant();
        if (l.Length > 2) l = l.Substring(0, 2);
        return l is RU or KA ? l : "en";
    }
    string P(string en, string ru, string ka) => _l switch { RU => ru, KA => ka, _ => en };
    public string PreviewOpen => P("👁 Preview", "👁 Предпросмотр", "👁 წინასწარი ნახვა");
    public string PreviewBack => P("✎ Settings", "✎ Настройки", "✎ პარამეტრები");
    public string SaveKey => P("Save (Ctrl+S)", "Сохранить (Ctrl+S)", "შენახვა (Ctrl+S)");
    public string TestKey => P("Test print (Ctrl+P)", "Тестовая печать (Ctrl+P)", "საცდელი ბეჭდვა (Ctrl+P)");
}
