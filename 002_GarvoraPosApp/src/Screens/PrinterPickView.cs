/*
 * Shows a modal printer chooser and returns the operator's choice. PickAsync builds the dialog and
 * renders it once with a loading caption. It then starts a background fetch of the location's
 * printers, whose result is posted to the UI thread to re-render the sections. The Render closure
 * and the click handlers share the captured chosen and configure flags, which the code after the
 * dialog reads. A true result returns a PrinterPick wrapping the clicked target, or null inside it
 * when no row was clicked. A false result returns null, after opening printer settings if
 * Configure was pressed.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garvora.Core.Models;
using Garvora.Orders.Bill;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Taking;
using Garvora.UI.Controls;
using System.Threading.Tasks;

namespace Garvora.Pos.App.Screens;

/// <summary>The device-printer pick: the station's printers in sections — the device, the printer groups, then
/// everything else — each row labelled with its state. The list loads in the background while the modal is
/// open. When a shell is at hand, a Configure link closes the pick and opens the printer settings for the
/// document kind.</summary>
internal static class PrinterPickView
{
    /// <summary>The register shell that hosts this control, found up the visual and logical tree, or null.</summary>
    private static PosShell? ShellOf(Control from)
    {
        // Each step takes the visual parent and falls back to the logical Parent when there is
        // none, so the search can continue past where the visual chain stops.
        for (Avalonia.StyledElement? e = from; e is not null; e = (e as Avalonia.Visual)?.GetVisualParent() ?? e.Parent)
            if (e is PosShell shell) return shell;
        return null;
    }

    public static async Task<PrinterPick?> PickAsync(Control anchor, PosSession s, string locationId, PosShell? shell = null, string? configureKind = "pos.precheck")
    {
        var t = PosPrintRoutingTexts.For(s.Locale);
        var pref = PosBillPrinters.Pref(s, locationId);
        var groups = PosBillPrinters.Groups(s, locationId);

        var sections = new StackPanel();
        var content = new StackPanel();
        var hint = Ux.Caption(t.PickHint);
        hint.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        content.Children.Add(hint);
        content.Children.Add(sections);
        PrinterTarget? chosen = null;
        var configure = false;
        var dlg = new GarvoraDialog { Title = t.PickTitle, Content = new ScrollViewer { Content = content, MaxHeight = 520, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto },
            PrimaryText = t.PickByRole, PrimaryTestId = "pos-printer-pick-role", SecondaryTestId = "pos-printer-pick-cancel" }.TestId("pos-printer-pick-modal");

        // Render clears and rebuilds every section on each call, so the first call and the later
        // one with fetched printers never duplicate rows. A null list means still loading and is
        // drawn as empty.
        void Render(IReadOnlyList<LocationPrinter>? available)
        {
            sections.Children.Clear();
            var avail = available ?? System.Array.Empty<LocationPrinter>();
            var targets = PrinterGroups.Sections(pref, groups, avail.Select(p => p.Target).ToList(), t.PickDevice, t.PickOthers);
            foreach (var section in targets)
            {
                var panel = new StackPanel { Margin = new Avalonia.Thickness(0, 10, 0, 0) };
                panel.Children.Add(Ux.Section(section.Title));
                foreach (var target in section.Printers)
                {
                    // A row records its target before closing with true, because the code after
                    // the dialog reads chosen only once ShowAsync returns.
                    var row = Ux.Wide(Ux.ListItem(PosBillPrinters.Label(target, avail, t.Offline), "pos-printer-pick-" + target.DeviceId,
                        () => { chosen = target; dlg.RequestClose(true); }, false), 2);
                    row.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left;
                    panel.Children.Add(row);
                }
                // Group sections use their group id in the test id, so several group sections stay
                // distinguishable.
                var testId = section.Kind switch
                {
                    PrinterChoiceKind.Device => "device",
                    PrinterChoiceKind.Group => section.GroupId ?? "group",
                    _ => "all",
                };
                sections.Children.Add(Ux.Group($"pos-printer-pick-section-{testId}", panel, section.Title));
            }
            // The loading caption shows only before the fetch returns. NoPrinters appears only
            // after a load that produced no sections.
            if (available is null)
                sections.Children.Add(Ux.Caption(t.PickLoading));
            else if (targets.Count == 0)
                sections.Children.Add(Ux.Caption(t.NoPrinters));
        }

        Render(null);
        // An explicitly passed shell wins. Without any shell, the Configure link is not offered.
        if (shell is null) shell = ShellOf(anchor);

        // Configure sits under the list as a quiet link: it closes the pick and opens the printer settings.
        if (configureKind is not null && shell is not null)
        {
            Button link = Ux.Button(new PosPrintDocsTexts(s.Text).Configure, "pos-printer-pick-configure",
                () => { configure = true; dlg.RequestClose(false); }, ButtonKind.Quiet);
            link.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
            // Uses the theme's Pos.Size.Target when it is a double, but never below 44: a resource
            // of 40 gives 44, and 52 gives 52.
            link.MinHeight = System.Math.Max(44, anchor.TryFindResource("Pos.Size.Target", out var size) && size is double px ? px : 44);
            link.Margin = new Avalonia.Thickness(0, 10, 0, 0);
            content.Children.Add(link);
        }
        // The fetch runs off the UI thread under the session's lifetime token. Cancellation is
        // swallowed so that ending the session adds no error.
        _ = Task.Run(async () =>
        {
            try { var got = await PosBillPrinters.ListAsync(s, locationId, s.Life); Dispatcher.UIThread.Post(() => Render(got)); }
            catch (OperationCanceledException) { }
        });
        // Configure closes with false like Cancel, and the configure flag tells them apart.
        // Settings open only after the pick has closed.
        if (!await GarvoraDialogs.ShowAsync(anchor, dlg))
        {
            if (configure && shell is not null) PrintDocsView.Open(shell, configureKind!);
            return null;
        }
        return new(chosen);
    }
}
