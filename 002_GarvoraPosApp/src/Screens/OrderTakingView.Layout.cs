using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garvora.Core.Support;
using Garvora.Orders.Hall;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Service.Arrange;
using Garvora.UI.Theme;

namespace Garvora.Pos.App.Screens;

/// <summary>Arrange mode: moving menu tiles and categories, and saving
/// their order.</summary>
public sealed partial class OrderTakingView
{
    // The drop lands locally at once; the save follows after a short pause,
    // so a sweep of moves is one write.

    private void MoveTile(string sourceId, string targetId)
    {
        // Without a location there is nowhere to keep or save the order, so the move is dropped.
        var loc = _ui.Location?.Id;
        if (loc is null) return;
        var next = PosTileOrder.Move(PosTileOrder.OrderedAll(_ui.Categories, TileOrderNow()),
            sourceId, targetId);
        if (next is null) return;        // unknown / same spot: keep the last hold
        _tileLocal = (LocationId: loc, Pinned: next);
        TilePending.Put(loc, next, dirty: true);   // kept for relaunch, and for a save that fails now
        _tileOrderTimer ??= NewTileTimer();
        // Stop then Start restarts the 800 ms wait, so each move pushes the save back. Moves at 0,
        // 500 and 1000 ms give one save at about 1800 ms.
        _tileOrderTimer.Stop();
        _tileOrderTimer.Start();                  // a sweep = one write
    }

    private DispatcherTimer NewTileTimer()
    {
        var t = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(800),
        };
        t.Tick += (_, _) =>
        {
            // Stopping the timer makes it tick once per sweep, not every 800 ms.
            t.Stop();
            // A failed save leaves the order dirty in the pending store:
            // the connectivity subscription (WireTileRetry) re-arms it.
            _ = FlushTileOrderAsync();
        };
        return t;
    }

    /// <summary>Writes the edits held so far, then any that arrived while
    /// it was writing. A failure leaves them held; the tiles already show
    /// the new order.</summary>
    private async Task FlushTileOrderAsync()
    {
        // The snapshot is taken before any await. MoveTile always stores a new list, so a Pinned
        // that differs by reference afterwards means a move arrived during this save.
        var server = _tileLocal;
        // Only one write runs at a time. A flush that comes in during a save returns at once, and
        // the check after the finally block picks up its edits.
        if (server is null || _tileSaving) return;
        if (!Session.Network.IsOnline())
        {
            // The order is not flushed now. It stays dirty from MoveTile, and the connectivity
            // handler flushes it when the device is back online.
            WireTileRetry(retryNow: false);
            Session.ShowFlash(Kp.ArrangeOffline);
            return;
        }
        _tileSaving = true;
        try
        {
            var owner = await Session.Auth.Sessions.CurrentOwnerIdAsync(Session.Life);
            var result = await TileWriter.SaveAsync(
                PosViewSettingsRepository.LocationPath(owner, server.Value.Loc),
                server.Value.Loc, server.Value.Ids, Session.Life);
            switch (result.Kind)
            {
                case TileOrderSaveKind.Written:
                    TilePending.Clear(server.Value.Loc);
                    // Announce the new tile order to the live settings, with
                    // the revision the save produced.
                    Session.SettingsLive.OnMessage("pos.settings.changed",
                        new System.Text.Json.Nodes.JsonObject
                        {
                            ["file"] = "pos-settings",
                            ["locationId"] = server.Value.Loc,
                            ["rev"] = result.Rev,
                            ["sections"] = new System.Text.Json.Nodes.JsonArray("tileOrder"),
                            ["by"] = "other",
                        });
                    break;
                case TileOrderSaveKind.ReadFailed:
                case TileOrderSaveKind.Denied:
                    // Kept on screen and in the local copy, not dirty: the
                    // local copy keeps the new order across a relaunch.
                    TilePending.Put(server.Value.Loc, server.Value.Ids, dirty: false);
                    Session.ShowFlash(Kp.ArrangeLocalOnly);
                    break;
                default:
                    // Covers Offline and every other unsuccessful kind. The order is held as dirty
                    // so that coming back online saves it again.
                    TilePending.Put(server.Value.Loc, server.Value.Ids, dirty: true);
                    WireTileRetry(retryNow: false);
                    Session.ShowFlash(result.Kind == TileOrderSaveKind.Offline
                        ? Kp.ArrangeOffline : Kp.TileOrderSaveError);
                    break;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Session.ShowFlash(Kp.TileOrderSaveError);
        }
        finally
        {
            // This runs on success, failure and cancellation, so a later flush is never blocked.
            _tileSaving = false;
        }
        // Edits that arrived while this one was writing: flush them now,
        // unless the timer is about to.
        if (_tileLocal is { } again && !ReferenceEquals(again.Ids, server.Value.Ids)
            && _tileOrderTimer?.IsEnabled != true)
            _ = FlushTileOrderAsync();
        QueueRender();
    }

    /// <summary>Subscribes once to connectivity: coming back online flushes
    /// a held order the pending store says is due. With
    /// <paramref name="retryNow"/> an online device flushes at once.</summary>
    private void WireTileRetry(bool retryNow)
    {
        if (!_tileNetWired)
        {
            _tileNetWired = true;
            // The handler is added only once, however often a save goes offline, so reconnecting
            // never starts several flushes.
            Session.Network.Online.Changed += online =>
            {
                if (!online) return;
                // Post runs the check on the UI thread, where _tileLocal and the timer are used.
                Dispatcher.UIThread.Post(() =>
                {
                    if (_tileLocal is { } held && TilePending.Retry(held.Loc))
                        _ = FlushTileOrderAsync();
                });
            };
        }
        if (retryNow && Session.Network.IsOnline())
            Dispatcher.UIThread.Post(() => _ = FlushTileOrderAsync(), DispatcherPriority.Background);
    }

    /// <summary>Banner while the arranger is open: the hint, or the picked
    /// tile's name, with the category reset and the Done button.</summary>
    private Control? ArrangeBanner()
    {
        if (!_arrangeOn) return null;
        var pickedId = _arrangePicked;
        var name = pickedId is null ? null
            : _ui.Categories.SelectMany(c => c.Items).FirstOrDefault(i => i.Id == pickedId)?.Name;
        var hint = name is null ? Kp.ArrangeHint
            : Kp.ArrangePicked.Replace("{name}", name, StringComparison.Ordinal);
        var text = Ux.Text("✥ " + hint, "Garvora.Text.Body", null, bold: true);
        Ux.Res(text, TextBlock.ForegroundProperty, "Pos.InfoText");
        text.VerticalAlignment = VerticalAlignment.Center;
        var done = Ux.Button(Kp.Done, Ux.Id("pos-arrange-done"), () => DisarmArrange(), ButtonKind.Primary);
        var hintBanner = new Border
        {
            Child = Ux.Column(0, Ux.Split(text, Ux.Row(CategoryResetButton(), done)),
                CategoryArrangeLine()),
            Margin = new(4, 4, 4, 4),
        };
        hintBanner.Pos("Pos.Banner.Info");   // one rule instead of an inline chrome block
        return Ux.Group("pos-arrange-hint", hintBanner, hint);
    }

    /// <summary>In arrange mode each tile is registered as it is built and
    /// gets tunnel pointer handlers: a left-button drag from one tile onto
    /// another moves it there.</summary>
    private void WireArrange(Button b, CdnMenuItem item)
    {
        if (!_arrangeOn) return;
        // A tile that is rebuilt is registered again for its item.
        _arrangeTiles.AddOrUpdate(b, item.Id);
        if (_arrangePicked == item.Id)
        {
            Ux.Res(b, Border.BorderBrushProperty, "Pos.Accent");
            b.BorderThickness = new(3);
            AutomationProperties.SetItemStatus(b, "picked");
        }
        // Tunnel handlers with handledEventsToo still see presses and releases that the Button
        // marks handled itself.
        b.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            _arrangeDragged = null;                 // a new gesture: trust only THIS pointer's events
            // Only a left-button press starts a drag. Any other press clears _dragFrom, so its
            // release is ignored.
            _dragFrom = e.GetCurrentPoint(b).Properties.IsLeftButtonPressed
                ? (item.Id, e.GetPosition(b))
                : null;
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        b.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            // A release over a tile other than the pressed one is ignored. Only the tile that saw
            // the press acts on it.
            if (_dragFrom is not (var from, var point) || from != item.Id) return;
            _dragFrom = null;
            var d = e.GetPosition(b) - point;
            // The movement must reach 4 px on either axis. A move of (3, 3) counts as a tap, while
            // (5, 0) counts as a drag.
            if (Math.Abs(d.X) < 4 && Math.Abs(d.Y) < 4) return;   // too small to be a drag
            var top = TopLevel.GetTopLevel(b);
            // The release point is converted to top-level coordinates because the drop target is
            // usually a different tile.
            var target = top is null ? null : TileUnder(top, e.GetPosition(top));
            if (target is null) return;
            if (target == item.Id) { _arrangeDragged = item.Id; return; }   // dropped on itself
            _arrangePicked = null;      // the move re-renders; the picked border would lag one render behind
            MoveTile(item.Id, target);
            QueueRender();
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    /// <summary>Walks up the visual tree from the release point to the first
    /// registered tile.</summary>
    private string? TileUnder(TopLevel top, Point at)
    {
        // The hit test returns the innermost visual, such as the tile's text, so the walk goes up
        // to the registered button.
        for (var v = top.InputHitTest(at) as Visual; v is not null; v = v.GetVisualParent())
            if (v is Button b && _arrangeTiles.TryGetValue(b, out var id)) return id;
        return null;
    }

    // ---- category arrange: a shared order and an own order ----

    private PosCategoryOrderLocal CatLocal =>
        _catLocal ??= new PosCategoryOrderLocal(Path.Combine(Session.DataRoot,
            "category-order-local.json"));

    private PosCategoryOrderSync CatSync =>
        _catSync ??= new PosCategoryOrderSync(new PosCategoryOrderWriter(Session.Storage,
            () => Session.Auth.Sessions.Brand.DataBucket, Session.SendCloudFrame), CatLocal);

    /// <summary>Whether a category move is published: the design capability
    /// decides.</summary>
    private bool CatPublishes => _shell.Design.CanDesign();

    /// <summary>The shared edits and the own layer stored for a location,
    /// read once per revision (every change bumps the revision).</summary>
    private (IReadOnlyList<CategoryOrderChange> Point,
        IReadOnlyDictionary<string, IReadOnlyList<string>> Own) CatDisk(string loc)
    {
        // The cache is keyed on the location and _catRev. Every stored move bumps _catRev, so a
        // move is never read back stale.
        if (_catDisk is { } d && d.Loc == loc && d.Rev == _catRev) return (d.Delta, d.Live);
        var shared = CatLocal.Edits(loc);
        var own = CatLocal.Own(loc);
        _catDisk = (loc, _catRev, shared, own);
        // Once per location: shared edits left from an earlier session get
        // a retry.
        if (_catRetryChecked != loc)
        {
            _catRetryChecked = loc;
            if (shared.Count > 0) WireCategoryRetry(retryNow: true);
        }
        return (shared, own);
    }

    /// <summary>The order this screen holds for the location: the point
    /// tree's order (or the held one) with the stored shared edits applied
    /// over it.</summary>
    private IReadOnlyDictionary<string, IReadOnlyList<string>> CatPoint(
        TakingUi ui, string loc)
    {
        var tree = ui.View.CategoryOrder;
        // The held order is dropped when the location changes or the tree brings a different
        // CategoryOrder instance (compared by reference).
        if (_catHeld is { } held && (held.Loc != loc || held.Live != tree))
            _catHeld = null;
        var point = _catHeld?.Held ?? tree;
        // Edits apply in the order they were stored. A Reset wipes everything before it, and later
        // edits build on an empty order.
        foreach (var change in CatDisk(loc).Point)
            point = change.Reset ? PosCategoryOrder.None
                : PosCategoryOrder.SetParent(point, change.Parent, change.Ids);
        return point;
    }

    /// <summary>The place order saved in the design workspace.</summary>
    private static IReadOnlyDictionary<string, IReadOnlyList<string>> CatPlace(TakingUi ui)
        => PosCategoryOrder.Read(ui.View.Workspace.Workspace?.Design?["categoryOrder"]);

    /// <summary>The layers the display orders by: the point order, the place
    /// order and, unless this device publishes, its own layer.</summary>
    private IReadOnlyList<IReadOnlyDictionary<string, IReadOnlyList<string>>>? CatLayers(
        TakingUi ui)
    {
        if (ui.Location?.Id is not { } loc) return null;
        var publish = CatPublishes;
        return PosCategoryOrder.Layers(CatPoint(ui, loc), CatPlace(ui),
            publish ? null : CatDisk(loc).Own, publish);
    }

    /// <summary>The displayed layer set (searches and header caches key
    /// off it so they rebuild when the order changes).</summary>
    private static string LayersKey(
        IReadOnlyList<IReadOnlyDictionary<string, IReadOnlyList<string>>> layers)
        => PosCategoryArrangeRules.Key(layers);

    /// <summary>The menu the picker shows: the tree under the combined
    /// order, or the source as it is when nothing applies. The result is
    /// cached per source instance and layer key.</summary>
    private TakingUi CategoryOrdered(TakingUi ui)
    {
        var layers = CatLayers(ui);
        // With no layer, or no categories, the source is returned unchanged and nothing is cached.
        if (!PosCategoryOrder.AnyLayer(layers) || ui.Categories.Count == 0) return ui;
        var key = LayersKey(layers);
        // A hit needs the same source instance and the same layer key.
        if (_catMemo is { } m && ReferenceEquals(m.Ui, ui) && m.Sig == key) return m.Raw;
        var ordered = PosCategoryArrangeRules.Order(ui, layers);
        _catMemo = (ui, key, ordered);
        return ordered;
    }

    /// <summary>Everything that changes what the tiles show: the picked id
    /// and the order.</summary>
    private string CategoryArrangeKey()
    {
        var layers = CatLayers(_ui);
        // The key is "picked|layers". With no layer the second part is empty, for example "abc|".
        return _catPicked + "|" + (PosCategoryOrder.AnyLayer(layers) ? LayersKey(layers) : "");
    }

    /// <summary>Drops the arrange state and, if asked, flushes a pending
    /// save at once.</summary>
    private void ResetCategoryArrange(bool flush)
    {
        _catPicked = null;
        _catFocus = null;
        _catDragFrom = null;
        _catDragged = null;
        // A running timer means edits are still unsaved. The flush saves them now instead of
        // waiting for the tick.
        if (flush && _catTimer is { IsEnabled: true } t) { t.Stop(); _ = FlushCategoryOrderAsync(); }
    }

    /// <summary>The keyboard moves (Home moves it first among its siblings,
    /// End last; the arrows step one): honoured only while a category is
    /// picked and no text box has focus — a typing caret keeps its own
    /// keys.</summary>
    private static CategoryMoveKind? KeyMove(Key key) => key switch
    {
        Key.Left or Key.Up => CategoryMoveKind.Up,
        Key.Right or Key.Down => CategoryMoveKind.Down,
        Key.Home => CategoryMoveKind.Top,
        Key.End => CategoryMoveKind.Bottom,
        _ => null,
    };

    private bool CategoryArrangeKey(Key key, object? focused)
    {
        // Returning false leaves the key to its normal handling, such as a focused text box or
        // nothing picked.
        if (!_arrangeOn || _catPicked is not { } id || focused is TextBox) return false;
        if (KeyMove(key) is not { } kind) return false;
        _catFocus = id;              // focus stays on the moved category through the re-render
        MoveCategory(id, kind);
        QueueRender();
        return true;
    }

    /// <summary>The area as it reads under a candidate place order (the
    /// Design panel's level list and picked-category parent use this, since
    /// <see cref="CatPlace"/> on the live payload is stale until save);
    /// without one, the displayed order.</summary>
    private Host.TakingMenuArea DesignArea(IReadOnlyDictionary<string, IReadOnlyList<string>>? place = null)
    {
        var ordered = _ui;
        // A candidate place order replaces the saved one here, and the result is not cached in
        // _catMemo.
        if (place is not null && _ui.Location?.Id is { } loc)
        {
            var publish = CatPublishes;
            ordered = PosCategoryArrangeRules.Order(ordered,
                PosCategoryOrder.Layers(CatPoint(ordered, loc), place,
                    publish ? null : CatDisk(loc).Own, publish));
        }
        else ordered = CategoryOrdered(ordered);  // the last displayed order
        return Host.TakingScreen.Compute(ordered, NavMode, _activeCatId, _subtree, _query, SearchIndex());
    }

    /// <summary>One level of the tree under a candidate place order, for the
    /// Design panel. <paramref name="parent"/> is "" for top-level.</summary>
    internal DesignCategoryLevelInfo DesignCategoryLevel(string parent, System.Text.Json.Nodes.JsonNode? placeOrder)
    {
        var place = PosCategoryOrder.Read(placeOrder);
        var area = DesignArea(place);
        // The top level ("") has an empty trail.
        var trail = parent.Length == 0 ? []
            : area.Nav.Trail(area.Tree, parent);
        // The last value tells whether the candidate place order has an entry for this parent.
        return new DesignCategoryLevelInfo(area.Nav.Children(parent), trail, place.ContainsKey(parent));
    }

    internal bool DesignCategoryHasKids(string id) => DesignArea().Nav.Children(id).Count > 0;

    internal string? DesignCategoryParent(string id) => DesignArea().Tree.ParentOrRoot(id);

    /// <summary>Remembers the category whose grip holds keyboard focus, so
    /// the re-render can put focus back on it.</summary>
    private void RememberCategoryFocus()
    {
        if (!_arrangeOn) return;
        // Only grip buttons carry a Tag that starts with GripTag. The category id is the rest of
        // the tag.
        if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is Button { Tag: string tag }
            && tag.StartsWith(GripTag, StringComparison.Ordinal))
            _catFocus = tag[GripTag.Length..];
    }

    private bool UnpickCategory()
    {
        if (!_arrangeOn || _catPicked is null) return false;
        _catPicked = null;
        QueueRender();
        return true;
    }

    private string CategoryName(string id)
        => _area?.Nav.ById.GetValueOrDefault(id)?.Name
            ?? _ui.CategoryNodes.Concat(_ui.Categories).FirstOrDefault(c => c.Id == id)?.Name ?? id;

    /// <summary>
    /// With no area yet, every category is treated as top-level ("").
    /// </summary>
    private string CategoryParent(string id) => _area?.Tree.ParentOrRoot(id) ?? "";

    private IReadOnlyList<string> CategorySiblings(string parent)
        => _area is { } a ? PosCategoryArrangeRules.Siblings(a, parent) : [];

    /// <summary>A tap while a category is picked: tapping the picked one
    /// puts it down, tapping another places the picked one at the position
    /// the rules give among its siblings.</summary>
    private bool CategoryArrangeTap(string id)
    {
        if (!_arrangeOn || _catPicked is not { } picked) return false;
        if (picked == id) { _catPicked = null; QueueRender(); return true; }
        // When PlaceAt gives no position, false is returned, and GripTap then picks up the tapped
        // category instead.
        if (_area is { } a && PosCategoryArrangeRules.PlaceAt(a, picked, id) is { } at)
        {
            _catPicked = null;
            MoveCategory(picked, CategoryMoveKind.Index, at);
            return true;
        }
        return false;
    }

    /// <summary>A grip tap: with nothing picked it picks its category up; a
    /// tap that places nothing picks the tapped category instead.</summary>
    private void GripTap(string id)
    {
        if (_catPicked is null) { _catPicked = id; _catFocus = id; QueueRender(); return; }
        // A tap that places nothing moves the pick to the tapped category.
        if (!CategoryArrangeTap(id)) { _catPicked = id; _catFocus = id; QueueRender(); }
    }

    /// <summary>Stores this device's category move at the current location:
    /// a device that may design publishes it (saved after a short pause),
    /// any other keeps it as its own order. A move that changes nothing
    /// stays silent.</summary>
    private void MoveCategory(string id, CategoryMoveKind kind, int index = 0)
    {
        if (_ui.Location?.Id is not { } loc) return;
        var parent = CategoryParent(id);
        var current = CategorySiblings(parent);
        var next = PosCategoryOrder.Move(current, id, kind, index);
        // A move that changes nothing stores no edit, bumps no revision and writes no log.
        if (next is null || next.SequenceEqual(current)) return;
        var change = CategoryOrderChange.Set(parent, next);
        if (CatPublishes)
        {
            // Publishing: the edit is recorded locally first, so a relaunch
            // still knows this device owes the save; the timer writes it.
            CatLocal.Add(loc, change);
            // This makes CatDisk read the store again.
            _catRev++;
            _catTimer ??= NewCategoryTimer();
            _catTimer.Stop();
            _catTimer.Start();
        }
        else
        {
            CatLocal.SetOwn(loc, change);
            _catRev++;
        }
        // The log records only whether the parent is the root, not category ids or names.
        Session.Log.Info("pos.arrange", $"category move parent={(parent.Length == 0 ? "root" : "sub")} kind={kind} n={next.Count} publish={(CatPublishes ? 1 : 0)}");
        PlaceOwnHint(parent);
        QueueRender();
    }

    private void PlaceOwnHint(string parent)
    {
        // The hint shows only when the place order also sets an order for this parent.
        if (!CatPlace(_ui).ContainsKey(parent)) return;
        Session.ShowFlash(PosAppStrings.DesignModeCoPlaceOwn);
    }
}
