/*
 * Shows a modal sheet of an item's variants and returns the variant that was saved, or null.
 * Select keeps a second save from starting while one is running and awaits the apply callback. A
 * non-null message from apply becomes an in-sheet error banner and the dialog stays open; null
 * records the choice and closes the dialog. While the dialog is open, the controller's
 * ScanIntercept sends scanned codes to ScanFound, which selects a matching variant or closes the
 * dialog for an unmatched code. The intercept is cleared in a finally block once the dialog ends.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Scan;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// The line-detail SKU picker body: one native Avalonia sheet — the item's
/// variants as a choice grid (short label + price, swatch dot, current marked);
/// a scanned code of a known variant selects it. Success closes; save
/// rejections (the server's wording) stay in-sheet.
/// </summary>
internal static class SkuPickView
{
    public static async Task<PosSkuChoice?> ShowAsync(
        Control anchor, PosSkuPickData data, string? current, string currency,
        PosSkuPickTexts t, PosOrderController ctl,
        Func<PosSkuChoice, Task<string?>> apply)
    {
        // Set only after apply reports success, and returned as the result. Cancelling or an
        // unmatched scan leaves it null.
        PosSkuChoice? done = null;
        // Drops chip taps and scans while a save is running. The finally block resets it even if
        // apply throws.
        bool busy = false;
        // Assigned only after the body is built. The null-conditional calls cover a close
        // requested before that.
        GarvoraDialog? dialog = null;
        var error = new ContentControl { IsTabStop = false, Focusable = false };
        async Task Select(PosSkuChoice c)
        {
            if (busy) return;
            busy = true;
            // The previous error is cleared at the start of each attempt, so a retry starts
            // without the old banner.
            error.Content = null;
            try
            {
                string? message = await apply(c);
                if (message is not null)
                {
                    error.Content = Ux.Banner(message, BannerTone.Error, Ux.Id("pos-sku-picker-error"));
                    return;
                }
                done = c;
                dialog?.RequestClose(true);
            }
            finally { busy = false; }
        }

        // Returns the matched choice right away so the scan feedback can use it. The selection
        // itself is posted to the UI thread and runs after the scan handler returns. A code with
        // no variant, or a variant with no choice, closes the dialog with false.
        PosSkuChoice? ScanFound(string code)
        {
            var hit = PosSkuPick.ByCode(data.Item, code);
            var pick = hit is null
                ? null
                : data.Choices.FirstOrDefault(c => c.VariantId == hit.Id);
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (pick is not null) _ = Select(pick);
                else dialog?.RequestClose(false);
            });
            return pick;
        }

        Control AnchorPicker()
        {
            var body = Ux.Column(10);
            var intro = Ux.Caption(PosSkuPickTexts.Fill(t.IntroChange, "name", data.Name));
            intro.TextWrapping = TextWrapping.Wrap;
            AutomationProperties.SetAutomationId(intro, Ux.Id("pos-sku-picker-intro"));
            body.Children.Add(intro);
            body.Children.Add(error);
            // With no choices, the empty notice is shown and the group loop below then adds
            // nothing.
            if (data.Choices.Count == 0)
            {
                var empty = Ux.Muted(t.NoVariants);
                AutomationProperties.SetAutomationId(empty, Ux.Id("pos-sku-picker-empty"));
                body.Children.Add(empty);
            }
            var groups = PosSkuPick.Groups(data.Choices);
            foreach (var group in groups)
            {
                var column = Ux.Column(6);
                if (group.Title is not null) column.Children.Add(Ux.Section(group.Title));
                var grid = new WrapPanel();
                foreach (var c in group.Choices)
                {
                    // A null current marks no chip as current.
                    bool isCurrent = current == c.VariantId;
                    var body2 = new StackPanel();
                    var row = new StackPanel { Orientation = Orientation.Horizontal };
                    // The swatch dot is drawn only when SwatchHex is present and parses as a
                    // colour. Otherwise the row shows just the short label.
                    if (c.SwatchHex is { } hex && TryColor(hex) is { } swatch)
                    {
                        row.Children.Add(new Border
                        {
                            Width = 14, Height = 14, CornerRadius = new CornerRadius(7),
                            Background = new SolidColorBrush(swatch, 1),
                            Margin = new Thickness(0, 0, 6, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                        });
                    }
                    row.Children.Add(Ux.Text(c.Short, "Garvora.Text.Section"));
                    body2.Children.Add(row);
                    body2.Children.Add(Ux.Text(Ux.Price(c.Price, currency), "Garvora.Text.Body"));
                    if (isCurrent) body2.Children.Add(Ux.Muted(t.Current));
                    // The chip's accessible name joins the full label and the formatted price with
                    // a comma.
                    string name = string.Join(", ", new[] { c.Label, Ux.Price(c.Price, currency) });
                    var chip = Ux.Chip(body2, name, isCurrent,
                        Ux.Id("pos-sku-choice-" + c.VariantId), () => _ = Select(c));
                    chip.Margin = new Thickness(0, 0, 8, 8);
                    chip.MinHeight = 56;
                    grid.Children.Add(chip);
                }
                column.Children.Add(grid);
                var wrap = new UserControl { Content = column, IsTabStop = false, Focusable = false };
                AutomationProperties.SetAutomationId(wrap, Ux.Id("pos-sku-picker-group"));
                body.Children.Add(wrap);
            }
            return body;
        }

        var section = new GarvoraDialog { Title = "🎨 " + t.TitleChange };
        // The scroll viewer caps the sheet at 560 pixels, so long variant lists scroll instead of
        // growing the dialog.
        section.Content = new ScrollViewer { Content = AnchorPicker(), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 560 };
        // The primary button acts as Cancel and the secondary button is hidden, so only a
        // selection or a scan can lead to a saved result.
        section.PrimaryText = t.Cancel;
        section.ShowSecondary = false;
        section.PrimaryTestId = Ux.Id("pos-sku-picker-cancel");
        dialog = section;

        // A matched scan yields info feedback carrying the variant label. A null result is
        // returned for an unmatched code.
        ctl.ScanIntercept = code => ScanFound(code) is { } pick
            ? new ScanFeedback(pick.Label, ScanTone.Info, false)
            : null;
        try
        {
            await GarvoraDialogs.ShowAsync(anchor, section.TestId("pos-sku-picker-modal"));
        }
        finally
        {
            // Cleared however the dialog ends, so later scans are not routed to a closed picker.
            ctl.ScanIntercept = null;
        }
        return done;
    }

    private static Color? TryColor(string hex)
        => Color.TryParse(hex.StartsWith('#') ? hex : "#" + hex, out Color c) ? c : null;
}
