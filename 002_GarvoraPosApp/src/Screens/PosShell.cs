/*
 * Builds the point-of-sale shell: a top bar with the menu, place, operator and network badges,
 * banners, the taking-screen host, a flash message area and an overlay layer where sheets stack
 * over the taking screen. The constructor wires models, views and the scan hub once. The Loaded
 * handler hooks window-level input and session change events, and Unloaded unhooks the same set,
 * so the two lists must stay paired. Sheets are kept in _sheets and, at matching indexes, as
 * scrims in _layer. Open, Close and UpdateKeyboardScope keep these aligned and decide where focus
 * and Tab go. Session change handlers post to the UI dispatcher before touching controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Automation;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garvora.Orders.Pay;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.App.Design.Shell;
using Garvora.Pos.Design.Session;
using Garvora.Pos.App.Design.Blocks;
using Garvora.UI.Theme;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Data;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Pos.Money;
using Garvora.Pos.Host;
using Garvora.Pos.Scan;
using Garvora.Pos.Hall;
using Garvora.Scan;
using Garvora.Scan.Linux;
using Garvora.Scan.Hid;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

public sealed partial class PosShell : UserControl
{
    /// <summary>
    /// Overlay grid with one scrim per open sheet, in the same order as _sheets. It is added to the
    /// root last, so it draws above the main dock, the design host and the flash host.
    /// </summary>
    private readonly Grid _layer = new();
    /// <summary>
    /// Controls under the sheets: the main dock and the design host. UpdateKeyboardScope takes them
    /// out of the Tab path while any sheet is open.
    /// </summary>
    private readonly List<Control> _under = new();
    /// <summary>
    /// Sheet stack, bottom first. Entry i matches child i of _layer; Open inserts into both at the
    /// same index and Close removes from both, so they must never be changed separately.
    /// </summary>
    private readonly List<(Grid Scrim, Control Sheet)> _sheets = new();
    /// <summary>
    /// Holds the current taking screen set by SetTaking. Focus is sent back here when no sheet,
    /// design layer or dialog sits over it.
    /// </summary>
    private readonly ContentControl _takingHost = new();
    private readonly TextBlock _place = Ux.Caption("");
    private readonly TextBlock _operatorChip = Ux.Caption("");
    /// <summary>
    /// Filled by MergeHead. It is the last child of the head dock, so it takes the width left after
    /// the menu, title and place.
    /// </summary>
    private readonly ContentControl _headSlot = new() { Focusable = false, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Visible only while it has content. The weak-Wi-Fi badge toggles that content, and RenderHead
    /// clears it once the signal is no longer weak.
    /// </summary>
    private readonly ContentControl _weakWifiHint = new() { Margin = new Thickness(12, 8, 12, 0), IsVisible = false };
    private readonly ContentControl _flashHost = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new Thickness(16, 0, 16, 72),
    };
    /// <summary>
    /// Clears the session flash five seconds after a message appears. OnFlash stops and restarts
    /// it, so each new message gets the full five seconds.
    /// </summary>
    private readonly DispatcherTimer _flashTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Drives the idle-lock watch every 15 seconds. It runs only between Loaded and Unloaded.
    /// </summary>
    private readonly DispatcherTimer _idleTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    private PosIdleLockWatch? _idleLock;
    private SupportDiagHost? _diag;
    /// <summary>
    /// Keys in a dialog do not pass the shell, so the dialog layer has its own reader: it takes no key and
    /// leaves a scan in the dialog's field; the scan reaches the taking only while a dialog waits for one.
    /// </summary>
    private AvaloniaHidScanReceiver? _dialogHid;
    /// <summary>
    /// The design and safe-view hosts start hidden and unfocusable; they become visible only when
    /// ShowDesignLayer or RenderSafeBanner gives them content.
    /// </summary>
    private readonly ContentControl _designHost = new() { IsVisible = false, Focusable = false, IsTabStop = false };
    private readonly ContentControl _safeHost = new() { IsVisible = false, Focusable = false, IsTabStop = false };

    public PosShell(PosWindow window, PosSession session)
    {
        Window = window;
        Session = session;
        // Printer choice is delegated to a picker opened on this shell, so it appears as one of
        // this shell's sheets.
        session.PickPrinter = (locationId, kind) => PrinterPickView.PickAsync(this, session, locationId, this, kind);
        Models = new PosModels(session);
        Scans = new ScanHub(0, session.DeviceId, null);
        // The shell's own HID receiver. It is used later for Enter handling (CompleteOnEnter,
        // Session.Reset) in the key preview.
        Hid = Scans.AttachHid(this, null);

        var menu = Ux.IconButton("\uF561", PosAppStrings.WinMenu, "pos-device-menu", OpenDeviceMenu);
        _offlineBadge = Ux.Pill(PosAppStrings.PosOfflineBadge, BannerTone.Warning, null);
        _weakWifiBadge = WeakWifiBadge();
        var title = _title = Ux.Title("Garvora POS");
        title.Margin = new Thickness(8, 0, 12, 0);
        var left = Ux.Row(menu, title, _place);
        _place.VerticalAlignment = VerticalAlignment.Center;
        title.VerticalAlignment = VerticalAlignment.Center;
        var right = Ux.Row(_weakWifiBadge, _offlineBadge, _operatorChip);
        _operatorChip.Margin = new Thickness(12, 0, 4, 0);
        _operatorChip.VerticalAlignment = VerticalAlignment.Center;

        // The left group is docked left; _headSlot, added last, fills the rest because
        // LastChildFill is set.
        var head = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(left, Dock.Left);
        head.Children.Add(left);
        head.Children.Add(_headSlot);

        // _title and _top are kept in fields so MergeHead can hide the title and tighten the bar's
        // margins later.
        var top = _top = Ux.Split(head, right);
        top.Margin = new Thickness(8, 6, 12, 6);
        var bar = new Border { Child = top }
            .Res(Border.BackgroundProperty, "Pos.BgPanel")
            .Res(Border.BorderBrushProperty, "Pos.Divider")
            .Res(Border.BorderThicknessProperty, "Pos.Divider.Thickness");

        var attention = new SyncAttentionBar(this);
        // DockPanel gives edges in the order children are added. Bar, Wi-Fi hint and safe banner
        // stack from the top; the attention bar then the tip bar from the bottom; the taking host,
        // added last, fills what remains.
        var main = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        main.Children.Add(bar);
        DockPanel.SetDock(_weakWifiHint, Dock.Top);
        main.Children.Add(_weakWifiHint);
        DockPanel.SetDock(_safeHost, Dock.Top);
        main.Children.Add(_safeHost);
        DockPanel.SetDock(attention, Dock.Bottom);
        main.Children.Add(attention);
        // The tip offer takes its own strip under the order screen, so it covers none of its keys.
        var tipBar = TipAfterView.Bar(this, Models.TipAfter);
        DockPanel.SetDock(tipBar, Dock.Bottom);
        main.Children.Add(tipBar);
        main.Children.Add(_takingHost);

        // Grid children draw in the order added: main, design layer, flash, then sheets. Open
        // sheets therefore cover a flash message.
        var root = new Grid();
        root.Children.Add(main);
        // Only main and the design host go into _under; the flash host is not focusable content,
        // and _layer holds the sheets themselves.
        _under.Add(main);
        root.Children.Add(_designHost);
        _under.Add(_designHost);
        root.Children.Add(_flashHost);
        root.Children.Add(_layer);
        root.Res(Panel.BackgroundProperty, "Pos.BgApp");
        Content = root;

        Design = PosDesignMode.For(this);
        // The event may come from outside the UI thread, so rendering is posted. The direct call
        // draws the banner for the state at construction.
        Session.SafeViewChanged += _ => Dispatcher.UIThread.Post(RenderSafeBanner);
        RenderSafeBanner();

        // Stops the one-shot timer and clears the session flash value. OnFlash treats an empty
        // value by removing the message.
        _flashTimer.Tick += (_, _) =>
        {
            _flashTimer.Stop();
            Session.Flash.Value = null;
        };

        // Each Attach binds a view to its model and this shell. They run once in the constructor,
        // not in Loaded, so reloading the shell does not attach them again.
        PinPadView.Attach(this, Models.Operator);
        PosWriteGate.Attach(Models.Operator, Models.Register);
        Models.Operator.RestoreLock();
        StaffCredentialsView.Attach(this, Session.StaffCredentials);
        CardChargeView.Attach(this, Models.Card);
        StandaloneSaleViews.Attach(this, Models.Standalone);
        TipAfterView.Attach(this, Models.TipAfter);
        TipDeclareView.Attach(this, Models.TipDeclare);
        StationSetView.Attach(this, Models.StationSet);
        PosItemEditView.Attach(this, Models.ItemEdit);
        PosBarcodeBindView.Attach(this, Models.BarcodeBind);
        PosWriteoffView.Attach(this, Models.Writeoff);
        PosMenuPeriodView.Attach(this, Models.MenuPeriod);
        PosRemoteLockView.Attach(this, Models.Register);
        // Screen diagnostics are handed to the session on the UI dispatcher.
        Models.Register.ScreenDiagSeen += (PosScreenDiagEntry d) =>
            Dispatcher.Post(() => Session.SetScreenManualDiag(d));
        ShiftChangeView.Attach(this, Models.ShiftChange);
        BridgeInstallPromptView.Attach(this);
        PosLocationPicker.Attach(this, _place);

        // The third argument reports whether a payment is under way. The checkout state has a
        // pending payment or is sending, or the card flow is busy. Without a PosCheckout or its
        // state, only the card flow decides.
        Checkout = new PosCheckout(this);
        _idleLock = new PosIdleLockWatch(Session.Prefs, Models.Operator, () =>
        {
            var ui = (Checkout as PosCheckout)?.Host.State.Value;
            return ui != null && (ui.Paying != null || ui.Progress is PaymentProgress.Sending) || Models.Card.Flow.Busy;
        }, null);
        // Ticks go to the watch only if it exists; IdleLockTick offers the same tick to outside
        // callers.
        _idleTimer.Tick += (_, _) => _idleLock?.Tick();

        // The shell starts on the order taking screen; SetTaking can replace it later.
        var taking = new PosTaking(this);
        SetTaking(taking, new OrderTakingView(this, taking));
        // Close on the first ReceiptsView also closes every sheet stacked above it.
        Models.Receipts.ExchangeStarted += () =>
            DispatcherCompat.BeginInvoke(Dispatcher, () => CloseAll<ReceiptsView>());

        // Every handler is removed before it is added, so a second Loaded does not subscribe
        // twice. The key preview tunnels without handled events. The idle-activity handlers pass
        // true, so even input another handler marked handled counts as activity.
        Loaded += (_, _) =>
        {
            Window.RemoveHandler(InputElement.KeyDownEvent, OnPreviewKeyDown);
            Window.AddHandler(InputElement.KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel, false);
            Window.PropertyChanged -= OnWindowFocus;
            Window.PropertyChanged += OnWindowFocus;
            Window.RemoveHandler(InputElement.PointerPressedEvent, OnIdleActivity);
            Window.AddHandler(InputElement.PointerPressedEvent, OnIdleActivity, RoutingStrategies.Tunnel, true);
            Window.RemoveHandler(InputElement.PointerWheelChangedEvent, OnIdleActivity);
            Window.AddHandler(InputElement.PointerWheelChangedEvent, OnIdleActivity, RoutingStrategies.Tunnel, true);
            Window.RemoveHandler(InputElement.KeyDownEvent, OnIdleActivity);
            Window.AddHandler(InputElement.KeyDownEvent, OnIdleActivity, RoutingStrategies.Tunnel, true);
            _idleLock?.NoteActivity();
            _idleTimer.Start();
            Session.Flash.Changed += OnFlash;
            Session.Operator.Changed += OnOperator;
            Session.Me.Changed += OnMe;
            Session.Network.Online.Changed += OnOnline;
            Session.WifiSignal.Weak.Changed += OnOnline;
            Session.LocationsChanged += OnLocations;
            Session.Controller.Taking.Changed += OnTakingTheme;
            // Changed fires only on later changes, so the current taking is themed now.
            OnTakingTheme(Session.Controller.Taking.Value);
            // The head is drawn once here; after this, operator, identity, network, Wi-Fi and
            // location changes redraw it.
            RenderHead();
            Models.Start();
            // Created once per load and disposed on Unloaded.
            _diag ??= new SupportDiagHost(this);
            // Any earlier dialog reader is stopped before a new one is made. It exists only when
            // the shell sits inside a ScreenScaffold. Capture is off and the scan stays in the
            // dialog's field; it shares the hub's device id.
            _dialogHid?.Stop();
            _dialogHid = this.FindAncestorOfType<ScreenScaffold>() is { } scaffold
                ? new AvaloniaHidScanReceiver(scaffold.Dialogs) { CaptureMode = HidCaptureMode.Off, StripScanFromField = false, DeviceId = Scans.DeviceId }
                : null;
            if (_dialogHid != null) Scans.Attach(_dialogHid);
        };
        // Mirrors Loaded. The dialog reader is stopped but kept; the next Loaded stops it again
        // before replacing it.
        Unloaded += (_, _) =>
        {
            _diag?.Dispose();
            _diag = null;
            _dialogHid?.Stop();
            Window.RemoveHandler(InputElement.KeyDownEvent, OnPreviewKeyDown);
            Window.PropertyChanged -= OnWindowFocus;
            Window.RemoveHandler(InputElement.PointerPressedEvent, OnIdleActivity);
            Window.RemoveHandler(InputElement.PointerWheelChangedEvent, OnIdleActivity);
            Window.RemoveHandler(InputElement.KeyDownEvent, OnIdleActivity);
            _idleTimer.Stop();
            Session.Flash.Changed -= OnFlash;
            Session.Operator.Changed -= OnOperator;
            Session.Me.Changed -= OnMe;
            Session.Network.Online.Changed -= OnOnline;
            Session.WifiSignal.Weak.Changed -= OnOnline;
            Session.LocationsChanged -= OnLocations;
            Session.Controller.Taking.Changed -= OnTakingTheme;
        };
    }

    private void OnIdleActivity(object? sender, RoutedEventArgs e) => _idleLock?.NoteActivity();

    /// <summary>
    /// Returns false when no idle-lock watch exists.
    /// </summary>
    internal bool IdleLockTick() => _idleLock?.Tick() ?? false;

    /// <summary>
    /// A taking without a location changes nothing. Size and radius are read on the calling thread
    /// and applied on the UI dispatcher. The large look is on only when the taking geometry's UI
    /// scale is Lg.
    /// </summary>
    private void OnTakingTheme(TakingUi ui)
    {
        if (ui.Location == null) return;
        var site = ui.View.ThemeSource;
        var large = Session.Prefs.TakingGeometry(PosDesignGeometryRules.WithDesign(ui.View).Geometry).UiScale == PosUiScale.Lg;
        var radius = ui.View.TileLook.RadiusDip;
        DispatcherCompat.BeginInvoke(Dispatcher, () =>
        {
            Window.AppTheme.SetLook(large, radius);
            Window.AppTheme.SetSite(site);
        });
    }

    public Dispatcher Dispatcher => Dispatcher.UIThread;

    public PosWindow Window { get; }
    public PosSession Session { get; }
    public PosModels Models { get; }
    public ScanHub Scans { get; }
    public AvaloniaHidScanReceiver Hid { get; }
    public IPosTaking? Taking { get; private set; }

    public IPosCheckout? Checkout { get; set; }

    public bool HasSheets => _sheets.Count > 0;

    public PosDesignMode Design { get; }

    public OrderTakingView? TakingView => _takingHost.Content as OrderTakingView;

    /// <summary>
    /// A null layer hides the host. Focus goes back to the taking screen only when no sheet is
    /// open, and it is posted at input priority so the hide is processed first.
    /// </summary>
    public void ShowDesignLayer(Control? layer)
    {
        _designHost.Content = layer;
        _designHost.IsVisible = layer != null;
        if (layer == null && _sheets.Count == 0 && _takingHost.Content is Control screen)
            Dispatcher.UIThread.Post(() => screen.Focus(), DispatcherPriority.Input);
    }

    /// <summary>
    /// The banner is rebuilt on every call. It has a configure button that opens design-mode entry
    /// and a primary button that turns safe view off. With safe view off, the host is emptied and
    /// hidden.
    /// </summary>
    private void RenderSafeBanner()
    {
        if (!Session.SafeView)
        {
            _safeHost.Content = null;
            _safeHost.IsVisible = false;
            return;
        }
        var configure = Ux.Button(PosAppStrings.DesignModeSafeConfigure, Ux.Id("pos-dm-safe-configure"),
            () => Design.OpenEntry(PosDesignVia.SafeBanner), ButtonKind.Normal, true);
        var off = Ux.Button(PosAppStrings.DesignModeSafeOff, Ux.Id("pos-dm-safe-off"),
            () => Design.SetSafeView(false, "banner"), ButtonKind.Primary, true);
        configure.Margin = new Thickness(8, 0, 0, 0);
        off.Margin = new Thickness(8, 0, 0, 0);
        var text = Ux.Text(PosAppStrings.DesignModeSafeBanner, "Pos.Text.Body", null, false, true);
        text.VerticalAlignment = VerticalAlignment.Center;
        text.TextWrapping = TextWrapping.Wrap;
        var dock = new DockPanel { Margin = new Thickness(12, 6, 12, 6) };
        var buttons = Ux.Row(configure, off);
        DockPanel.SetDock(buttons, Dock.Right);
        dock.Children.Add(buttons);
        dock.Children.Add(text);
        var banner = new Border { Child = dock }.Res(Border.BackgroundProperty, "Pos.WarningSoft");
        _safeHost.Content = Ux.Group("pos-dm-safe-banner", banner, PosAppStrings.DesignModeSafeBanner);
        _safeHost.IsVisible = true;
    }

    public event Action? ViewSettingsChanged;

    public void NotifyViewSettingsChanged() => ViewSettingsChanged?.Invoke();

    public double ActualWidth => Bounds.Width;
    public double ActualHeight => Bounds.Height;

    /// <summary>
    /// The receipts model gets the same taking as the shell, so both act on one order flow.
    /// </summary>
    public void SetTaking(IPosTaking taking, Control screen)
    {
        Taking = taking;
        Models.Receipts.Taking = taking;
        _takingHost.Content = screen;
    }

    private TextBlock? _title;
    private Control? _top;
    /// <summary>Принятие заказа в заголовок панели: стандартный «Garvora POS» сменяется
    /// «Принят заказ» + Сводка/Обработка/⌄ выпадушкой — объединение, не вторая строка.</summary>
    public void MergeHead(Control? head)
    {
        _headSlot.Content = head;
        var pos = head != null;
        if (_title != null) _title.IsVisible = !pos;
        if (_top != null) _top.Margin = pos ? new Thickness(8, 2, 12, 2) : new Thickness(8, 6, 12, 6);
        HeadMerged = pos;
        RenderHead();
    }

    public bool HeadMerged { get; private set; }
    /// <summary>
    /// These handlers ignore their argument and post RenderHead, which re-reads everything from the
    /// session.
    /// </summary>
    private void OnOperator(OperatorUiState _) => DispatcherCompat.BeginInvoke(Dispatcher, RenderHead);
    private void OnMe(StaffIdentity? _) => DispatcherCompat.BeginInvoke(Dispatcher, RenderHead);
    private void OnOnline(bool _) => DispatcherCompat.BeginInvoke(Dispatcher, RenderHead);
    private void OnLocations() => DispatcherCompat.BeginInvoke(Dispatcher, RenderHead);
    /// <summary>
    /// The chip shows the operator label when an operator is set. Otherwise it shows the signed-in
    /// name, but only if it is a person's name, else empty. The offline badge needs offline and no
    /// merged head. The weak badge needs online plus a weak signal; once not weak, the hint is
    /// dropped.
    /// </summary>
    private void RenderHead()
    {
        _place.Text = PosLocationPicker.HeadText(Session);
        var op = Session.Operator.Value.Operator;
        _operatorChip.Text = op != null
            ? PosAppStrings.PosOperatorChipLabel(op.Name)
            : (Session.Me.Value is { IsPersonName: true } me ? me.Name : "");
        _offlineBadge.IsVisible = !Session.Network.IsOnline() && !HeadMerged;
        var weak = Session.Network.IsOnline() && Session.WifiSignal.Weak.Value;
        _weakWifiBadge.IsVisible = weak;
        if (!weak) _weakWifiHint.Content = null;
        _weakWifiHint.IsVisible = _weakWifiHint.Content != null;
    }
    private readonly Control _offlineBadge;
    private readonly Button _weakWifiBadge;
    /// <summary>
    /// A quiet pill button, hidden until RenderHead shows it. Each click toggles the hint below the
    /// bar and redraws the head so the hint's visibility follows.
    /// </summary>
    private Button WeakWifiBadge()
    {
        var text = "📶 " + PosAppStrings.PosWeakWifiBadge;
        var b = new Button { Content = Ux.Pill(text, BannerTone.Warning, null), Padding = new Thickness(0), MinWidth = 0,
            Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, IsVisible = false }
            .Pos("Pos.Button.Quiet").Res(TemplatedControl.CornerRadiusProperty, "Pos.Radius.Badge").Res(MinHeightProperty, "Pos.Size.Chip");
        ToolTip.SetTip(b, PosAppStrings.PosWeakWifiHint);
        AutomationProperties.SetAutomationId(b, "pos-weak-wifi");
        AutomationProperties.SetName(b, text);
        b.Click += (_, _) =>
        {
            _weakWifiHint.Content = _weakWifiHint.Content == null ? WeakWifiHint() : null;
            RenderHead();
        };
        return b;
    }
    /// <summary>
    /// The hint has its own close button, which empties the host and redraws. RenderHead then hides
    /// the hint.
    /// </summary>
    private Control WeakWifiHint()
    {
        var close = Ux.Button(PosAppStrings.PosBack, "pos-weak-wifi-ok", () =>
        {
            _weakWifiHint.Content = null;
            RenderHead();
        });
        close.Margin = new Thickness(8, 0, 0, 0);
        return Ux.Split(Ux.Banner(PosAppStrings.PosWeakWifiHint, BannerTone.Warning, "pos-weak-wifi-hint"), close);
    }

    /// <summary>
    /// Runs on the UI dispatcher. The timer is always stopped first. A null or empty text removes
    /// the message; otherwise a fresh bar replaces any shown one and the five-second timer
    /// restarts.
    /// </summary>
    private void OnFlash(string? text)
    {
        DispatcherCompat.BeginInvoke(Dispatcher, () =>
        {
            _flashTimer.Stop();
            if (string.IsNullOrEmpty(text)) { _flashHost.Content = null; return; }
            var tb = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 560 }
                .Styled("Pos.Text.Body").Res(TextBlock.ForegroundProperty, "Pos.BgSurface");
            var bar = new Border { Child = tb, Padding = new Thickness(16, 12) }
                .Res(Border.BackgroundProperty, "Pos.TextPrimary").Res(Border.CornerRadiusProperty, "Pos.RadiusMd");
            _flashHost.Content = Ux.Group("pos-offline-flash", bar, text);
            _flashTimer.Start();
        });
    }

    /// <summary>
    /// Opening a sheet that is already in the stack does nothing. A backdrop tap is always marked
    /// handled, but closes the sheet only if it is not an IPosSheet with CanDismiss false. The
    /// width is capped at max(320, shell width − 32): in a 700-wide shell a 720 sheet shrinks to
    /// 668.
    /// </summary>
    public void Open(Control sheet, string route, SheetPlacement placement = SheetPlacement.Right, double width = 520)
    {
        if (IsOpen(sheet)) return;
        var scrim = new Grid();
        var backdrop = new Border()
            .Res(Border.BackgroundProperty, "Pos.BgOverlay");
        backdrop.PointerPressed += (_, e) =>
        {
            e.Handled = true;
            if (sheet is IPosSheet { CanDismiss: false }) return;
            Close(sheet);
        };
        scrim.Children.Add(backdrop);
        var width2 = Math.Max(320, ActualWidth - 32);
        var anchor = new Grid
        {
            Width = width,
            MaxWidth = width2,
            HorizontalAlignment = placement == SheetPlacement.Left
                ? HorizontalAlignment.Left
                : placement == SheetPlacement.Center ? HorizontalAlignment.Center : HorizontalAlignment.Right,
            VerticalAlignment = placement == SheetPlacement.Center
                ? VerticalAlignment.Center
                : VerticalAlignment.Stretch,
        };
        var bd = new Border { Child = sheet, ClipToBounds = true }
            .Res(Border.BackgroundProperty, "Pos.BgPanel")
            .Res(Border.BorderBrushProperty, "Pos.Border")
            .Res(Border.BorderThicknessProperty, "Pos.BorderThickness");
        // Centered sheets also get a height cap of max(360, height − 48), rounded corners and a
        // shadow border added behind the sheet's border.
        if (placement == SheetPlacement.Center)
        {
            anchor.MaxHeight = Math.Max(360, ActualHeight - 48);
            bd.Res(Border.CornerRadiusProperty, "Pos.RadiusXl");
            anchor.Children.Add(new Border().Pos("Pos.Shadow.Sheet"));
        }
        anchor.Children.Add(bd);
        scrim.Children.Add(anchor);
        // Below may place the sheet under stay-on-top sheets. Focus moves into it only if it
        // landed at the top; a sheet slid underneath leaves focus where it is.
        var index = Below(sheet);
        _sheets.Insert(index, (scrim, sheet));
        _layer.Children.Insert(index, scrim);
        UpdateKeyboardScope();
        Window.Telemetry.AddBreadcrumb("navigation", route);
        Window.Log.Info("nav", route);
        if (index == _sheets.Count - 1) DispatcherCompat.BeginInvoke(Dispatcher, Avalonia.Threading.DispatcherPriority.Input, () =>
        {
            PosSheet.FocusFirst(sheet);
        });
    }

    /// <summary>
    /// A stay-on-top sheet goes to the very top. Any other sheet goes below the run of stay-on-top
    /// sheets at the top. With [A, B*, C*] (* = stays on top), a plain sheet gets index 1, giving
    /// [A, new, B*, C*].
    /// </summary>
    private int Below(Control sheet)
    {
        var i = _sheets.Count;
        if (sheet is IPosSheet { StaysOnTop: true }) return i;
        while (i > 0 && _sheets[i - 1].Item2 is IPosSheet { StaysOnTop: true }) i--;
        return i;
    }

    /// <summary>
    /// Unknown sheets are ignored. Removal walks from the top down to the closed sheet, so OnClosed
    /// runs on the upper sheets before their parent. Focus then goes to the new top sheet, or back
    /// to the taking screen when none is left.
    /// </summary>
    public void Close(Control sheet)
    {
        var i = _sheets.FindIndex(s => s.Sheet == sheet);
        if (i < 0) return;
        // все листы, надетые НА этот: закрывая родителя, закрываешь и их
        for (var j = _sheets.Count - 1; j >= i; j--)
        {
            var (scrim, removed) = _sheets[j];
            _sheets.RemoveAt(j);
            _layer.Children.Remove(scrim);
            (removed as IPosSheet)?.OnClosed();
        }
        UpdateKeyboardScope();
        if (_sheets.Count > 0) DispatcherCompat.BeginInvoke(Dispatcher, Avalonia.Threading.DispatcherPriority.Input, () =>
        {
            // The stack may change before this posted callback runs, so the count is checked
            // again. A dialog opened meanwhile keeps the focus: keys go to it, not to the sheet behind.
            if (_sheets.Count > 0 && !DialogOpen) PosSheet.FocusFirst(_sheets[^1].Sheet);
        });
        else DispatcherCompat.BeginInvoke(Dispatcher, Avalonia.Threading.DispatcherPriority.Input, () =>
        {
            if (_sheets.Count == 0 && _takingHost.Content is Control t && !t.IsKeyboardFocusWithin) t.Focus();
        });
    }

    /// <summary>
    /// A tap that draws anew the part holding the focused control, or a dialog that closes, leaves the
    /// focus nowhere, and keys then reach only the window, past the shell's reader. With nothing over
    /// the taking screen, the focus goes back to it.
    /// </summary>
    private void OnWindowFocus(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != IsKeyboardFocusWithinProperty || Window.IsKeyboardFocusWithin) return;
        DispatcherCompat.BeginInvoke(Dispatcher, DispatcherPriority.Input, () =>
        {
            if (_sheets.Count == 0 && !_designHost.IsVisible && !DialogOpen && Window.FocusManager?.GetFocusedElement() == null
                && _takingHost.Content is Control t) t.Focus();
        });
    }

    /// <summary>Фокус в одном живом месте: каждый кадр наружу выпадает из Tab-пути.</summary>
    private void UpdateKeyboardScope()
    {
        var modal = _sheets.Count > 0 ? _sheets[^1].Scrim : null;
        foreach (var el in _under) SetOutOfTab(el, modal != null);
        foreach (var (scrim, _) in _sheets)
        {
            if (scrim != modal) { SetOutOfTab(scrim, true); continue; }
            scrim.ClearValue(KeyboardNavigation.IsTabStopProperty);
            KeyboardNavigation.SetTabNavigation(scrim, KeyboardNavigationMode.Local);
        }
    }

    /// <summary>
    /// Restoring clears the local values rather than setting true, so styles or defaults apply
    /// again.
    /// </summary>
    private static void SetOutOfTab(Control el, bool outOfTab)
    {
        if (outOfTab)
        {
            KeyboardNavigation.SetTabNavigation(el, KeyboardNavigationMode.None);
            KeyboardNavigation.SetIsTabStop(el, false);
        }
        else
        {
            el.ClearValue(KeyboardNavigation.TabNavigationProperty);
            el.ClearValue(KeyboardNavigation.IsTabStopProperty);
        }
    }

    /// <summary>
    /// Picks the lowest sheet of type T. Closing it also removes every sheet above it, including
    /// other T sheets.
    /// </summary>
    public void CloseAll<T>() where T : Control
    {
        var top = _sheets.FirstOrDefault(s => s.Sheet is T).Sheet;
        if (top != null) Close(top);
    }

    public bool IsOpen(Control sheet) => _sheets.Any(s => s.Sheet == sheet);

    /// <summary>
    /// Order matters: an open dialog takes every key first. Design-mode keys apply only with no
    /// sheet open. Sheet keys are handled only when the source is inside the shell, the window
    /// itself, or unknown.
    /// </summary>
    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (DialogOpen) { DialogConfirmKey(e); return; }
        if (_sheets.Count == 0 && IsSheetKey(e.Source) && Design.TryKey(e)) { e.Handled = true; return; }
        if (_sheets.Count == 0 || !IsSheetKey(e.Source)) return;
        var top = _sheets[^1].Sheet;
        // Escape, Alt+Left and the browser back key first offer OnBack. A sheet closes if OnBack
        // returns false and it can be dismissed. A control that is not an IPosSheet always closes.
        if (e.Key == Key.Escape || (e.Key == Key.Left && e.KeyModifiers == KeyModifiers.Alt)
            || (e.Key == Key.BrowserBack))
        {
            e.Handled = true;
            if (top is not IPosSheet s || (!s.OnBack() && s.CanDismiss)) Close(top);
        }
        else if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None && top is IPosSheet hid)
        {
            var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
            if (focused is TextBox { AcceptsReturn: true }) return;
            // A sheet that takes scanner input directly gets a chance to finish a scan with this
            // Enter first, also over a focused button (the PIN pad's close button).
            if (top is IHidDirectInput hidInput && Hid.CompleteOnEnter(hidInput))
            {
                e.Handled = true;
                return;
            }
            if (focused is Button) return;
            Hid.Session.Reset();
            if (hid.OnEnter()) e.Handled = true;
        }
        else if (top is IPosSheet sheet && SheetConfirmKey(top, e))
        {
            Hid.Session.Reset();
            if (sheet.OnEnter()) e.Handled = true;
        }
    }
    /// <summary>
    /// A payment sheet never takes confirm shortcuts, and neither does any sheet while keyboard
    /// shortcuts are off.
    /// </summary>
    private bool SheetConfirmKey(Control top, KeyEventArgs e)
    {
        if (top is PaymentView || !Session.Prefs.WorkChoice.KeyboardShortcuts.Value) return false;
        return ConfirmKey(e);
    }

    /// <summary>
    /// The key must belong to the current dialog and match a confirm shortcut. A scan intercept in
    /// the session lets the dialog reader end a scan first; otherwise the dialog's primary button
    /// is pressed. The key is handled only if one of these acts.
    /// </summary>
    private void DialogConfirmKey(KeyEventArgs e)
    {
        var dlg = this.FindAncestorOfType<ScreenScaffold>()?.Dialogs?.Current;
        if (dlg == null || !IsDialogKey(dlg, e.Source) || !ConfirmKey(e)) return;
        // A dialog that waits for a scan (SKU, serial number) takes a reader's Enter as the end of the scan.
        if ((Session.Controller.ScanIntercept != null && _dialogHid?.CompleteOnEnter(null) == true) || dlg.TryPressPrimary())
            e.Handled = true;
    }

    /// <summary>
    /// A key with no visual source, or sourced at the window, counts as the dialog's key.
    /// </summary>
    private bool IsDialogKey(GarvoraDialog dialog, object? source)
    {
        var v = source as Visual;
        return v == null || v == Window || v == dialog || dialog.IsVisualAncestorOf(v);
    }

    /// <summary>
    /// The focused control decides the field kind: multiline text, single-line text (text box,
    /// auto-complete or editable combo box), or none. PosHotkeys then decides whether the stroke
    /// confirms in that kind of field. Strokes that OrderTakingView.Stroke does not map never
    /// confirm.
    /// </summary>
    private bool ConfirmKey(KeyEventArgs e)
    {
        if (!Session.Prefs.WorkChoice.KeyboardShortcuts.Value) return false;
        if (OrderTakingView.Stroke(e) is not { } stroke) return false;
        var field = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() switch
        {
            TextBox { AcceptsReturn: true } => PosKeyField.MultilineText,
            TextBox or AutoCompleteBox or ComboBox { IsEditable: true } => PosKeyField.Text,
            _ => PosKeyField.None,
        };
        return PosHotkeys.IsDialogConfirm(stroke, field);
    }

    private bool IsSheetKey(object? source)
    {
        var v = source as Visual;
        return v == null || v == Window || v == this || this.IsVisualAncestorOf(v);
    }

    /// <summary>
    /// Without a ScreenScaffold ancestor or its dialog layer, no dialog counts as open.
    /// </summary>
    internal bool DialogOpen => this.FindAncestorOfType<ScreenScaffold>()?.Dialogs?.IsOpen ?? false;

    public void OpenDeviceMenu()
    {
        Open(new DeviceMenuView(this), "device-menu", SheetPlacement.Left, 400);
    }

    /// <summary>
    /// True maps to the Open entry and false to Main.
    /// </summary>
    public void OpenCashShift(bool startOnOpenShift = false)
    {
        OpenCashShift(startOnOpenShift ? CashShiftEntry.Open : CashShiftEntry.Main);
    }

    /// <summary>
    /// The refresh, and for the Close entry the close preparation, are started without awaiting, so
    /// the sheet opens while they run.
    /// </summary>
    public void OpenCashShift(CashShiftEntry entry)
    {
        Models.Shift.RefreshAsync();
        if (entry == CashShiftEntry.Close) Models.Shift.PrepareCloseAsync();
        Open(new CashShiftView(this, Models.Shift, entry), "cash-shift");
    }

    public void OpenFiscalOps()
    {
        Open(new FiscalOpsView(this), "fiscal-ops");
    }

    /// <summary>
    /// Opens the main shift sheet first, then starts the X report without awaiting.
    /// </summary>
    public void OpenXReport()
    {
        OpenCashShift(CashShiftEntry.Main);
        Models.Shift.XReportAsync();
    }

    public void OpenReceipts()
    {
        Models.Receipts.LoadAsync();
        Open(new ReceiptsView(this, Models.Receipts), "receipts", SheetPlacement.Right, 600);
    }

    /// <summary>
    /// Does nothing unless the current taking is a PosTaking.
    /// </summary>
    public void OpenOpenBills()
    {
        if (Taking is PosTaking taking)
            Open(new OpenBillsView(this, taking), "open-bills", SheetPlacement.Right, 560);
    }

    public void OpenOnlineOrders(bool handoffOnly = true)
    {
        Models.Receipts.LoadAsync();
        Open(new OnlineOrdersView(this, Models.Receipts, handoffOnly), "online-orders", SheetPlacement.Right, 600);
    }

    /// <summary>
    /// With no current location the panel still opens, but no hall load is started.
    /// </summary>
    public void OpenHall()
    {
        var locationId = Session.CurrentLocation?.Id;
        if (locationId != null) Session.Hall.OpenAsync(locationId, default);
        Open(new HallPanelView(this), "hall-panel", SheetPlacement.Right, 720);
    }

    /// <summary>
    /// The tab is set before the hall opens, so the panel shows reservations.
    /// </summary>
    public void OpenReservations()
    {
        Session.Hall.SetTab(HallTab.Reservations);
        OpenHall();
    }

    /// <summary>
    /// The variable is declared first so the close callback can refer to the frame; it is assigned
    /// before the callback can run.
    /// </summary>
    public void OpenBridge()
    {
        Control? sheet = null;
        sheet = PosSheet.Frame(PosAppStrings.AppBridgeSection, new BridgeSettingsView(Session.Bridge),
            () => Close(sheet!), "pos-cmd-bridge-sheet", null, null, null, true, true);
        Open(sheet, "bridge");
    }

    public void OpenSyncStatus()
    {
        Open(new PosSyncStatusView(this), "sync-status");
    }

    /// <summary>
    /// Only starts the model's OpenAsync without awaiting; this method opens no sheet itself.
    /// </summary>
    public void OpenTipDeclare()
    {
        Models.TipDeclare.OpenAsync();
    }

    public void OpenStationSet()
    {
        Models.StationSet.OpenAsync();
    }

    public void OpenShiftChange()
    {
        Models.ShiftChange.OpenAsync();
    }

    public void OpenAutonomy()
    {
        Open(new AutonomySetupView(this), "autonomy-setup", SheetPlacement.Right, 560);
    }

    public void OpenAutonomyPick()
    {
        Open(new AutonomyPickView(this), "autonomy-pick", SheetPlacement.Center, 440);
    }

    /// <summary>
    /// Each scanned code is passed to onScan, whose feedback task is returned to the scan view.
    /// </summary>
    public void OpenScan(Func<string, Task<ScanFeedback>> onScan)
    {
        Open(new ScanView(this, onScan), "scan", SheetPlacement.Right, 560);
    }
}
