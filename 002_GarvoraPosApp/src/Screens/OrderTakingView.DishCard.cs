/*
 * Builds the supporting pieces of the order-taking screen: tile measurements and status text,
 * context-menu wiring on dish tiles, and the side sheets for dish cards, item options and code
 * entry, all opened and closed through _shell. Barcode scans and typed codes are resolved against
 * the current menu categories and end in TapItem, a bind offer or a flash message. The top menu
 * row joins the profile's panel cells with the command row. The search box, its icon and its hint
 * block are created once and moved into each rebuilt row. _options tracks the single open
 * item-options sheet, and _hintLines, _hintTicket and _lastAdded carry line history between
 * rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Orders.Hall;
using Garvora.Core.Models;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Controller;
using Garvora.Pos.Catalog;
using Garvora.Pos.Icons;
using Garvora.Pos.Scan;
using Garvora.UI.Theme;
using Garvora.UI.Controls;
using Garvora.Pos.Host;
using static Garvora.Pos.Host.TakingScreen;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    // The resolved tile look of the take screen as one status line of
    // attribute outcomes, in pixels.
    private string TileStatus(PosTileLook look, bool tint) =>
        "density=" + PosLookCodes.Code(look.Density)
        + " size=" + PosLookCodes.Code(look.Size)
        + " images=" + (look.ShowImages != false ? 1 : 0)
        + " prices=" + (look.ShowPrices != false ? 1 : 0)
        + " badge=" + (look.ShowCartBadge != false ? 1 : 0)
        + " lines=" + look.NameLines
        + " align=" + PosLookCodes.Code(look.TextAlign)
        + " style=" + PosLookCodes.Code(look.Style)
        + " tint=" + (tint ? 1 : 0)
        + " radius=" + (look.RadiusDip is { } r ? r.ToString(CultureInfo.InvariantCulture) : "theme")
        + " width=" + _tileW.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The body font size comes from the theme resource, or LineRemoveGap scaled by _tileK when
    /// that resource is absent. It is rounded after scaling, then multiplied by the leading and
    /// rounded up. With body 16 and scale 1.1, 17.6 rounds to 18, and a leading of 1.25 would give
    /// 22.5, which ceils to 23.
    /// </summary>
    private double TileNameLineHeight(double fontScale)
    {
        double body = this.TryFindResource("Pos.FontSize.Body", out var value) && value is double size
            ? size
            : LineRemoveGap * _tileK;
        return Math.Ceiling(Math.Round(body * fontScale) * TileNameLeading);
    }

    /// <summary>
    /// When the key is missing or does not hold a double, the block keeps its current font size.
    /// </summary>
    private void Scale(TextBlock t, string sizeKey, double k)
    {
        if (this.TryFindResource(sizeKey, out var value) && value is double size)
            t.FontSize = Math.Round(size * k);
    }

    /// <summary>
    /// Uses Rec. 709 luma weights on raw 0–255 channels, with no gamma step. Pure blue gives
    /// 0.0722, so it counts as dark, while grey 128 gives about 0.502, so it counts as light. A
    /// missing or non-solid brush falls back to the theme's flag.
    /// </summary>
    private bool TileIsDark()
    {
        if (!this.TryFindResource("Pos.TileBg", out var value) || value is not ISolidColorBrush brush)
            return GarvoraTheme.IsDark;
        var c = brush.Color;
        return (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255d < 0.5;
    }

    /// <summary>
    /// The name serves as both the tooltip and the automation name. Size and font come from theme
    /// resources, so the button follows theme changes, and zero padding keeps the label centred in
    /// the minimum square.
    /// </summary>
    private static Button StepButton(string label, string name, Action onClick, string? testId = null)
    {
        var button = new Button { Content = label };
        ToolTip.SetTip(button, name);
        if (testId != null)
            AutomationProperties.SetAutomationId(button, testId);
        PosStyleExtensions.Pos(button, "Pos.Button.Key");
        Ux.Res(button, Layoutable.MinWidthProperty, "Pos.Size.Step");
        Ux.Res(button, Layoutable.MinHeightProperty, "Pos.Size.Step");
        Ux.Res(button, TemplatedControl.FontSizeProperty, "Pos.FontSize.LineTotal");
        button.Padding = new Thickness(0);
        AutomationName(button, name);
        // The click stops here, so a row button the stepper sits in does not take it too.
        button.Click += (_, e) => { e.Handled = true; onClick(); };
        return button;
    }

    /// <summary>
    /// The open action is chosen once, at wiring time, so changing O.DishCard later leaves existing
    /// tiles with their old choice.
    /// </summary>
    private void WireDishCard(Button b, CdnMenuItem item)
    {
        Action<CdnMenuItem> open = O.DishCard ? new Action<CdnMenuItem>(OpenDishCard) : OpenItemEdit;
        // Listens for handled events too, so a right-click still opens the menu after the button
        // has consumed the release.
        b.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            if (e.InitialPressMouseButton != MouseButton.Right)
                return;
            e.Handled = true;
            OpenTileMenu(b, item, open);
        }, RoutingStrategies.Bubble, true);
        // Tunnels so the key is caught before the button reacts. Because && binds tighter than ||,
        // the Apps key works with any modifiers, while F10 works only with Shift alone.
        b.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Apps || e.Key == Key.F10 && e.KeyModifiers == KeyModifiers.Shift)
            {
                e.Handled = true;
                OpenTileMenu(b, item, open);
            }
        }, RoutingStrategies.Tunnel, false);
    }

    /// <summary>
    /// Returns null when the item has no image, there is no location, or the prefix is empty. The
    /// base is trimmed of a trailing slash, so item 42 with prefix p ends in
    /// /p/menu-photos/42/medium.webp with no doubled slash.
    /// </summary>
    private string? PhotoUrl(CdnMenuItem item)
    {
        var prefix = item.HasImage ? _ui.Location?.S3Prefix : null;
        if (string.IsNullOrEmpty(prefix))
            return null;
        return $"{Session.Auth.Sessions.Brand.ImagesBase.TrimEnd('/')}/{prefix}/menu-photos/{item.Id}/medium.webp";
    }

    /// <summary>
    /// Rebuild the item-options dialog exactly when the selected item changes
    /// (a new selection, or the selection going away) — so a stock refresh or
    /// a repaint never throws away choices the cashier is making.
    /// </summary>
    private void SyncItemOptions()
    {
        var editing = _ui.Editing;
        var open = _options;
        // _options is cleared before closing, so that SyncItemOptions sees no sheet once the old
        // one goes.
        if (open != null && (editing == null || editing.Id != open.Item.Id))
        {
            _options = null;
            _shell.Close(open);
        }
        // The same item already open returns early, which keeps the cashier's choices in place.
        if (editing == null || _options != null)
            return;
        _options = new ItemOptionsView(this, editing, _ui.Currency, _ui.Locale,
            O.DishCard ? new Action(() => OpenDishCard(editing)) : null,
            (variants, addons, modifiers, prefixes, qty) =>
                Ctl.AddLine(editing, variants, addons, qty, false, null, false, null, modifiers, prefixes, null),
            () =>
            {
                _options = null;
                // This guard stops a stale sheet's close from clearing a newer selection in the
                // controller.
                if (Ctl.Taking.Value.Editing?.Id == editing.Id)
                    Ctl.CloseItemOptions();
            },
            _ui.EditingPreset);
        _shell.Open(_options, "item-options", SheetPlacement.Right, 520);
    }

    internal void CloseSheet(Control sheet)
    {
        _shell.Close(sheet);
    }

    private void OpenDishCard(CdnMenuItem item)
    {
        // card is declared first because the callbacks capture it before the constructor returns.
        // Add and edit each close the card before tapping the item or opening the editor.
        DishCardView? card = null;
        card = new DishCardView(item, _ui.Currency, _ui.Locale, PhotoUrl(item),
            () => _shell.Close(card),
            () =>
            {
                _shell.Close(card);
                TapItem(item);
            },
            () =>
            {
                _shell.Close(card);
                OpenItemEdit(item);
            },
            _ui.OffSchedule(item, null),
            _ui.Location?.MenuDisplay?.AllergenDisclaimerFor(_ui.Locale));
        _shell.Open(card, "dish-card", SheetPlacement.Right, 520);
    }

    private void OpenItemEdit(CdnMenuItem item)
    {
        // The returned task is not awaited, so this returns as soon as the editor starts opening.
        _shell.Models.ItemEdit.OpenAsync(item);
    }

    /// <summary>Barcode scan feedback during an order. A code nobody knows offers
    /// binding it to an item (or selling it by price) while no sheet is open and no
    /// payment runs; anything else is shown as a toast.</summary>
    private void OnScanFeedback(ScanFeedback fb)
    {
        // A bind offer appears only for an unknown code, with no sheet open and no payment
        // running, and only when TryOpen accepts it. Every other case, including a refused offer,
        // ends in a toast of fb.Text.
        var code = fb.NotFoundCode;
        if (code != null && !_shell.HasSheets
            && _shell.Checkout?.IsPaying != true
            && _shell.Models.BarcodeBind.TryOpen(code, AddBoundItem, SellScannedByPrice))
            return;
        GarvoraToasts.Show(this, fb.Text, null, null);
    }

    private void SellScannedByPrice(string code)
    {
        OpenAmountAsync(code);
    }

    private void AddBoundItem(CdnMenuItem picked)
    {
        // Re-resolves the picked item against the current menu so the stoplist check sees current
        // state. The picked copy is used when the id is not on the menu.
        var item = Ctl.Taking.Value.Categories
            .SelectMany(c => c.Items)
            .FirstOrDefault(i => i.Id == picked.Id) ?? picked;
        if (IsDisabled(item, _ui))
        {
            Session.Flash.Value = item.Name + ": " + PosAppStrings.PosStoplist;
            return;
        }
        // After the bind sheet's close, posted before this: the options or weigh sheet would go with it.
        Dispatcher.Post(() => TapItem(item));
    }

    private void OpenCodeEntry()
    {
        // Same early-declared capture as the dish card. Submit closes the sheet first and lets the
        // lookup run without awaiting it.
        PosCodeEntryView? view = null;
        view = new PosCodeEntryView(Ctl.Taking.Value.Categories,
            () => _shell.Close(view),
            code =>
            {
                _shell.Close(view);
                _ = SubmitCodeAsync(code);
            });
        _shell.Open(view, "code-entry", SheetPlacement.Center, 420);
    }

    /// <summary>A complete code equal to a menu item's PosCode answers with that
    /// item; any other code runs through the scan handling.</summary>
    private async Task SubmitCodeAsync(string code)
    {
        var item = PosItemCode.Find(Ctl.Taking.Value.Categories, code);
        if (item == null)
        {
            // Codes with no matching item go through the scan handler, and its text is shown as a
            // flash message.
            Session.Flash.Value = (await _taking.HandleScanAsync(code)).Text;
            return;
        }
        if (IsDisabled(item, _ui))
            Session.Flash.Value = item.Name + ": " + DisabledLabel(item);
        else
            TapItem(item);
    }

    private bool SearchInPanel => TakingMenuPanel.SearchField(_ui.View, Scr);

    /// <summary>
    /// True when the option forces search on, or when the panel row hosts the search field.
    /// </summary>
    private bool SearchPinned => O.SearchAlwaysVisible || SearchInPanel;

    private Control? MenuTopRow()
    {
        // These preparation calls run before the rows are built, so the tiles and chips they
        // affect are ready first.
        ApplyChipTarget();
        EnsureTileStock();
        WarmSkuTap();
        var commands = CommandRow("menuBar", "menuMore", Ux.Id("pos-cmd-menu-more"));
        var panel = MenuPanelRow();
        // Returns whichever row exists, or null when both are empty. Both together go into a
        // toolbar whose search minimum scales with _tileK, for example 200 at a factor of 1.25.
        if (panel == null)
            return commands;
        if (commands == null)
            return panel;
        var row = new PosMenuToolbarPanel { SearchMin = 160 * _tileK };
        row.Children.Add(panel);
        row.Children.Add(commands);
        return row;
    }

    /// <summary>The profile's menu panel: a row of settings-driven cells — search
    /// and clock; nothing is drawn for an empty row.</summary>
    private Control? MenuPanelRow()
    {
        var cells = TakingMenuPanel.Row(_ui.View, Scr);
        if (cells.Count == 0)
            return null;
        var row = new Grid { Margin = new Thickness(0, 0, 6, 6) };
        AutomationProperties.SetAutomationId(row, "pos-menu-panel-row");
        int column = 0;
        // Unknown cell names are skipped before any column is added. For search then clock: box in
        // column 0, hint in column 1 and clock in column 2, each part after the first getting an
        // 8-pixel left margin.
        foreach (var cell in cells)
        {
            Control part;
            if (cell == "search")
            {
                var box = SearchBox;
                // Keeps the caret position while the box is focused, so focus can be restored
                // after the move.
                if (_search.IsKeyboardFocusWithin)
                    _searchRefocus = _search.CaretIndex;
                // An Avalonia control can have only one parent, so the shared box is detached from
                // the previous row before reuse.
                if (box.Parent is Panel parent)
                    parent.Children.Remove(box);
                box.HorizontalAlignment = HorizontalAlignment.Stretch;
                box.VerticalAlignment = VerticalAlignment.Center;
                box.Margin = new Thickness(0);
                SetSearchPlaceholder();
                AddSearchIcon(box);
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetColumn(box, column++);
                row.Children.Add(box);
                part = SearchHintBlock(row);
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            }
            else if (cell == "clock")
            {
                part = ClockBlock();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            }
            else
            {
                continue;
            }
            if (column > 0)
                part.Margin = new Thickness(8, part.Margin.Top, part.Margin.Right, part.Margin.Bottom);
            Grid.SetColumn(part, column++);
            row.Children.Add(part);
        }
        // Without the star-width search column, nothing stretches, so the row is packed to the
        // left.
        if (!cells.Contains("search"))
            row.HorizontalAlignment = HorizontalAlignment.Left;
        TrackAdded();
        // Background priority runs the hint update after the row has been added and measured.
        Dispatcher.UIThread.Post(UpdateSearchHint, DispatcherPriority.Background);
        return row;
    }

    private void SetSearchPlaceholder()
    {
        var text = TakingMenuPanel.Placeholder(Session.Locale, _ui.Location?.BusinessType, _ui.View);
        // An unchanged placeholder returns early, which skips resetting the automation name and
        // tooltip.
        if (_search.PlaceholderText == text)
            return;
        _search.PlaceholderText = text;
        AutomationProperties.SetName(_search, text);
        ToolTip.SetTip(_search, PosHotkeys.Titled(text, PosHotkey.Search));
    }

    private void AddSearchIcon(Grid box)
    {
        // The guard adds the icon only once. This also keeps the extra left padding from piling up
        // across rebuilds.
        if (_searchIcon != null)
            return;
        var glyph = new Avalonia.Controls.Shapes.Path
        {
            Data = StreamGeometry.Parse(PosIcons.PathData(PosIconName.Search)),
            StrokeThickness = 2,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
        };
        Ux.Res(glyph, Shape.StrokeProperty, "Pos.TextMuted");
        var canvas = new Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(glyph);
        // The 24-unit icon canvas is scaled to a LineRemoveGap square. Hit testing is off, so
        // clicks reach the text box under it.
        var icon = new Viewbox
        {
            Child = canvas,
            Stretch = Stretch.Uniform,
            Width = LineRemoveGap,
            Height = LineRemoveGap,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
            IsHitTestVisible = false,
        };
        AutomationProperties.SetAutomationId(icon, "pos-search-icon");
        box.Children.Add(_searchIcon = icon);
        var pad = _search.Padding;
        // 28 extra pixels move the text past the icon, which sits 12 pixels in.
        _search.Padding = new Thickness(pad.Left + 28, pad.Top, pad.Right, pad.Bottom);
    }

    private TextBlock SearchHintBlock(Grid row)
    {
        // The hint block and its one-second refresh timer are made once. The timer stops when the
        // block leaves the visual tree.
        if (_searchHint == null)
        {
            var hintBlock = Ux.Text("", "Garvora.Text.Caption", null, true, false);
            hintBlock.TextTrimming = TextTrimming.CharacterEllipsis;
            hintBlock.VerticalAlignment = VerticalAlignment.Center;
            hintBlock.IsVisible = false;
            AutomationProperties.SetAutomationId(hintBlock, "pos-search-hint");
            _searchHint = hintBlock;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _searchHintTimer = timer;
            timer.Tick += (_, _) => UpdateSearchHint();
            hintBlock.DetachedFromVisualTree += (_, _) => timer.Stop();
        }
        // The key handler is attached only once, since the same search box is reused across rows.
        // Up and Down refresh the hint.
        if (!_searchHintWired)
        {
            _searchHintWired = true;
            _search.AddHandler(InputElement.KeyUpEvent, (_, e) =>
            {
                if (e.Key is Key.Up or Key.Down)
                    UpdateSearchHint();
            }, RoutingStrategies.Tunnel, false);
        }
        if (_searchHint.Parent is Panel parent)
            parent.Children.Remove(_searchHint);
        _searchHint.Margin = new Thickness(0);
        var hint = _searchHint;
        // Each new row gets its own handler, so the hint never exceeds the TopMaxShareShort
        // fraction of that row's width.
        row.SizeChanged += (_, e) => hint.MaxWidth = Math.Max(0, e.NewSize.Width * TopMaxShareShort);
        return _searchHint;
    }

    // Remembers the line the last tap added to the same ticket, for the search hint.
    private void TrackAdded()
    {
        // The ticket key joins the order id with the draft mode, so "|" plus the mode stands for a
        // draft with no order.
        var ticket = _ui.TargetOrder?.OrderId + "|" + _ui.DraftMode.ToString();
        var previous = _hintLines;
        // A new last-added line is recorded only on the same ticket, when the lines collection has
        // been replaced and Added finds a difference.
        if (previous != null && _hintTicket == ticket && !ReferenceEquals(previous, _ui.Lines)
            && TakingMenuPanel.Added(previous, _ui.Lines) is { } added)
            _lastAdded = new TakingMenuPanel.LastAdded(added.Item1, added.Item2, DateTime.Now);
        // The snapshot is always updated, so the next rebuild compares against these lines.
        _hintLines = _ui.Lines;
        _hintTicket = ticket;
    }
}
