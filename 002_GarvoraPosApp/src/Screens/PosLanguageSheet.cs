/*
 * Shows a modal list of interface languages: a device-language row, then one row per known
 * language, then a hint. Picking a row closes the sheet first and then passes the row's code to
 * Apply. Apply normalises the code and hands it to GarvoraLanguage.Choose. When the choice differs
 * from the previous override, Apply also logs it and redraws the current screen.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Garvora.Core.Support;
using Garvora.Pos.App.Ui;
using Garvora.UI.Localization;
using Garvora.UI.Strings;

namespace Garvora.Pos.App.Screens;

/// Выбор языка интерфейса.
public sealed class PosLanguageSheet : UserControl, IPosSheet
{
    private PosLanguageSheet(PosShell shell)
    {
        // Read once when the sheet is built. A row is marked selected when its code equals this
        // value, so the device row (code null) is selected while no override is set.
        string current = GarvoraLanguage.Override;
        StackPanel col = new();

        // «как на устройстве» отдельной строкой: это не язык, а выключатель переопределения; язык устройства, которого
        // нет в таблицах, даёт первый язык, как и CurrentInfo
        Row(UiStrings.LanguageSystem + " · " + (GarvoraLanguage.Of(GarvoraLanguage.System) ?? GarvoraLanguages.All[0]).Name, null, "language-option-system");
        foreach (GarvoraLanguageInfo l in GarvoraLanguages.All) Row(l.Name, l.Code, "language-option-" + l.Code);
        TextBlock hint = Ux.Caption(UiStrings.LanguageHint);
        hint.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        hint.Margin = new Avalonia.Thickness(0, 8, 0, 0);
        col.Children.Add(hint);

        Content = PosSheet.Frame(UiStrings.LanguageTitle, col, () => shell.Close(this), "language-picker", null, "language-picker-close");
        AutomationProperties.SetName(this, UiStrings.LanguageTitle);

        // This local function is declared after its calls and captures col, current and shell.
        // Rows are therefore appended in call order, ahead of the hint.
        void Row(string label, string? code, string testId)
        {
            ToggleButton row = Ux.ListItem(label, testId, () => { shell.Close(this); Apply(shell, code); }, selected: current == code);
            row.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            row.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left;
            row.Margin = new Avalonia.Thickness(0, 0, 0, 2);
            AutomationProperties.SetName(row, label);
            col.Children.Add(row);
        }
    }

    public static void Open(PosShell shell) => shell.Open(new PosLanguageSheet(shell), "language-picker", SheetPlacement.Center, 420);

    public static void Apply(PosShell shell, string? code)
    {
        // A code not found in the tables becomes null, which is the same as the device row, so an
        // unknown code is applied as no override.
        code = GarvoraLanguage.Of(code)?.Code;
        // This compares against the override before Choose changes it. Re-picking the active
        // choice still calls Choose but skips logging and redrawing.
        bool system = code == GarvoraLanguage.Override;
        GarvoraLanguage.Choose(code);
        if (system) return;
        shell.Window.Log.Info("pos.language", "язык интерфейса: " + (code ?? "как на устройстве"));
        shell.Window.ShowCurrentAsync();
    }
}
