/*
 * Fills the "more" sheet with the mode title, the sample pill and its hint, then a column of
 * full-width action buttons. Each action first closes the sheet through mode.Shell.Close(this) and
 * then acts, so the sheet is gone before warnings, help, defer or an exit begins. The warnings row
 * is always present but disabled when there are no warnings. Defer is left out in medium layout,
 * and the host's Extra hook can append rows, receiving the same close callback.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Garvora.Pos.App.Design.ListMode;
using Garvora.Pos.App.Design.Shell;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;

namespace Garvora.Pos.App.Design.Fit;

/// <summary>
/// Right-side sheet that holds what the compact design bar cannot: warning summary,
/// help, defer. Uses the shared sheet frame.
/// </summary>
public sealed class PosDesignMoreSheet : UserControl, IPosSheet
{
    /// <summary>Optional extra rows (orders: add, window) the host contributes.</summary>
    public static Func<PosDesignMode, Action, IEnumerable<Button>>? Extra { get; set; }

    public PosDesignMoreSheet(PosDesignMode mode, PosDesignViewState vs, PosDesignFitLayout layout)
    {
        var body = new StackPanel();
        var min = layout.MinTargetDip;

        var title = Ux.Text(mode.Title(), "Garvora.Text.Body", bold: true);
        AutomationProperties.SetAutomationId(title, "pos-dm-title");
        body.Children.Add(title);

        var warnings = vs.Warnings();
        var sample = Ux.Pill(PosAppStrings.DesignModeSample, BannerTone.Info, "pos-dm-sample");
        ToolTip.SetTip(sample, PosAppStrings.DesignModeSampleHint);
        sample.HorizontalAlignment = HorizontalAlignment.Left;
        sample.Margin = new Thickness(0, 6, 0, 0);
        body.Children.Add(sample);
        body.Children.Add(Ux.Muted(PosAppStrings.DesignModeSampleHint));

        // The label carries the warning count, so with none it still shows and is disabled.
        var rows = new List<Button>
        {
            Ux.Button(PosAppStrings.DesignModeWarnings(warnings.Count), "pos-dm-warnings", () =>
            {
                mode.Shell.Close(this);
                vs.OpenWarnings();
            }, enabled: warnings.Count > 0),
        };
        // The medium bar already carries Defer, so the sheet offers it only in the other modes.
        if (layout.Mode != PosDesignLayoutMode.Medium)
        {
            rows.Add(Ux.Button(PosAppStrings.DesignModeDefer, "pos-dm-defer", () =>
            {
                mode.Shell.Close(this);
                mode.Exit(Garvora.Pos.Design.Session.PosDesignExitKind.Later);
            }));
        }
        rows.Add(Ux.Button(PosAppStrings.DesignModeKeys, "pos-dm-help", () =>
        {
            mode.Shell.Close(this);
            mode.OpenHelp();
        }));
        // The host rows get a callback that closes this sheet; a null hook or a null result adds
        // nothing.
        if (Extra?.Invoke(mode, () => mode.Shell.Close(this)) is { } extra) rows.AddRange(extra);

        // Every row, including the host's, gets the layout's minimum height, full width and 8
        // units of top spacing.
        foreach (var row in rows)
        {
            row.MinHeight = Math.Max(row.MinHeight, min);
            row.HorizontalAlignment = HorizontalAlignment.Stretch;
            row.Margin = new Thickness(0, 8, 0, 0);
            body.Children.Add(row);
        }

        Content = PosSheet.Frame(PosAppStrings.DesignModeMore, body, () => mode.Shell.Close(this));
    }
}
