/*
 * Builds the point-of-sale workspace. It has a header with the device menu, location name, offline
 * badge and operator name, and a host for the order-taking screen. Over these sit a timed flash
 * message and a stack of overlay sheets. Session events are subscribed on Loaded and removed on
 * Unloaded, and each handler queues a header re-render on the UI dispatcher. Open sheets are
 * tracked in a bottom-to-top list kept in step with an overlay grid; closing one also closes every
 * sheet above it and then moves focus back. The Open* helpers start their model loads without
 * awaiting them and show the sheet at once.
 */
using Avalonia;
using Avalonia.Layout;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Auth.UI.Avalonia;
using Garvora.Core.Support;
using System.Text.Json.Nodes;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Hall;
using Garvora.Pos.Money;
using Garvora.Pos.Scan;
using Garvora.Scan.Linux;
using Garvora.Scan;


namespace Garvora.Pos.App.Screens;

/// <summary>Workspace chrome: place head, offline flash, sheets layer over the taking area.</summary>
public sealed class PosShell : UserControl
{
    /// <summary>
    /// Overlay grid holding one holder per open sheet; it is the last child of the root grid, so it
    /// draws above everything else.
    /// </summary>
    readonly Grid _layer = new();
    /// <summary>
    /// Ordered bottom to top, so the last entry is the front sheet; every add or remove here is
    /// matched on _layer.Children.
    /// </summary>
    readonly List<(Grid holder, Control content)> _sheets = new();
    readonly ContentControl _takingHost = new();
    readonly TextBlock _place = Ux.Caption("");
    readonly TextBlock _operatorChip = Ux.Caption("");
    readonly Control _offlineBadge;
    readonly ContentControl _flashHost = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(16, 0, 16, 72) };
    /// <summary>
    /// The Tick handler wired in the constructor stops the timer after its first tick, so each
    /// flash clears once, five seconds after it was last shown.
    /// </summary>
    readonly DispatcherTimer _flashTimer = new() { Interval = TimeSpan.FromSeconds(5) };

    public PosShell(PosWindow window, PosSession session)
    {
        Window = window;
        Session = session;
        Models = new PosModels(session);

        Scans = new ScanHub(0, session.DeviceId);
        ScanHubAvaloniaExtensions.AttachHid(Scans, this);

        var deviceMenuButton = Ux.IconButton("\uf561", PosAppStrings.WinMenu, onTap: OpenDeviceMenu);
        _offlineBadge = Ux.Pill(PosAppStrings.PosOfflineBadge, 0xFFD97706u);
        var title = Ux.Title("Garvora POS");
        title.Margin = new Thickness(8, 0, 12, 0);
        var left = Ux.Row(deviceMenuButton, title, _place);
        _place.VerticalAlignment = VerticalAlignment.Center;
        title.VerticalAlignment = VerticalAlignment.Center;
        var right = Ux.Row(_offlineBadge, _operatorChip);
        _operatorChip.Margin = new Thickness(12, 0, 4, 0);
        _operatorChip.VerticalAlignment = VerticalAlignment.Center;

        // Split puts the menu, title and location on the left and the offline badge and operator
        // chip on the right.
        var head = Ux.Split(left, right);
        head.Margin = new Thickness(8, 6, 12, 6);
        var attention = new SyncAttentionBar(this);
        // Head and divider dock to the top and the attention bar to the bottom; _takingHost is
        // added last, so it fills the remaining space.
        var inner = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        inner.Children.Add(head);
        var divider = Ux.Divider();
        divider.Margin = new Thickness(0);
        DockPanel.SetDock(divider, Dock.Top);
        inner.Children.Add(divider);
        DockPanel.SetDock(attention, Dock.Bottom);
        inner.Children.Add(attention);
        inner.Children.Add(_takingHost);

        // Grid children overlap in add order: workspace, tip-after bar, flash toast, then the
        // sheet layer on top.
        var stack = new Grid();
        stack.Children.Add(inner);
        stack.Children.Add(TipAfterView.Bar(this, Models.TipAfter));
        stack.Children.Add(_flashHost);
        stack.Children.Add(_layer);
        Ux.Res(stack, Panel.BackgroundProperty, "Garvora.Brand.Bg.Brush");
        Content = stack;

        _flashTimer.Tick += (_, _) => { _flashTimer.Stop(); Session.Flash.Value = null; };

        // The views attach to their models before Checkout and the first taking screen are
        // created; SetTaking then installs the order-taking view.
        PinPadView.Attach(this, Models.Operator);
        CardChargeView.Attach(this, Models.Card);
        StandaloneSaleViews.Attach(this, Models.Standalone);
        TipAfterView.Attach(this, Models.TipAfter);
        Checkout = new PosCheckout(this);
        var taking = new PosTaking(this);
        SetTaking(taking, new OrderTakingView(this, taking));
        // When an exchange starts, the first open ReceiptsView is closed on the UI thread,
        // together with any sheets stacked above it.
        Models.Receipts.ExchangeStarted += () => DispatcherCompat.BeginInvoke(Dispatcher, () => CloseAll<ReceiptsView>());

        // Tunnel routing lets the shell see a key before the focused control inside a sheet does.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);

        // Session handlers are attached only while the shell is in the visual tree; the header is
        // rendered once right away instead of waiting for the first change event.
        Loaded += (_, _) =>
        {
            Session.Flash.Changed += OnFlash;
            Session.Operator.Changed += OnOperator;
            Session.Me.Changed += OnMe;
            Session.Network.Online.Changed += OnOnline;
            Session.LocationsChanged += OnLocations;
            RenderHead();
            Models.Start();
        };
        Unloaded += (_, _) =>
        {
            Session.Flash.Changed -= OnFlash;
            Session.Operator.Changed -= OnOperator;
            Session.Me.Changed -= OnMe;
            Session.Network.Online.Changed -= OnOnline;
            Session.LocationsChanged -= OnLocations;
        };
    }

    /// <summary>
    /// Hides the inherited Dispatcher so every BeginInvoke in this class targets the UI thread.
    /// </summary>
    public new Dispatcher Dispatcher => Dispatcher.UIThread;
    public PosWindow Window { get; }
    public PosSession Session { get; }
    public PosModels Models { get; }
    public ScanHub Scans { get; }

    public IPosTaking? Taking { get; private set; }

    public IPosCheckout? Checkout { get; set; }

    public bool HasSheets => _sheets.Count > 0;

    public event Action? ViewSettingsChanged;

    /// <summary>Re-render the floor after an order-view setting changes.</summary>
    public void NotifyViewSettingsChanged() => ViewSettingsChanged?.Invoke();

    /// <summary>
    /// Taken from Bounds; Open uses these to cap sheet size against the shell's current layout.
    /// </summary>
    public new double ActualWidth => Bounds.Width;
    public new double ActualHeight => Bounds.Height;

    /// <summary>
    /// The receipts model is handed the same taking object, so both stay in step when the screen is
    /// swapped.
    /// </summary>
    public void SetTaking(IPosTaking? taking, Control screen)
    {
        Taking = taking;
        Models.Receipts.Taking = taking;
        _takingHost.Content = screen;
    }

    /// <summary>
    /// Each handler ignores its argument and queues RenderHead on the UI dispatcher rather than
    /// updating controls directly.
    /// </summary>
    void OnOperator(OperatorUiState _) => DispatcherCompat.BeginInvoke(Dispatcher, RenderHead);
    void OnMe(Garvora.Core.Models.StaffIdentity? _) => DispatcherCompat.BeginInvoke(Dispatcher, RenderHead);
    void OnOnline(bool _) => DispatcherCompat.BeginInvoke(Dispatcher, RenderHead);
    void OnLocations() => DispatcherCompat.BeginInvoke(Dispatcher, RenderHead);

    void RenderHead()
    {
        _place.Text = Session.CurrentLocation?.DisplayName ?? "";
        var op = Session.Operator.Value.Operator;
        // An active operator is shown through the operator label; with none, the signed-in staff
        // name is shown, or nothing if there is no staff identity.
        _operatorChip.Text = op is null ? (Session.Me.Value?.Name ?? "") : PosAppStrings.PosOperatorChipLabel(op.Name);
        _offlineBadge.IsVisible = !Session.Network.IsOnline();
    }

    /// <summary>
    /// Stopping the timer first gives a new message its full five seconds; null or empty text
    /// clears the toast without restarting the timer.
    /// </summary>
    void OnFlash(string? text) => DispatcherCompat.BeginInvoke(Dispatcher, () =>
    {
        _flashTimer.Stop();
        if (string.IsNullOrEmpty(text)) { _flashHost.Content = null; return; }
        var border = new Border
        {
            Child = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White, MaxWidth = 560 },
            CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 12, 16, 12),
            Background = Ux.Rgb(0x1F2937, 0.94),
        };
        _flashHost.Content = Ux.Group("pos-offline-flash", border, text);
        _flashTimer.Start();
    });

    // — sheets —

    public void Open(Control sheet, string route,
        SheetPlacement placement = SheetPlacement.Right, double width = 520)
    {
        // Opening an instance that is already in the stack does nothing, so the same sheet never
        // appears twice.
        if (IsOpen(sheet)) return;
        var holder = new Grid();
        var scrim = new Border { Background = Ux.Rgb(0x000000, 0.35) };
        // The press is marked handled so it never reaches the controls underneath; a sheet whose
        // CanDismiss is false stays open.
        scrim.PointerPressed += (_, e) =>
        {
            e.Handled = true;
            if (sheet is IPosSheet canDismiss && !canDismiss.CanDismiss) return;
            Close(sheet);
        };
        holder.Children.Add(scrim);
        // Width is capped by the shell: at ActualWidth 600 the MaxWidth is 568, and at ActualWidth
        // 300 it bottoms out at 320. Side sheets stretch to full height; centered ones get rounded
        // corners.
        Control panel = new Border
        {
            Child = sheet, Width = width, MaxWidth = System.Math.Max(320, ActualWidth - 32),
            HorizontalAlignment = placement == SheetPlacement.Left ? HorizontalAlignment.Left
                : placement == SheetPlacement.Center ? HorizontalAlignment.Center : HorizontalAlignment.Right,
            VerticalAlignment = placement == SheetPlacement.Center ? VerticalAlignment.Center : VerticalAlignment.Stretch,
            CornerRadius = placement == SheetPlacement.Center ? new CornerRadius(12) : new CornerRadius(0),
            ClipToBounds = true, BorderThickness = new Thickness(1),
        };
        // For centered sheets only: at ActualHeight 500 the MaxHeight is 452, and it never drops
        // below 360.
        if (placement == SheetPlacement.Center) ((Border)panel).MaxHeight = System.Math.Max(360, ActualHeight - 48);
        Ux.Res((Border)panel, Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        Ux.Res((Border)panel, Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        holder.Children.Add(panel);
        _sheets.Add((holder, sheet));
        _layer.Children.Add(holder);
        // The route string is used only for the breadcrumb and the log entry.
        Window.Telemetry.AddBreadcrumb("navigation", route);
        Window.Log.Info("nav", route);
        // The sheet must receive the keyboard.
        DispatcherCompat.BeginInvoke(Dispatcher, DispatcherPriority.Input, () => PosSheet.FocusFirst(sheet));
    }

    public void Close(Control sheet)
    {
        // Unknown sheets are ignored. Otherwise the loop removes from the top down to this sheet:
        // with A, B, C open, Close(B) removes C and then B, and calls OnClosed on each one that
        // implements IPosSheet.
        var idx = _sheets.FindIndex(s => s.content == sheet);
        if (idx < 0) return;
        for (var index = _sheets.Count - 1; index >= idx; index--)
        {
            var (holder, content) = _sheets[index];
            _sheets.RemoveAt(index);
            _layer.Children.Remove(holder);
            (content as IPosSheet)?.OnClosed();
        }
        // Focus moves at Input priority after layout; the count is checked again inside the
        // callback because another sheet may be opened or closed before it runs.
        if (_sheets.Count > 0)
        {
            DispatcherCompat.BeginInvoke(Dispatcher, DispatcherPriority.Input, () =>
            {
                if (_sheets.Count > 0) PosSheet.FocusFirst(_sheets[_sheets.Count - 1].content);
            });
        }
        else
        {
            DispatcherCompat.BeginInvoke(Dispatcher, DispatcherPriority.Input, () =>
            {
                // The taking screen is focused only if focus is not already inside it, so an
                // existing caret position is kept.
                if (_sheets.Count == 0 && _takingHost.Content is Control taking && !taking.IsKeyboardFocusWithin)
                    taking.Focus();
            });
        }
    }

    public void CloseAll<T>() where T : Control
    {
        // Picks the lowest sheet of type T; closing it also closes everything above it, including
        // any later T sheets. With no match, the default tuple's content is null and nothing
        // closes.
        var sheet = _sheets.FirstOrDefault(s => s.content is T).content;
        if (sheet is not null) Close(sheet);
    }

    public bool IsOpen(Control sheet) => _sheets.Any(s => s.content == sheet);

    /// <summary>
    /// Enter with no modifiers goes to the front IPosSheet's OnEnter unless focus is on a
    /// multi-line TextBox or a Button, so those keep their own Enter behavior. The key is consumed
    /// only when OnEnter returns true.
    /// </summary>
    void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (_sheets.Count == 0) return;
        var (_, front) = _sheets[^1];
        // Escape, Alt+Left and BrowserBack are always consumed while a sheet is open. A sheet
        // whose OnBack returns true has handled back itself, and a non-dismissable sheet stays
        // open; other controls are closed directly.
        if (e.Key == Key.Escape || (e.Key == Key.Left && e.KeyModifiers == KeyModifiers.Alt) || e.Key == Key.BrowserBack)
        {
            e.Handled = true;
            if (front is IPosSheet sheet)
            {
                if (sheet.OnBack()) return;
                if (!sheet.CanDismiss) return;
            }
            Close(front);
        }
        else if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None
            && front is IPosSheet onEnter
            && TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is
                (not (TextBox { AcceptsReturn: true }) and not Button)
            && onEnter.OnEnter())
            e.Handled = true; // the sheet's primary action answered
    }

    /// <summary>
    /// Opens on the left at 400 wide.
    /// </summary>
    public void OpenDeviceMenu() => Open(new DeviceMenuView(this), "device-menu", SheetPlacement.Left, 400);

    public void OpenCashShift(bool startOnOpenShift = false)
        => OpenCashShift(startOnOpenShift ? CashShiftEntry.Open : CashShiftEntry.Main);

    public void OpenCashShift(CashShiftEntry entry)
    {
        // The shift refresh, and for the Close entry the close preparation, are started but not
        // awaited before the sheet opens.
        Models.Shift.RefreshAsync();
        if (entry == CashShiftEntry.Close) Models.Shift.PrepareCloseAsync();
        Open(new CashShiftView(this, Models.Shift, entry), "cash-shift", SheetPlacement.Right, 520);
    }

    /// <summary>
    /// Shows the main shift sheet first, then asks the shift model for the X report.
    /// </summary>
    public void OpenXReport()
    {
        OpenCashShift(CashShiftEntry.Main);
        Models.Shift.XReportAsync();
    }

    public void OpenReceipts()
    {
        // The load is started without awaiting, so the sheet may show before the receipts arrive.
        Models.Receipts.LoadAsync();
        Open(new ReceiptsView(this, Models.Receipts), "receipts", SheetPlacement.Right, 600);
    }

    public void OpenOnlineOrders(bool handoffOnly = true)
    {
        Models.Receipts.LoadAsync();
        Open(new OnlineOrdersView(this, Models.Receipts, handoffOnly), "online-orders", SheetPlacement.Right, 600);
    }

    public void OpenHall()
    {
        // The hall is loaded only when a current location exists; the panel opens either way.
        var id = Session.CurrentLocation?.Id;
        if (id is not null) Session.Hall.OpenAsync(id);
        Open(new HallPanelView(this), "hall-panel", SheetPlacement.Right, 720);
    }

    public void OpenReservations()
    {
        // Sets the tab before opening, so the panel shows reservations.
        Session.Hall.SetTab(HallTab.Reservations);
        OpenHall();
    }

    public void OpenBridge()
    {
        // Declared before assignment so the frame's close callback can refer to the frame it
        // belongs to.
        Control? sheet = null;
        sheet = PosSheet.Frame(PosAppStrings.AppBridgeSection, new BridgeSettingsView(Session.Bridge),
            () => Close(sheet!), automationId: "pos-cmd-bridge-sheet");
        Open(sheet, "bridge", SheetPlacement.Right, 520);
    }

    /// <summary>The sync status detail sheet.</summary>
    public void OpenSyncStatus()
        => Open(new PosSyncStatusView(this), "sync-status", SheetPlacement.Right, 520);

    public void OpenAutonomy() => Open(new AutonomySetupView(this), "autonomy-setup", SheetPlacement.Right, 560);

    /// <summary>
    /// The only helper here that uses the centered placement.
    /// </summary>
    public void OpenAutonomyPick() => Open(new AutonomyPickView(this), "autonomy-pick", SheetPlacement.Center, 440);

    /// <summary>
    /// Each scan is passed to onScan, whose ScanFeedback result is returned to the scan view.
    /// </summary>
    public void OpenScan(Func<string, Task<ScanFeedback>> onScan)
        => Open(new ScanView(this, onScan), "scan", SheetPlacement.Right, 560);
}
