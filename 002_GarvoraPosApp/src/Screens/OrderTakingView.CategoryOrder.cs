using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garvora.Core.Support;
using Garvora.Pos;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Host;
using Garvora.Pos.OrderLifecycle;
using Garvora.UI.Controls;
using Garvora.UI.Theme;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Garvora.Pos.Catalog;
using Garvora.Pos.Service.AdScreen;
using Garvora.Pos.Service.Arrange;

namespace Garvora.Pos.App.Screens;

/// <summary>Order taking UI: browse, cart, payment.</summary>
public sealed partial class OrderTakingView : UserControl
{
    /// <summary>One timer, restarted by every hop and keyboard step, so a burst of
    /// moves flushes as ONE save after the burst settles rather than one per step.</summary>
    private DispatcherTimer NewCategoryTimer()
    {
        // Background priority lets pending input and render work run before the tick. The interval
        // restarts on every Start, so the flush waits 600 ms after the last move.
        var t = new DispatcherTimer(DispatcherPriority.Background)
        { Interval = TimeSpan.FromMilliseconds(600) };
        // Stopping inside the tick makes the timer one-shot, so one settled burst gives exactly
        // one flush.
        t.Tick += (_, _) => { t.Stop(); _ = FlushCategoryOrderAsync(); };
        return t;
    }

    private async Task FlushCategoryOrderAsync()
    {
        // A flush already in flight, no location, or nothing pending on disk ends here. Timer,
        // network and retry triggers can all land together, so this guard keeps them to one save.
        if (_catSaving || _ui.Location?.Id is not { } loc ||
            CatDisk(loc).Point.Count == 0) return;
        // The off-line path never sets _catSaving. It only records Local so the header line can
        // show that the point is kept on the device.
        if (!Session.Network.IsOnline())
        {
            // Off-line the point outlives the next sync tick, so the display never
            // snaps back to the backend's stale layout mid-service.
            _catLast = CategoryOrderSaveKind.Local;
            WireCategoryRetry();
            Session.ShowFlash(PosAppStrings.DesignModeSavedLocal);
            QueueRender();
            return;
        }
        // This is set before the first await so that any trigger arriving during the save returns
        // at the guard. The re-check near the end picks up whatever it skipped.
        _catSaving = true;
        // Capture what is on screen and what it was read from together, so the hold
        // renders the picture you just made.
        var shown = CatPoint(_ui, loc);
        var readAt = _ui.View.CategoryOrder;
        QueueRender();                                  // show "Saving…" in the context line
        CategoryOrderSave save;
        try
        {
            var ownerId = await Session.Auth.Sessions.CurrentOwnerIdAsync(Session.Life);
            save = await CatSync.FlushAsync(
                PosViewSettingsRepository.LocationPath(ownerId, loc), loc, Session.Life);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        { save = new CategoryOrderSave(CategoryOrderSaveKind.Error); }
        finally { _catSaving = false; }

        _catRev++;
        _catLast = save.Kind;
        Session.Log.Info("pos.arrange", $"category save kind={save.Kind}");
        switch (save.Kind)
        {
            case CategoryOrderSaveKind.Done:
                // The hold is kept only for Done and Conflict; the other outcomes leave the
                // previous hold in place.
                _catHeld = (loc, shown, readAt);
                // Announce the new layout through the session's own settings event.
                Session.SettingsLive.OnMessage("pos.settings.changed", new JsonObject
                {
                    ["file"] = "pos-settings",
                    ["locationId"] = loc,
                    ["rev"] = save.Rev,
                    ["sections"] = new JsonArray("categoryOrder", "tileOrder"),
                    ["by"] = "other",
                });
                break;

            case CategoryOrderSaveKind.Conflict:
                // The hold keeps the last picture the user made.
                _catHeld = (loc, shown, readAt);
                break;

            case CategoryOrderSaveKind.NoFile:
                Session.ShowFlash(PosAppStrings.DesignModeSaveNoFile);
                break;

            case CategoryOrderSaveKind.Denied:
                Session.ShowFlash(PosAppStrings.DesignModeSaveDenied);
                break;

            case CategoryOrderSaveKind.Local:
                // Disk accepted, network did not — the flush retries once the
                // connection is back.
                WireCategoryRetry();
                Session.ShowFlash(PosAppStrings.DesignModeSavedLocal);
                break;

            // Error and any other kind end up here and get the retry.
            default:
                WireCategoryRetry();
                Session.ShowFlash(PosAppStrings.DesignModeSaveError);
                break;
        }

        // A save that finished while a newer point was already on disk leaves that
        // point unsaved. Flush again unless the debounce is already running, so the
        // "Not saved yet" line heals itself instead of sticking.
        if (save.Done && CatDisk(loc).Point.Count > 0 &&
            _catTimer is not { IsEnabled: true }) _ = FlushCategoryOrderAsync();
        QueueRender();
    }

    /// <summary>Wires the network back to the category flush, once per session: a save
    /// that failed off-line retries the instant the link returns, and after a refused or
    /// broken write the only other chance was the next rearrangement.</summary>
    private void WireCategoryRetry(bool retryNow = false)
    {
        // The flag keeps the Online.Changed subscription to one per view, however many saves fail.
        if (!_catNetWired)
        {
            _catNetWired = true;
            Session.Network.Online.Changed += online =>
            {
                // Changed may be raised off the UI thread, so the flush is posted to the UI
                // thread, where the _cat fields are read and written.
                if (online)
                    Dispatcher.UIThread.Post(() => { _ = FlushCategoryOrderAsync(); });
            };
        }

        // The immediate retry waits at Background priority behind queued input and rendering.
        if (retryNow && Session.Network.IsOnline())
            Dispatcher.UIThread.Post(
                () => { _ = FlushCategoryOrderAsync(); },
                DispatcherPriority.Background);
    }

    /// <summary>Whether this screen has any category rearrangement to put back.</summary>
    private bool CategoryOwnLayer()
    {
        if (_ui.Location?.Id is not { } loc) return false;
        // A publishing screen counts its point and tile order. Any other screen looks only at the
        // second list of the on-disk entry.
        return CatPublishes
            ? CatPoint(_ui, loc).Count > 0 || TileOrderNow().Count > 0
            : CatDisk(loc).Item2.Count > 0;
    }

    /// <summary>Clears the category layout of the current screen, after a confirmation.</summary>
    private async Task ResetCategoryOrderAsync()
    {
        if (_ui.Location?.Id is not { } loc) return;
        // This is read before the dialog's await, so the branch taken always matches the question
        // the user confirmed.
        var publish = CatPublishes;
        try
        {
            if (!await GarvoraDialogs.ShowAsync(this, new GarvoraDialog
            {
                Title = PosAppStrings.DesignModeCoResetMenu,
                Content = new TextBlock
                {
                    Text = publish ? PosAppStrings.DesignModeCoResetAskPublish : PosAppStrings.DesignModeCoResetAskDevice,
                    TextWrapping = TextWrapping.Wrap, MaxWidth = 460,
                },
                PrimaryText = PosAppStrings.DesignModeCoResetYes,
                SecondaryText = PosAppStrings.DesignModeCancel,
                PrimaryTestId = Ux.Id("pos-catorder-reset-confirm"),
                SecondaryTestId = Ux.Id("pos-catorder-reset-cancel"),
            }.TestId("pos-catorder-reset-dialog"))) return;
        }
        catch (InvalidOperationException) { return; }    // a second reset is already open
        if (_ui.Location?.Id != loc) return;             // answered after leaving the screen
        _catPicked = null;

        if (publish)
        {
            // The tile debounce stops before the pending tiles are cleared. A tick after this
            // would otherwise write back the order that was just removed.
            _tileOrderTimer?.Stop();
            TilePending.Clear(loc);
            _tileLocal = (loc, Array.Empty<string>());
            CatLocal.Add(loc, CategoryOrderChange.ResetAll(publish: true));
            _catRev++;
            // The reset is flushed right away below, so a still-running debounce would only start
            // a second save.
            _catTimer?.Stop();
            Session.Log.Info("pos.arrange", "category reset publish=1");
            QueueRender();
            await FlushCategoryOrderAsync();
        }
        else
        {
            CatLocal.SetOwn(loc, CategoryOrderChange.ResetAll(publish: true));
            _catRev++;
            Session.Log.Info("pos.arrange", "category reset publish=0");
            QueueRender();
        }
    }

    /// <summary>The left header's arrangement status: which destination this screen has,
    /// what IS picked, and the outcome of the last save attempt.</summary>
    private Control CategoryArrangeLine()
    {
        var publish = CatPublishes;
        var loc = _ui.Location?.Id;
        var place = _catPicked is { } sid ? PosAppStrings.DesignModeCoPicked(CategoryName(sid))
            : publish ? PosAppStrings.DesignModeCoHintPublish : PosAppStrings.DesignModeCoHintDevice;
        // While a publishing screen still has an unsaved point: kept off-line, refused
        // by the backend, or broken.
        var saveStatus = _catSaving ? PosAppStrings.DesignModeCoSaving
            : publish && loc is not null && CatDisk(loc).Point.Count > 0 ? _catLast switch
            {
                CategoryOrderSaveKind.Local => PosAppStrings.DesignModeSavedLocal,
                CategoryOrderSaveKind.NoFile => PosAppStrings.DesignModeSaveNoFile,
                CategoryOrderSaveKind.Denied => PosAppStrings.DesignModeSaveDenied,
                CategoryOrderSaveKind.Error => PosAppStrings.DesignModeSaveError,
                _ => null,
            } : null;
        var full = $"✥ {PosAppStrings.DesignModeCoEntry}: {place}" +
                   (saveStatus is null ? "" : " · " + saveStatus);
        var txt = Ux.Caption(full);
        txt.Res<TextBlock>(TextBlock.ForegroundProperty, "Pos.InfoText");
        txt.TextWrapping = TextWrapping.NoWrap;           // toolbar line, not prose
        txt.TextTrimming = TextTrimming.CharacterEllipsis;
        // Trimming loses exactly the words that matter, so the FULL line is the tooltip.
        ToolTip.SetTip(txt, full);
        txt.Margin = new Thickness(0, 2, 0, 0);
        return Ux.Group("pos-arrange-category-hint", txt, place);
    }

    /// <summary>The reset button of the arrangement line; enabled only while the current
    /// screen has a layer of its own to put back and no save is running.</summary>
    private Button CategoryResetButton()
    {
        var loc = _ui.Location?.Id;
        // "Own" means this screen has a point or a place of its own. A device screen holding one
        // gets the other label.
        var own = loc is not null && (CatPoint(_ui, loc).Count > 0 || CatPlace(_ui).Count > 0);
        var b = Ux.Button("↺ " + (!CatPublishes && own ? PosAppStrings.DesignModeCsAsPoint : PosAppStrings.DesignModeCoResetMenu),
            Ux.Id("pos-catorder-reset"),
            () => _ = ResetCategoryOrderAsync(),
            ButtonKind.Normal, enabled: !_catSaving && CategoryOwnLayer());
        b.Res<Button>(Layoutable.MinHeightProperty, "Pos.Size.Target");
        b.Margin = new Thickness(8, 0, 8, 0);
        return b;
    }

    /// <summary>The compact move control for a category: a quiet ✥ that picks it on a
    /// tap, moves it by one with the arrow keys, and can be dragged onto a sibling.
    /// Returns null when there is nowhere to move to.</summary>
    private Button? CategoryGrip(string id, string name)
    {
        // With fewer than two siblings there is nowhere to move, so no grip is drawn.
        if (!_arrangeOn || CategorySiblings(CategoryParent(id)).Count < 2) return null;
        var picked = _catPicked == id;
        var g = new Button
        {
            Content = "✥",
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 2, 6),
            Focusable = true,
            Tag = GripTag + id,
        };
        g.Pos("Pos.Button.Quiet");
        g.Res<Button>(Layoutable.MinWidthProperty, "Pos.Size.Target");
        g.Res<Button>(Layoutable.MinHeightProperty, "Pos.Size.Chip");
        g.Res<Button>(TemplatedControl.FontSizeProperty, "Pos.FontSize.Body");
        g.Res<Button>(TemplatedControl.ForegroundProperty, picked ? "Pos.AccentText" : "Pos.TextSecondary");
        g.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        g.VerticalContentAlignment = VerticalAlignment.Center;
        if (picked)
        {
            g.Res<Button>(TemplatedControl.BorderBrushProperty, "Pos.Accent");
            g.BorderThickness = new Thickness(3);
            AutomationProperties.SetItemStatus(g, "picked");
        }
        AutomationProperties.SetAutomationId(g, Ux.Id("pos-category-grip-" + id));
        AutomationProperties.SetName(g, PosAppStrings.DesignModeActPlace + ": " + name);
        ToolTip.SetTip(g, PosAppStrings.DesignModeActPlace + ": " + name);
        g.Click += (_, e) =>
        {
            e.Handled = true;
            if (_catDragged == id) { _catDragged = null; return; }   // the drop already moved it
            GripTap(id);
        };
        g.AddHandler(KeyDownEvent, (_, e) =>
        {
            // Only unmodified keys that KeyMove maps are taken. Tab and other keys pass through.
            // Tunnel routing sees the arrows before the button handles them itself.
            if (e.KeyModifiers != KeyModifiers.None || KeyMove(e.Key) is not { } kind) return;
            e.Handled = true;
            _catPicked = id;                            // the arrow VERB picks too
            _catFocus = id;                             // button rebuilt: follow it
            MoveCategory(id, kind);
            QueueRender();
        }, RoutingStrategies.Tunnel, false);
        // QueueRender rebuilds the grip, so focus is handed to the new instance once it is
        // attached. Focus is re-checked when the post runs because another grip may have claimed
        // it meanwhile. Focusing with the Tab method keeps keyboard focus visuals on.
        if (_catFocus == id) g.AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            if (_catFocus != id || !g.IsEffectivelyVisible) return;
            _catFocus = null;
            g.Focus(NavigationMethod.Tab);
        }, DispatcherPriority.Input);
        WireCategoryDrag(g, id);
        WireCategoryDrop(g, id);
        return g;
    }

    /// <summary>Drags a category onto the sibling it is dropped on. A plain click stays a
    /// category pick: Pressed only arms a pending drag and Released only acts when that
    /// pending drag of this source survived, so every press/release pair is self-cancelling.</summary>
    private void WireCategoryDrag(Button b, string id)
    {
        EventHandler<PointerPressedEventArgs> pressed = (_, e) =>
        {
            _catDragged = null;                         // a fresh press supersedes last gesture's result
            // Presses other than the left button disarm any pending drag.
            if (e.GetCurrentPoint(b).Properties.IsLeftButtonPressed == false) { _catDragFrom = null; return; }
            _catDragFrom = (id, e.GetPosition(b));
            // The press is also the pan/scroll gesture's; claiming it is what stops the
            // page scrolling underneath a pick that turned into a slow drag.
            e.PreventGestureRecognition();
        };
        EventHandler<PointerReleasedEventArgs> released = (_, e) =>
        {
            // Only a release that follows this grip's own press acts. The pending state is cleared
            // before any other return, so it never carries into the next gesture.
            if (_catDragFrom is not { Item1: var from } pending || from != id) return;
            _catDragFrom = null;
            var moved = e.GetPosition(b) - pending.Item2;
            // The release is compared in grip coordinates. Moving 3 px right and 2 px down stays a
            // click, and the Click handler then picks. Moving 4 px on either axis is a drag.
            if (Math.Abs(moved.X) < 4 && Math.Abs(moved.Y) < 4) return;   // a click, not a drag

            var input = e.Pointer.Type == PointerType.Mouse ? "mouse" : "touch";
            var top = TopLevel.GetTopLevel(b);
            // The hit test runs in window coordinates from the release point, because the release
            // is delivered to the grip that was pressed, not to the control under the pointer.
            var dest = top is null ? null : CategoryUnder(top, e.GetPosition(top));
            Session.Log.Info("pos.arrange", $"category drag input={input} dropped={(dest is not null && dest != id ? 1 : 0)}");
            if (dest is null) return;
            if (dest == id) { _catDragged = id; return; }  // dropped on itself: swallow the click that follows
            DropCategory(id, dest);
        };
        EventHandler<PointerCaptureLostEventArgs> lost = (_, _) =>
        { if (_catDragFrom is { Item1: var from } && from == id) _catDragFrom = null; };
        // handledEventsToo lets these run even when the button or another handler has already
        // marked the pointer event handled.
        b.AddHandler(InputElement.PointerPressedEvent, pressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        b.AddHandler(InputElement.PointerReleasedEvent, released, RoutingStrategies.Tunnel, handledEventsToo: true);
        b.AddHandler(InputElement.PointerCaptureLostEvent, lost, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
    }

    /// <summary>Completes a drag on the sibling <paramref name="target"/>.</summary>
    private void DropCategory(string source, string target)
    {
        // When the rules give no place for this pair, nothing moves and the pick stays.
        if (_area is not { } area || PosCategoryArrangeRules.PlaceAt(area, source, target) is not { } place) return;
        _catPicked = null;                                 // the drag WAS the pick
        MoveCategory(source, CategoryMoveKind.Place, place);
    }

    /// <summary>Registers a control as the drop target of a category. No-op outside
    /// arrange mode.</summary>
    private void WireCategoryDrop(Control target, string id)
    {
        if (_arrangeOn) _catTargets.AddOrUpdate(target, id);
    }

    /// <summary>The category whose drop target holds <paramref name="at"/> (a window-local
    /// point), or null.</summary>
    private string? CategoryUnder(TopLevel top, Point at)
    {
        // The walk goes from the innermost hit visual up to the root, so a drop on any child of a
        // chip resolves to that chip's category. The nearest registered ancestor wins.
        for (var hit = top.InputHitTest(at) as Avalonia.Visual; hit is not null; hit = hit.GetVisualParent())
            if (hit is Control c && _catTargets.TryGetValue(c, out var id)) return id;
        return null;
    }

    /// <summary>Adds a category chip — with its ✥ move control in arrange mode — to a
    /// row, and treats the chip body as a drop target for dragged categories.</summary>
    private void AddCategoryChip(Panel row, string id, string name, ToggleButton chip)
    {
        if (_arrangeOn)
        {
            if (CategoryGrip(id, name) is { } grip) row.Children.Add(grip);
            WireCategoryDrop(chip, id);
            if (_catPicked == id)
            {
                chip.Res<ToggleButton>(TemplatedControl.BorderBrushProperty, "Pos.Accent");
                chip.BorderThickness = new Thickness(3);
            }
        }

        row.Children.Add(chip);
    }

    private static string Clock(DateTimeOffset at)
    {
        var local = at.ToLocalTime();
        // Times from today show short, such as "14:05". Other days add the date, both in the
        // current culture.
        return local.Date == DateTime.Today
            ? local.ToString("t", CultureInfo.CurrentCulture)
            : local.ToString("g", CultureInfo.CurrentCulture);
    }

    /// <summary>Asks scope, duration and reason for pausing ad screens; null when cancelled.</summary>
    private async Task<JsonObject?> AskAdPauseAsync(AdScreenTexts t, AdMonitorView? monitor, int monitors)
    {
        // No monitor means the pause covers the whole location.
        var form = new AdPauseForm
        {
            monitor = monitor,
            monitors = monitors,
            t = t,
            all = monitor is null,
            duration = default,
            reason = null,
            scope = new ContentControl { IsTabStop = false, Focusable = false },
            dur = new ContentControl { IsTabStop = false, Focusable = false },
            why = new ContentControl { IsTabStop = false, Focusable = false },
        };
        form.Build();
        var hint = Ux.Caption(form.t.PauseHint);
        hint.TextWrapping = TextWrapping.Wrap;
        var body = Ux.Column(8, hint);
        // The scope picker appears only when one monitor was chosen and the location has others it
        // could extend to.
        if (form.monitor is not null && form.monitors > 1)
            body.Children.Add(Ux.Labeled(form.t.Scope, form.scope));
        body.Children.Add(Ux.Labeled(form.t.Duration, form.dur));
        body.Children.Add(Ux.Labeled(form.t.Reason, form.why));
        if (!await GarvoraDialogs.ShowAsync(this, new GarvoraDialog
        {
            Title = (form.monitor?.Name ?? form.t.LocationLabel) + " · " + form.t.Pause,
            Content = body,
            PrimaryText = form.t.PauseConfirm,
            SecondaryText = form.t.Cancel,
            PrimaryTestId = Ux.Id("pos-ad-screen-pause-confirm"),
            SecondaryTestId = Ux.Id("pos-ad-screen-pause-cancel"),
        }.TestId("pos-ad-screen-pause-dialog"))) return null;
        // The end time is taken after confirmation, so a 30-minute pause runs 30 minutes from the
        // confirm, not from when the dialog opened.
        var until = AdScreenLogic.UntilFor(form.duration, DateTimeOffset.Now);
        // By now form.all and form.monitor reflect the pickers, not the values set at
        // construction.
        return form.all
            ? AdScreenLogic.PauseLocationOp(until, form.reason)
            : AdScreenLogic.PauseOp(form.monitor!.Id, until, form.reason);
    }

    /// <summary>State of the pause prompt, filled in by its pickers.</summary>
    private sealed partial class AdPauseForm
    {
        public AdScreenTexts t = null!;
        public AdMonitorView? monitor;
        public int monitors;
        public bool all;
        public AdDuration duration;
        public string? reason;
        public ContentControl scope = null!;
        public ContentControl dur = null!;
        public ContentControl why = null!;
    }
}
