/*
 * Lists commands as full-width, left-aligned buttons in a framed sheet, each labelled with its
 * badge count when positive. Pressing an enabled button closes this sheet through the shell, then
 * runs the command by its id.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// The command sheet (§4.5.7): the home's commands in a sheet, each with its badge count
/// when there is one.
/// </summary>
public sealed class PosCommandsSheet : UserControl, IPosSheet
{
    public PosCommandsSheet(
        PosShell shell,
        Func<IReadOnlyList<PosCommandState>> commands,
        Func<string, string> label,
        Func<string, string> testId,
        Action<string> run,
        string sheetTestId)
    {
        var stack = new StackPanel();
        // commands() is read once here, so the buttons keep the states they had when the sheet was
        // built.
        foreach (PosCommandState command in commands())
        {
            string id = command.Id;

            // A badge of 3 gives "label · 3"; a badge of zero or below shows the label alone.
            Button button = Ux.Button(
                label(id) + (command.Badge > 0 ? $" · {command.Badge}" : ""),
                testId(id),
                () =>
                {
                    // Closing comes first, so the command runs after this sheet is closed.
                    shell.Close(this);
                    run(id);
                },
                enabled: command.Enabled);
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            button.Margin = new Avalonia.Thickness(0, 0, 0, 8);

            stack.Children.Add(button);
        }

        Content = PosSheet.Frame(PosAppStrings.WinCmdMore, stack,
            () => shell.Close(this),
            testId: sheetTestId);
        Avalonia.Automation.AutomationProperties.SetName(this, PosAppStrings.WinCmdMore);
    }
}
