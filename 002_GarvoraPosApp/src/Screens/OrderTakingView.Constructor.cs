/*
 * Builds and wires the order-taking screen. The constructor creates the search box, the
 * order-notes box and three timers, then nests the menu pane, the ticket pane, the header and a
 * divider into one root DockPanel. Loaded subscribes to session, shell, theme and controller
 * events and hooks keys, typed text and scans unless a design preview is active; Unloaded undoes
 * these subscriptions. Most events end in QueueRender, which merges bursts into one Render on the
 * UI dispatcher. Render takes the controller's current TakingUi (or a design sample of it), and
 * ApplyWidth picks a layout from the geometry prefs and the view's bounds.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Orders.Hall;
using Garvora.Orders.State;
using Garvora.Orders.Taking;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Scan;
using Garvora.Pos.Taking;
using Garvora.Scan;
using Garvora.Sync;
using Garvora.UI.Theme;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    public OrderTakingView(PosShell shell, PosTaking taking)
    {
        _shell = shell;
        _taking = taking;
        _search = Ux.Input(Ux.Id("pos-search"), PosAppStrings.PosSearch, "", false, false, 120);
        _search.MinWidth = 240;
        // Typing does not filter directly; OnSearchInput runs first, and the query is applied
        // later when _searchTimer fires.
        _search.TextChanged += (_, _) => OnSearchInput();
        // Each tick refreshes the price date, but only menus with schedules are redrawn. A till
        // without schedules is not redrawn per tick. The timer runs between Loaded and Unloaded.
        _scheduleTimer.Tick += (_, _) =>
        {
            Ctl.RefreshPriceDate();
            if (TakingScreen.HasMenuSchedules(_ui)) QueueRender();
        };
        _searchTimer.Tick += (_, _) =>
        {
            // Stopping first makes the timer one-shot, and the query uses the text as it is at
            // that moment, with null taken as empty.
            _searchTimer.Stop();
            ApplyQuery(_search.Text ?? "");
        };

        _orderNotes = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 56,
            MaxHeight = 120,
            Padding = new Thickness(8, 6, 8, 6),
            MaxLength = 500,
        };
        ScrollViewer.SetVerticalScrollBarVisibility(_orderNotes, ScrollBarVisibility.Auto);
        _orderNotes.Pos("Pos.TextBox");
        _orderNotes.VerticalContentAlignment = VerticalAlignment.Top;
        AutomationProperties.SetAutomationId(_orderNotes, "pos-order-notes");
        AutomationProperties.SetName(_orderNotes, PosAppStrings.PosTakingOrderNotesLabel);
        _orderNotes.TextChanged += (_, _) =>
        {
            // While _syncingNotes is set, text written into the box is not echoed back to the
            // controller as an operator edit.
            if (_syncingNotes) return;
            var text = _orderNotes.Text ?? "";
            // A cleared box sends null rather than an empty string, so the order ends up with no
            // notes.
            Ctl.SetOrderNotes(text.Length > 0 ? text : null);
        };
        _undoTimer.Tick += (_, _) =>
        {
            // The undo timer is also one-shot: when it expires the pending undo is dropped and the
            // ticket is redrawn without it.
            _undoTimer.Stop();
            _undo = null;
            RenderTicket();
        };

        // DockPanel gives edges to children in the order they are added. So the bar takes the
        // bottom first, the top area the top, the numpad sits above the bar, and _menu, added
        // last, fills the rest.
        var left = _menuPane;
        DockPanel.SetDock(_bar, Dock.Bottom);
        left.Children.Add(_bar);
        var topScroll = new ScrollViewer
        {
            Content = _top,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
            IsTabStop = false,
        };
        DockPanel.SetDock(topScroll, Dock.Top);
        left.Children.Add(topScroll);
        DockPanel.SetDock(_menuNumpad, Dock.Bottom);
        left.Children.Add(_menuNumpad);
        left.Children.Add(_menu);
        _menu.SizeChanged += (_, e) =>
        {
            // Only a width change matters here; height changes of the menu are ignored.
            if (e.WidthChanged) OnMenuWidth();
        };
        left.SizeChanged += (_, e) => OnLeftPaneSize(left, topScroll, e);
        _bar.SizeChanged += (_, e) => OnBarSize(left, topScroll, e);

        // Only the left edge gets a border line, separating the ticket from the menu pane.
        _sideBorder = new Border { BorderThickness = new Thickness(1, 0, 0, 0), Child = _side };
        _sideBorder.SizeChanged += (_, _) => CheckRowsFit();
        AutomationProperties.SetAutomationId(_sideBorder, "pos-ticket-pane");
        Ux.Res(_sideBorder, Border.BorderBrushProperty, "Pos.Border");
        Ux.Res(_sideBorder, Border.BackgroundProperty, "Pos.BgPanel");
        Ux.Res(left, Panel.BackgroundProperty, "Pos.BgPanel");

        var body = _body;
        body.Children.Add(left);
        body.Children.Add(_sideBorder);

        // The header and divider dock top in that order, and the body fills the remaining space.
        var root = new DockPanel();
        DockPanel.SetDock(_head, Dock.Top);
        root.Children.Add(_head);
        var headLine = Ux.Divider();
        _headLine = headLine;
        headLine.Margin = new Thickness(0);
        DockPanel.SetDock(headLine, Dock.Top);
        root.Children.Add(headLine);
        root.Children.Add(body);
        Ux.Res(root, Panel.BackgroundProperty, "Pos.BgApp");
        Content = root;

        // These dialog views are attached once per constructed screen, not on each Loaded.
        VoidAskView.Attach(shell, taking);
        AgeCheckView.Attach(shell, taking);
        SerialCaptureView.Attach(shell, taking);
        WeighView.Attach(shell, taking);
        MoveLinesView.Attach(shell, taking.MoveLines);
        BillMergeAskView.Attach(shell, taking);

        Focusable = true;
        // The view can take keyboard focus on load, without a focus rectangle drawn around the
        // whole screen.
        FocusAdorner = null;

        SizeChanged += (_, e) =>
        {
            // The header is redrawn only when the shell's merged-head state differs from what was
            // last drawn.
            if (HeadMergedNow != _shell.HeadMerged) RenderHead();
            FitBarExtras();
            if (e.HeightChanged && !_wide && _ui.View.Screen.Pad is not null)
            {
                double was = e.PreviousSize.Height;
                // A re-render is queued only when the height crosses 480. For example, 500→470
                // gives false≠true, so it renders, while 470→460 gives true=true and does not. A
                // previous height of 0 counts as tall, so a first layout at 400 renders.
                if ((was > 0 && was < 480) != e.NewSize.Height < 480) QueueRender();
            }
            ApplyWidth();
            CheckRowsFit();
            if (e.WidthChanged) OnPadWidth();
        };

        Loaded += (_, _) =>
        {
            // If the screen size changed while unloaded, view settings are reapplied before
            // anything is drawn.
            if (Session.RefreshScreenSize()) Ctl.ReapplyViewSettings(null);
            _scheduleTimer.Start();
            // Handlers are method groups so the matching -= in Unloaded removes the same
            // delegates. The generic OnCommandInputs<T> instantiations are repeated identically
            // there.
            Ctl.Taking.Changed += OnTaking;
            Session.Network.Online.Changed += OnOnline;
            Session.SyncStatus.Changed += OnSync;
            Session.Lan.Source.Changed += OnFeedSource;
            _shell.ViewSettingsChanged += OnViewSettings;
            _shell.Models.Shift.State.Changed += OnCommandInputs<CashShiftUiState>;
            Session.Operator.Changed += OnCommandInputs<OperatorUiState>;
            Session.Operator.Changed += OnForeignInputs;
            Session.Monitor.OrdersChanged += OnCommandInputs<OrdersUi>;
            _shell.Models.TipAfter.State.Changed += OnCommandInputs<TipAfterUiState>;
            Session.Monitor.OrdersChanged += OnStaleInputs;
            GarvoraTheme.Changed += OnUiTheme;
            if (!DesignActive)
            {
                // Tunnel routing on the shell lets the screen see keys before the focused child
                // does. The extra true on TextInput also delivers text that a child already
                // handled.
                _shell.AddHandler(InputElement.KeyDownEvent, OnKey, RoutingStrategies.Tunnel);
                _shell.AddHandler(InputElement.TextInputEvent, OnTyped, RoutingStrategies.Tunnel, true);
                _taking.AttachScans(OnScanResult, KeypadMacro);
            }
            Ctl.ComboAddRequested += OnComboAddRequested;
            AttachNumpad();
            ApplyWidth();
            Render();
            // Focus is taken only when no sheet is open, so an open sheet keeps its own focus.
            if (!_shell.HasSheets) Focus();
        };

        Unloaded += (_, _) =>
        {
            // A header merged into the shell is handed back so the shell does not keep this
            // screen's content after it leaves.
            if (_shell.HeadMerged) _shell.MergeHead(null);
            _scheduleTimer.Stop();
            Ctl.Taking.Changed -= OnTaking;
            Session.Network.Online.Changed -= OnOnline;
            Session.SyncStatus.Changed -= OnSync;
            Session.Lan.Source.Changed -= OnFeedSource;
            _shell.ViewSettingsChanged -= OnViewSettings;
            _shell.Models.Shift.State.Changed -= OnCommandInputs<CashShiftUiState>;
            Session.Operator.Changed -= OnCommandInputs<OperatorUiState>;
            Session.Operator.Changed -= OnForeignInputs;
            Session.Monitor.OrdersChanged -= OnCommandInputs<OrdersUi>;
            _shell.Models.TipAfter.State.Changed -= OnCommandInputs<TipAfterUiState>;
            Session.Monitor.OrdersChanged -= OnStaleInputs;
            Ctl.ComboAddRequested -= OnComboAddRequested;
            DetachNumpad();
            GarvoraTheme.Changed -= OnUiTheme;
            _shell.RemoveHandler(InputElement.KeyDownEvent, OnKey);
            _shell.RemoveHandler(InputElement.TextInputEvent, OnTyped);
            _taking.DetachScans();
        };
    }

    /// <summary>
    /// Ctl.Taking.Value is the current order state read by Render and ApplyWidth.
    /// </summary>
    private PosOrderController Ctl => _taking.Controller;

    private PosSession Session => _shell.Session;

    private TakingScreenOptions O => _taking.Options;

    private PosLayout Layout => Session.Prefs.Layout;

    // A ticket started at a table (hall plan, timeline, waitlist) is a table ticket whatever the till's mode.
    private PosServiceMode ServiceMode => _ui.Table is not null ? PosServiceMode.Table : Session.Prefs.ServiceMode;

    private PosCategoryNavMode NavMode => Session.Prefs.CategoryNav;

    private void OnTaking(TakingUi ui)
    {
        // The armed quantity is applied at once; the visual update waits for the queued render.
        ApplyArmedQty(ui);
        QueueRender();
    }

    /// <summary>Either size changes the room beside the bar, so both refit the top area (TopScrollFit).</summary>
    private void OnLeftPaneSize(DockPanel left, ScrollViewer topScroll, SizeChangedEventArgs e) =>
        new TopScrollFit { left = left, topScroll = topScroll, view = this }.Fit();

    /// <summary>
    /// The bar's height changes the room left for the top area, so it shares the pane refit.
    /// </summary>
    private void OnBarSize(DockPanel left, ScrollViewer topScroll, SizeChangedEventArgs e) =>
        OnLeftPaneSize(left, topScroll, e);

    /// <summary>
    /// These handlers ignore their payload; Render reads current state itself.
    /// </summary>
    private void OnOnline(bool online) => QueueRender();

    private void OnSync(SyncStatus status) => QueueRender();

    private void OnFeedSource(LanFeedSource source) => QueueRender();

    private void OnViewSettings()
    {
        // Clearing _menuKey keeps RenderMenu from matching against the key built under the old
        // settings.
        _menuKey = null;
        QueueRender();
    }

    private void QueueRender()
    {
        // _renderQueued collapses many events into one posted Render. It is cleared before Render
        // runs, so changes made during a render queue a fresh pass.
        if (_renderQueued) return;
        _renderQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            _renderQueued = false;
            Render();
        }, DispatcherPriority.Render);
    }

    private void Render()
    {
        // The state snapshot _ui is taken after SyncChoice. A design view transforms the live
        // state into a sample rather than replacing it.
        SyncChoice();
        _ui = _designView is { } design ? design(Ctl.Taking.Value) : Ctl.Taking.Value;
        ApplyWidth();
        ApplyScreenStyle();
        RenderHead();
        RenderTop();
        RenderMenu();
        RenderTicket();
        SyncItemOptions();
    }

    internal bool DesignActive => _designView != null;

    internal void SetDesignView(Func<TakingUi, TakingUi>? sample)
    {
        bool wasActive = _designView != null;
        _designView = sample;
        // Handlers are swapped only when preview mode flips while loaded; when unloaded, Loaded
        // checks DesignActive instead. Removing first keeps them from being added twice.
        if (wasActive != (sample != null) && IsLoaded)
        {
            _shell.RemoveHandler(InputElement.KeyDownEvent, OnKey);
            _shell.RemoveHandler(InputElement.TextInputEvent, OnTyped);
            if (sample != null)
            {
                // Entering preview closes the ticket sheet and stops scans, so input cannot change
                // the real order.
                CloseTicketSheet();
                _taking.DetachScans();
            }
            else
            {
                _shell.AddHandler(InputElement.KeyDownEvent, OnKey, RoutingStrategies.Tunnel);
                _shell.AddHandler(InputElement.TextInputEvent, OnTyped, RoutingStrategies.Tunnel, true);
                _taking.AttachScans(OnScanResult, KeypadMacro);
            }
        }
        QueueRender();
    }

    internal void RefreshDesign() => QueueRender();

    internal void SaveBillForDesign(Action then)
    {
        // The task is discarded; SaveBillThenAsync runs `then` itself after the save.
        _ = SaveBillThenAsync(then);
    }

    private void ApplyWidth()
    {
        var view = WithDesignGeometry(Ctl.Taking.Value.View);
        _ = view.TileLook;
        var geometry = Session.Prefs.TakingGeometry(view.Geometry);
        PosTakingLayouts.TokenScale(geometry.UiScale);
        // The layout depends on the preferred geometry, its UI scale and the current Bounds; an
        // equal layout means nothing to do.
        var lay = TakingLayoutFor(geometry, Bounds.Width, Bounds.Height);
        if (lay == _lay) return;
        // The ticket counts as moved on the first call, or when its placement or side differs;
        // otherwise only width and status update.
        bool moved = _lay is null || _lay.Placement != lay.Placement || _lay.TicketSide != lay.TicketSide;
        _lay = lay;
        if (!moved)
        {
            if (_ticketColumn is { } column) column.Width = new GridLength(lay.TicketWidth);
            TicketStatus(lay);
            // Without a move, the ticket is redrawn only when its geometry key changed.
            if (GeomKeyChanged(lay)) RenderTicket();
            return;
        }
        PlaceTicket(lay);
        _wide = lay.TicketInline;
        _sideBorder.IsVisible = _wide;
        // Once the ticket is shown inline, the sheet copy of it is closed.
        if (_wide && _ticketSheet is { } sheet) _shell.Close(sheet);
        // The fit cache is reset because it belongs to the previous placement.
        _scrFit = null;
        RenderTicket();
    }

    /// <summary>
    /// True only for an inline ticket not placed below the menu.
    /// </summary>
    private bool TicketBeside => _wide && _lay?.Placement != PosTicketPlacement.Below;

    private void OpenCommandsSheet(
        string barZone, string zone, IReadOnlyList<string> overflow)
    {
        if (_ticketSheet is { } open) _shell.Close(open);
        // Ordinal set of the bar commands that did not fit on the bar.
        var gone = overflow.ToHashSet(StringComparer.Ordinal);
        _shell.Open(
            new PosCommandsSheet(
                _shell,
                () =>
                {
                    var cx = CommandContext();
                    var pool = new List<PosCommandState>();
                    // The sheet lists the bar's overflowed commands first, then every command of
                    // the zone. The list is rebuilt from a fresh context each time the sheet calls
                    // this function.
                    pool.AddRange(CommandsIn(barZone, cx).Where(c => gone.Contains(c.Id)));
                    pool.AddRange(CommandsIn(zone, cx));
                    return pool.ToList();
                },
                CommandLabel, CommandTestId, RunCommand,
                zone == "menuMore" ? "pos-cmd-menu-more-sheet" : "pos-cmd-ticket-more-sheet",
                BillPrintTo(barZone, zone), CommandWhy,
                Session.ShowFlash,
                (id, b, close) =>
                {
                    ApplySheetFace(id, b, zone);
                    WirePrintDocsHold(b, id, close);
                }),
            "pos-commands-" + zone, SheetPlacement.Right, 380);
    }

    /// <summary>«Счёт на принтер»: the precheck rides into the commands panel
    /// as a companion row. It is enabled exactly when the catalog enables the
    /// precheck in one of the two zones.</summary>
    private PosCommandCompanion? BillPrintTo(string barZone, string moreZone)
    {
        // Both zones are searched, bar first, and the first command with id "precheck" decides
        // whether the row appears and whether it is enabled.
        var cx = CommandContext();
        // The entry that CARRIES the print — the precheck of whichever zone holds it.
        var entry = PosScreenCommands.Zone(Scr, barZone, cx)
            .Concat(PosScreenCommands.Zone(Scr, moreZone, cx))
            .FirstOrDefault(c => c.Id == "precheck");
        // Without a precheck in either zone there is no companion row.
        if (entry is null) return null;
        return new PosCommandCompanion(
            "precheck", "🖨 " + Garvora.Orders.Bill.PosPrintRoutingTexts.For(Session.Locale).PrecheckTo,
            Ux.Id("bill-print-to"), entry.Enabled,
            () =>
            {
                // When the bill still needs saving, save first, then print the saved check.
                var save = PosBillAutoSave.Needs("precheck", CommandContext());
                BillStep("«Счёт на принтер…»: касание" +
                    (save ? " — сначала сохраняю счёт" : ""));
                // The save runs first and the print is chained as its continuation; both tasks go
                // through Observe under separate tags.
                if (save) Observe(SaveBillThenAsync(
                    () => Observe(PrintTableBillAsync(pick: true), "bill-print-to")),
                    "bill-autosave");
                else { CloseTicketSheet(); Observe(PrintTableBillAsync(pick: true), "bill-print-to"); }
            },
            CommandWhy(entry));
    }


    /// <summary>The ONE path by which a command INPUT reaches the screen.
    /// It deliberately never reads an input's value.</summary>
    private void OnCommandInputs<T>(T _)
    {
        // One generic handler serves events with different payloads. Without a screen layout there
        // are no commands to update, so nothing is queued.
        if (Scr.HasLayout) QueueRender();
    }
}
