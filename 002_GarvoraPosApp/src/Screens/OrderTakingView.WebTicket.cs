/*
 * Builds the web-style ticket pieces for the order-taking screen: quantity chips, serial and
 * status captions, the empty state, a collapsible extras section, the total dock with an optional
 * breakdown, and the dock action row. Toggle handlers flip a view field (_selectedLineId,
 * _extrasOpen, _compositionOpen) and then call RenderTicket, so each rebuild reads those fields.
 * It also keeps a per-location stock snapshot for menu tiles, refreshed by a dispatcher timer and
 * applied by clearing _menuKey and calling RenderMenu. Upsell chips come from comparing line
 * snapshots to find a just-added item, using a cached co-purchase table or a background load that
 * later calls QueueRender.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Automation;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Coupon;
using Garvora.Pos.Host;
using Garvora.Pos.OrderLifecycle;
using Garvora.Pos.Service.Upsell;
using Garvora.Pos.Taking;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    /// <summary>
    /// Tapping the chip stores this line's id as the selection and rebuilds the ticket; zero
    /// minimum sizes and thin padding keep the chip compact inside the line row.
    /// </summary>
    private Control QtyChipWeb(TicketLine line)
    {
        var chip = Ux.Button(PosTicketWeb.QtyChip(line.Quantity), Ux.Id("pos-line-qty-chip"), () =>
        {
            _selectedLineId = line.LineId;
            RenderTicket();
        }, ButtonKind.Quiet, true);
        chip.Padding = new Thickness(6, 1, 6, 1);
        chip.MinHeight = 0;
        chip.MinWidth = 0;
        Ux.Res(chip, TemplatedControl.FontSizeProperty, "Pos.FontSize.Label");
        Ux.Res(chip, TemplatedControl.BackgroundProperty, "Pos.BgSurfaceAlt");
        chip.FontWeight = FontWeight.Bold;
        Ux.Res(chip, TemplatedControl.ForegroundProperty, "Pos.TextPrimary");
        return chip;
    }

    /// <summary>
    /// Yields zero, one or two captions: the serial tags when PosTicketWeb returns any, then the
    /// missing-serial text, in danger tone when the serial is required and warning tone otherwise.
    /// Automation ids end with LineId so each line's captions stay distinct.
    /// </summary>
    private IEnumerable<Control> SerialTagsWeb(TicketLine line)
    {
        var (tags, missing, required) = PosTicketWeb.SerialTags(
            line, Ctl.SerialTrackingOf(line.ItemId), PosSerialTexts.ForLocale(Session.Locale));
        if (tags != null)
        {
            var caption = Ux.Caption(tags);
            AutomationProperties.SetAutomationId(caption, "pos-line-serial-" + line.LineId);
            yield return caption;
        }
        if (missing != null)
        {
            var warning = Toned(Ux.Caption(missing), required ? "Pos.DangerText" : "Pos.WarningText");
            AutomationProperties.SetAutomationId(warning, "pos-line-serial-missing-" + line.LineId);
            yield return warning;
        }
    }

    /// <summary>
    /// Returns null, meaning no status caption, unless the ticket is a web ticket order and
    /// PosTicketWeb maps the workflow status to a text.
    /// </summary>
    private Control LineStatusWeb(TicketLine line)
    {
        if (!WebTicketOrder)
            return null;
        string status = PosTicketWeb.LineStatus(line.WorkflowStatus, Tw);
        if (status == null)
            return null;
        var caption = Ux.Caption(status);
        AutomationProperties.SetAutomationId(caption, "pos-line-status-" + line.LineId);
        return caption;
    }

    /// <summary>
    /// Centered icon, title and hint in one group whose accessible name is the EmptyTicket text.
    /// </summary>
    private Control EmptyTicketWeb()
    {
        var tw = Tw;
        var icon = Ux.Text("🧾", "Pos.Text.Total", null, false, false);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        var title = Ux.Text(tw.EmptyTicket, "Garvora.Text.Body", null, true, true);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.TextAlignment = TextAlignment.Center;
        var hint = Ux.Muted(tw.EmptyTicketHint);
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        hint.TextAlignment = TextAlignment.Center;
        var column = Ux.Column(4, [icon, title, hint]);
        column.Margin = new Thickness(12, 20, 12, 12);
        return Ux.Group("pos-ticket-empty", column, tw.EmptyTicket);
    }

    /// <summary>
    /// When ExtrasLabel returns null, no extras section is drawn at all. Otherwise a card toggle
    /// flips _extrasOpen and rebuilds the ticket, and the notes field and coupon block are added
    /// below it only while open, each only when its own feature flag is on.
    /// </summary>
    private Control TicketExtrasWeb()
    {
        bool notesOn = OrderNotesOn;
        bool couponOn = PosTicketWeb.CouponOn(_ui);
        string label = PosTicketWeb.ExtrasLabel(notesOn, couponOn, _ui.OrderNotes, _ui.Coupon?.Code, Tw);
        if (label == null)
            return null;

        var panel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        var toggle = Ux.CardButton(
            Ux.Split(
                Ux.Text("📝 " + label, "Garvora.Text.Body", null, false, false),
                Ux.Text(_extrasOpen ? "▴" : "▾", "Garvora.Text.Body", null, false, true)),
            Ux.Id("pos-ticket-extras-toggle"), label, () =>
            {
                _extrasOpen = !_extrasOpen;
                RenderTicket();
            }, null, null, 1);
        // Stretching the content lets the Split place the label at the left edge and the arrow at
        // the right.
        toggle.MinHeight = 48;
        toggle.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        panel.Children.Add(toggle);

        if (_extrasOpen)
        {
            if (notesOn)
                panel.Children.Add(OrderNotesField());
            if (couponOn)
            {
                var coupon = CouponBlock();
                coupon.Margin = new Thickness(0, 8, 0, 0);
                panel.Children.Add(coupon);
            }
        }
        return panel;
    }

    /// <summary>
    /// If the appearance settings expand details, the breakdown always shows and no toggle is
    /// drawn; otherwise a toggle flips _compositionOpen and rebuilds the ticket. The breakdown,
    /// when shown, goes above the total line.
    /// </summary>
    private Control TotalRowWeb()
    {
        var tw = Tw;
        bool expanded = PosTicketWeb.DetailsExpanded(_ui.View.AppearanceJson);
        var label = Ux.Text(tw.Total, "Pos.Text.Body", null, true, true);
        label.VerticalAlignment = VerticalAlignment.Center;
        var total = Ux.Text(Ux.Price(PosTicketWeb.DockTotal(_ui), _ui.Currency), "Pos.Text.Total", null, false, false);
        total.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(total, "pos-total");
        var right = Ux.Row([total]);
        right.VerticalAlignment = VerticalAlignment.Center;

        if (!expanded)
        {
            bool open = _compositionOpen;
            var toggle = Ux.Button(open ? "▾" : "▴", Ux.Id("pos-ticket-composition-toggle"), () =>
            {
                _compositionOpen = !_compositionOpen;
                RenderTicket();
            }, ButtonKind.Normal, true);
            // The tip names what the next tap does: while open it carries the hide text, while
            // closed the show text.
            string tip = open ? tw.CompositionHide : tw.CompositionShow;
            AutomationProperties.SetName(toggle, tip);
            ToolTip.SetTip(toggle, tip);
            toggle.MinWidth = 48;
            toggle.MinHeight = 48;
            toggle.Margin = new Thickness(8, 0, 0, 0);
            right.Children.Add(toggle);
        }

        var panel = new StackPanel();
        if (expanded || _compositionOpen)
            panel.Children.Add(CompositionWeb(tw));
        panel.Children.Add(Ux.Split(label, right));
        return Ux.Group("pos-ticket-dock-total", panel, null);
    }

    /// <summary>
    /// Subtotal row labelled with the line count from TicketCount, for example "Subtotal · 3",
    /// followed by the charge rows that ChargeRows appends into the same panel.
    /// </summary>
    private Control CompositionWeb(PosTicketWebTexts tw)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
        int count = TakingScreen.TicketCount(_ui.Lines);
        panel.Children.Add(Ux.Split(
            Ux.Muted($"{tw.Subtotal} · {count}"),
            Ux.Muted(Ux.Price(_ui.Subtotal, _ui.Currency))));
        ChargeRows(panel);
        return Ux.Group("pos-ticket-composition", panel, null);
    }

    /// <summary>
    /// Restyles the buttons of the "more" command row only when it is a UserControl hosting a
    /// PosFitRow; each child is either a Button or a Border wrapping one, and any other child is
    /// left alone. Save and pay then get bottom margins and all three go into a DockFlowRow.
    /// </summary>
    private Control DockActionsRowWeb(Control save, Control payGroup, DockPayLabel payLabel)
    {
        var more = CommandRow("ticketBar", "ticketMore", Ux.Id("pos-cmd-ticket-more"));
        if (more is UserControl { Content: PosFitRow fit })
        {
            fit.MoreFirst = true;
            foreach (var child in fit.Children.OfType<Control>())
            {
                var button = child as Button ?? (child as Border)?.Child as Button;
                if (button == null)
                    continue;
                child.Margin = new Thickness(0, 0, 8, 8);
                Ux.Res(button, Layoutable.MinHeightProperty, "Pos.Size.Critical");
                Ux.Res(button, TemplatedControl.FontSizeProperty, "Pos.FontSize.Label");
                button.FontWeight = FontWeight.Medium;
                button.Padding = new Thickness(12, 0, 12, 0);
            }
        }

        save.Margin = new Thickness(0, 0, 0, 8);
        if (save is Button saveButton)
        {
            Ux.Res(saveButton, TemplatedControl.FontSizeProperty, "Pos.FontSize.Body");
            saveButton.FontWeight = FontWeight.SemiBold;
            saveButton.Padding = new Thickness(16, 0, 16, 0);
        }
        payGroup.Margin = new Thickness(0, 0, 0, 8);

        var row = new DockFlowRow(more, save, payGroup, payLabel);
        AutomationProperties.SetAutomationId(row, "pos-dock-flow");
        return row;
    }

    /// <summary>
    /// When stock-on-tile is off or there is no location id, the timer stops and the cached
    /// snapshot is dropped. Otherwise the timer is created once, restarted if stopped, and a load
    /// starts at once when the cached location differs and no load is running.
    /// </summary>
    private void EnsureTileStock()
    {
        if (_ui.View.MenuExtras.StockOnTile == PosStockOnTileMode.Off || _ui.Location?.Id == null)
        {
            _stockTimer?.Stop();
            if (_stock is not null)
            {
                _stock = null;
                _stockLoc = null;
            }
            return;
        }

        if (_stockTimer == null)
        {
            _stockTimer = new DispatcherTimer { Interval = PosTileStock.Refresh };
            _stockTimer.Tick += (_, _) => { _ = LoadTileStockAsync(true); };
            // Detaching only stops the timer; the next EnsureTileStock call sees IsEnabled false
            // and starts it again.
            DetachedFromVisualTree += (_, _) => _stockTimer.Stop();
        }
        if (!_stockTimer.IsEnabled)
            _stockTimer.Start();
        if (_stockLoc != _ui.Location.Id && !_stockLoading)
            _ = LoadTileStockAsync(false);
    }

    /// <summary>
    /// _stockLoading keeps loads from overlapping and is reset in finally, so a failure does not
    /// block later loads; a failed load leaves the previous snapshot and index in place. Timer
    /// ticks pass force as true, the location-change path passes false.
    /// </summary>
    private async Task LoadTileStockAsync(bool force)
    {
        string loc = _ui.Location?.Id;
        if (loc == null || _stockLoading)
            return;
        _stockLoading = true;
        try
        {
            _stockRepo ??= new PosStockSnapshotRepository(Session.Storage, Session.Auth.Sessions, null);
            var index = await Ctl.CatalogIndexAsync(CancellationToken.None);
            var result = await _stockRepo.LoadAsync(loc, force, CancellationToken.None);
            // The location may change during the awaits; the result is then dropped and _stockLoc
            // keeps its old value, so the next EnsureTileStock starts a load for the new location.
            if (_ui.Location?.Id != loc)
                return;
            // The menu is rebuilt when the snapshot differs by value or the catalog index is a
            // different instance; clearing _menuKey makes RenderMenu redraw instead of reusing its
            // cached menu.
            bool changed = !Equals(result, _stock) || !ReferenceEquals(index, _stockIndex);
            _stock = result;
            _stockIndex = index;
            _stockLoc = loc;
            if (changed)
            {
                _menuKey = null;
                RenderMenu();
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            _stockLoading = false;
        }
    }

    /// <summary>
    /// Returns null when no snapshot has loaded yet or BadgeOf yields no badge. Low is shown in
    /// warning tone, Out in danger tone, any other level muted.
    /// </summary>
    private TextBlock StockBadge(CdnMenuItem item, TextAlignment align)
    {
        var snapshot = _stock?.Snapshot;
        if (snapshot == null)
            return null;
        var index = _stockIndex;
        var badge = PosTileStock.BadgeOf(
            _ui.View.MenuExtras,
            snapshot,
            _stock.Failed,
            item.Id,
            index?.ByItemId.GetValueOrDefault(item.Id),
            index?.SkusByItem.GetValueOrDefault(item.Id),
            Session.Locale,
            DateTime.Now,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        if (badge == null)
            return null;

        var text = Ux.Text(badge.Text, "Garvora.Text.Caption", null, true, false);
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        text.TextAlignment = align;
        ToolTip.SetTip(text, badge.Title);
        Ux.Res(text, TextBlock.ForegroundProperty, badge.Level switch
        {
            PosStockLevel.Low => "Pos.WarningText",
            PosStockLevel.Out => "Pos.DangerText",
            _ => "Pos.TextMuted",
        });
        AutomationProperties.SetAutomationId(text, "pos-tile-stock-" + item.Id);
        // Level Low with a stale snapshot gives the status "low stale"; Out with a fresh one gives
        // "out".
        AutomationProperties.SetItemStatus(text, badge.Level.ToString().ToLowerInvariant() + (badge.Stale ? " stale" : ""));
        AutomationProperties.SetHelpText(text, badge.Title);
        return text;
    }

    /// <summary>
    /// Created on first use and then reused, so the co-purchase table peeked later comes from the
    /// same client that loaded it.
    /// </summary>
    private CopurchaseClient Copurchase =>
        _copurchase ??= new CopurchaseClient(Session.Storage, Session.Auth.Sessions);

    private bool UpsellOn => PosFavorites.BlockShown(_ui.View, "upsell");

    /// <summary>
    /// A hidden upsell block clears all upsell state. Switching to another target order resets the
    /// snapshot, suggestions and anchor, so items already on that order are not treated as new.
    /// </summary>
    private Control UpsellRow()
    {
        if (!UpsellOn)
        {
            _upsell = Array.Empty<UpsellSuggestion>();
            _upsellAnchor = null;
            _upsellSeen = null;
            return null;
        }

        var lines = _ui.Lines;
        if (_ui.TargetOrder?.OrderId != _upsellTicket)
        {
            _upsellTicket = _ui.TargetOrder?.OrderId;
            _upsellSeen = null;
            _upsell = Array.Empty<UpsellSuggestion>();
            _upsellAnchor = null;
        }

        // Without a previous snapshot the baseline is EmptySeen when the ticket has no lines or no
        // target order, and null otherwise. The snapshot is refreshed on every render so each item
        // is detected once.
        string added = PosUpsell.JustAdded(
            _upsellSeen ?? (lines.Count == 0 || _ui.TargetOrder == null ? EmptySeen : null), lines);
        _upsellSeen = PosUpsell.Snapshot(lines);
        if (added != null)
            SuggestUpsell(added);

        (_upsell, _upsellAnchor) = PosUpsell.Reconcile(_upsell, _upsellAnchor, lines);
        if (_upsell.Count == 0 || _ui.Submitting)
            return null;

        var texts = UpsellTexts.ForLocale(Session.Locale);
        var chips = Ux.Wrap(Array.Empty<Control>());
        foreach (var suggestion in _upsell)
        {
            string label = suggestion.Name + " · " + Ux.Price(suggestion.Price, _ui.Currency);
            chips.Children.Add(Ux.Button("＋ " + label, Ux.Id("pos-upsell-chip"), () => TapUpsell(suggestion), ButtonKind.Tonal, true));
        }

        var column = Ux.Column(4, [Toned(Ux.Text("💡 " + texts.Title, "Pos.Text.Body", null, true, true), "Pos.InfoText"), chips]);
        column.Margin = new Thickness(0, 6, 0, 4);
        return Ux.Group("pos-upsell", column, texts.Title);
    }

    /// <summary>
    /// Uses only a table already cached by Peek; when none is cached and the location has a prefix,
    /// a background load starts and may replace the suggestions later. The anchor is set only when
    /// suggestions exist.
    /// </summary>
    private void SuggestUpsell(string itemId)
    {
        string domain = _ui.Location?.S3Prefix;
        var table = string.IsNullOrEmpty(domain) ? null : Copurchase.Peek(domain);
        _upsell = PosUpsell.ForAdded(_ui, itemId, table, null);
        _upsellAnchor = _upsell.Count > 0 ? new UpsellAnchor(itemId, null) : null;
        if (table == null && !string.IsNullOrEmpty(domain))
            _ = LoadCopurchaseAsync(domain, itemId);
    }

    /// <summary>
    /// Cancellation ends quietly. The loaded table is ignored when it is empty, when the anchor now
    /// points at another item, or when there is no anchor and the item is no longer on the ticket.
    /// </summary>
    private async Task LoadCopurchaseAsync(string domain, string itemId)
    {
        IReadOnlyDictionary<string, IReadOnlyList<CopurchaseEntry>> table;
        try
        {
            table = await Copurchase.LoadAsync(domain, Session.Life);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (table.Count == 0 || (_upsellAnchor != null && _upsellAnchor.ItemId != itemId))
            return;
        if (_upsellAnchor == null && !_ui.Lines.Any(l => l.ItemId == itemId))
            return;

        var suggestions = PosUpsell.ForAdded(_ui, itemId, table, null);
        if (suggestions.Count == 0)
            return;
        _upsell = suggestions;
        // An existing anchor for the same item is kept; a new one is made only when the first pass
        // found no suggestions.
        _upsellAnchor ??= new UpsellAnchor(itemId, null);
        QueueRender();
    }

    /// <summary>
    /// Nothing happens when the item is not in the catalog. Otherwise every suggestion for that
    /// item id is removed before the item's options open, so the chip does not reappear on the next
    /// render.
    /// </summary>
    private void TapUpsell(UpsellSuggestion suggestion)
    {
        var item = PosUpsell.Item(_ui, suggestion.ItemId);
        if (item == null)
            return;
        _upsell = [.. _upsell.Where(x => x.ItemId != suggestion.ItemId)];
        Ctl.OpenItemOptions(item);
        QueueRender();
    }
}
