/*
 * Builds the order-taking menu area: category navigation buttons, a virtualized list or tile grid
 * of menu items, and the item tiles themselves. NavFactories returns deferred button builders that
 * VirtualMenuArea calls per row, with a flag for tile or list layout. Each row is built inside
 * WithSinks, so the quantity-badge refreshes that tiles register through OnQtyChange are recorded
 * for that row and dropped again by ReleaseSinks, which the virtual panel receives as its release
 * callback. Item shape codes and row height estimates feed the panel's layout planning, and tile
 * taps go through TapItem.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Orders.Hall;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.App.Ui.Tiles;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Garvora.UI.Controls;
using Garvora.UI.Theme;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    /// <summary>
    /// Returns factories rather than buttons so each entry can be built later as a tile (argument
    /// true) or a list row (false). Entries are in a fixed order: back first when the drill level
    /// shows it, then one per child category, then the "all" entry when a level count exists.
    /// VirtualMenuArea indexes this list by row position, so the order is part of the contract.
    /// </summary>
    List<Func<bool, Button>> NavFactories(TakingMenuArea area)
    {
        var navs = new List<Func<bool, Button>>();
        if (area.Drill.ShowBack)
            navs.Add(tile => NavItem(PosAppStrings.PosCategoryNavBack, "\uF15C", null,
                Ux.Id("pos-category-back-tile"), () =>
                {
                    // DrillUp supplies both the parent category to show and the arrange flag
                    // passed on to SelectCategory.
                    var (goId, arrange) = TakingScreen.DrillUp(area);
                    SelectCategory(goId, arrange);
                }, null, tile));

        foreach (var kid in area.Drill.Kids)
        {
            // Copied to a local so each closure keeps its own category id.
            var kidId = kid.Id;
            var kids = area.Nav.Children(kidId).Count;
            // A child with subcategories shows its subcategory count, and a leaf shows its own
            // item count. For example, 3 children give the sub-count caption for 3, and 0 children
            // give the item count from OwnCountOf. The "›" trailing glyph is likewise added only
            // when kids > 0.
            var hint = kids > 0
                ? PosAppStrings.PosCategorySubCount(kids)
                : PosAppStrings.PosCategoryItemCount(area.Nav.OwnCountOf(kidId));
            navs.Add(tile =>
            {
                var card = NavItem(kid.Name, "\uF419", hint, Ux.Id("pos-category-tile-" + kid.Id), () =>
                {
                    // In arrange mode the tap may be consumed by CategoryArrangeTap, and then no
                    // navigation happens.
                    if (CategoryArrangeTap(kidId)) return;
                    SelectCategory(kidId);
                }, kids > 0 ? "›" : null, tile, CategoryGrip(kidId, kid.Name));
                // Drop targets and the picked-category highlight exist only while arranging; the
                // picked category gets a 3-unit accent border.
                if (_arrangeOn)
                {
                    WireCategoryDrop(card, kidId);
                    if (_catPicked == kidId)
                    {
                        Ux.Res(card, TemplatedControl.BorderBrushProperty, "Pos.Accent");
                        card.BorderThickness = new Thickness(3);
                    }
                }
                return card;
            });
        }

        // The pattern binds count only when AllInLevelCount has a value, so the "all" entry is
        // skipped otherwise.
        if (area.Drill.AllInLevelCount is { } count)
            navs.Add(tile => NavItem(PosAppStrings.PosCategoryNavAll, "\uF8FE", PosAppStrings.PosCategoryItemCount(count),
                Ux.Id("pos-category-all-tile"), () => SelectCategory(area.ActiveId, true), null, tile));
        return navs;
    }

    Control VirtualMenuArea(TakingMenuArea area, List<Func<bool, Button>> navs, bool tiles)
    {
        // One section per shown category. Headers are always on in list mode and follow
        // ShowHeaders in tile mode. ItemShape gives each item's shape code for the plan.
        var sections = area.Shown.Select(cat => new VirtualSection(cat.Items.Count,
            area.ShowHeaders || !tiles, i => ItemShape(cat.Items[i], tiles))).ToList();
        // The plan is recomputed per column count. Column width is _tileW + Look.Gap, which
        // matches the tile margin of half a gap on each side. In list mode the width callback
        // updates _listCols before rows are built.
        var content = new VirtualMenuPanel(
            cols => TakingVirtualMenu.Plan(navs.Count, sections, tiles, cols),
            tiles, _tileW + Look.Gap, row => WithSinks(() =>
            {
                switch (row.Kind)
                {
                    // In tile mode a nav row holds navs[Start .. Start+Count) side by side. In
                    // list mode each nav row holds the single entry at Start.
                    case VirtualRowKind.Nav when tiles:
                    {
                        var navRow = new StackPanel { Orientation = Orientation.Horizontal };
                        for (var i = row.Start; i < row.Start + row.Count; i++)
                            navRow.Children.Add(navs[i](true));
                        return navRow;
                    }
                    case VirtualRowKind.Nav:
                        return navs[row.Start](false);
                    case VirtualRowKind.Header:
                        return CategoryHeader(area.Shown[row.Section]);
                    case VirtualRowKind.Tiles:
                    {
                        var tileItems = area.Shown[row.Section].Items;
                        var tileRow = new StackPanel { Orientation = Orientation.Horizontal };
                        var categoryId = area.Shown[row.Section].Id;
                        for (var i = row.Start; i < row.Start + row.Count; i++)
                            tileRow.Children.Add(Tile(tileItems[i], _shownQty.GetValueOrDefault(tileItems[i].Id), categoryId));
                        return tileRow;
                    }
                    // List rows that carry more than one item go into a grid with _listCols
                    // columns. Single-item rows fall through to the ItemRow after the switch.
                    case VirtualRowKind.Item when row.Count > 1:
                    {
                        var grid = new UniformGrid { Columns = _listCols };
                        var listItems = area.Shown[row.Section].Items;
                        for (var i = row.Start; i < row.Start + row.Count; i++)
                            grid.Children.Add(ListCell(ItemRow(listItems[i], _shownQty.GetValueOrDefault(listItems[i].Id))));
                        return grid;
                    }
                }
                var item = area.Shown[row.Section].Items[row.Start];
                return ItemRow(item, _shownQty.GetValueOrDefault(item.Id));
            }),
            ReleaseSinks, _virtualShapes, VirtualRowEstimate,
            tiles ? null : w => _listCols = ListColumnsFor(w)) { Margin = new Thickness(12) };
        _menuScroll = new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        var group = Ux.Group("taking-menu", _menuScroll);
        // Publishes live versus planned rows and the live image count as the group's automation
        // item status.
        content.Status = (live, total) => AutomationProperties.SetItemStatus(group,
            $"virtual rows={live}/{total} images={TakingPictures.LiveImages}");
        return group;
    }

    /// <summary>Registers a tile's badge refresh for its item; inside <see cref="WithSinks"/> it is also kept for
    /// the row being built, so the row's release drops it again.</summary>
    void OnQtyChange(string itemId, Action<double> sink)
    {
        // Sinks are combined as a multicast delegate, so several live tiles for the same item id
        // are all refreshed.
        _qtySinks[itemId] = _qtySinks.TryGetValue(itemId, out var had) ? had + sink : sink;
        // Outside WithSinks _sinkScope is null, and the sink is registered without being tied to a
        // row.
        _sinkScope?.Add((itemId, sink));
    }

    /// <summary>Builds one virtual row and remembers the badge refreshes its tiles registered.</summary>
    Control WithSinks(Func<Control> build)
    {
        // The previous scope is restored in finally, so a nested build or a throwing builder never
        // leaves registrations going to a finished row's list.
        var outer = _sinkScope;
        var scope = new List<(string Id, Action<double> Sink)>();
        _sinkScope = scope;
        try
        {
            var row = build();
            // Keyed by the built control instance; ReleaseSinks must receive that same instance to
            // find the list.
            _rowSinks[row] = scope;
            return row;
        }
        finally { _sinkScope = outer; }
    }

    /// <summary>A row scrolled out of the panel: its tiles no longer get badge refreshes.</summary>
    void ReleaseSinks(Control row)
    {
        if (!_rowSinks.Remove(row, out var sinks)) return;
        foreach (var (id, sink) in sinks)
        {
            // Delegate subtraction removes one occurrence of this sink. When nothing is left the
            // result is null and the key is removed. If the key is already gone, Remove does
            // nothing.
            if (_qtySinks.TryGetValue(id, out var all) && (all - sink) is { } left) _qtySinks[id] = left;
            else _qtySinks.Remove(id);
        }
    }

    static Control ListCell(Button row)
    {
        row.Margin = new Thickness(4, 2, 4, 2);
        return row;
    }

    /// <summary>
    /// Returns a bit code: 1 for disabled. In tile mode only that bit is used. In list mode 2 marks
    /// an enabled item that is not plain, and 4 marks a visible POS code. For example, an enabled
    /// non-plain item with a code and the numpad on gives 6; a disabled one with a code gives 5.
    /// </summary>
    int ItemShape(CdnMenuItem item, bool tiles)
    {
        var shape = TakingScreen.IsDisabled(item, _ui) ? 1 : 0;
        if (tiles) return shape;
        if (shape == 0 && !TakingScreen.IsPlain(item)) shape |= 2;
        if (_ui.View.ShowCodeNumpad && !string.IsNullOrWhiteSpace(item.PosCode))
            shape |= 4;
        return shape;
    }

    /// <summary>
    /// Heights used before rows are measured. A tile row is photo height plus 40 plus 30 per name
    /// line, so no images and two lines give 100. Nav rows shaped "nav-tiles" use the nav tile
    /// height plus 8; everything else is 60.
    /// </summary>
    double VirtualRowEstimate(VirtualRow row) => row.Kind switch
    {
        VirtualRowKind.Header => 40,
        VirtualRowKind.Tiles => (Look.ShowImages ? Look.PhotoHeight(_tileW) : 0) + 40 + 30 * Look.NameLines,
        VirtualRowKind.Nav when row.Shape == "nav-tiles" => NavTileHeight + 8,
        _ => 60,
    };

    /// <summary>
    /// For example, _tileW of 120 gives 120 / 1.2 + 52 = 152.
    /// </summary>
    double NavTileHeight => Math.Round(_tileW / 1.2 + 52);

    /// <summary>
    /// Arrange mode, info taps, disabled state and SKU interception each get first claim on the
    /// tap, in that order. The selected ticket line is cleared only once the item is known to be
    /// enabled.
    /// </summary>
    void TapItem(CdnMenuItem item)
    {
        if (ArrangeTap(item)) return;
        if (ConsumeItemInfoTap(item)) return;
        if (TakingScreen.IsDisabled(item, _ui)) return;
        _selectedLineId = null;
        if (SkuTapIntercept(item)) return;
        Ctl.OpenItemOptions(item);
    }

    /// <summary>
    /// Tile mode stacks a large centred icon above the text at fixed tile size. List mode puts a
    /// smaller icon beside the text with the target minimum height. Optional trailing and corner
    /// controls overlay the same grid cell.
    /// </summary>
    Button NavItem(string label, string leading, string? hint, string testId, Action onClick, string? trailing, bool tile, Control? corner = null)
    {
        var text = Ux.Text(label, "Pos.Text.Body", null, bold: true, wrap: true);
        text.MaxHeight = 44;
        var col = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { text } };
        if (hint is not null) col.Children.Add(Ux.Caption(hint));

        Control content;
        if (tile)
        {
            var icon = Glyph(leading, "Pos.FontSize.Total", "Pos.AccentText");
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            text.TextAlignment = TextAlignment.Center;
            col.HorizontalAlignment = HorizontalAlignment.Center;
            content = Ux.Column(4, icon, col);
            content.VerticalAlignment = VerticalAlignment.Center;
        }
        else
        {
            var icon = Glyph(leading, "Pos.Size.Icon", "Pos.AccentText");
            icon.Margin = new Thickness(0, 0, 10, 0);
            icon.VerticalAlignment = VerticalAlignment.Center;
            content = Ux.Row(icon, col);
        }
        var grid = new Grid();
        grid.Children.Add(content);
        if (trailing is not null)
        {
            var glyph = Toned(Ux.Text(trailing, "Pos.Text.Title", null, wrap: true), "Pos.TextMuted");
            glyph.HorizontalAlignment = HorizontalAlignment.Right;
            glyph.VerticalAlignment = tile ? VerticalAlignment.Top : VerticalAlignment.Center;
            grid.Children.Add(glyph);
        }
        if (corner is not null)
        {
            corner.HorizontalAlignment = HorizontalAlignment.Left;
            corner.VerticalAlignment = tile ? VerticalAlignment.Top : VerticalAlignment.Center;
            corner.Margin = new Thickness(0);
            // In list mode the text is shifted right by 56 to leave room for the corner control at
            // the left.
            if (!tile) content.Margin = new Thickness(56, 0, 0, 0);
            grid.Children.Add(corner);
        }
        var btn = Ux.CardButton(grid, testId, label, onClick);
        // Tiles get half a gap on each side so neighbours are one full gap apart.
        btn.Margin = new Thickness(tile ? Look.Gap / 2 : 4);
        if (tile)
        {
            btn.Width = btn.MinWidth = _tileW;
            btn.Height = NavTileHeight;
        }
        else Ux.Res<Button>(btn, Layoutable.MinHeightProperty, "Pos.Size.Target");
        return btn;
    }

    /// <summary>
    /// The stoplist text is shown when the item-only IsDisabled check is true. Otherwise the
    /// off-schedule text is used.
    /// </summary>
    static string DisabledLabel(CdnMenuItem item) => TakingScreen.IsDisabled(item)
        ? PosAppStrings.PosStoplist
        : PosAppStrings.ServiceMenuPeriodOffSchedule;

    /// <summary>
    /// Builds one item tile: optional photo frame, quantity badge, optional code chip, name,
    /// disabled reason, price and stock badge. It then styles, tags and wires the button. The badge
    /// refresh is registered here, so this must run inside WithSinks for the row release to drop
    /// it.
    /// </summary>
    Button Tile(CdnMenuItem item, double ticketQty, string? categoryId)
    {
        var disabled = TakingScreen.IsDisabled(item, _ui);
        var compact = Look.Density == PosTileDensity.Compact;
        var pad = compact ? 8 : 12;
        var center = Look.TextAlign == PosTileTextAlign.Center;
        var tinted = Look.CategoryTint(categoryId) && !disabled;

        var media = new Grid();
        if (Look.ShowImages)
        {
            var byCategory = Look.ColorMode == PosTileColorMode.Category && !string.IsNullOrEmpty(categoryId);
            var contain = Look.ImageFit == PosImageFit.Contain;
            TileFrameLook frame;
            // Initials or icon placeholders take precedence over category colouring when picking
            // the frame look.
            if (Look.Placeholder is PosTilePlaceholder.Initials or PosTilePlaceholder.Icon)
                frame = new TileFrameLook(Look.RadiusDip, contain, null, true, TakingScreen.PlaceholderArgb(item.Id));
            else if (byCategory)
                frame = new TileFrameLook(Look.RadiusDip, contain, PosTileLook.CategoryArgb(categoryId!, _tileDark), false, PosTileLook.CategoryTextArgb(_tileDark));
            else
                frame = new TileFrameLook(Look.RadiusDip, contain, null, false, TakingScreen.PlaceholderArgb(item.Id));
            var placeholder = Look.Placeholder == PosTilePlaceholder.Icon ? "🍽\uFE0F" : PosTileLook.Initials(item.Name);
            // Photo height is based on the inner width. For example, a 140 tile in compact density
            // (pad 8) uses PhotoHeight(124).
            var photo = TakingPictures.Frame(PhotoUrl(item), null, Look.PhotoHeight(_tileW - 2 * pad), placeholder,
                TakingScreen.PlaceholderArgb(item.Id), 0, frame);
            AutomationProperties.SetAutomationId(photo, "pos-tile-media-" + item.Id);
            AutomationProperties.SetItemStatus(photo, "placeholder=" + PosLookCodes.Code(Look.Placeholder) + " fit=" + PosLookCodes.Code(Look.ImageFit));
            media.Children.Add(photo);
        }

        // Qty badge at top-right.
        var count = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, FontFeatures = GarvoraPosStyles.TabularNumerals };
        Ux.Res<TextBlock>(count, TextBlock.FontFamilyProperty, "Pos.Font.Numeric");
        var badge = new Border { Margin = new Thickness(6), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Child = count };
        badge.Pos("Pos.Badge");
        badge.HorizontalAlignment = HorizontalAlignment.Right;
        Ux.Res<Border>(badge, Layoutable.MinWidthProperty, "Pos.Size.Icon");
        AutomationProperties.SetAutomationId(badge, "pos-tile-badge-" + item.Id);

        // Shows up to two decimals in the current culture, for example 1.5 as "1.5" and 2 as "2".
        // It hides the badge at zero or below.
        void RefreshBadge(double qty)
        {
            count.Text = qty.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
            badge.IsVisible = qty > 0;
        }

        // Sets the starting quantity, then registers for later changes from the ticket.
        RefreshBadge(ticketQty);
        OnQtyChange(item.Id, RefreshBadge);

        var codeVisible = _ui.View.ShowCodeNumpad && !string.IsNullOrWhiteSpace(item.PosCode);
        Control? code = null;
        if (codeVisible)
        {
            var codeText = Toned(Ux.Text(item.PosCode!, "Pos.Text.Caption"), "Pos.TextPrimary");
            var chip = new Border
            {
                Padding = new Thickness(4, 1), Margin = new Thickness(6),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Child = codeText,
            };
            Ux.Res<Border>(chip, Border.BackgroundProperty, "Pos.BgSurface");
            Ux.Res<Border>(chip, Border.BorderBrushProperty, "Pos.Border");
            Ux.Res<Border>(chip, Border.BorderThicknessProperty, "Pos.BorderThickness");
            Ux.Res<Border>(chip, Border.CornerRadiusProperty, "Pos.RadiusSm");
            code = Ux.Group("pos-tile-code-" + item.Id, chip, item.PosCode);
        }

        var name = Ux.Text(item.Name, "Pos.Text.Body", null, bold: true, wrap: true);
        if (!tinted) Toned(name, disabled ? "Pos.DisabledText" : "Pos.TileText");
        name.MaxLines = Look.NameLines;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        if (Look.FontScale != 1) Scale(name, "Pos.FontSize.Body", Look.FontScale);
        var lineHeight = TileNameLineHeight(Look.FontScale);
        name.LineHeight = lineHeight;
        name.Height = lineHeight * Look.NameLines;
        name.TextAlignment = center ? TextAlignment.Center : TextAlignment.Left;
        AutomationProperties.SetAutomationId(name, "pos-tile-name-" + item.Id);

        // Without images, the text gets 28 of left margin when a code chip is shown and 28 of
        // right margin when the cart badge setting is on. This keeps it clear of the corner
        // overlays.
        var text = new StackPanel
        {
            Margin = new Thickness(Look.ShowImages ? 0 : codeVisible ? 28 : 0,
                       Look.ShowImages ? (compact ? 4 : 8) : 0,
                       !Look.ShowImages && Look.ShowCartBadge ? 28 : 0, 0),
            Children = { name },
        };
        if (disabled)
        {
            var reason = DangerText(DisabledLabel(item), "Pos.Text.Caption");
            reason.TextAlignment = name.TextAlignment;
            text.Children.Add(reason);
        }
        if (Look.ShowPrices)
        {
            var price = Ux.Text(Ux.Price(item.Price, _ui.Currency), "Pos.Text.Price");
            if (Look.FontScale != 1) Scale(price, "Pos.FontSize.Price", Look.FontScale);
            if (disabled) Toned(price, "Pos.DisabledText");
            price.TextAlignment = name.TextAlignment;
            price.HorizontalAlignment = center ? HorizontalAlignment.Center : HorizontalAlignment.Left;
            AutomationProperties.SetAutomationId(price, "pos-tile-price-" + item.Id);
            text.Children.Add(price);
        }
        // Runs after the name, reason and price are added, so all of them take the category text
        // colour. The stock badge is added afterwards and keeps its own look.
        if (tinted)
            foreach (var tb in text.Children.OfType<TextBlock>())
                tb.Foreground = Ux.Argb(PosTileLook.CategoryTextArgb(_tileDark));

        var stockBadge = StockBadge(item, name.TextAlignment);
        if (stockBadge is not null) text.Children.Add(stockBadge);

        var content = new StackPanel();
        if (Look.ShowImages)
        {
            media.Children.Add(badge);
            if (code is not null) media.Children.Add(code);
            content.Children.Add(media);
            content.Children.Add(text);
        }
        else
        {
            // Without images, the text fills at least 72 scaled by _tileK, minus padding on both
            // sides, and sits centred with the overlays on top.
            text.MinHeight = 72 * _tileK - 2 * pad;
            text.VerticalAlignment = VerticalAlignment.Center;
            media.Children.Add(text);
            badge.Margin = new Thickness(0);
            media.Children.Add(badge);
            if (code is not null)
            {
                code.Margin = new Thickness(0);
                media.Children.Add(code);
            }
            content.Children.Add(media);
        }

        var btn = new Button { Content = content, Width = _tileW, Margin = new Thickness(Look.Gap / 2) };
        btn.Pos("Pos.Button.Tile");
        btn.MinWidth = _tileW;
        if (compact) btn.Padding = new Thickness(pad);
        if (Look.RadiusDip is { } radius) btn.CornerRadius = new CornerRadius(radius);
        if (Look.Style == PosTileStyle.Raised) Ux.Res<Button>(btn, PosVisual.EffectProperty, "Pos.Effect.RaisedHover");
        if (tinted) btn.Background = Ux.Argb(PosTileLook.CategoryArgb(categoryId!, _tileDark));
        AutomationProperties.SetAutomationId(btn, Ux.Id("pos-tile-" + item.Id));
        AutomationName(btn, item.Name);
        AutomationProperties.SetItemStatus(btn, TileStatus(Look, tinted));
        // Every click goes through TapItem, which decides whether options open.
        btn.Click += (_, _) => TapItem(item);
        if (disabled) DisabledLook(btn);

        WireDishCard(btn, item);
        WireSearchPick(btn, item);
        WireArrange(btn, item);
        return btn;
    }
}
