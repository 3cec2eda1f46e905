using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Garvora.Pos.App.Screens;

/// <summary>The "⋯ More" sheet, catalog-driven. Each tile closes the sheet and
/// runs its command; <see cref="PosCommandCompanion"/> is an extra tile placed
/// after its <c>AfterId</c> (or first when that id is absent).
/// <paramref name="label"/> resolves the text per id. <paramref name="why"/>
/// supplies a row's disabled reason; with <paramref name="show"/> the row is
/// wrapped in <see cref="PosCommandExplain"/>'s transparent capture layer, so a
/// tap on a disabled row shows WHY instead of doing nothing.
/// </summary>
public sealed class PosCommandsSheet : UserControl, IPosSheet
{
    public PosCommandsSheet(PosShell shell,
        Func<IReadOnlyList<PosCommandState>> commands, Func<string, string> label,
        Func<string, string> testId, Action<string> run, string sheetTestId,
        PosCommandCompanion companion = null,
        Func<PosCommandState, string> why = null, Action<string> show = null,
        Action<string, Button, Action> hold = null)
    {
        var col = new StackPanel();
        // Commands are read once; the sheet does not refresh while open.
        var list = commands();
        var first = companion;
        // A companion whose AfterId is not among the commands goes first.
        if (first is not null && !list.Any(c => c.Id == first.AfterId)) AddCompanion(first);
        foreach (var c in list)
        {
            var id = c.Id;
            // A badge is appended only when it is positive; zero or negative shows the bare label.
            var btn = Ux.Button(label(id) + (c.Badge > 0 ? $" · {c.Badge}" : ""),
                testId(id), () =>
                {
                    shell.Close(this);
                    run(id);
                }, enabled: c.Enabled);
            btn.HorizontalAlignment = HorizontalAlignment.Stretch;
            btn.HorizontalContentAlignment = HorizontalAlignment.Left;
            btn.Margin = new Avalonia.Thickness(0, 0, 0, 8);
            // Optional extra wiring per button; the callback closes the sheet.
            hold?.Invoke(id, btn, () => shell.Close(this));
            // Why is asked for every row, enabled or not; any non-null reason wraps that row in
            // the capture layer.
            Add(btn, why is { } w ? w(c) : null);
            if (companion is not null && companion.AfterId == id) AddCompanion(companion);
        }
        Content = PosSheet.Frame(PosAppStrings.WinCmdMore, col,
            () => shell.Close(this), sheetTestId);
        AutomationProperties.SetName(this, PosAppStrings.WinCmdMore);

        void AddCompanion(PosCommandCompanion cc)
        {
            var b = Ux.Button(cc.Label, cc.TestId, () =>
            {
                shell.Close(this);
                cc.Run();
            }, enabled: cc.Enabled);
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            b.Margin = new Avalonia.Thickness(0, 0, 0, 8);
            // A companion's reason is used only while it is disabled.
            Add(b, cc.Enabled ? null : cc.Why);
        }

        void Add(Button b, string reason)
        {
            // Without show, the reason is dropped and the button is added plain, with no tip.
            if (reason is { } r && show is not null)
            {
                var flash = show;
                col.Children.Add(PosCommandExplain.Wrap(b, r, () =>
                {
                    shell.Close(this); // the flash must not hide behind the sheet
                    flash(r);
                }));
            }
            else col.Children.Add(b);
        }
    }
}
