using System;
using System.Collections.Generic;
using System.Globalization;
using A = Avalonia.Controls;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Host;
using Garvora.Pos.Service.QuickMenu;
using Garvora.Pos.Taking;
using Garvora.UI.Theme;
using Garvora.Orders.Hall;
namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView
{
    // The hint under the search box: match count, the pick Enter would add, or the
    // last added item; success hints expire through the hint timer.
    private void UpdateSearchHint()
    {
        // Whitespace-only text counts as no query, so no search runs and the match count is zero.
        if (_searchHint is not { } hint) return;
        var text = _search.Text ?? "";
        var hits = text.Trim().Length > 0 ? SearchCandidates() : new List<CdnMenuItem>();
        // A pick is looked up only when something matched.
        var pick = hits.Count > 0 ? SearchPickItem()?.Name : null;
        var h = TakingMenuPanel.SearchHint(PosCatalogSearchTexts.ForLocale(Session.Locale), text, hits.Count, pick,
            _lastAdded, DateTime.Now);
        hint.Text = h?.Text ?? "";
        A.ToolTip.SetTip(hint, h?.Text);
        hint.IsVisible = h is not null;
        if (h is not null)
            hint.Res(A.TextBlock.ForegroundProperty, h.Tone switch
            {
                TakingMenuPanel.HintTone.Success => "Pos.SuccessText",
                TakingMenuPanel.HintTone.Warning => "Pos.WarningText",
                _ => "Pos.TextMuted",
            });
        // Exposes the tone name in lower case, or an empty status while the hint is hidden.
        AutomationProperties.SetItemStatus(hint, h is not null ? h.Tone.ToString().ToLowerInvariant() : "");
        // Only a success hint expires. A running timer is not restarted, so a repeated success
        // keeps the original deadline. Any other hint stops the timer so it can't clear it.
        if (_searchHintTimer is { } timer)
        {
            if (h?.Tone == TakingMenuPanel.HintTone.Success)
            {
                if (!timer.IsEnabled) timer.Start();
            }
            else timer.Stop();
        }
    }

    // Live clock shown in the top bar — view chrome, so the host needs no timer.
    private A.Control ClockBlock()
    {
        // Built once and cached; later calls return the same block.
        if (_clock is null)
        {
            var block = _clock = Ux.Text(TakingMenuPanel.ClockText(DateTime.Now), "Garvora.Text.Caption",
                null, true, false);
            block.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            AutomationProperties.SetAutomationId(block, "pos-clock");
            DispatcherTimer timer = _clockTimer = new() { Interval = TakingMenuPanel.ClockTick };
            timer.Tick += (_, _) => block.Text = TakingMenuPanel.ClockText(DateTime.Now);
            // The host is cached across visits: stop the clock's timer while the
            // view is offscreen rather than ticking forever.
            block.AttachedToVisualTree += (_, _) =>
            {
                // Refresh on attach so the clock doesn't show the time of the last visit until the
                // first tick.
                block.Text = TakingMenuPanel.ClockText(DateTime.Now);
                timer.Start();
            };
            block.DetachedFromVisualTree += (_, _) => timer.Stop();
        }
        // The block is reused: take it out of the panel that still holds it.
        if (_clock.Parent is A.Panel panel)
            panel.Children.Remove(_clock);
        // Reset on every mount so a margin from an earlier placement doesn't carry over.
        _clock.Margin = new Thickness(0);
        return _clock;
    }

    // -- the in-app on-screen numpad --------------------------------------
    // Touch terminals have no physical keyboard, so numeric fields get an in-app
    // numpad: docked in a zone or as a popup near the field.
    private PosNumpadTexts NumpadTx => Garvora.Pos.Taking.PosNumpadTexts.For(Session.Locale);

    private PosCommandHandler NumpadCommands() => new PosCommandHandler(
        c => c.With("numpad.screen", true),
        id => id == "touchNumpad" ? $"🔟 {NumpadTx.Title}" : null,
        id =>
        {
            if (id != "touchNumpad") return false;
            ToggleNumpadPopup();
            return true;
        },
        null);

    // Digits go to the focused numeric field, or to the one just left within two seconds.
    private A.TextBox? NumpadTarget()
    {
        // A focused numeric field always wins over the remembered one.
        if (A.TopLevel.GetTopLevel(_shell)?.FocusManager?.GetFocusedElement() is A.TextBox fresh
            && PosNumericField.Is(fresh))
            return fresh;
        if (_numField is not { } field || !PosNumericField.Is(field)) return null;
        // While the field is still focused there is no leave stamp and it stays the target. Once
        // it has been left for more than 2 s, for example 2.5 s, digits go nowhere.
        if (_numFieldLeft is { } left && (DateTime.UtcNow - left).TotalSeconds > 2) return null;
        return field;
    }

    // One numpad view over the shared block; the host only wires keys to actions.
    private PosNumpadPad NewNumpad(Action? close, bool popup, string? blockId) => new(
        NumpadTx,
        Garvora.Pos.Taking.PosNumpad.DecimalSeparator(Session.Locale),
        NumpadTarget,
        NumpadPreview,
        code => SubmitCodeAsync(code),
        n =>
        {
            // Arms a pending quantity against the current ticket lines, then re-renders so the pad
            // and ticket show it.
            _qtyArm.Arm(n, _ui.Lines);
            QueueRender();
        },
        () => _qtyArm.Pending,
        close, popup, blockId);

    // The product the typed code commits to.
    private string? NumpadPreview(string code)
        => PosItemCode.Find(_ui.Categories, code)?.Name;

    // The numpad block in its zone; the menu and ticket zones each keep their own pad.
    private A.Control? NumpadBlock(string zone)
    {
        // When the screen layout shows the numpad, only the zone its placement names gets a pad.
        if (Scr.Shows("numpad")
            && Scr.Resolved?.Placement.GetValueOrDefault("numpad") != zone)
            return null;
        // Each zone's pad is created lazily and reused across renders. Unparent comes first
        // because an Avalonia control can have only one parent.
        var pad = zone == "menuBlocks"
            ? _numpadMenu ??= NewNumpad(null, false, "pos-numpad-block")
            : _numpadTicket ??= NewNumpad(null, false, "pos-numpad-block");
        Unparent(pad);
        pad.Margin = zone == "menuBlocks" ? new Thickness(8, 4) : new Thickness(0, 0, 0, 4);
        pad.Refresh();
        return pad;
    }

    // Detaches a cached block from whatever parent still holds it.
    private static void Unparent(A.Control c)
    {
        switch (c.Parent)
        {
            case A.Panel p: p.Children.Remove(c); break;
            // Content and Child are cleared only when they are this very control.
            case A.ContentControl { Content: { } } cc when ReferenceEquals(cc.Content, c): cc.Content = null; break;
            case A.Decorator { Child: { } } d when ReferenceEquals(d.Child, c): d.Child = null; break;
        }
    }

    // -- popup numpad -------------------------------------------------------
    private void ToggleNumpadPopup()
    {
        if (_numpadPopup is { IsOpen: true })
        {
            CloseNumpadPopup(dismiss: true);
            return;
        }
        OpenNumpadPopup(NumpadTarget());
    }

    private void OpenNumpadPopup(A.TextBox? field)
    {
        // Created once; its close key dismisses, so the field it was over won't auto-reopen it.
        _numpadPopupPad ??= NewNumpad(() => CloseNumpadPopup(dismiss: true), true, null);

        // The popup is inserted into the menu pane once and stays there; later opens only move and
        // show it.
        if (_numpadPopup is null)
        {
            var frame = new A.Border { Child = _numpadPopupPad, Padding = new Thickness(8), BorderThickness = new Thickness(1), Width = 320 };
            frame.Res(A.Border.BackgroundProperty, "Pos.BgSurfaceAlt");
            frame.Res(A.Border.BorderBrushProperty, "Pos.Border");
            frame.Res(A.Border.CornerRadiusProperty, "Pos.RadiusLg");
            AutomationProperties.SetAutomationId(frame, Ux.Id("pos-touch-numpad"));
            // Light dismiss is off so tapping the target field doesn't close the pad, and the
            // popup is not focusable so opening it leaves focus on the field.
            _numpadPopup = new Popup
            {
                Child = frame,
                IsLightDismissEnabled = false,
                Focusable = false
            };
            A.DockPanel.SetDock(_numpadPopup, A.Dock.Top);
            _menuPane.Children.Insert(0, _numpadPopup);
        }

        // With no target field, the pad opens centred over the view; otherwise it opens below the
        // field.
        _numpadPopup.PlacementTarget = (A.Control?)field ?? this;
        _numpadPopup.Placement = field is null ? A.PlacementMode.Center : A.PlacementMode.Bottom;
        _numpadPopupPad.Refresh();
        _numpadPopup.IsOpen = true;
        // Opening clears any earlier dismissal.
        _numpadDismissedFor = null;
    }

    private void CloseNumpadPopup(bool dismiss)
    {
        // Closing an already closed popup is a no-op and records nothing.
        if (_numpadPopup is not { IsOpen: true }) return;
        _numpadPopup.IsOpen = false;
        // Remembers the field the user closed the pad over, so refocusing it doesn't reopen it.
        if (dismiss) _numpadDismissedFor = NumpadTarget();
    }

    // Focus on a numeric field may auto-show the popup; leaving one stamps the time.
    private void OnNumpadFocus(object? sender, RoutedEventArgs e)
    {
        if (e.Source is A.TextBox field && PosNumericField.Is(field))
        {
            _numField = field;
            // Focus is back on a numeric field, so there is no leave time.
            _numFieldLeft = null;
            // A field the pad was dismissed over doesn't reopen it.
            if (field != _numpadDismissedFor
                && Garvora.Pos.Taking.PosNumpad.AutoShow(_ui.View.TouchNumpadAuto, _shell.Window.AppTheme.Touch, true))
                OpenNumpadPopup(field);
            // With the pad already up, it follows the focused field.
            else if (_numpadPopup is { IsOpen: true } popup)
                popup.PlacementTarget = field;
        }
        else if (_numField is not null && _numFieldLeft is null)
        {
            // Stamped only on the first focus change after leaving, so later hops don't extend the
            // two-second window.
            _numFieldLeft = DateTime.UtcNow;
            // Focus moving to a different element ends the dismissal, so the field can auto-show
            // the pad again later.
            if (e.Source != _numField) _numpadDismissedFor = null;
        }
        RefreshNumpads();
    }

    private void RefreshNumpads()
    {
        _numpadMenu?.Refresh();
        _numpadTicket?.Refresh();
        _numpadPopupPad?.Refresh();
    }

    /// <summary>
    /// The tunnel handler runs before the text box applies the input. Posting at input priority
    /// lets the pads refresh against the updated text.
    /// </summary>
    private void OnNumpadTyped(object? sender, TextInputEventArgs e)
        => Dispatcher.UIThread.Post(RefreshNumpads, DispatcherPriority.Input);

    private void AttachNumpad()
    {
        // Handled events included, so a field's own handlers can't hide focus or typing from the pads.
        _shell.AddHandler(InputElement.GotFocusEvent, OnNumpadFocus, RoutingStrategies.Bubble, true);
        _shell.AddHandler(InputElement.TextInputEvent,
            OnNumpadTyped, RoutingStrategies.Tunnel, true);
    }

    private void DetachNumpad()
    {
        _shell.RemoveHandler(InputElement.GotFocusEvent, OnNumpadFocus);
        _shell.RemoveHandler(InputElement.TextInputEvent, OnNumpadTyped);
        // Not a dismissal, so no field is remembered when the view comes back.
        CloseNumpadPopup(dismiss: false);
    }

    // -- quick-menu tabs ----------------------------------------------------
    // A chip row lists the configured tabs; clicking one replaces the menu panel
    // with that tab's flat items until it's deselected or a category closes it.
    private bool QuickShown => PosFavorites.BlockShown(_ui.View, "quickMenu");

    // The category strip is on the screen, so the chips can ride in it.
    private bool QuickStripShown => TakingMenuPanel.Shows(_ui.View, Scr, "categoryStrip");

    private IReadOnlyList<int> QuickVisible => PosQuickTabs.Visible(_ui.View.QuickMenuTabs, QuickShown, _arrangeOn);

    // Where the chip row mounts.
    private PosQuickChipsPlace QuickPlace => PosQuickTabs.Place(QuickVisible.Count,
        NavMode == PosCategoryNavMode.Mega, PosQuickTabs.MenuColumnOrder(Scr), QuickStripShown, SearchActive);

    private int? QuickReplacing => PosQuickTabs.Replacing(_quickActive, QuickShown, _query);

    private int QuickTabDefault => PosQuickTabs.DefaultTab(_quickActive);

    private void QuickSync()
    {
        // The key changes with the location or the operator. A missing one leaves its half empty.
        var key = _ui.Location?.Id + "|" + _shell.Models.Operator.Operator?.Sub;
        (_quickActive, _quickStartKey) = PosQuickTabs.Start(_quickActive, _quickStartKey, key,
            _ui.View.MenuExtras.QuickMenuFirstNonEmpty, QuickShown, NavMode == PosCategoryNavMode.Mega,
            TakingMenuPanel.Shows(_ui.View, Scr, "categoryStrip"), _ui.View.QuickMenuTabs);
        // A hidden quick-menu block never keeps a tab active.
        if (!QuickShown) _quickActive = null;
        var sig = PosQuickTabs.Signature(QuickReplacing, _ui.View);
        // An unchanged signature keeps the current menu. Any change clears _menuKey.
        if (sig == _quickSig) return;
        _quickSig = sig;
        _menuKey = null;
    }

    private void ToggleQuickTab(int tab)
    {
        _quickActive = PosQuickTabs.Toggle(_quickActive, tab);
        _menuKey = null;
        QueueRender();
    }

    private void QuickTabClosedByCategory()
    {
        if (_quickActive is null) return;
        _quickActive = null;
        _menuKey = null;
    }

    // A ★-numbered toggle chip for one quick-menu tab.
    private A.Primitives.ToggleButton QuickChip(int tab)
    {
        // Tabs are zero-based, labels one-based: tab 0 shows "★1" with id pos-quick-menu-tab-1.
        var number = (tab + 1).ToString(CultureInfo.CurrentCulture);
        var chip = Ux.Chip("★" + number, PosQuickTabTexts.Fill(PosQuickTabTexts.ForLocale(Session.Locale).QmTabAria, "n", number),
            _quickActive == tab, Ux.Id($"pos-quick-menu-tab-{tab + 1}"), () => ToggleQuickTab(tab));
        chip.Margin = new Thickness(0, 0, 6, 6);
        return chip;
    }

    // The chips beside the category chips.
    private void QuickStripChips(A.Panel row)
    {
        QuickSync();
        // The strip and the standalone row are exclusive; only the place QuickPlace picks gets
        // chips.
        if (QuickPlace != PosQuickChipsPlace.Strip) return;
        foreach (var tab in QuickVisible) row.Children.Add(QuickChip(tab));
    }

    // The standalone chip row above the menu panel.
    private A.Control? QuickMenuRow()
    {
        QuickSync();
        if (QuickPlace != PosQuickChipsPlace.QuickRow) return null;
        var chips = Ux.Row();
        foreach (var tab in QuickVisible) chips.Children.Add(QuickChip(tab));
        var group = Ux.Group("pos-quick-menu", HScroll(chips));
        group.Margin = new Thickness(0, 2, 0, 2);
        return group;
    }

    // The replacement menu panel: one tab's entries, flat, in their configured order.
    private A.Control? QuickTabArea(IReadOnlyDictionary<string, double> qty)
    {
        if (QuickReplacing is not { } n || _ui is not { Active: true, Loading: false }) return null;
        var entries = PosQuickTabs.Items(_ui.View, n, _ui.Categories, Ctl.QuickTileNames);
        var grid = Layout == PosLayout.Tiles;
        var inner = new A.StackPanel { Margin = new Thickness(12) };
        // In tile layout the tiles wrap inside a WrapPanel nested in the stack. In list layout,
        // rows go straight into the stack.
        A.Panel rows = grid ? new A.WrapPanel() : inner;
        foreach (var e in entries)
        {
            // Preset entries get a quick tile. Plain items reuse the normal tile or row, with
            // quantity 0 when the item isn't on the ticket.
            if (e.Tile is not null) rows.Children.Add(QuickTileCard(e, grid));
            else rows.Children.Add(grid ? Tile(e.Item, qty.GetValueOrDefault(e.Item.Id), null)
                : ItemRow(e.Item, qty.GetValueOrDefault(e.Item.Id)));
        }
        if (grid) inner.Children.Add(rows);
        _menuScroll = new A.ScrollViewer
        {
            Content = inner,
            VerticalScrollBarVisibility = A.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = A.Primitives.ScrollBarVisibility.Disabled
        };
        return Ux.Group("taking-menu", Ux.Group($"pos-quick-menu-grid-{n + 1}", _menuScroll));
    }

    // One preset tile: title, subtitle, price, stop badge and a × quantity badge;
    // tapping commits the preset.
    private A.Button QuickTileCard(PosFavoriteItem f, bool tile)
    {
        var item = f.Item;
        // Only called for entries with a tile, so Tile is non-null here.
        var tile2 = f.Tile!;
        var t = PosQuickTileFaceTexts.ForLocale(Session.Locale);
        var disabled = !f.Available || TakingScreen.IsDisabled(item, _ui);
        var face = new A.StackPanel();
        face.Children.Add(Ux.Text("★ " + f.Title, "Pos.Text.Body", null, true, true));
        if (f.Subtitle.Length > 0) face.Children.Add(Ux.Caption(f.Subtitle));
        if (Look.ShowPrices)
        {
            var (extras, hasChoice) = PosQuickTiles.Extras(item, tile2);
            // Price is (base + extras) × preset quantity, for example (4.50 + 0.50) × 2 = 10.00.
            // When the preset still leaves a choice, it is shown as a "from" price.
            var fmt = Ux.Price((item.Price + extras) * tile2.Quantity, _ui.Currency);
            face.Children.Add(Ux.Text(hasChoice ? PosQuickTileFaceTexts.Fill(t.PriceFrom, "price", fmt) : fmt, "Pos.Text.Price", null, false, false));
        }
        if (disabled) face.Children.Add(DangerText(t.StopBadge, "Pos.Text.Body"));
        A.Control content = face;
        // The × badge appears only for quantities above 1, overlaid top-right on the face.
        if (tile2.Quantity > 1)
        {
            var badge = new A.Border
            {
                Child = Ux.Text("×" + tile2.Quantity.ToString(CultureInfo.CurrentCulture), "Garvora.Text.Body", null, false, false),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
            };
            badge.Pos("Pos.Badge");
            AutomationProperties.SetAutomationId(badge, "pos-quick-tile-qty-" + f.TileId);
            content = new A.Grid { Children = { face, badge } };
        }
        var label = f.Subtitle.Length > 0 ? f.Title + " · " + f.Subtitle : f.Title;
        var tid = f.TileId;
        var tap = new A.Button { Content = content,
            Margin = new Thickness(tile ? Look.Gap / 2 : 0, tile ? Look.Gap / 2 : 2, tile ? Look.Gap / 2 : 0, tile ? Look.Gap / 2 : 2) };
        if (tile) { tap.Width = _tileW; tap.MinWidth = _tileW; }
        else tap.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        if (tile) tap.Pos("Pos.Button.Tile");
        tap.Res(Avalonia.Layout.Layoutable.MinHeightProperty, "Pos.Size.Chip");
        // Tiles are also inert while arranging.
        tap.IsEnabled = !disabled && !_arrangeOn;
        tap.Click += (_, _) => TapQuickTile(item, tid);
        var key = "qt-" + tid;
        AutomationProperties.SetAutomationId(tap, Ux.Id("pos-quick-menu-item-" + key));
        AutomationProperties.SetName(tap, PosQuickTileFaceTexts.Fill(t.TileAria, "name", label));
        A.ToolTip.SetTip(tap, label);
        return tap;
    }

    private bool TabNameOn => ServiceMode == PosServiceMode.Hall && _ui.Table is not null;
}
