/*
 * Builds the point-of-sale order-taking screen in Avalonia. It shows a menu column (command row,
 * table and guest pickers, search box, category strips, then item tiles or list rows) beside a
 * ticket column; below 960 pixels of width the ticket collapses into a bottom bar plus a sheet.
 * Each render copies the order controller's current taking state into _ui and rebuilds the head,
 * top bar, menu and ticket from that one snapshot. State-change events only queue a render, so a
 * burst of them collapses into one pass on the UI thread. Ticket edits go through the controller,
 * whose change event brings the next render. Event subscriptions, the tunnelled key handler and
 * the scan hook are live only between Loaded and Unloaded, and an authored screen theme is written
 * into this view's own resources.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Auth.Shell;
using Garvora.Orders.Hall;
using Garvora.Orders.Logic;
using Garvora.Orders.Taking;
using Garvora.Platform.Linux;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Scan;
using Garvora.Scan;
using Garvora.Sync;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// The POS order-taking screen: the menu (category strips, search, tiles or
/// list) beside the ticket, with the screen's command bar, guest and course
/// controls, and scanned barcodes added to the ticket while the view is loaded.
/// </summary>
public sealed class OrderTakingView : UserControl
{
    /// <summary>
    /// Host for the session, the models, the sheet stack and the optional checkout; every sheet
    /// this view opens or closes goes through it.
    /// </summary>
    private readonly PosShell _shell;
    /// <summary>
    /// Source of the order controller, the screen options, the move-lines model and the scan hooks.
    /// </summary>
    private readonly PosTaking _taking;
    /// <summary>
    /// The five content slots. Each render step replaces the Content of one: _head by RenderHead,
    /// _top by RenderTop, _menu by RenderMenu, and _side or _bar by RenderTicket. They are not tab
    /// stops, so keyboard focus skips the wrappers and lands on real controls.
    /// </summary>
    private readonly ContentControl _head = new() { IsTabStop = false, Focusable = false };
    private readonly ContentControl _top = new() { IsTabStop = false, Focusable = false };
    private readonly ContentControl _menu = new() { IsTabStop = false, Focusable = false };
    private readonly ContentControl _side = new() { IsTabStop = false, Focusable = false };
    private readonly ContentControl _bar = new() { IsTabStop = false, Focusable = false };
    /// <summary>
    /// ApplyWidth toggles this border and the column below to show or hide the docked ticket
    /// column.
    /// </summary>
    private readonly Border _sideBorder;
    private readonly ColumnDefinition _sideColumn;
    /// <summary>
    /// Debounces search typing: each keystroke restarts it, and its single tick applies the query.
    /// </summary>
    private readonly DispatcherTimer _searchTimer;
    /// <summary>
    /// The latest controller snapshot. Render replaces it first thing, so everything drawn in one
    /// pass agrees; it starts empty so handlers that run before the first render see an empty
    /// state.
    /// </summary>
    private TakingUi _ui = new();
    /// <summary>
    /// True while a render is posted but has not yet run; QueueRender uses it to drop duplicate
    /// requests.
    /// </summary>
    private bool _renderQueued;
    /// <summary>
    /// Starts wide, so the first ApplyWidth only changes the layout if the real width is narrow.
    /// </summary>
    private bool _wide = true;

    /// <summary>
    /// The threshold for the docked ticket column, e.g. 959 pixels gives the narrow layout and 960
    /// gives the wide one.
    /// </summary>
    private const double WideMinWidth = 960;

    /// <summary>
    /// One search box is reused across renders: RenderTop moves it into each new top panel, so its
    /// text, caret and focus survive rebuilds.
    /// </summary>
    private readonly TextBox _search = Ux.Input(Ux.Id("pos-search"), PosAppStrings.PosSearch);
    /// <summary>
    /// Whether the search box is shown when the options do not keep it always visible.
    /// </summary>
    private bool _searchOpen;
    /// <summary>
    /// The query the menu is actually filtered by. It lags the box text by the debounce interval,
    /// except that blank text applies at once.
    /// </summary>
    private string _query = "";
    /// <summary>
    /// The active category id, where "" means the menu root (all categories). RenderTop overwrites
    /// it with the id TakingScreen.Compute settled on.
    /// </summary>
    private string _activeCatId = "";
    /// <summary>
    /// Whether the active category shows its whole subtree; SelectCategory forces it false at the
    /// root.
    /// </summary>
    private bool _subtree;
    /// <summary>
    /// The menu area from the latest RenderTop. RenderMenu, Back and FirstShownItem reuse it, so
    /// they all see the same categories the strips show.
    /// </summary>
    private TakingMenuArea? _area;
    /// <summary>
    /// Key of the menu currently built. RenderMenu skips the rebuild when a new key equals it; null
    /// forces the next rebuild.
    /// </summary>
    private MenuKey? _menuKey;
    /// <summary>
    /// Cached search index, paired with the category list it was built from and reused while that
    /// exact list instance is current.
    /// </summary>
    private (IReadOnlyList<CdnCategory>, IReadOnlyDictionary<string, string>)? _searchIndex;
    /// <summary>
    /// The Item Options sheet while it is open. SyncItemOptions keeps it matched to the
    /// controller's Editing item.
    /// </summary>
    private ItemOptionsView? _options;

    /// <summary>
    /// Fixed menu card width, so the tile grid lays out predictably.
    /// </summary>
    private const double TileWidth = 150;

    /// <summary>
    /// Gathers the facts the screen command catalog uses to decide which commands appear and which
    /// are enabled. It is rebuilt on every call, so command rows and the commands sheet always
    /// reflect the shift, network, ticket and order-monitor state at that moment.
    /// </summary>
    private PosCommandContext CommandContext()
    {
        // Shift state drives the ShiftOpen and ShiftBusy flags and, in CommandButton, the tooltip
        // on disabled cash commands.
        Garvora.Pos.Money.CashShiftUiState shift = _shell.Models.Shift.State.Value;
        return new PosCommandContext
        {
            Taking = true,
            Checkout = _shell.Checkout != null,
            ShiftOpen = shift.HasOpenShift,
            ShiftBusy = shift.Busy,
            CanHallAdmin = Session.CanHallAdmin,
            Online = Session.Network.IsOnline(),
            CanSubmit = CanSubmitNow,
            HasLines = _ui.Lines.Count > 0,
            MoveLinesOption = O.MoveLines,
            LiveOrder = _ui.TargetOrder != null && !_ui.DraftMode,
            DiscardOption = O.DiscardTicket,
            HandoffCount = Catalog.OmniOrders.HandoffQueue(
                    Session.Monitor.Orders.Orders, Session.CurrentLocation?.Id)
                .Count,
        };
    }

    /// <summary>Button label for a command id; unknown ids show as they are.</summary>
    private static string CommandLabel(string id) => id switch
    {
        "onlineOrdersOpen" => "🛍 " + PosAppStrings.PosOnlineOrders,
        "readyQueue" => "🛎 " + PosAppStrings.PosOnlineFilterHandoff,
        "reservationsOpen" => "📅 " + PosAppStrings.PosHallTabReservations,
        "xReport" => "📊 " + PosAppStrings.PosXReport,
        "cashIn" => "📥 " + PosAppStrings.PosMovementPayIn,
        "cashOut" => "📤 " + PosAppStrings.PosMovementPayOut,
        "cashDrop" => "🏦 " + PosAppStrings.PosMovementDrop,
        "closeCashShift" => "🔴 " + PosAppStrings.PosCloseShift,
        "switchCashier" => "🪪 " + PosAppStrings.PosPinSwitchTitle,
        "hardware" => "🔌 " + PosAppStrings.AppBridgeSection,
        "offlineQueueStatus" => "📶 " + PosAppStrings.WinCmdStatus,
        "newOrder" => "＋ " + PosAppStrings.PosNewOrder,
        "parkTicket" => "🅿️ " + PosAppStrings.WinCmdPark,
        "receiptsHistory" => "🧾 " + PosAppStrings.PosReceiptsHistory,
        "refundQuick" => "💸 " + PosAppStrings.PosRefund,
        "giftCardSale" => "🎁 " + PosAppStrings.StoredValueGcSellAction,
        "debtRepay" => "📒 " + PosAppStrings.StoredValueDebtRepayAction,
        "giftCardRedeem" => "🎁 " + PosAppStrings.StoredValueGcPayMethod,
        "debtTender" => "📒 " + PosAppStrings.StoredValueDebtPayMethod,
        "moveLines" => "↔ " + PosAppStrings.MoveLinesOpen,
        "clearTicket" => "🗑 " + PosAppStrings.PosTakingDraftDeleteAction,
        _ => id,
    };

    /// <summary>Camel-case command id → kebab-case test id.</summary>
    internal static string CommandTestId(string id) =>
        Ux.Id("pos-cmd-" + string.Concat(id.Select((ch, i) =>
            char.IsUpper(ch) ? (i > 0 ? "-" : "") + char.ToLowerInvariant(ch) : ch.ToString())));

    /// <summary>
    /// Dispatches a command id from a button or the commands sheet. An id with no case does
    /// nothing. The asynchronous openers are started without awaiting, so the handler returns to
    /// the UI at once.
    /// </summary>
    private void RunCommand(string id)
    {
        // The models are read once, for the cashier-switch and stored-value cases.
        PosModels m = _shell.Models;
        switch (id)
        {
            case "onlineOrdersOpen":
                _shell.OpenOnlineOrders(false);
                break;
            case "readyQueue":
                _shell.OpenOnlineOrders(true);
                break;
            case "reservationsOpen":
                _shell.OpenReservations();
                break;
            case "xReport":
                _shell.OpenXReport();
                break;
            case "cashIn":
                _shell.OpenCashShift(CashShiftEntry.PayIn);
                break;
            case "cashOut":
                _shell.OpenCashShift(CashShiftEntry.PayOut);
                break;
            case "cashDrop":
                _shell.OpenCashShift(CashShiftEntry.Drop);
                break;
            case "closeCashShift":
                _shell.OpenCashShift(CashShiftEntry.Close);
                break;
            case "switchCashier":
                m.Operator.OpenSwitch();
                break;
            case "hardware":
                _shell.OpenBridge();
                break;
            case "offlineQueueStatus":
                _shell.OpenSyncStatus();
                break;
            // Starts a new ticket in the taking model; the controller's change event then
            // re-renders the screen.
            case "newOrder":
                _taking.NewTicket();
                break;
            // Parking goes through Park, which checks that the ticket can be submitted before
            // sending it.
            case "parkTicket":
                Park();
                break;
            // Both ids open the same receipts list; a refund is started from there.
            case "receiptsHistory":
            case "refundQuick":
                _shell.OpenReceipts();
                break;
            case "giftCardSale":
                m.Standalone.OpenGiftCardSaleAsync();
                break;
            case "debtRepay":
                m.Standalone.OpenDebtRepayAsync();
                break;
            // Paying by gift card or by debt hands a payment method name to the host checkout
            // through PayWith, which does nothing without a checkout.
            case "giftCardRedeem":
                PayWith("giftcard");
                break;
            case "debtTender":
                PayWith("debt");
                break;
            case "moveLines":
                _taking.MoveLines.OpenAsync();
                break;
            // Discarding needs a confirmation dialog, so the task runs on and this handler returns
            // straight away.
            case "clearTicket":
                _ = DiscardAsync();
                break;
        }
    }

    /// <summary>
    /// Parks the ticket by submitting it straight through the controller, bypassing the host
    /// checkout. It is a no-op when nothing can be submitted or a submit is already in flight.
    /// </summary>
    private void Park()
    {
        if (!CanSubmitNow)
            return;
        // The narrow ticket sheet is closed first so it does not stay open over a ticket that has
        // just been sent.
        if (_ticketSheet is { } s)
            _shell.Close(s);
        _ = Ctl.SubmitTicketAsync(Session.Life);
    }

    /// <summary>
    /// Starts checkout with one payment method. It needs a submittable ticket and a host checkout,
    /// and returns silently if either is missing.
    /// </summary>
    private void PayWith(string method)
    {
        if (!CanSubmitNow || _shell.Checkout is not { } checkout)
            return;
        if (_ticketSheet is { } ts)
            _shell.Close(ts);
        checkout.CheckoutWith(method);
    }

    /// <summary>
    /// Builds one command button. The label gets the badge count appended only when positive, e.g.
    /// Badge 3 gives "🛎 &lt;label&gt; · 3" and Badge 0 shows no suffix. The test id comes from
    /// CommandTestId, e.g. "closeCashShift" becomes "pos-cmd-close-cash-shift" and "xReport"
    /// becomes "pos-cmd-x-report"; the first character never gets a leading hyphen.
    /// </summary>
    private Button CommandButton(PosCommandState c)
    {
        Button b = Ux.Button(
            CommandLabel(c.Id) + (c.Badge > 0 ? $" · {c.Badge}" : ""),
            CommandTestId(c.Id),
            () => RunCommand(c.Id),
            ButtonKind.Normal,
            c.Enabled);
        b.Margin = new Thickness(0, 0, 6, 6);
        b.Padding = new Thickness(12, 4, 12, 4);
        // The tooltip is added only for the five cash commands, and only while they are disabled
        // because no shift is open; other disabled commands get no explanation.
        if (!c.Enabled
            && c.Id is "xReport" or "cashIn" or "cashOut" or "cashDrop" or "closeCashShift"
            && !_shell.Models.Shift.State.Value.HasOpenShift)
        {
            // Explain why a cash command is disabled while no shift is open.
            ToolTip.SetTip(b, (string)PosAppStrings.PosShiftClosedChip);
            // Avalonia does not show tooltips on disabled controls unless this flag is set.
            ToolTip.SetShowOnDisabled(b, true);
        }
        return b;
    }

    /// <summary>
    /// Builds a command row: the bar zone's buttons, then a "more" button when the overflow zone
    /// has commands. It returns null when the screen has no authored layout or both zones are
    /// empty, and callers then leave the row out. One context is built and shared by both zones so
    /// they agree.
    /// </summary>
    private Control? CommandRow(string barZone, string moreZone, string moreTestId)
    {
        if (!Scr.HasLayout)
            return null;
        PosCommandContext ctx = CommandContext();
        var bar = Catalog.PosScreenCommands.Zone(Scr, barZone, ctx);
        var more = Catalog.PosScreenCommands.Zone(Scr, moreZone, ctx);
        if (bar.Count == 0 && more.Count == 0)
            return null;
        WrapPanel row = new();
        foreach (PosCommandState c in bar)
            row.Children.Add(CommandButton(c));
        if (more.Count > 0)
        {
            // The overflow button opens a sheet listing the more zone rather than adding more
            // buttons to the row.
            Button m = Ux.Button("⋯ " + PosAppStrings.WinCmdMore, moreTestId, () => OpenCommandsSheet(moreZone));
            m.Margin = new Thickness(0, 0, 6, 6);
            m.Padding = new Thickness(12, 4, 12, 4);
            row.Children.Add(m);
        }
        // The group id tells the menu-bar row apart from the ticket-bar row.
        return Ux.Group(barZone == "menuBar" ? "pos-cmd-menu-row" : "pos-cmd-ticket-row", row);
    }

    /// <summary>
    /// Opens the overflow commands in a right-hand sheet, first closing the narrow ticket sheet.
    /// The sheet gets a function rather than a fixed list, so it can re-query the zone with a fresh
    /// CommandContext each time it needs one.
    /// </summary>
    private void OpenCommandsSheet(string zone)
    {
        if (_ticketSheet is { } s)
            _shell.Close(s);
        _shell.Open(new PosCommandsSheet(
            _shell,
            () => Catalog.PosScreenCommands.Zone(Scr, zone, CommandContext()),
            CommandLabel,
            CommandTestId,
            RunCommand,
            zone == "menuMore" ? "pos-cmd-menu-more-sheet" : "pos-cmd-ticket-more-sheet"),
            "pos-commands-" + zone, SheetPlacement.Right, 380);
    }

    /// <summary>
    /// One generic handler fits events with different payload types; the payload is ignored. It
    /// re-renders only when the screen has a layout, because only then do command rows, which
    /// depend on shift, operator and order state, exist.
    /// </summary>
    private void OnCommandInputs<T>(T _) { if (Scr.HasLayout) QueueRender(); }

    /// <summary>
    /// Builds the control tree once; later renders only swap the contents of the five slots and
    /// reuse the search and notes boxes.
    /// </summary>
    public OrderTakingView(PosShell shell, PosTaking taking)
    {
        _shell = shell;
        _taking = taking;
        // Text changes restart the debounce, and the tick applies whatever text is in the box at
        // that moment.
        _search.MinWidth = 240;
        _search.TextChanged += (_, _) => OnSearchInput();
        _searchTimer = new DispatcherTimer { Interval = TakingScreen.SearchDebounce };
        // The timer is stopped inside its tick so each pause in typing applies the query exactly
        // once.
        _searchTimer.Tick += (_, _) => { _searchTimer.Stop(); ApplyQuery(_search.Text ?? ""); };

        // The order-notes box is built once and moved between hosts by OrderNotesField, so its
        // caret and undo survive ticket re-renders; MaxLength caps a note at 500 characters.
        _orderNotes = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 56, MaxHeight = 120, Padding = new Thickness(8, 6, 8, 6), MaxLength = 500 };
        ScrollViewer.SetVerticalScrollBarVisibility(_orderNotes, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        AutomationProperties.SetAutomationId(_orderNotes, "pos-order-notes");
        AutomationProperties.SetName(_orderNotes, PosAppStrings.PosTakingOrderNotesLabel);
        // Typing writes the note to the controller, and empty text is sent as null. _syncingNotes
        // is set while SyncOrderNotes copies the controller's value in, so that copy is not echoed
        // back.
        _orderNotes.TextChanged += (_, _) => { if (_syncingNotes) return; string t = _orderNotes.Text ?? ""; Ctl.SetOrderNotes(t.Length > 0 ? t : null); };
        // When the undo window ends, the remembered line is dropped and the ticket re-rendered so
        // the undo strip disappears.
        _undoTimer.Tick += (_, _) => { _undoTimer.Stop(); _undo = null; RenderTicket(); };

        // Outer dock: _top at the top, _bar at the bottom, and _menu added last so it fills the
        // remaining space, as the last DockPanel child does by default.
        DockPanel outer = new();
        DockPanel.SetDock(_top, Dock.Top);
        outer.Children.Add(_top);
        DockPanel.SetDock(_bar, Dock.Bottom);
        outer.Children.Add(_bar);
        outer.Children.Add(_menu);
        _sideBorder = new Border
        {
            BorderThickness = new Thickness(1, 0, 0, 0),
            Child = _side,
        };
        _sideBorder.Res<Border>(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        _sideBorder.Res<Border>(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        // The ticket column takes 2 of 5 star parts next to the menu's 3 (a 60/40 split), with a
        // 360-pixel floor while wide.
        _sideColumn = new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star), MinWidth = 360 };
        Grid top = new();
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        top.ColumnDefinitions.Add(_sideColumn);
        // The side border goes in column 1; outer stays in column 0 by default.
        Grid.SetColumn(_sideBorder, 1);
        top.Children.Add(outer);
        top.Children.Add(_sideBorder);

        // Page layout: the head row, a divider, then the menu/ticket grid filling the rest.
        DockPanel d = new();
        DockPanel.SetDock(_head, Dock.Top);
        d.Children.Add(_head);
        Border hr = Ux.Divider();
        hr.Margin = new Thickness(0);
        DockPanel.SetDock(hr, Dock.Top);
        d.Children.Add(hr);
        d.Children.Add(top);
        d.Res<DockPanel>(Panel.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        Content = d;
        // Attaches the void-confirmation and move-lines views to the shell and taking models.
        VoidAskView.Attach(_shell, _taking);
        MoveLinesView.Attach(_shell, _taking.MoveLines);

        // The view is focusable so it can hold focus after loading, and the focus rectangle is
        // suppressed.
        Focusable = true;
        FocusAdorner = null;
        // Only width changes can flip the wide/narrow layout, so height-only changes are ignored.
        SizeChanged += (_, e) => { if (e.WidthChanged) ApplyWidth(); };
        // Every subscription made here is removed in Unloaded, so a view taken off screen stops
        // reacting to session and shell events.
        Loaded += (_, _) =>
        {
            Ctl.Taking.Changed += OnTaking;
            Session.Network.Online.Changed += OnOnline;
            Session.SyncStatus.Changed += OnSync;
            Session.Lan.Source.Changed += OnFeedSource;
            _shell.ViewSettingsChanged += OnViewSettings;
            _shell.Models.Shift.State.Changed += OnCommandInputs;
            Session.Operator.Changed += OnCommandInputs;
            Session.Monitor.OrdersChanged += OnCommandInputs;
            Garvora.UI.Theme.GarvoraTheme.Changed += OnUiTheme;
            // Tunnelled so the screen's keys work even while focus sits in the search box.
            _shell.AddHandler(KeyDownEvent, OnKey, RoutingStrategies.Tunnel);
            // While loaded, each scan result's feedback text is shown as a toast over this view.
            _taking.AttachScans(fb =>
            {
                GarvoraToasts.Show(this, fb.Text);
            });
            // Layout mode is settled before the first render so RenderTicket builds the right
            // variant; focus is taken only when no sheet is open, so an open sheet keeps it.
            ApplyWidth();
            Render();
            if (!_shell.HasSheets)
                Focus();
        };
        // Mirrors Loaded: the same handlers are removed and the scan hook detached.
        Unloaded += (_, _) =>
        {
            Ctl.Taking.Changed -= OnTaking;
            Session.Network.Online.Changed -= OnOnline;
            Session.SyncStatus.Changed -= OnSync;
            Session.Lan.Source.Changed -= OnFeedSource;
            _shell.ViewSettingsChanged -= OnViewSettings;
            _shell.Models.Shift.State.Changed -= OnCommandInputs;
            Session.Operator.Changed -= OnCommandInputs;
            Session.Monitor.OrdersChanged -= OnCommandInputs;
            Garvora.UI.Theme.GarvoraTheme.Changed -= OnUiTheme;
            _shell.RemoveHandler(KeyDownEvent, OnKey);
            _taking.DetachScans();
        };
    }

    /// <summary>
    /// These shortcuts read through the taking model and shell on every access, so they always give
    /// current values.
    /// </summary>
    private PosOrderController Ctl => _taking.Controller;
    private PosSession Session => _shell.Session;
    private TakingScreenOptions O => _taking.Options;

    /// <summary>This cashier's layout preference.</summary>
    private Catalog.PosLayout Layout => Session.Prefs.Layout;
    private Catalog.PosServiceMode ServiceMode => Session.Prefs.ServiceMode;
    private Catalog.PosCategoryNavMode NavMode => Session.Prefs.CategoryNav;

    /// <summary>
    /// The payloads are ignored: Render reads a fresh snapshot anyway.
    /// </summary>
    private void OnTaking(TakingUi _) => QueueRender();
    private void OnOnline(bool _) => QueueRender();
    private void OnSync(SyncStatus _) => QueueRender();
    private void OnFeedSource(LanFeedSource _) => QueueRender();

    // Layout options changed: rebuild the menu.
    private void OnViewSettings() { _menuKey = null; QueueRender(); }

    /// <summary>Coalesce bursts of state changes into one render.</summary>
    private void QueueRender()
    {
        // While a render is already posted, further requests are dropped, e.g. three state events
        // in one tick produce a single Render.
        if (_renderQueued)
            return;
        _renderQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            // The flag is cleared before Render runs, so changes raised during the render queue
            // another pass instead of being lost.
            _renderQueued = false;
            Render();
        }, DispatcherPriority.Render);
    }

    /// <summary>
    /// A full repaint from one snapshot. RenderTop must run before RenderMenu, because RenderMenu
    /// reuses the _area that RenderTop computes.
    /// </summary>
    private void Render()
    {
        // Every step below reads this one snapshot, so the head, menu and ticket never mix two
        // states.
        _ui = Ctl.Taking.Value;
        // The palette first, before anything lays out.
        ApplyScreenStyle();
        RenderHead();
        RenderTop();
        RenderMenu();
        RenderTicket();
        // Runs last so the Item Options sheet opens or closes to match the snapshot that was just
        // drawn.
        SyncItemOptions();
    }

    /// <summary>Re-check width/compact when the client area's width changes.</summary>
    private void ApplyWidth()
    {
        // Before the first layout the width is 0, which counts as wide. For example 0 or 1200
        // gives wide and 800 gives narrow.
        double w = Bounds.Width;
        bool wide = w <= 0 || w >= WideMinWidth;
        // Nothing to do when both the mode and the border's visibility already match; the second
        // test also repairs a visibility out of step with _wide.
        if (wide == _wide && _sideBorder.IsVisible == wide)
            return;
        _wide = wide;
        _sideBorder.IsVisible = wide;
        // A zero-width column and a zero minimum collapse the ticket column fully in narrow mode.
        _sideColumn.Width = wide ? new GridLength(2, GridUnitType.Star) : new GridLength(0);
        _sideColumn.MinWidth = wide ? 360 : 0;
        // Going wide closes the narrow ticket sheet, since the ticket is now docked at the side.
        if (wide && _ticketSheet is { } openTicketSheet)
            _shell.Close(openTicketSheet);
        // Moves the ticket between the docked column and the bottom bar for the new mode.
        RenderTicket();
    }

    /// <summary>
    /// Rebuilds the head row: the title, the offline and bridge pills on the left, and the scan,
    /// move-lines and search icon buttons on the right.
    /// </summary>
    private void RenderHead()
    {
        // TakingScreen picks the title from the state; the lambda builds the "add to order n"
        // variant when appending to an existing order.
        var title = Ux.Title(TakingScreen.Title(_ui, PosAppStrings.PosNewOrder,
            PosAppStrings.PosAddItems, n => PosAppStrings.PosTakingDraftAppendTitle(n)));
        title.VerticalAlignment = VerticalAlignment.Center;
        title.TextWrapping = TextWrapping.NoWrap;
        StackPanel left = Ux.Row(title);
        // A null indicator means online with nothing waiting to sync, so no pill is shown.
        var indicator = TakingScreen.OfflineIndicator(Session.Network.IsOnline(), Session.SyncStatus.Value.Waiting);
        if (indicator is not null)
        {
            // The pill shows the queued count when there is one, otherwise the plain offline
            // badge; it is red while offline and amber otherwise.
            Border pill = Ux.Pill(indicator.Queued > 0
                ? PosAppStrings.PosOfflineQueued(indicator.Queued)
                : PosAppStrings.PosOfflineBadge,
                indicator.Offline ? 0xFFDC2626u : 0xFFD97706u, "pos-offline-indicator");
            pill.Margin = new Thickness(10, 0, 0, 0);
            left.Children.Add(pill);
        }
        // Bridge feed pill: the source's name and the time of its last sync,
        // "—" when it has never synced.
        LanFeedSource? feed = Session.Lan.Source.Value;
        if (feed is { Bridge: true })
        {
            // The last-sync time is shown as local HH:mm.
            string since = feed.AsOfMs is { } ms
                ? DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("HH:mm")
                : "—";
            Border pill = Ux.Pill("🖧 " + (feed.Name ?? "—") + " · " + since,
                feed.CloudReachable ? 0xFF0284C7u : 0xFFD97706u, "pos-source-bridge");
            pill.Margin = new Thickness(10, 0, 0, 0);
            left.Children.Add(pill);
        }
        StackPanel right = Ux.Row();
        // The scan button needs both the scan option and a screen design that shows "scan".
        if (O.Scan && Scr.Shows("scan"))
            right.Children.Add(Ux.IconButton("\uED14", PosAppStrings.PosScanTitle, Ux.Id("pos-open-scan"),
                OpenScan));
        // With an authored layout, moving lines is offered as a command instead, so this icon
        // appears only without one and only for a live, non-draft target order.
        if (O.MoveLines && _ui.TargetOrder != null && !_ui.DraftMode && !Scr.HasLayout)
            right.Children.Add(Ux.IconButton("\uE8AB", PosAppStrings.MoveLinesOpen,
                Ux.Id("pos-move-lines-open"), () => _taking.MoveLines.OpenAsync()));
        // The toggle is pointless when the search box is always shown, so it is left out.
        if (!O.SearchAlwaysVisible && Scr.Shows("search"))
            right.Children.Add(Ux.IconButton("\uE721", PosAppStrings.PosSearch, null, ToggleSearch));
        var head = Ux.Split(left, right);
        head.Margin = new Thickness(12, 4, 8, 4);
        _head.Content = head;
    }

    /// <summary>Opens the scan sheet; each scanned code goes to the ticket.</summary>
    private void OpenScan() => _shell.OpenScan(
        code => _taking.HandleScanAsync(code));

    /// <summary>
    /// Registered on the shell with tunnelling, so it sees keys before the focused control does.
    /// The checks run in order: open sheet, Ctrl+F, Escape, Enter, then the line keys. Each branch
    /// sets Handled only when it acted, so unused keys still reach the focused control.
    /// </summary>
    private void OnKey(object? sender, KeyEventArgs e)
    {
        // A sheet is open: its keys belong to it.
        if (_shell.HasSheets)
            return;
        // The focused element decides whether Enter submits, adds a search result, or is left to a
        // text box or button.
        IInputElement? focused = TopLevel.GetTopLevel(_shell)?.FocusManager?.GetFocusedElement();
        var mods = e.KeyModifiers;
        // Modifiers must match exactly, so Ctrl+Shift+F is not taken.
        if (e.Key == Key.F && mods == KeyModifiers.Control)
        {
            e.Handled = true;
            OpenSearch();
            return;
        }
        if (e.Key == Key.Escape && mods == KeyModifiers.None)
        {
            // Escape is marked handled only when Back changed something; otherwise it continues to
            // other handlers.
            e.Handled = Back();
            return;
        }
        // Enter submits unless a multi-line box or a button has focus. In the
        // search box with a query, it adds the first shown item instead.
        if (e.Key == Key.Return && mods == KeyModifiers.None)
        {
            // Multi-line boxes need Enter for new lines and buttons activate on Enter, so the key
            // is left to them.
            if ((focused is TextBox tb && tb.AcceptsReturn) || focused is Button)
                return;
            if (focused == _search)
            {
                // The test uses the applied query, which lags typing by the debounce. With an
                // empty query, Enter in the search box falls through to Submit.
                if (_query.Trim().Length > 0)
                {
                    // Enter in the search box adds the first addable item shown; the key is
                    // consumed even when there is none.
                    if (FirstShownItem() is { } first)
                        TapItem(first);
                    e.Handled = true;
                    return;
                }
            }
            else if (focused is TextBox)
                return;
            // Enter reaching here submits: with nothing focused, or in the search box with no
            // query.
            e.Handled = true;
            Submit();
            return;
        }
        // Line-level keys — never while typing or with modifiers: + / − step
        // the selected line (weighed lines excluded), Delete removes it.
        if (focused is TextBox || mods != KeyModifiers.None)
            return;
        // The main-row and numeric-keypad plus and minus keys behave the same.
        switch (e.Key)
        {
            case Key.Add:
            case Key.OemPlus:
                // Handled only when a line was actually stepped, e.g. not for a weighed line or an
                // empty ticket.
                e.Handled = StepSelected(+1);
                break;
            case Key.Subtract:
            case Key.OemMinus:
                e.Handled = StepSelected(-1);
                break;
            case Key.Delete:
                e.Handled = RemoveSelected();
                break;
        }
    }

    /// <summary>Escape: clear the search text, close the search box, then drill
    /// up one category level.</summary>
    private bool Back()
    {
        // This checks the box text rather than the debounced query. Clearing it raises
        // TextChanged, and OnSearchInput then applies the empty query at once.
        if ((_search.Text ?? "").Length > 0)
        {
            _search.Text = "";
            return true;
        }
        // An always-visible search box is never closed here.
        if (_searchOpen && !O.SearchAlwaysVisible)
        {
            ToggleSearch();
            return true;
        }
        // Drilling up happens only while a category is active; at the root Escape falls through.
        if (_area is { ActiveId.Length: > 0 } a)
        {
            // DrillUp gives the parent category id and whether it should show its subtree.
            var (id, sub) = TakingScreen.DrillUp(a);
            SelectCategory(id, sub);
            return true;
        }
        // Nothing to undo, so the key stays unhandled.
        return false;
    }

    /// <summary>Submit the ticket: through the host checkout when there is one,
    /// otherwise a plain send.</summary>
    private void Submit()
    {
        // The in-flight check stops a repeated Enter or tap from sending the ticket twice.
        if (!TakingScreen.CanSubmit(_ui) || _ui.Submitting)
            return;
        // The narrow ticket sheet is closed before checkout so it does not stay over the checkout
        // flow.
        if (_ticketSheet is { } openSheet)
            _shell.Close(openSheet);
        // The host's checkout flow is used when there is one; otherwise the ticket is sent
        // directly and the task is not awaited.
        if (_shell.Checkout is { } checkout)
            checkout.Checkout();
        else
            _ = Ctl.SubmitTicketAsync(Session.Life);
    }

    /// <summary>
    /// Closing clears the text, which through TextChanged resets the query. RenderTop then adds or
    /// removes the box, and focus is moved only once the box is open.
    /// </summary>
    private void ToggleSearch()
    {
        _searchOpen = !_searchOpen;
        if (!_searchOpen)
            _search.Text = "";
        RenderTop();
        if (_searchOpen)
            FocusSearch();
    }

    /// <summary>
    /// Ctrl+F opens the box if it is closed and focuses it, but never closes it. It does nothing
    /// when the screen hides search.
    /// </summary>
    private void OpenSearch()
    {
        if (!Scr.Shows("search"))
            return;
        if (!_searchOpen && !O.SearchAlwaysVisible)
        {
            _searchOpen = true;
            RenderTop();
        }
        FocusSearch();
    }

    /// <summary>
    /// Focus is posted at Input priority so it runs after the top bar that now holds the box has
    /// been attached. SelectAll makes new typing replace the previous query.
    /// </summary>
    private void FocusSearch()
    {
        Dispatcher.UIThread.Post(() =>
        {
            _search.Focus();
            _search.SelectAll();
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// Blank or whitespace-only text applies the empty query at once; other text waits for a pause.
    /// For example, typing "sou" quickly results in one ApplyQuery("sou") after SearchDebounce.
    /// </summary>
    private void OnSearchInput()
    {
        _searchTimer.Stop();
        if (string.IsNullOrWhiteSpace(_search.Text))
        {
            ApplyQuery("");
            return;
        }
        _searchTimer.Start();
    }

    /// <summary>
    /// An unchanged query skips both renders. The tick passes the raw text, so "soup " and "soup"
    /// count as different queries.
    /// </summary>
    private void ApplyQuery(string q)
    {
        if (q == _query)
            return;
        _query = q;
        RenderTop();
        RenderMenu();
    }

    /// <summary>
    /// The root ("") can never be in subtree mode. RenderTop recomputes the area and may adjust the
    /// id before the menu is rebuilt.
    /// </summary>
    private void SelectCategory(string id, bool subtree)
    {
        _activeCatId = id;
        _subtree = subtree && id != "";
        RenderTop();
        RenderMenu();
    }

    /// <summary>
    /// The index exists only when dish cards are enabled; otherwise search gets no index (null).
    /// </summary>
    private IReadOnlyDictionary<string, string>? SearchIndex()
    {
        if (!O.DishCard)
            return null;
        // The cache is reused only while the snapshot carries the very same category list
        // instance; a new list rebuilds it even if its contents are equal.
        if (_searchIndex is { Item1: var cats } i && ReferenceEquals(cats, _ui.Categories))
            return i.Item2;
        var built = TakingScreen.SearchIndex(_ui, true);
        _searchIndex = (_ui.Categories, built);
        return built;
    }

    /// <summary>
    /// Rebuilds the top bar in a fixed order: commands, table picker, guest controls, search box,
    /// trail, category strip, error, unsent retry and cached-menu banner. It computes _area first,
    /// because the strips here and RenderMenu afterwards depend on it.
    /// </summary>
    private void RenderTop()
    {
        _area = TakingScreen.Compute(_ui, NavMode, _activeCatId, _subtree, _query, SearchIndex());
        // The id and subtree flag TakingScreen.Compute accepted are written back, so the next
        // render starts from a valid selection.
        _activeCatId = _area.ActiveId;
        _subtree = _area.SubtreeOn;
        StackPanel top = new() { Margin = new Thickness(8, 4, 8, 0) };
        if (CommandRow("menuBar", "menuMore",
                Ux.Id("pos-cmd-menu-more")) is { } menuBar)
            top.Children.Add(menuBar);
        // The table picker appears only in restaurant mode, when the screen shows tables, no
        // existing order is targeted and at least one table is available.
        if (ServiceMode == Catalog.PosServiceMode.Restaurant && Scr.Shows("table")
            && _ui.TargetOrder == null && _ui.AvailableTables.Count > 0)
            top.Children.Add(TablePicker());
        // Guest count and guest bar are decided separately; a bar count of 0 means no bar, and
        // GuestControls draws the bar only for two or more guests.
        bool showCount = TakingScreen.GuestCountOn(_ui, O, ServiceMode);
        bool showBar = TakingScreen.GuestBarOn(_ui, O, ServiceMode);
        if (showCount || showBar)
            top.Children.Add(GuestControls(showCount, showBar ? _ui.GuestBarCount : 0));
        if (Scr.Shows("search")
            && (_searchOpen || O.SearchAlwaysVisible))
        {
            // Move the shared search box into the top bar.
            if (_search.Parent is Panel old)
                old.Children.Remove(_search);
            // The search box is detached from its previous panel above because a control can have
            // only one parent, and adding it while still attached would throw.
            _search.HorizontalAlignment = HorizontalAlignment.Stretch;
            _search.Margin = new Thickness(4, 4, 4, 4);
            top.Children.Add(_search);
        }
        if (_area.ShowTrail)
            top.Children.Add(TrailBar(_area));
        // The strip kind comes from the computed area unless the screen hides the category strip;
        // Hidden adds nothing.
        switch (Scr.Shows("categoryStrip") ? _area.Strip : CategoryStripKind.Hidden)
        {
            case CategoryStripKind.Flat:
                top.Children.Add(FlatStrip(_area.FlatCategoryId));
                break;
            case CategoryStripKind.Levels:
                top.Children.Add(LevelStrip(_area));
                break;
        }
        // Controller errors show in red above the menu.
        if (_ui.Error is { } err)
        {
            var error = Ux.Text(err, "Garvora.Text.Body", Ux.Rgb(0xDC2626, 1), false, true);
            error.Margin = new Thickness(4, 4, 4, 2);
            top.Children.Add(error);
        }
        // Hidden while a submit is running, so Retry cannot start a second send; Retry goes
        // through the normal Submit checks.
        if (_ui.UnsentCount > 0 && !_ui.Submitting)
        {
            // Unsent draft lines: the count with a Retry next to it.
            var unsent = Ux.Text(PosAppStrings.PosTakingDraftUnsent(_ui.UnsentCount),
                "Garvora.Text.Body", Ux.Rgb(0xDC2626, 1), false, true);
            unsent.VerticalAlignment = VerticalAlignment.Center;
            var retry = Ux.Button(PosAppStrings.PosTakingRetry, Ux.Id("pos-draft-retry"), Submit);
            top.Children.Add(Ux.Split(Ux.Group("pos-draft-unsent", unsent, unsent.Text), retry));
        }
        if (_ui.MenuCachedAtMs is { } cachedAt)
        {
            // A zero or negative time means the cache time is unknown; otherwise it is shown as
            // local HH:mm with invariant formatting.
            string when = cachedAt <= 0
                ? PosAppStrings.PosTakingMenuFromCacheNoTime
                : PosAppStrings.PosTakingMenuFromCache(
                    DateTimeOffset.FromUnixTimeMilliseconds(cachedAt).ToLocalTime()
                        .ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture));
            var banner = Ux.Caption(when);
            banner.Margin = new Thickness(4, 2, 4, 2);
            top.Children.Add(Ux.Group("pos-menu-cached", banner, when));
        }
        // The whole top bar is replaced on each call.
        _top.Content = top;
    }

    /// <summary>Horizontal scroller for a chip row (tables, guests, categories).</summary>
    private static ScrollViewer HScroll(Control content) => new()
    {
        Content = content,
        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
        VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        Margin = new Thickness(0, 2, 0, 2),
    };

    /// <summary>Table picker — a horizontal, scrolling chip bar.</summary>
    private Control TablePicker()
    {
        // The "no table" chip comes first and is selected when no table is set. Tables match by
        // Id, so the selected chip stays lit across snapshots holding different instances of the
        // same table.
        StackPanel row = Ux.Row(Ux.Chip(PosAppStrings.PosNoTable, _ui.Table == null,
            null, () => Ctl.SelectTable(null)));
        foreach (TableCode t in _ui.AvailableTables)
            row.Children.Add(Ux.Chip(t.Name, _ui.Table?.Id == t.Id,
                null, () => Ctl.SelectTable(t)));
        return HScroll(row);
    }

    /// <summary>Guest count stepper and per-guest chips.</summary>
    private Control GuestControls(bool showCount, int barCount)
    {
        // Builds the guest-count pill and the per-guest chip bar, each only when asked for.
        StackPanel row = Ux.Row();
        if (showCount)
        {
            // An unknown guest count shows as "—".
            int? n = _ui.Guests;
            // Minus is enabled only when n > 0, and a null count compares false, so it is disabled
            // when the count is unknown. Plus treats null as 0 and stops at 99. Both read _ui at
            // click time, so they step from the newest snapshot.
            Button minus = Ux.Button("−", Ux.Id("pos-guest-minus"),
                () => Ctl.SetGuests(TakingScreen.GuestsMinus(_ui.Guests)),
                ButtonKind.Normal, n > 0);
            AutomationName(minus, PosAppStrings.PosTakingGuestsFewer);
            minus.MinWidth = 48;
            Button plus = Ux.Button("+", Ux.Id("pos-guest-plus"),
                () => Ctl.SetGuests(TakingScreen.GuestsPlus(_ui.Guests)),
                ButtonKind.Normal, n.GetValueOrDefault() < 99);
            AutomationName(plus, PosAppStrings.PosTakingGuestsMore);
            plus.MinWidth = 48;
            var value = Ux.Text(PosAppStrings.PosTakingGuestsLabel(n?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "—"),
                "Garvora.Text.Body", null, true, true);
            value.VerticalAlignment = VerticalAlignment.Center;
            value.Margin = new Thickness(10, 0, 10, 0);
            Border pill = new()
            {
                Child = Ux.Row(minus, value, plus),
                CornerRadius = new CornerRadius(24),
                Padding = new Thickness(2),
                Margin = new Thickness(0, 0, 8, 0),
            };
            pill.Res<Border>(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
            // The group takes the displayed count text as its accessible label.
            row.Children.Add(Ux.Group("pos-guest-count", pill, value.Text));
        }
        // A bar with fewer than two guests adds nothing. Chip 0 ("all guests") comes first and
        // selects guest 0.
        if (barCount >= 2)
        {
            StackPanel chips = Ux.Row(
                Ux.Chip(PosAppStrings.PosTakingGuestAll, _ui.ActiveGuestNo == 0,
                    Ux.Id("pos-guest-chip-0"), () => Ctl.SelectGuest(0)));
            for (int g = 1; g <= barCount; g++)
            {
                // A for-loop variable is shared by every iteration's lambda, so without this copy
                // every chip would select barCount + 1 once the loop finished.
                int gn = g;
                var chip = Ux.Chip(PosAppStrings.PosTakingGuestChip(gn), _ui.ActiveGuestNo == gn,
                    Ux.Id("pos-guest-chip-" + gn), () => Ctl.SelectGuest(gn));
                // Touch-sized chip height.
                chip.MinHeight = 48;
                chips.Children.Add(chip);
            }
            row.Children.Add(Ux.Group("pos-guest-bar", HScroll(chips)));
        }
        return row;
    }

    private static void AutomationName(Control o, string name) =>
        AutomationProperties.SetName(o, name);

    private Control FlatStrip(string? selectedId)
    {
        // "All" is selected only when no category is selected.
        var row = Ux.Row(Ux.Chip(PosAppStrings.PosAllCategories, selectedId == null,
            Ux.Id("pos-cat-all"), () => SelectCategory("", false)));
        foreach (CdnCategory c in _ui.Categories)
        {
            string id = c.Id;
            row.Children.Add(Ux.Chip(c.Name, selectedId == id, Ux.Id("pos-cat-" + c.Id),
                () => SelectCategory(selectedId == id ? "" : id, false)));
        }
        return HScroll(row);
    }

    /// <summary>Drill stripe: ⬅ Back + breadcrumb while inside a level.</summary>
    private Control LevelStrip(TakingMenuArea a)
    {
        // The level whose children the strip lists for the active category; "" means the root.
        string level = a.Nav.LevelIdFor(a.Tree, a.ActiveId);
        var row = Ux.Row();
        if (level != "")
        {
            // The Back button's target comes from StripUp, not from DrillUp.
            string up = TakingScreen.StripUp(a);
            row.Children.Add(StripButton("⬅", PosAppStrings.PosCategoryNavBack,
                Ux.Id("pos-category-strip-up"), () => SelectCategory(up, false)));
            // Breadcrumb chips down to the current level. A crumb is lit only when it is the
            // active category without subtree mode.
            foreach (CdnCategory c in a.Nav.Trail(a.Tree, level))
            {
                string id = c.Id;
                row.Children.Add(Ux.Chip(c.Name, a.ActiveId == id && !a.SubtreeOn,
                    Ux.Id("pos-category-crumb-" + c.Id), () => SelectCategory(id, false)));
            }
        }
        // Inside a level, "all" means the whole subtree;
        // at the top "all" means the whole menu.
        bool atRoot = level == "";
        // The "all" chip changes meaning by position. At the root it selects "" and is lit when
        // nothing is active; inside a level it selects the level itself in subtree mode and is lit
        // while subtree mode is on.
        row.Children.Add(Ux.Chip(atRoot ? PosAppStrings.PosAllCategories
                : PosAppStrings.PosCategoryNavAll,
            atRoot ? a.ActiveId == "" : a.SubtreeOn,
            Ux.Id("pos-cat-all"), () => SelectCategory(atRoot ? "" : level, !atRoot)));
        // The level's children; those with children of their own get a "›" to show they drill
        // further.
        foreach (CdnCategory c in a.Nav.Children(level))
        {
            string id = c.Id;
            row.Children.Add(Ux.Chip(a.Nav.HasChildren(id) ? c.Name + " ›" : c.Name,
                a.ActiveId == id && !a.SubtreeOn,
                Ux.Id("pos-cat-" + c.Id), () => SelectCategory(id, false)));
        }
        return Ux.Group("pos-category-strip", HScroll(row));
    }

    /// <summary>Tiles-mode breadcrumb: ⬅ Up, Back to All, then the ancestor path
    /// up to and including the active category.</summary>
    private Control TrailBar(TakingMenuArea a)
    {
        // The Back lambda uses the area as it stood when this bar was built, not whatever _area
        // holds at click time.
        var area = a;
        StackPanel row = Ux.Row(
            StripButton("⬅", PosAppStrings.PosCategoryNavBack, Ux.Id("pos-category-trail-up"),
                () =>
                {
                    var (id, sub) = TakingScreen.DrillUp(area);
                    SelectCategory(id, sub);
                }),
            Ux.Chip(PosAppStrings.PosAllCategories, false, Ux.Id("pos-category-trail-root"),
                () => SelectCategory("", false)));
        // One chip per category on the path to the active one, each jumping straight to that
        // level.
        foreach (CdnCategory c in a.Nav.Trail(a.Tree, a.ActiveId))
        {
            string id = c.Id;
            row.Children.Add(Ux.Chip(c.Name, a.ActiveId == id && !a.SubtreeOn,
                Ux.Id("pos-category-crumb-" + c.Id), () => SelectCategory(id, false)));
        }
        // Subtree mode: a selected, inert "all" chip.
        if (a.SubtreeOn)
            row.Children.Add(Ux.Chip(PosAppStrings.PosCategoryNavAll, true,
                Ux.Id("pos-category-trail-subtree"), () => { }));
        return Ux.Group("pos-category-trail", HScroll(row));
    }

    /// <summary>Icon button for the nav strips.</summary>
    private static Button StripButton(string label, string name, string testId, Action onClick)
    {
        // The button gets an accessible name because its visible label is only an arrow.
        Button b = Ux.Button(label, testId, onClick);
        AutomationName(b, name);
        b.MinHeight = 40;
        b.MinWidth = 48;
        b.Margin = new Thickness(0, 0, 6, 6);
        return b;
    }

    private void RenderMenu()
    {
        // Normally reuses the area from RenderTop. The fallback computes it when RenderMenu runs
        // before any top bar has been built.
        TakingMenuArea a = _area
            ?? TakingScreen.Compute(_ui, NavMode, _activeCatId, _subtree, _query, SearchIndex());
        // Quantity per item id across the ticket lines, used for tile badges, row steppers and the
        // menu key.
        IReadOnlyDictionary<string, double> qty = TakingScreen.QtyByItem(_ui.Lines);
        // Quantities are folded into a string sorted by item id, so equal quantities give equal
        // keys whatever the dictionary order, e.g. {b:1, a:2} becomes "a=2;b=1".
        var key = new MenuKey(_ui.Categories, _ui.CategoryNodes, _ui.Loading, _ui.MenuLoadFailed,
            _ui.Location?.Id, Layout, NavMode, a.ActiveId, a.SubtreeOn, _query,
            string.Join(";", qty.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => $"{kv.Key}={kv.Value}")));
        // Skip when nothing the menu depends on changed — otherwise every store
        // snapshot tears the tiles down under a cashier who is still looking at them.
        if (key == _menuKey)
            return;
        // The key is stored before the build, so a later render with equal inputs skips
        // rebuilding.
        _menuKey = key;
        _menu.Content = MenuArea(a, qty);
    }

    /// <summary>The menu area: the drill cards (Back, the current category's
    /// subcategories, "all in level"), then the shown categories' items as
    /// tiles or rows.</summary>
    private Control MenuArea(TakingMenuArea area, IReadOnlyDictionary<string, double> qty)
    {
        // An inactive or still-loading menu shows a spinner whatever categories exist.
        if (!_ui.Active || _ui.Loading)
            return new LoadingBox();
        // The failure panel needs a failed load, no categories and the retry option; otherwise
        // whatever categories did load are drawn normally.
        if (_ui.MenuLoadFailed && _ui.Categories.Count == 0 && O.RetryMenu)
        {
            var failed = Ux.Text(PosAppStrings.PosTakingMenuLoadFailed, "Garvora.Text.Body",
                Ux.Rgb(0xDC2626, 1), false, true);
            failed.TextAlignment = TextAlignment.Center;
            Button retry = Ux.Button(PosAppStrings.PosTakingRetry, Ux.Id("pos-menu-retry"),
                Ctl.RetryMenu, ButtonKind.Primary);
            retry.HorizontalAlignment = HorizontalAlignment.Center;
            StackPanel failedPanel = Ux.Column(12, failed, retry);
            failedPanel.HorizontalAlignment = HorizontalAlignment.Center;
            failedPanel.VerticalAlignment = VerticalAlignment.Center;
            return failedPanel;
        }
        // Nothing to show for the current category or query.
        if (area.IsEmpty)
            return new EmptyState { Title = PosAppStrings.PosMenuEmpty };

        bool tiles = Layout == Catalog.PosLayout.Tiles;
        StackPanel list = new() { Margin = new Thickness(12) };
        // In tiles mode the category cards wrap instead of stacking.
        WrapPanel? drill = tiles ? new WrapPanel() : null;
        // Drill cards go into a wrap panel in tiles mode and stack straight into the list
        // otherwise.
        void Drill(Control e)
        {
            if (drill is not null) drill.Children.Add(e);
            else list.Children.Add(e);
        }
        // Back is a card in the menu itself, going up one level like Escape.
        if (area.Drill.ShowBack)
            Drill(NavItem(PosAppStrings.PosCategoryNavBack, "⬅", null,
                Ux.Id("pos-category-back-tile"), () =>
                {
                    var (id, sub) = TakingScreen.DrillUp(area);
                    SelectCategory(id, sub);
                }, null, tiles));
        foreach (CdnCategory c in area.Drill.Kids)
        {
            string id = c.Id;
            // The hint counts subcategories when there are any, otherwise the category's own
            // items; a chevron marks cards that drill further.
            int subCount = area.Nav.Children(id).Count;
            string hint = subCount > 0
                ? PosAppStrings.PosCategorySubCount(subCount)
                : PosAppStrings.PosCategoryItemCount(area.Nav.OwnCountOf(id));
            Drill(NavItem(c.Name, "📁", hint, Ux.Id("pos-category-tile-" + c.Id),
                () => SelectCategory(id, false), subCount > 0 ? "›" : null, tiles));
        }
        // "All in level" appears only when the area supplies a count; it selects the active
        // category in subtree mode.
        if (area.Drill.AllInLevelCount is { } all)
            Drill(NavItem(PosAppStrings.PosCategoryNavAll, "🗂",
                PosAppStrings.PosCategoryItemCount(all), Ux.Id("pos-category-all-tile"),
                () => SelectCategory(area.ActiveId, true), null, tiles));
        // The wrap panel joins the list only when it has cards, and before the items, so drill
        // cards always come first.
        if (drill is not null && drill.Children.Count > 0)
            list.Children.Add(drill);
        foreach (CdnCategory cat in area.Shown)
        {
            // List mode always heads each category; tiles mode does so only when the area asks.
            if (area.ShowHeaders || !tiles)
            {
                var header = Ux.Section(cat.Name);
                header.Margin = new Thickness(4, 10, 4, 4);
                list.Children.Add(header);
            }
            if (tiles)
            {
                WrapPanel tilesPanel = new();
                foreach (CdnMenuItem item in cat.Items)
                    tilesPanel.Children.Add(Tile(item, qty.GetValueOrDefault(item.Id)));
                list.Children.Add(tilesPanel);
            }
            else
                foreach (CdnMenuItem item in cat.Items)
                    list.Children.Add(ItemRow(item, qty.GetValueOrDefault(item.Id)));
        }
        // The scroller fills the menu area; the content scrolls inside it.
        ScrollViewer scroll = new()
        {
            Content = list,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        };
        // Everything is wrapped in one scroll viewer so the menu scrolls inside its slot while the
        // top bar stays put.
        return Ux.Group("taking-menu", scroll);
    }

    /// <summary>The first item the cashier can actually add, in display order.</summary>
    private CdnMenuItem? FirstShownItem() =>
        _area?.Shown.SelectMany(c => c.Items).FirstOrDefault(i => !TakingScreen.IsDisabled(i));

    /// <summary>Menu tap — opens the Item Options screen.</summary>
    private void TapItem(CdnMenuItem item)
    {
        // Stoplisted items stay visible but tapping them does nothing.
        if (TakingScreen.IsDisabled(item))
            return;
        // Selection resets, so SelectedLine falls back to the ticket's last line.
        _selectedLineId = null;
        // The controller records the item as being edited, and the next render's SyncItemOptions
        // opens the sheet.
        Ctl.OpenItemOptions(item);
    }

    /// <summary>
    /// Builds a category, back or "all" card. Tiles are fixed at 150 by 177 with the icon above the
    /// name; rows are at least 56 high with the icon before the name.
    /// </summary>
    private static Button NavItem(string label, string leading, string? hint, string testId,
        Action onClick, string? trailing, bool tile)
    {
        StackPanel text = new() { VerticalAlignment = VerticalAlignment.Center };
        var name = Ux.Text(label, "Garvora.Text.Body", null, true, true);
        // Two lines, no more.
        name.MaxHeight = 44;
        text.Children.Add(name);
        if (hint != null)
            text.Children.Add(Ux.Caption(hint));
        Control body;
        if (tile)
        {
            // Tile: the icon on top of the name, 150x177.
            var icon = Ux.Text(leading, "Garvora.Text.Title", null, false, true);
            icon.FontSize = 26;
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            name.TextAlignment = TextAlignment.Center;
            text.HorizontalAlignment = HorizontalAlignment.Center;
            StackPanel stack = Ux.Column(4, icon, text);
            stack.VerticalAlignment = VerticalAlignment.Center;
            body = stack;
        }
        else
        {
            var icon = Ux.Text(leading, "Garvora.Text.Title", null, false, true);
            icon.Margin = new Thickness(0, 0, 10, 0);
            icon.VerticalAlignment = VerticalAlignment.Center;
            body = Ux.Row(icon, text);
        }
        Grid inner = new();
        inner.Children.Add(body);
        // The trailing chevron shares the grid cell with the body and is pinned right: at the top
        // on tiles, centred on rows.
        if (trailing != null)
        {
            var ch = Ux.Text(trailing, "Garvora.Text.Title", null, false, true);
            ch.Opacity = 0.6;
            ch.HorizontalAlignment = HorizontalAlignment.Right;
            ch.VerticalAlignment = tile ? VerticalAlignment.Top : VerticalAlignment.Center;
            inner.Children.Add(ch);
        }
        // Only when the card button's content is a Border does it get the alternate surface;
        // otherwise the default card background stays.
        Button b = Ux.CardButton(inner, testId, label, onClick);
        b.Margin = new Thickness(4);
        // Category cards sit on the alternate surface.
        if (b.Content is Border navCard)
            navCard.Res<Border>(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        if (tile)
        {
            b.Width = TileWidth;
            b.Height = 177;
        }
        else
            b.MinHeight = 56;
        return b;
    }

    /// <summary>Menu tile: the dish photo (or its monogram placeholder) with the
    /// ordered-count badge, then the name, a stoplist mark and the price. A
    /// stoplisted dish keeps its tile, dimmed.</summary>
    private Button Tile(CdnMenuItem item, double ticketQty)
    {
        // Builds a menu tile 150 wide: a 125-high photo face, then name, stoplist mark and price.
        // Stoplisted tiles are dimmed but still built, and TapItem ignores their taps.
        bool stop = TakingScreen.IsDisabled(item);
        Grid face = new() { Height = 125 };
        // With no photo URL, Frame gets the item's monogram and a placeholder colour derived from
        // its id.
        string? photo = PhotoUrl(item);
        face.Children.Add(TakingPictures.Frame(photo, null, 125,
            TakingScreen.Monogram(item.Name), TakingScreen.PlaceholderArgb(item.Id)));
        // The badge appears only when the item is on the ticket; FormatQty gives its text, e.g. 2
        // shows as "2".
        if (ticketQty > 0)
        {
            // Ordered-count badge in the photo's top-right corner.
            Border badge = new()
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(13),
                Margin = new Thickness(6),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = QtyFormat.FormatQty(ticketQty),
                    Foreground = Brushes.White,
                    FontWeight = FontWeight.Bold,
                    FontSize = 12,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            badge.Res<Border>(Border.BackgroundProperty, "Garvora.Brand.Brand.Brush");
            face.Children.Add(badge);
        }
        var text = Ux.Text(item.Name, "Garvora.Text.Body", null, true, true);
        // A fixed name height keeps price lines aligned across a row of tiles.
        text.Height = 40;
        StackPanel meta = new() { Margin = new Thickness(8, 6, 8, 6) };
        meta.Children.Add(text);
        if (stop)
            meta.Children.Add(Ux.Text(PosAppStrings.PosStoplist, "Garvora.Text.Caption",
                Ux.Rgb(0xDC2626, 1), false, true));
        meta.Children.Add(Ux.Text(Ux.Price(item.Price, _ui.Currency), "Garvora.Text.Body", null, true, true));
        StackPanel col = new();
        col.Children.Add(face);
        col.Children.Add(meta);
        Button b = Ux.CardButton(col, Ux.Id("pos-tile-" + item.Id), item.Name,
            () => TapItem(item));
        // The photo runs edge to edge.
        if (b.Content is Border tileCard)
            tileCard.Padding = new Thickness(0);
        b.Width = TileWidth;
        b.Margin = new Thickness(4);
        // Tiles are dimmed more (0.45) than list rows (0.6).
        if (stop)
            b.Opacity = 0.45;
        // Adds the right-click and keyboard entry points to the dish card when enabled.
        WireDishCard(b, item);
        return b;
    }

    /// <summary>List-layout row: name with a stoplist or has-options hint, the
    /// price, and − / N / + steppers once a plain dish is on the ticket; a tap
    /// opens Item Options.</summary>
    private Button ItemRow(CdnMenuItem item, double ticketQty)
    {
        // Builds a list-layout row. A tap or "+" opens Item Options; for plain items already on
        // the ticket, "−" lowers a matching line.
        bool stop = TakingScreen.IsDisabled(item);
        bool plain = TakingScreen.IsPlain(item);
        StackPanel left = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 8, 4) };
        left.Children.Add(Ux.Text(item.Name, "Garvora.Text.Body", null, true, true));
        if (stop)
            left.Children.Add(Ux.Text(PosAppStrings.PosStoplist, "Garvora.Text.Caption",
                Ux.Rgb(0xDC2626, 1), false, true));
        else if (!plain)
            left.Children.Add(Ux.Caption(PosAppStrings.PosHasOptions));
        var priceArea = Ux.Text(Ux.Price(item.Price, _ui.Currency), "Garvora.Text.Body",
            null, true, false);
        priceArea.VerticalAlignment = VerticalAlignment.Center;
        StackPanel trail = Ux.Row(priceArea);
        // Steppers only for plain items on the ticket; an item with options shows its quantity as
        // a pill instead.
        if (ticketQty > 0 && plain)
        {
            // "−" / N / "+" stepper.
            Button minus = StepButton("−", PosAppStrings.PosCancel, () =>
            {
                // MinusLineId picks which line for this item to decrease; with none, the tap does
                // nothing.
                string? lid = TakingScreen.MinusLineId(_ui.Lines, item.Id);
                if (lid != null)
                    Ctl.ChangeLineQty(lid, -1);
            });
            var num = Ux.Text(QtyFormat.FormatQty(ticketQty), "Garvora.Text.Title", null, false, false);
            num.MinWidth = 22;
            num.TextAlignment = TextAlignment.Center;
            num.VerticalAlignment = VerticalAlignment.Center;
            num.Res<TextBlock>(TextBlock.ForegroundProperty, "Garvora.Brand.Brand.Brush");
            // "+" goes through TapItem, so it opens Item Options just as tapping the row does.
            Button plus = StepButton("+", PosAppStrings.PosAddToTicket, () => TapItem(item));
            var card = Ux.Group("menu-item-stepper-" + item.Id, Ux.Row(minus, num, plus), item.Name);
            card.Margin = new Thickness(4, 0, 0, 0);
            trail.Children.Add(card);
        }
        else if (ticketQty > 0)
        {
            // Not a plain dish: show the added quantity as a pill.
            Border pill = Ux.Pill("×" + QtyFormat.FormatQty(ticketQty), 0xFF2563EB, "menu-item-badge-" + item.Id);
            pill.Margin = new Thickness(8, 0, 8, 0);
            trail.Children.Add(pill);
        }
        Button b = Ux.CardButton(Ux.Split(left, trail), Ux.Id("menu-item-" + item.Id), item.Name,
            () => TapItem(item));
        if (b.Content is Border rowCard)
            rowCard.Padding = new Thickness(12, 4, 4, 4);
        b.MinHeight = 56;
        b.Margin = new Thickness(0, 2, 0, 2);
        if (stop)
            b.Opacity = 0.6;
        WireDishCard(b, item);
        return b;
    }

    /// <summary>Square step button for the qty row — touch targets ≥48.</summary>
    private static Button StepButton(string label, string name, Action onClick)
    {
        // Minimum width 48 keeps the step buttons touch-sized.
        Button b = Ux.Button(label, null, onClick);
        AutomationName(b, name);
        b.MinWidth = 48;
        b.Padding = new Thickness(6);
        b.FontWeight = FontWeight.Bold;
        return b;
    }

    /// <summary>Dish-card entry points on a card button: right-click, and the
    /// context-menu key or Shift+F10 (tunnelled).</summary>
    private void WireDishCard(Button b, CdnMenuItem item)
    {
        // With dish cards disabled, no handlers are attached.
        if (!O.DishCard)
            return;
        // handledEventsToo lets the handler run even when the card button has already marked the
        // release handled; only a right-button press opens the card.
        b.AddHandler(PointerReleasedEvent, (_, e) =>
        {
            if (e.InitialPressMouseButton != MouseButton.Right)
                return;
            e.Handled = true;
            OpenDishCard(item);
        }, RoutingStrategies.Bubble, handledEventsToo: true);
        // Tunnelling catches the context-menu key and Shift+F10 before the button itself handles
        // the key.
        b.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Apps || (e.Key == Key.F10 && e.KeyModifiers == KeyModifiers.Shift))
            {
                e.Handled = true;
                OpenDishCard(item);
            }
        }, RoutingStrategies.Tunnel);
    }

    private string? PhotoUrl(CdnMenuItem item)
    {
        // No URL without an image flag, a non-empty location prefix and an images base. For
        // example base "B/", prefix "p" and id "42" give "B/p/menu-photos/42/medium.webp", with
        // the trailing slash trimmed.
        if (!item.HasImage || _ui.Location?.S3Prefix is not { Length: > 0 } prefix)
            return null;
        string? u = Session.Auth.Sessions.Brand.ImagesBase;
        if (u == null)
            return null;
        return $"{u.TrimEnd('/')}/{prefix}/menu-photos/{item.Id}/medium.webp";
    }

    /// <summary>Show the Item Options screen exactly while the controller has a
    /// dish checked out. Any other dismissal still clears the checkout so the
    /// next tap can open again.</summary>
    private void SyncItemOptions()
    {
        // The item the controller is editing, or null when none.
        CdnMenuItem? will = _ui.Editing;
        if (_options is { } cur)
        {
            // When the open sheet belongs to a different item or none, the field is cleared before
            // closing. If closing runs the sheet's dismiss callback, that callback then finds
            // Editing pointing elsewhere and leaves the controller alone.
            if (will == null || will.Id != cur.Item.Id)
            {
                _options = null;
                _shell.Close(cur);
            }
        }
        // Stop when nothing is being edited, or when the sheet for this item is already open.
        if (will == null || _options != null)
            return;
        // The sheet gets a dish-card link only when that option is on. Adding passes variants,
        // add-ons, modifiers and quantity to AddLine with the remaining arguments fixed.
        _options = new ItemOptionsView(this, will, _ui.Currency, _ui.Locale, O.DishCard
            ? () => OpenDishCard(will)
            : null,
            (variants, addons, modifiers, qty) => Ctl.AddLine(will, variants, addons, qty, false, null, false, null, modifiers),
            () =>
                {
                    // On dismissal the field is cleared, and the controller's edit is closed only
                    // if it still points at this item, so a late dismissal cannot cancel a newer
                    // edit.
                    _options = null;
                    if (Ctl.Taking.Value.Editing?.Id == will.Id)
                    {
                        Ctl.CloseItemOptions();
                    }
                });
        _shell.Open(_options, "item-options", SheetPlacement.Right, 520);
    }

    /// <summary>
    /// Lets sheets that hold this view close themselves through the shell.
    /// </summary>
    internal void CloseSheet(Control sheet) => _shell.Close(sheet);

    private void OpenDishCard(CdnMenuItem item)
    {
        // Declared first so the callbacks can refer to the card; they can only run after the
        // assignment, which makes the null-forgiving operator hold.
        DishCardView? card = null;
        card = new DishCardView(
            item,
            _ui.Currency,
            _ui.Locale,
            PhotoUrl(item),
            () => _shell.Close(card!),
            () => { _shell.Close(card!); TapItem(item); });
        _shell.Open(card, "dish-card", SheetPlacement.Right, 520);
    }

    // ---- The authored palette ----------------------------------------------
    //
    // When the active screen design carries a theme, its tokens are set as this
    // view's own resources; otherwise the application theme stands.

    private Garvora.Pos.Catalog.PosScreenView Scr => _ui.View.Screen;

    /// <summary>Re-apply the screen's palette when the application theme changes.</summary>
    private void OnUiTheme(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(ApplyScreenStyle);

    /// <summary>
    /// Applies the active screen theme by writing resources into this view. The state is keyed on
    /// theme, dark mode and high contrast, and an unchanged key returns at once. Otherwise every
    /// key set last time is removed and the palette aliases, brand accent, soft accent, Fluent
    /// accent ramp, on-accent foregrounds, slider fills and system accent colours are set again.
    /// </summary>
    private void ApplyScreenStyle()
    {
        var theme = _ui.View.ActiveTheme;
        var key = (theme, GarvoraTheme.IsDark, SystemTheme.IsHighContrast());
        // On the first call there is no prior key, so the style is always applied once.
        if (_styleApplied is var prior && prior.HasValue
            && prior.Value == (theme, key.Item2, key.Item3))
        {
            return;
        }
        _styleApplied = key;

        // Removing the previous keys lets the application theme show through again when the theme
        // goes away or high contrast turns on.
        foreach (object k in _styleKeys)
            Resources.Remove(k);
        _styleKeys.Clear();
        // No authored palette, or high contrast: the application theme stands.
        if (theme is null || key.Item3)
            return;

        bool dark = key.Item2;
        // The palette for the current mode may be null; then only accent resources are set, over
        // the application theme's surfaces.
        var colors = theme.PaletteFor(dark);
        if (colors is not null)
        {
            // Each alias writes both the .Color and .Brush keys that controls look up, e.g.
            // "Garvora.Brand.Border.Brush" used by the side border.
            Alias("Garvora.Brand.Surface", colors.Surface);
            Alias("Garvora.Brand.Bg", colors.Panel);
            Alias("Garvora.Brand.SurfaceAlt", colors.StripBg);
            Alias("Garvora.Brand.Border", colors.Border);
            Alias("Garvora.Brand.TextPrimary", colors.Text);
            Alias("Garvora.Brand.TextMuted", colors.Muted);
        }
        // No palette colours → the application theme's own surface.
        uint surface = colors is not null ? colors.Surface
            : Avalonia.Controls.ResourceNodeExtensions.TryFindResource(
                  this, "Garvora.Brand.Surface.Color",
                  ActualThemeVariant, out var found) && found is Avalonia.Media.Color sc
                ? RgbOf(sc) : (dark ? 0x1F2937u : 0xFFFFFFu);
        // The accent is made readable against the surface worked out above. With no palette and no
        // surface resource that is 0x1F2937 in dark mode and 0xFFFFFF in light mode.
        uint style = PosScreenTheme.ReadableAccent(theme.Accent, surface);
        // Replaces the brand brush used by badges, notes and the draft header.
        Alias("Garvora.Brand.Brand", style);
        // A soft tint of the accent over the surface.
        Alias("Garvora.Brand.AccentSoft", PosScreenTheme.Mix(style, surface, 0.85));
        // Fluent's accent ramp follows the screen's brand, so checkboxes,
        // toggles and sliders match the rest of the screen.
        var ramp = new Garvora.UI.Theme.AccentRamp(style,
            PosScreenTheme.Mix(style, 0xFFFFFF, 0.25),
            PosScreenTheme.Mix(style, 0xFFFFFF, 0.5),
            PosScreenTheme.Mix(style, 0xFFFFFF, 0.7),
            style,
            PosScreenTheme.Mix(style, 0, 0.2),
            PosScreenTheme.Mix(style, 0, 0.4));
        // The ramp's light steps mix the accent with white at weights 0.25, 0.5 and 0.7, and its
        // dark steps with black at 0.2 and 0.4; FluentAccentMap picks which step and alpha each
        // Fluent resource gets in this mode.
        foreach (var (res, c, a) in Garvora.UI.Theme.FluentAccentMap.For(ramp, dark))
            Set(res, new SolidColorBrush(ToColor(c), a));
        // Foreground on accent fills is chosen to read on the fill the ramp picks.
        uint onFill = dark ? ramp.Light2 : ramp.Dark1;
        // The foreground colour comes from OnAccent applied to Light2 in dark mode or Dark1 in
        // light mode, and is shared by every control state listed below.
        var onAccent = new SolidColorBrush(ToColor(PosScreenTheme.OnAccent(onFill)));
        foreach (string on in new[]
                 {
                     "AccentButtonForeground", "AccentButtonForegroundPointerOver", "AccentButtonForegroundPressed",
                     "TextOnAccentFillColorPrimaryBrush",
                     "ToggleButtonForegroundChecked", "ToggleButtonForegroundCheckedPointerOver",
                     "ToggleButtonForegroundCheckedPressed",
                     "CheckBoxCheckGlyphForegroundChecked", "CheckBoxCheckGlyphForegroundCheckedPointerOver",
                     "CheckBoxCheckGlyphForegroundCheckedPressed",
                     "RadioButtonCheckGlyphFill", "RadioButtonCheckGlyphFillPointerOver",
                     "RadioButtonCheckGlyphFillPressed",
                 })
        {
            Set(on, onAccent);
        }

        // The same fill for the slider track and the system highlight accent.
        var onTrack = new SolidColorBrush(ToColor(onFill));
        // Slider value fills and the system highlight use the same ramp step as the on-accent
        // choice.
        foreach (string s in new[] { "SliderTrackValueFill", "SliderTrackValueFillPointerOver",
                     "SliderTrackValueFillPressed", "SystemControlHighlightAccentBrush" })
            Set(s, onTrack);
        // The system accent keys hold Color values, not brushes, since they are consumed as
        // colours.
        foreach ((string res, uint argb) in new[]
                 {
                     ("SystemAccentColor", ramp.Accent),
                     ("SystemAccentColorLight1", ramp.Light1),
                     ("SystemAccentColorLight2", ramp.Light2),
                     ("SystemAccentColorLight3", ramp.Light3),
                     ("SystemAccentColorDark1", ramp.Dark1),
                     ("SystemAccentColorDark2", ramp.Dark2),
                     ("SystemAccentColorDark3", ramp.Dark3),
                 })
        {
            Set(res, ToColor(argb));
        }
    }

    private void Alias(string key, uint rgb)
    {
        // Each call adds two entries, "<key>.Color" and "<key>.Brush", both opaque.
        Set(key + ".Color", ToColor(rgb));
        Set(key + ".Brush", new SolidColorBrush(ToColor(rgb)));
    }

    private void Set(object key, object value)
    {
        // Every key set is recorded, so the next ApplyScreenStyle can remove exactly these. A key
        // set twice is listed twice, and removing an already-removed key does no harm.
        Resources[key] = value;
        _styleKeys.Add(key);
    }

    private static Avalonia.Media.Color ToColor(uint rgb) =>
        Avalonia.Media.Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    private static uint RgbOf(Avalonia.Media.Color c) =>
        ((uint)c.R << 16) | ((uint)c.G << 8) | c.B;

    /// <summary>
    /// The label follows the submit kind: "send new" with the count of new lines, "charge", or
    /// otherwise "send to kitchen".
    /// </summary>
    private string SubmitLabel() => TakingScreen.SubmitKindOf(_ui, ServiceMode) switch
    {
        SubmitKind.SendNew => PosAppStrings.PosTakingSendNew(_ui.NewCount),
        SubmitKind.Charge => PosAppStrings.PosCharge,
        _ => PosAppStrings.PosSendToKitchen,
    };

    /// <summary>Send/Charge is possible: a submittable ticket not already in flight.</summary>
    private bool CanSubmitNow => TakingScreen.CanSubmit(_ui) && !_ui.Submitting;

    /// <summary>Ticket column: title, lines, totals and the ticket bar. Narrow
    /// layout: the ticket bar docks at the bottom and the full ticket opens in
    /// a sheet.</summary>
    private void RenderTicket()
    {
        // The notes box is refreshed from the snapshot before any ticket host is rebuilt.
        SyncOrderNotes();
        if (_wide)
        {
            // In wide mode the bottom bar is cleared and the ticket is rebuilt as a docked column:
            // title on top, bar at the bottom, scrolling lines in between.
            _bar.Content = null;
            var title = Ux.Title(PosAppStrings.PosTicket);
            title.Margin = new Thickness(12, 10, 12, 4);
            DockPanel root = new();
            DockPanel.SetDock(title, Dock.Top);
            root.Children.Add(title);
            // The bar in the docked column does not open a sheet; the full ticket is already
            // visible.
            var barWide = TicketBar(openable: false);
            DockPanel.SetDock(barWide, Dock.Bottom);
            root.Children.Add(barWide);
            // The lines scroll under the title; the ticket bar stays docked below.
            ScrollViewer lines = new()
            {
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                Content = new Border { Child = TicketBody(false), Padding = new Thickness(12, 0, 12, 12) },
            };
            // Added last so the scrolling lines fill the space between title and bar.
            root.Children.Add(lines);
            _side.Content = root;
        }
        else
        {
            // In narrow mode only the bar is shown. An open ticket sheet gets a fresh body with
            // its own Submit button, while the sheet itself stays open.
            _side.Content = null;
            _bar.Content = TicketBar(openable: true);
            _ticketSheet?.SetBody(TicketBody(true));
        }
    }

    /// <summary>Count + subtotal summary plus the Submit button, under the
    /// ticket command row when the screen has one; on the narrow layout the
    /// summary opens the ticket sheet.</summary>
    private Control TicketBar(bool openable)
    {
        // The summary shows the ticket count and the snapshot's subtotal.
        Control summary = Ux.Column(0,
            Ux.Caption($"{PosAppStrings.PosTicket}: {TakingScreen.TicketCount(_ui.Lines)}"),
            Ux.Title(Ux.Price(_ui.Subtotal, _ui.Currency)));
        if (openable)
        {
            Button open = Ux.CardButton(summary, null,
                PosAppStrings.PosTicket, OpenTicketSheet);
            // The summary opens the sheet only when CanOpenTicket allows it for this ticket and
            // order-notes option.
            open.IsEnabled = TakingScreen.CanOpenTicket(_ui, O.OrderNotes);
            if (open.Content is Border openChrome)
            {
                // The open-ticket summary reads as plain text, not a card.
                openChrome.BorderThickness = new Thickness(0);
                openChrome.Background = Avalonia.Media.Brushes.Transparent;
                openChrome.Padding = new Thickness(4);
            }
            summary = open;
        }
        // While a submit runs the button reads "sending", and it is disabled whenever CanSubmitNow
        // is false.
        Button send = Ux.Button(
            _ui.Submitting ? PosAppStrings.PosTakingSending : SubmitLabel(),
            Ux.Id("taking-send"), Submit, ButtonKind.Primary,
            CanSubmitNow);
        send.MinWidth = 180;
        send.MinHeight = 52;
        send.VerticalAlignment = VerticalAlignment.Center;
        var row = Ux.Split(summary, send);
        // With an authored layout, the ticket command row sits above the summary and Submit row.
        Control? commands = CommandRow("ticketBar", "ticketMore", Ux.Id("pos-cmd-ticket-more"));
        Control bar = commands is null ? row : Ux.Column(6, commands, row);
        Border chrome = new() { Child = bar, Padding = new Thickness(12, 8, 12, 8), BorderThickness = new Thickness(0, 1, 0, 0) };
        chrome.Res<Border>(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        chrome.Res<Border>(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        return chrome;
    }

    private void OpenTicketSheet()
    {
        // Only one ticket sheet at a time, and only when there is something to open.
        if (_ticketSheet is not null || !TakingScreen.CanOpenTicket(_ui, O.OrderNotes))
            return;
        _ticketSheet = new TicketSheetView(this);
        // The body is set before opening so the sheet never appears empty.
        _ticketSheet.SetBody(TicketBody(true));
        _shell.Open(_ticketSheet, "ticket", SheetPlacement.Right, 520);
    }

    /// <summary>
    /// Called when the sheet closes, so the next open creates a new one.
    /// </summary>
    internal void TicketSheetClosed() => _ticketSheet = null;

    /// <summary>Submit from the narrow ticket sheet, through the same path as
    /// the ticket bar.</summary>
    internal void SubmitFromSheet()
    {
        // Same checks and checkout path as Enter and the bar button.
        Submit();
    }

    /// <summary>The ticket contents (lines, undo, totals, Submit), shared by the
    /// wide docked column and the narrow ticket sheet.</summary>
    private Control TicketBody(bool includeSubmit)
    {
        // Builds the ticket contents: draft header, undo strip, lines or empty text, sent lines,
        // order notes, totals, Submit, then Discard.
        StackPanel col = new();
        if (_ui.DraftMode)
        {
            // "New products" block: lines added to an existing order from here on.
            var block = Ux.Text(PosAppStrings.PosTakingDraftNewBlock, "Garvora.Text.Section", null, false, true);
            block.Res<TextBlock>(TextBlock.ForegroundProperty, "Garvora.Brand.Brand.Brush");
            col.Children.Add(Ux.Group("pos-draft-new-block", block, block.Text));
        }
        // The undo strip shows while an undo record exists; the undo timer clears it after the
        // undo window.
        if (_undo is { Item1: var removed, Item2: var at })
        {
            // Undo strip for a just-removed line; it lasts a few seconds.
            var gone = Ux.Text(PosAppStrings.PosTakingLineRemoved(removed.Name), "Garvora.Text.Body", null, false, true);
            gone.VerticalAlignment = VerticalAlignment.Center;
            Button undo = Ux.Button(PosAppStrings.PosTakingUndo, Ux.Id("pos-undo-remove-action"), () =>
            {
                // The timer is stopped first so its tick cannot re-render over the restore.
                _undoTimer.Stop();
                _undo = null;
                // Restored at its old position.
                Ctl.RestoreLine(removed, at);
            });
            Border chrome = new()
            {
                Child = Ux.Split(gone, undo),
                Padding = new Thickness(10, 4, 4, 4),
                CornerRadius = new CornerRadius(8),
                Background = Ux.Rgb(0x1F2937, 0.9),
            };
            gone.Foreground = Brushes.White;
            chrome.Margin = new Thickness(0, 4, 0, 4);
            col.Children.Add(Ux.Group("pos-undo-remove", chrome, gone.Text));
        }
        // Evaluated once so every Submit button in this body agrees.
        bool canSubmit = CanSubmitNow;
        if (_ui.Lines.Count == 0)
        {
            col.Children.Add(Ux.Muted(PosAppStrings.PosTicketEmpty));
            // A draft with no new lines still lists what was already sent.
            if (_ui.DraftMode && _ui.SentLines.Count > 0)
                col.Children.Add(SentBlock());
            if (OrderNotesOn)
                col.Children.Add(OrderNotesField());
            // A draft can still be submitted with no new lines.
            if (_ui.DraftMode && canSubmit && includeSubmit)
                col.Children.Add(Ux.Wide(Ux.Button(SubmitLabel(), null, Submit, ButtonKind.Primary)));
        }
        else
        {
            // The selected line is highlighted (the last line by default).
            string? selected = SelectedLine()?.LineId;
            // Exactly one line is highlighted: the selected one, or the last when none is
            // selected.
            foreach (TicketLine l in _ui.Lines)
                col.Children.Add(LineRow(l, l.LineId == selected));
            if (_ui.DraftMode && _ui.SentLines.Count > 0)
                col.Children.Add(SentBlock());
            if (OrderNotesOn)
                col.Children.Add(OrderNotesField());
            // The total here is summed from the line totals.
            double subtotal = _ui.Lines.Sum(l => l.LineTotal);
            Control totalRow = Ux.Split(Ux.Title(PosAppStrings.PosTotal),
                Ux.Title(Ux.Price(subtotal, _ui.Currency)));
            totalRow.Margin = new Thickness(0, 12, 0, 0);
            col.Children.Add(totalRow);
            // A cash price appears only when CashPrice returns one for this subtotal and the
            // location's discount percent (0 when no location is set).
            double? cash = TakingScreen.CashPrice(subtotal,
                _ui.Location?.CashDiscountPercent ?? 0);
            if (cash is { } cp)
                col.Children.Add(Ux.Split(Ux.Muted("💵 " + PosAppStrings.PosCashPrice),
                    Ux.Muted(Ux.Price(cp, _ui.Currency))));
            // Only the sheet body gets its own Submit; the docked column uses the ticket bar's
            // button.
            if (includeSubmit)
            {
                Button send = Ux.Wide(Ux.Button(
                    SubmitLabel(),
                    null, Submit, ButtonKind.Primary,
                    canSubmit));
                send.Margin = new Thickness(0, 12, 0, 0);
                col.Children.Add(send);
            }
        }
        // With a screen layout, discarding the ticket is a command instead.
        if (O.DiscardTicket && _ui.Lines.Count > 0 && !Scr.HasLayout)
        {
            // Discarding always goes through the confirmation dialog in DiscardAsync.
            Button discard = Ux.Wide(Ux.Button(
                PosAppStrings.PosTakingDraftDeleteAction,
                Ux.Id("pos-draft-delete"),
                () => _ = DiscardAsync(),
                ButtonKind.Danger));
            discard.Margin = new Thickness(0, 6, 0, 0);
            col.Children.Add(discard);
        }
        return col;
    }

    /// <summary>
    /// Notes need both the screen option and the view's own flag.
    /// </summary>
    private bool OrderNotesOn => O.OrderNotes && _ui.View.ShowOrderNote;

    /// <summary>Attach the reused field (the same TextBox across re-renders keeps
    /// its caret) to a fresh labeled wrapper — detached from any prior host.</summary>
    private Control OrderNotesField()
    {
        // A control can have only one parent, so the shared notes box is detached before being
        // wrapped again.
        if (_orderNotes.Parent is Panel old)
            old.Children.Remove(_orderNotes);
        var wrap = Ux.Labeled(PosAppStrings.PosTakingOrderNotesLabel, _orderNotes);
        wrap.Margin = new Thickness(0, 8, 0, 0);
        return wrap;
    }

    private void SyncOrderNotes()
    {
        // The controller's notes are copied in unless the cashier is typing in the box or the text
        // already matches, so a snapshot never overwrites text mid-edit.
        string remote = _ui.OrderNotes ?? "";
        if (_orderNotes.IsKeyboardFocusWithin || (_orderNotes.Text ?? "") == remote)
            return;
        // The flag stops the box's TextChanged handler from writing this copy back to the
        // controller.
        _syncingNotes = true;
        _orderNotes.Text = remote;
        _syncingNotes = false;
    }

    private Control LineRow(TicketLine line, bool selected)
    {
        StackPanel left = new() { VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(Ux.Text(line.Name, "Garvora.Text.Body", null, true, true));
        // Options and the line's own note appear as captions under the name; a blank note shows a
        // faint "add note" hint when line notes are on.
        string? opts = line.OptionsText();
        if (opts is { Length: > 0 })
            left.Children.Add(Ux.Caption(opts));
        string? lineNote = line.Note?.Trim();
        if (lineNote is { Length: > 0 })
        {
            var note = Ux.Caption(lineNote);
            note.FontStyle = Avalonia.Media.FontStyle.Italic;
            note.Res<TextBlock>(TextBlock.ForegroundProperty, "Garvora.Brand.Brand.Brush");
            left.Children.Add(note);
        }
        else if (O.LineNotes)
        {
            var add = Ux.Caption(PosAppStrings.PosTakingLineNoteAdd);
            add.Opacity = 0.6;
            left.Children.Add(add);
        }
        left.Children.Add(Ux.Caption(Ux.Price(line.LineTotal, _ui.Currency)));
        bool guestOn = TakingScreen.LineGuestOn(_ui, O);
        bool courseOn = TakingScreen.LineCourseOn(_ui, O);
        if (guestOn || courseOn)
        {
            var chips = new WrapPanel();
            if (guestOn)
            {
                // A null or zero guest number shows as "no guest", and the badge is highlighted
                // only for a real guest.
                string name = "👤 " + (line.GuestNo is > 0 ? PosAppStrings.PosTakingGuestChip(line.GuestNo!.Value)
                        : PosAppStrings.PosTakingGuestNone);
                chips.Children.Add(Badge(name, line.GuestNo is > 0,
                    Ux.Id("pos-line-guest-" + line.LineId),
                    () => Ctl.CycleLineGuest(line.LineId)));
            }
            if (courseOn)
            {
                // A missing or non-positive course counts as course 1 and is not highlighted; held
                // lines get a lock and a "held" suffix.
                int c = line.Course is > 0 ? line.Course!.Value : 1;
                string name = (line.Held ? "🔒 " : "") + CourseName(c)
                    + (line.Held ? " · " + PosAppStrings.PosTakingCourseHeld : "");
                chips.Children.Add(Badge(name, c > 1,
                    Ux.Id("pos-line-course-" + line.LineId),
                    () => Ctl.CycleLineCourse(line.LineId)));
            }
            left.Children.Add(chips);
        }
        Button body = Ux.CardButton(left, O.LineNotes ? Ux.Id("pos-line-note-" + line.LineId) : null,
            line.Name,
            () =>
            {
                // Tapping a line selects it, then opens the note editor when line notes are on, or
                // re-renders to move the highlight.
                _selectedLineId = line.LineId;
                if (O.LineNotes) OpenLineNote(line.LineId);
                else RenderTicket();
            });
        if (body.Content is Border rowChrome)
        {
            rowChrome.BorderThickness = new Thickness(0);
            rowChrome.Padding = new Thickness(6, 4, 6, 4);
            // The selected row takes the soft accent; others are transparent so the card chrome
            // disappears.
            if (selected)
                rowChrome.Res<Border>(Border.BackgroundProperty, "Garvora.Brand.AccentSoft.Brush");
            else
                rowChrome.Background = Avalonia.Media.Brushes.Transparent;
        }
        body.MinHeight = 48;
        Control stepper;
        // Weighed lines show their weight and have no steppers; quantity steps do not apply to
        // them.
        if (line.SoldByWeight)
        {
            var weight = Ux.Text(QtyFormat.FormatLineQty(line.Quantity, true), "Garvora.Text.Body", null, true, false);
            weight.VerticalAlignment = VerticalAlignment.Center;
            weight.Margin = new Thickness(8, 0, 8, 0);
            stepper = weight;
        }
        else
        {
            var num = Ux.Text(QtyFormat.FormatQty(line.Quantity), "Garvora.Text.Title", null, false, false);
            num.MinWidth = 24;
            num.TextAlignment = TextAlignment.Center;
            num.VerticalAlignment = VerticalAlignment.Center;
            stepper = Ux.Row(
                StepButton("−", PosAppStrings.PosCancel, () => Ctl.ChangeLineQty(line.LineId, -1)),
                num,
                StepButton("+", PosAppStrings.PosAddToTicket,
                    () => Ctl.ChangeLineQty(line.LineId, +1)));
        }
        // Removal goes through RemoveWithUndo, which keeps the line for the undo strip when
        // restoring is enabled.
        Button remove = Ux.IconButton("\uE711",
            PosAppStrings.PosCancel, null,
            () => RemoveWithUndo(line.LineId));
        // Red remove control.
        remove.Foreground = Ux.Rgb(0xDC2626, 1);
        StackPanel linearTrail = Ux.Row(stepper, remove);
        linearTrail.VerticalAlignment = VerticalAlignment.Center;
        Control row = Ux.Split(body, linearTrail);
        row.Margin = new Thickness(0, 3, 0, 3);
        return row;
    }

    /// <summary>Small course/guest badge that cycles on press.</summary>
    private static Button Badge(string label, bool highlighted, string testId, Action onClick)
    {
        // Highlighted badges take the soft accent background; the others keep the default button
        // look.
        Button b = Ux.Button(label, testId, onClick);
        b.Padding = new Thickness(8, 2, 8, 2);
        b.Margin = new Thickness(0, 4, 6, 0);
        b.FontWeight = FontWeight.SemiBold;
        if (highlighted)
            b.Res<Button>(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,
                "Garvora.Brand.AccentSoft.Brush");
        return b;
    }

    /// <summary>Course badge label: the configured name, otherwise "… <n>".</summary>
    private string CourseName(int c) =>
        TakingScreen.CourseName(_ui.View.Coursing, c,
            n => PosAppStrings.PosTakingCourseLabel(n));

    /// <summary>
    /// Collapsed by default; the choice survives re-renders because it lives on the view.
    /// </summary>
    private bool _sentExpanded;

    /// <summary>Sent lines of an order being extended: a header row that
    /// expands or collapses the read-only lines with their kitchen status.</summary>
    private Control SentBlock()
    {
        StackPanel col = new() { Margin = new Thickness(0, 8, 0, 0) };
        string header = PosAppStrings.PosTakingDraftSentBlock(
            TakingScreen.SentCount(_ui.SentLines));
        Button toggle = Ux.CardButton(
            Ux.Split(Ux.Text(header, "Garvora.Text.Body", null, false, true),
                     Ux.Text(_sentExpanded ? "▴" : "▾", "Garvora.Text.Body", null, false, true)),
            Ux.Id("pos-draft-sent-block"), header,
            () => { _sentExpanded = !_sentExpanded; RenderTicket(); });
        toggle.MinHeight = 48;
        col.Children.Add(toggle);
        if (!_sentExpanded)
            return col;
        // Guest numbers are shown only when ShowSentGuest allows it; courses only above 1.
        bool showGuest = TakingScreen.ShowSentGuest(_ui);
        foreach (TicketLine l in _ui.SentLines)
        {
            StackPanel left = new();
            // Quantity × name, options and note, as sent to the kitchen.
            left.Children.Add(Ux.Text(QtyFormat.FormatLineQty(l.Quantity, l.SoldByWeight)
                    + " × " + l.Name, "Garvora.Text.Body", null, false, true));
            string? opts = l.OptionsText();
            if (opts is { Length: > 0 })
                left.Children.Add(Ux.Caption(opts));
            string? note = l.Note?.Trim();
            if (note is { Length: > 0 })
            {
                var n = Ux.Caption(note);
                n.FontStyle = Avalonia.Media.FontStyle.Italic;
                left.Children.Add(n);
            }
            // Guest and course as one caption.
            var meta = new List<string>();
            if (showGuest && l.GuestNo is > 0)
                meta.Add(PosAppStrings.PosTakingGuestChip(l.GuestNo!.Value));
            if (l.Course is > 1)
                meta.Add(CourseName(l.Course!.Value)
                    + (l.Held ? " · " + PosAppStrings.PosTakingCourseHeld : ""));
            if (meta.Count > 0)
                left.Children.Add(Ux.Caption(string.Join(" · ", meta)));
            var price = Ux.Caption(Ux.Price(l.LineTotal, _ui.Currency));
            price.Margin = new Thickness(8, 0, 0, 0);
            price.VerticalAlignment = VerticalAlignment.Center;
            // Each sent line gets its kitchen status pill next to its price.
            var right = Ux.Row(StatusBadge(l.WorkflowStatus), price);
            var row = Ux.Split(left, right);
            // Dimmed because sent lines are read-only.
            row.Opacity = 0.8;
            row.Margin = new Thickness(0, 4, 0, 4);
            col.Children.Add(Ux.Group("pos-sent-line-" + l.LineId, row, l.Name));
        }
        return col;
    }

    /// <summary>The status pill of a sent line: Preparing, Ready, Served,
    /// Cancelled or New.</summary>
    private static Control StatusBadge(string? workflowStatus)
    {
        // Any status StatusOf does not map to the four named kinds shows as New.
        Border pill = TakingScreen.StatusOf(workflowStatus) switch
        {
            SentLineStatus.Preparing => Ux.Pill(PosAppStrings.PosTakingLineStatusPreparing, 0xFF7C3AED),
            SentLineStatus.Ready => Ux.Pill(PosAppStrings.PosTakingLineStatusReady, 0xFF2563EB),
            SentLineStatus.Served => Ux.Pill(PosAppStrings.PosTakingLineStatusServed, 0xFF6B7280),
            SentLineStatus.Cancelled => Ux.Pill(PosAppStrings.PosTakingLineStatusCancelled, 0xFFDC2626),
            _ => Ux.Pill(PosAppStrings.PosTakingLineStatusNew, 0xFF6B7280),
        };
        return pill;
    }

    private TicketLine? SelectedLine() =>
        _ui.Lines.FirstOrDefault(l => l.LineId == _selectedLineId) ?? _ui.Lines.LastOrDefault();

    /// <summary>+/-: step the selected line by one (weighed lines excluded).
    /// True when the key was handled.</summary>
    private bool StepSelected(int delta)
    {
        TicketLine? line = SelectedLine();
        // No line, or a weighed one: the key stays unhandled.
        if (line == null || line.SoldByWeight)
            return false;
        // The stepped line becomes the selection, so further presses keep stepping it.
        _selectedLineId = line.LineId;
        Ctl.ChangeLineQty(line.LineId, delta);
        return true;
    }

    /// <summary>Delete removes the selected line. True when handled.</summary>
    private bool RemoveSelected()
    {
        TicketLine? line = SelectedLine();
        if (line == null)
            return false;
        // Deleting with the keyboard goes through the same undo path as the remove button.
        RemoveWithUndo(line.LineId);
        return true;
    }

    /// <summary>Removes a line; when restoring is enabled, the line and its
    /// position are kept for the undo strip.</summary>
    private void RemoveWithUndo(string lineId)
    {
        if (O.RestoreLine)
        {
            // The line's position is found in a copy of the snapshot; a line not found leaves any
            // earlier undo record in place.
            List<TicketLine> lines = _ui.Lines.ToList();
            int index = lines.FindIndex(l => l.LineId == lineId);
            if (index >= 0)
            {
                // Only the latest removal can be undone: a new record replaces the old one, and
                // restarting the timer gives it a full undo window.
                _undo = (lines[index], index);
                _undoTimer.Stop();
                _undoTimer.Start();
            }
        }
        // A removed selected line clears the selection, so SelectedLine falls back to the last
        // line.
        if (_selectedLineId == lineId)
            _selectedLineId = null;
        Ctl.RemoveLine(lineId);
    }

    /// <summary>Discard the entire ticket after a confirm dialog.</summary>
    private async Task DiscardAsync()
    {
        // Cancelling or dismissing the dialog leaves the ticket untouched.
        if (!await GarvoraDialogs.ShowAsync(this, new GarvoraDialog
        {
            Title = PosAppStrings.PosTakingDraftDeleteConfirmTitle,
            Content = new TextBlock { Text = PosAppStrings.PosTakingDraftDeleteConfirmText, TextWrapping = TextWrapping.Wrap },
            PrimaryText = PosAppStrings.PosTakingDraftDeleteAction,
            SecondaryText = PosAppStrings.PosCancel,
            IsDestructive = true,
            PrimaryTestId = Ux.Id("pos-draft-delete-confirm"),
        }))
        {
            return;
        }
        // The narrow sheet is closed before the ticket is discarded.
        if (_ticketSheet is { } ts)
            _shell.Close(ts);
        Ctl.DiscardTicket();
    }

    /// <summary>Line note editor: a sheet whose save stores the note and closes.</summary>
    private void OpenLineNote(string lineId)
    {
        // A line removed in the meantime means nothing opens.
        TicketLine? line = _ui.Lines.FirstOrDefault(l => l.LineId == lineId);
        if (line == null)
            return;
        // Declared first so the save and cancel callbacks can close the sheet they belong to.
        LineNoteView? view = null;
        view = new LineNoteView(line,
            note =>
            {
                // Saving stores the note through the controller before closing.
                Ctl.SetLineNote(lineId, note);
                _shell.Close(view!);
            },
            () => _shell.Close(view!));
        _shell.Open(view, "line-note", SheetPlacement.Center, 520);
    }

    /// <summary>
    /// Resource keys set by the last ApplyScreenStyle, removed at the start of the next.
    /// </summary>
    private readonly List<object> _styleKeys = new();
    /// <summary>
    /// Theme, dark and high-contrast values of the last applied style; null until the first call.
    /// </summary>
    private (PosScreenTheme?, bool, bool)? _styleApplied;
    /// <summary>
    /// The shared notes box, created once in the constructor.
    /// </summary>
    private readonly TextBox _orderNotes;
    /// <summary>
    /// True only while SyncOrderNotes writes the box.
    /// </summary>
    private bool _syncingNotes;
    /// <summary>
    /// One-shot timer that ends the undo window for a removed line.
    /// </summary>
    private readonly DispatcherTimer _undoTimer = new() { Interval = TakingScreen.UndoWindow };
    /// <summary>
    /// The removed line and its index, used to restore it in place.
    /// </summary>
    private (TicketLine, int)? _undo;
    /// <summary>
    /// The open narrow ticket sheet, or null; cleared by TicketSheetClosed.
    /// </summary>
    private TicketSheetView? _ticketSheet;
    /// <summary>
    /// The line the cashier last tapped or stepped; null means the last line.
    /// </summary>
    private string? _selectedLineId;

    /// <summary>
    /// Record equality compares every member. The two category lists use their default equality,
    /// which for ordinary list types is by reference, so a new snapshot list forces a rebuild; the
    /// other members, including the quantity string, compare by value.
    /// </summary>
    private sealed record MenuKey(IReadOnlyList<CdnCategory> Categories,
        IReadOnlyList<CdnCategory> Nodes,
        bool Loading,
        bool Failed,
        string? Location,
        Catalog.PosLayout Layout,
        Catalog.PosCategoryNavMode Nav,
        string ActiveId,
        bool Subtree,
        string Query,
        string Qty);
}
