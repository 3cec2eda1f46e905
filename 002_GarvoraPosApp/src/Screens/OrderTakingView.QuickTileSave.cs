/*
 * Shows a dialog that turns a ticket line into a quick-menu tile on a tab the operator picks, with
 * an edited quantity and name. The local renderTabs redraws the tab chips from the quick menu read
 * at open time and disables saving while the chosen tab holds TabMax tiles or more. The local save
 * checks the quantity, rebuilds the tile from the line as it now stands and writes it through
 * WriteQuickMenuAsync, whose callback places it with PosQuickTileSave.Place. Both closures share
 * the tab and busy locals. Without a Control as Content the dialog goes to Session.CDialog and
 * this method returns.
 */
using System.Linq;
using Avalonia.Controls;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Service.QuickMenu;
using Garvora.Pos.App.Ui;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView
{
    /// <summary>
    /// Saves a ticket line as a quick-menu tile, with a quantity and a name,
    /// on the tab the operator picks.
    /// </summary>
    private async Task SaveQuickTileAsync(TicketLine line)
    {
        // This local t shadows the view's texts for the rest of the method.
        var t = PosQuickTileSaveTexts.Of(this.t);
        var dialog = new GarvoraDialog { Title = t.Title };
        // The error row spans both form columns, under the boxes.
        ContentControl error = new() { [Grid.ColumnSpanProperty] = 2, [Grid.RowProperty] = 1 };

        var qty = new TextBox
        {
            Text = line.Qty,
            InnerLeftContent = IconCaption(t.Qty),
        };
        var name = new TextBox
        {
            Text = line.Name,
            Watermark = t.NameHint,
            InnerLeftContent = IconCaption(t.Name),
        };
        // Star widths 7 and 3 split the row 70/30: at 500 pixels the quantity box gets 350 and the
        // name box 150.
        var form = Ux.Grid(
            (new Avalonia.Controls.ColumnDefinition(new GridLength(7, GridUnitType.Star)), 0.0),
            (new Avalonia.Controls.ColumnDefinition(new GridLength(3, GridUnitType.Star)), 0.0));
        form.RowDefinitions = new RowDefinitions("Auto,Auto");
        form.Children.Add(Ux.Id(qty, "pos-quick-tile-save-qty"));
        // Last() is the control just added, so each box lands in its own column.
        Grid.SetColumn(form.Children.Last(), 0);
        form.Children.Add(Ux.Id(name, "pos-quick-tile-save-name"));
        Grid.SetColumn(form.Children.Last(), 1);
        form.Children.Add(error);

        var tabRow = Ux.Id(new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal }, "pos-quick-tile-save-tabs");
        ContentControl tabFull = new();
        // The quick menu is read once, so chip counts are those from when the dialog opened.
        IReadOnlyList<IReadOnlyList<string>> tabs = Session.QuickMenu;
        var tab = 0;
        var busy = false;
        void renderTabs()
        {
            tabRow.Children.Clear();
            for (var i = 0; i < tabs.Count; i++)
            {
                // The copy n is needed because a for loop shares i across iterations; a lambda
                // capturing i would see tabs.Count after the loop.
                var n = i;
                // The chip number is 1-based: index 0 holding 4 tiles shows n = 1 and count = 4
                // next to TabMax.
                var chip = Ux.Chip(
                    FillAll(t.TabOption, ("n", (i + 1).ToString(System.Globalization.CultureInfo.CurrentCulture)), ("count", tabs[i].Count.ToString(System.Globalization.CultureInfo.CurrentCulture)), ("max", PosQuickTileSave.TabMax.ToString(System.Globalization.CultureInfo.CurrentCulture))),
                    tab == i,
                    Ux.Id("pos-quick-tile-save-tab-" + i),
                    () => { tab = n; renderTabs(); });
                chip.Margin = new Avalonia.Thickness(0, 0, 8, 8);
                tabRow.Children.Add(chip);
            }

            // Picking a full tab shows the full note and disables the primary button; picking one
            // with room clears the note and enables it again.
            var full = tabs[tab].Count >= PosQuickTileSave.TabMax;
            tabFull.Content = full
                ? Ux.Caption(PosQuickTileSaveTexts.Fill(t.Full, "n", (tab + 1).ToString(System.Globalization.CultureInfo.CurrentCulture)))
                : null;
            if (dialog != null) dialog.IsPrimaryEnabled = !full;
        }
        renderTabs();

        // Reads the quantity, the name and the tab the operator now has on screen.
        async Task save()
        {
            // The busy flag keeps a second click from starting another write while one is pending.
            if (busy) return;
            error.Content = null;
            // The quantity is trimmed and parsed as an invariant integer from 1 to 99: " 12 "
            // passes, while "0", "100" and "1.5" get the hint.
            if ((qty.Text ?? "").Trim() is not { } num
                || !int.TryParse(num, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var q)
                || q < 1 || q > 99)
            {
                error.Content = Ux.Banner(t.QtyHint, BannerTone.Error, Ux.Id("pos-quick-tile-save-error"));
                return;
            }
            // The line is looked up again by LineId in the current ticket; if it is gone, or
            // FromLine returns null, the line-gone banner appears.
            var picked = line.LineId is var id
                ? System.Linq.Enumerable.FirstOrDefault(_ui.Lines, x => x.LineId == id)
                : null;
            var typed = (name.Text ?? "").Trim();
            var tile = picked is null ? null : PosQuickTileSave.FromLine(
                picked,
                QuickCategoryOf(picked.ItemId),
                typed,
                PosQuickTileSave.LabelTranslations(typed, Session.Locale, [picked.Name]),
                q,
                DateTimeOffset.UtcNow);
            if (tile is null)
            {
                error.Content = Ux.Banner(t.LineGone, BannerTone.Error, Ux.Id("pos-quick-tile-save-error"));
                return;
            }

            busy = true;
            try
            {
                // Copying tab keeps a chip click during the await from changing the tab used by
                // the write and by the messages.
                var target = tab;
                var saved = await WriteQuickMenuAsync(
                    (ft, tiles) =>
                    {
                        // On success the edit carries the placed tabs and tiles; on refusal it
                        // passes the callback's first argument back unchanged, with no tiles and
                        // the reason.
                        var placed = PosQuickTileSave.Place(ft, tiles, target, tile, PosQuickTileSave.TabMax);
                        return placed.Ok
                            ? new QuickMenuEdit(placed.Tabs, placed.Tiles, default, placed)
                            : new QuickMenuEdit(ft, null, placed.Reason, placed);
                    });
                // A written save flashes the label, either the typed name or the line name, with
                // its 1-based tab and closes the dialog; a refusal shows Full with the tab number,
                // Limit, or SaveFailed and leaves the dialog open.
                if (saved.Kind == QuickMenuSaveKind.Written)
                {
                    var at = (target + 1).ToString(System.Globalization.CultureInfo.CurrentCulture);
                    var label = string.IsNullOrEmpty(tile.Label) ? picked.Name : tile.Label;
                    Session.ShowFlash(FillAll(saved.Placed?.Replaced == true ? t.Replaced : t.Saved, ("name", label), ("n", at)));
                    dialog?.RequestClose(true);
                }
                else
                {
                    var refused = saved.Refused;
                    var bad = refused is null
                        ? t.SaveFailed
                        : refused switch
                        {
                            PosQuickTileSaveResult.Full => PosQuickTileSaveTexts.Fill(t.Full, "n", (target + 1).ToString(System.Globalization.CultureInfo.CurrentCulture)),
                            PosQuickTileSaveResult.Limit => t.Limit,
                            _ => t.SaveFailed,
                        };
                    error.Content = Ux.Banner(bad, BannerTone.Error, Ux.Id("pos-quick-tile-save-error"));
                }
            }
            finally
            {
                // Clearing busy on every path lets the operator try again after an error.
                busy = false;
            }
        }

        dialog.Content = Ux.Column(10,
            Ux.Caption(t.Label),
            tabRow,
            tabFull,
            form);
        dialog.PrimaryText = t.Save;
        // The handler returns false straight away; only a written save closes the dialog, through
        // RequestClose.
        dialog.OnPrimary = () =>
        {
            save();
            return false;
        };

        var host = Content as Control;
        if (host is null)
        {
            Session.CDialog(dialog);
            return;
        }
        await dialog.ShowAsync(host);
    }
}
