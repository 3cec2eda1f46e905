/*
 * Renders a settings panel from the observable state of a PosBridge. One part shows the local
 * bridge: a connected banner with its device roster, or a missing banner with install and check
 * buttons. An expander handles LAN pairing. On Loaded the view subscribes to the bridge's change
 * events, renders both parts and starts one local probe; on Unloaded it unsubscribes. Change
 * events are posted to the UI thread, and each render clears and rebuilds its panel. The host,
 * port and PIN boxes and the port error caption live as long as the view and are reattached on
 * every LAN render, so typed text survives rebuilds.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garvora.Auth.UI;
using Garvora.Core.Support;
using Garvora.Device.Bridge;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Bridge;
using Garvora.Pos.Card;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using Garvora.UI.Theme;

namespace Garvora.Pos.App.Screens;

/// <summary>«Настройки → Мост»: локальный мост рабочего места (проверка, список устройств, установка) и связка
/// с мостом по LAN (адрес, порт и PIN, подтверждение отпечатка, проверка связи, отвязка).</summary>
public sealed class BridgeSettingsView : UserControl
{
    private readonly PosBridge _bridge;
    private readonly Expander _lanBox;
    /// <summary>
    /// Last loaded device roster; null means not loaded yet or loading, which RosterView shows as
    /// an ellipsis.
    /// </summary>
    private BridgeRoster _roster;
    private bool _rosterLoading;
    /// <summary>
    /// Local port the roster was loaded for; when the bridge reports a different port, RenderLocal
    /// starts a reload.
    /// </summary>
    private int? _rosterPort;
    /// <summary>
    /// LanExpanded value last applied to the expander; null at first so the first render always
    /// applies it, while later renders touch IsExpanded only when the computed value changes,
    /// leaving a manual toggle alone otherwise.
    /// </summary>
    private bool? _lanAuto;
    private readonly TextBox _host;
    private readonly TextBox _port;
    private readonly TextBox _pin;
    /// <summary>
    /// Action button of the current LAN branch and its enable rule; RenderLanCore resets both on
    /// each rebuild, and UpdateGo reads them.
    /// </summary>
    private Button _go;
    private Func<bool> _canGo;
    private readonly TextBlock _portError;
    /// <summary>
    /// Keeps the automatic local probe to the first Loaded of this instance, even if the view is
    /// unloaded and loaded again.
    /// </summary>
    private bool _probed;
    private readonly StackPanel _local = new StackPanel();
    private readonly StackPanel _lan = new StackPanel();
    private readonly BridgeTexts _t = BridgeTexts.For(GarvoraLanguage.Current);

    public BridgeSettingsView(PosBridge bridge)
    {
        _bridge = bridge;
        _host = Ux.Input(Ux.Id("pos-bridge-host"), PosAppStrings.AppBridgeHostLabel, "", false, false, 0);
        _port = Ux.Input(Ux.Id("pos-bridge-port"), PosAppStrings.AppBridgePortLabel, "9101", true, false, 5);
        _pin = Ux.Input(Ux.Id("pos-bridge-pin"), PosAppStrings.AppBridgePinLabel, "", true, false, 6);
        // Created once and moved into the rebuilt LAN panel on each render, so its visibility set
        // by UpdateGo carries over.
        _portError = Ux.Caption(_t.PortInvalid);
        _portError.TextWrapping = TextWrapping.Wrap;
        ScreenTone.Fg(_portError, "Pos.DangerText");
        _portError.IsVisible = false;
        AutomationProperties.SetAutomationId(_portError, Ux.Id("pos-bridge-port-error"));
        // Every edit re-evaluates the action button and the port error without a full rebuild.
        _host.TextChanged += (_, _) => UpdateGo();
        _port.TextChanged += (_, _) => UpdateGo();
        _pin.TextChanged += (_, _) => UpdateGo();
        _lanBox = new Expander
        {
            Content = _lan,
            Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetAutomationId(_lanBox, Ux.Id("pos-bridge-lan"));
        Content = Ux.Column(8, new Control[] { Ux.Section(PosAppStrings.WinBridgeLocalTitle), _local, _lanBox });
        // Handlers are attached on Loaded and removed on Unloaded as a pair, so a reload cycle
        // never attaches the same handler twice.
        Loaded += (_, _) =>
        {
            bridge.LocalPort.Changed += OnLocal;
            bridge.LocalChecked.Changed += OnLocal;
            bridge.Pair.Changed += OnLan;
            bridge.Flow.State.Changed += OnLan;
            bridge.TestResult.Changed += OnLan;
            bridge.Testing.Changed += OnLan;
            RenderLocal();
            RenderLan();
            if (_probed)
                return;
            _probed = true;
            // Fire-and-forget; the result reaches the view through the LocalPort and LocalChecked
            // change events.
            _ = bridge.ProbeLocalAsync(default);
        };
        Unloaded += (_, _) =>
        {
            bridge.LocalPort.Changed -= OnLocal;
            bridge.LocalChecked.Changed -= OnLocal;
            bridge.Pair.Changed -= OnLan;
            bridge.Flow.State.Changed -= OnLan;
            bridge.TestResult.Changed -= OnLan;
            bridge.Testing.Changed -= OnLan;
        };
    }

    /// <summary>
    /// Parsed port, or null when the text is not an integer in 1..65535; for example "9101" gives
    /// 9101, while "0", "65536", "" and "abc" give null.
    /// </summary>
    private int? Port
    {
        get
        {
            if (!int.TryParse(_port.Text, out var port) || port <= 0 || port >= 65536)
                return null;
            return port;
        }
    }

    /// <summary>
    /// async void because it is wired directly as a button handler; it does nothing when no pairing
    /// exists, and unpairs only after the destructive primary choice is confirmed.
    /// </summary>
    private async void UnpairAsked()
    {
        var pair = _bridge.Pair.Value;
        if (pair == null)
            return;
        var dialog = new GarvoraDialog
        {
            Title = _t.UnpairTitle,
            Content = GarvoraDialogs.Message(PosAppStrings.AppBridgePairedAt($"{pair.Host}:{pair.Port}") + "\n" + _t.UnpairBody),
            PrimaryText = PosAppStrings.AppBridgeUnpair,
            SecondaryText = PosAppStrings.PosCancel,
            IsDestructive = true,
            PrimaryTestId = Ux.Id("pos-bridge-unpair-confirm"),
            SecondaryTestId = Ux.Id("pos-bridge-unpair-cancel"),
        }.TestId(Ux.Id("pos-bridge-unpair-ask"));
        if (await GarvoraDialogs.ShowAsync(this, dialog))
            await _bridge.UnpairAsync();
    }

    /// <summary>
    /// Places the danger button left in an Auto column and the action right in the star column, so
    /// the two sit at opposite edges.
    /// </summary>
    private static Control Apart(Button danger, Button action)
    {
        danger.HorizontalAlignment = HorizontalAlignment.Left;
        action.HorizontalAlignment = HorizontalAlignment.Right;
        action.Margin = new Thickness(12, 0, 0, 0);
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetColumn(action, 1);
        grid.Children.Add(danger);
        grid.Children.Add(action);
        return grid;
    }

    /// <summary>
    /// Generic so it fits any Changed event signature; a local change also re-renders the LAN part
    /// because its header and expansion depend on the local port.
    /// </summary>
    private void OnLocal<T>(T _) => Dispatcher.UIThread.Post(() =>
    {
        RenderLocal();
        RenderLan();
    });

    private void OnLan<T>(T _) => Dispatcher.UIThread.Post(RenderLan);

    /// <summary>
    /// Three states: a known local port shows the connected banner and roster; no finished check
    /// yet shows an ellipsis; a finished check with no port shows the install and check actions.
    /// </summary>
    private void RenderLocal()
    {
        _local.Children.Clear();
        if (_bridge.LocalPort.Value is int port)
        {
            _local.Children.Add(Ux.Banner(PosAppStrings.WinBridgeLocalConnected, BannerTone.Success, Ux.Id("pos-bridge-local-connected")));
            // Reloads only when the port differs from the one the roster was loaded for and no
            // load is running. For example, a roster loaded for 9101 is reloaded when the bridge
            // reappears on 9102.
            if (_rosterPort != port && !_rosterLoading)
                _ = LoadRosterAsync();
            // While loading, the button shows an ellipsis and is disabled, which prevents
            // overlapping loads.
            var refresh = Ux.Button(_rosterLoading ? "…" : PosAppStrings.WinBridgeRefresh, Ux.Id("pos-bridge-local-refresh"),
                () => _ = RefreshAsync(), ButtonKind.Normal, !_rosterLoading);
            refresh.HorizontalAlignment = HorizontalAlignment.Left;
            refresh.Margin = new Thickness(0, 8, 0, 4);
            _local.Children.Add(refresh);
            _local.Children.Add(Ux.Group(Ux.Id("pos-bridge-local-devices"), RosterView(), PosAppStrings.WinBridgeLocalTitle));
            return;
        }

        // Forgetting the roster and its port makes the next connection load a fresh roster.
        _roster = null;
        _rosterPort = null;
        if (!_bridge.LocalChecked.Value)
        {
            _local.Children.Add(Ux.Muted("…"));
            return;
        }

        _local.Children.Add(Ux.Banner(PosAppStrings.WinBridgeLocalMissing, BannerTone.Warning, null));
        // Without an install model, the button opens the install page in a browser and is labelled
        // with the URL minus its scheme, e.g. "garvora.com/apps/bridge".
        var model = BridgeInstallModel.For(_bridge);
        var install = model != null
            ? Ux.Button(PosAppStrings.WinBridgeInstallAction, "pos-bridge-local-install",
                () => _ = model.EvaluateAsync(BridgeNeedTrigger.Manual), ButtonKind.Primary, true)
            : Ux.Button(InstallUrl().Replace("https://", ""), "pos-bridge-local-install", OpenStore, ButtonKind.Primary, true);
        var check = Ux.Button(PosAppStrings.WinBridgeLocalCheck, null,
            () => _ = _bridge.ProbeLocalAsync(default), ButtonKind.Normal, true);
        check.Margin = new Thickness(8, 0, 0, 0);
        var row = Ux.Row(new Control[] { install, check });
        row.Margin = new Thickness(0, 8, 0, 0);
        _local.Children.Add(row);
    }

    /// <summary>
    /// The domain comes from the brand of the enclosing shell's session. The default is kept when
    /// there is no shell or the brand is empty, or when reading the chain throws one of the two
    /// caught exceptions.
    /// </summary>
    private string InstallUrl()
    {
        var domain = "garvora.com";
        try
        {
            var brand = this.FindAncestorOfType<PosShell>()?.Session.Auth.Sessions.Brand.Domain;
            if (!string.IsNullOrEmpty(brand))
                domain = brand;
        }
        catch (Exception e) when (e is InvalidOperationException or NullReferenceException)
        {
        }
        return "https://" + domain + "/apps/bridge";
    }

    /// <summary>
    /// A warning is logged only when the browser fails to open and a log is reachable through the
    /// shell.
    /// </summary>
    private void OpenStore()
    {
        ICoreLog log = this.FindAncestorOfType<PosShell>()?.Window.Log;
        if (!new SystemBrowser(log).Open(InstallUrl()) && log != null)
            log.Warn("bridge", "страница установки моста: браузер не открылся", null);
    }

    /// <summary>
    /// The port error depends only on Port, so it can be true while the port box is not shown; the
    /// caption itself is attached only in the unpaired form.
    /// </summary>
    private void UpdateGo()
    {
        if (_go != null && _canGo != null)
            _go.IsEnabled = _canGo();
        _portError.IsVisible = !Port.HasValue;
    }

    /// <summary>
    /// The empty-Ok case is listed before the general Ok case so that a zero-device roster shows
    /// the empty message instead of an empty panel.
    /// </summary>
    private Control RosterView()
    {
        var panel = new StackPanel();
        switch (_roster)
        {
            case null:
                panel.Children.Add(Ux.Muted("…"));
                break;
            case BridgeRoster.Unavailable:
                panel.Children.Add(Ux.Muted(PosAppStrings.WinBridgeDevicesFailed));
                break;
            case BridgeRoster.Ok { Devices.Count: 0 }:
                panel.Children.Add(Ux.Muted(PosAppStrings.WinBridgeDevicesEmpty));
                break;
            case BridgeRoster.Ok ok:
                foreach (var device in ok.Devices)
                    panel.Children.Add(DeviceRow(device));
                break;
        }
        return panel;
    }

    /// <summary>
    /// Three columns: a 36-pixel role glyph, the name and subtitle in the stretching column, and an
    /// optional health pill sized to content.
    /// </summary>
    private static Control DeviceRow(BridgeRosterDevice d)
    {
        var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(36)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        var glyph = Ux.Text(BridgeRosterTexts.Glyph(d.Role), "Garvora.Text.Title", null, false, false);
        glyph.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(glyph);

        var message = d.Message;
        // The device message is appended only when it exists and the device is not healthy, so a
        // healthy device shows just its subtitle.
        var subtitle = message != null && d.Health != BridgeDeviceHealth.Ok
            ? BridgeRosterTexts.Subtitle(d) + " · " + message
            : BridgeRosterTexts.Subtitle(d);
        var text = Ux.Column(0, new Control[]
        {
            Ux.Text(d.Name, "Garvora.Text.Body", null, true, true),
            Ux.Caption(subtitle),
        });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var health = BridgeRosterTexts.Health(d.Health);
        // A pill is added only when BridgeRosterTexts gives a label for this health value; values
        // other than Ok, Degraded and Failed get the Info tone.
        if (health != null)
        {
            var tone = d.Health switch
            {
                BridgeDeviceHealth.Ok => BannerTone.Success,
                BridgeDeviceHealth.Degraded => BannerTone.Warning,
                BridgeDeviceHealth.Failed => BannerTone.Error,
                _ => BannerTone.Info,
            };
            var pill = Ux.Pill(health, tone, null);
            pill.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(pill, 2);
            grid.Children.Add(pill);
        }

        // Screen readers announce the row as name plus role, since the glyph carries no text
        // meaning.
        AutomationProperties.SetName(grid, d.Name + ", " + BridgeRosterTexts.Role(d.Role));
        return grid;
    }

    /// <summary>
    /// Sets the loading flag and target port before awaiting, and posts a render so the refresh
    /// button shows the ellipsis. Only cancellation is turned into an Unavailable roster, and the
    /// flag is cleared in finally before the final render.
    /// </summary>
    private async Task LoadRosterAsync()
    {
        _rosterLoading = true;
        _rosterPort = _bridge.LocalPort.Value;
        Dispatcher.UIThread.Post(RenderLocal);
        try
        {
            _roster = await _bridge.LocalRosterAsync(default);
        }
        catch (OperationCanceledException)
        {
            _roster = new BridgeRoster.Unavailable("cancelled");
        }
        finally
        {
            _rosterLoading = false;
        }
        Dispatcher.UIThread.Post(RenderLocal);
    }

    /// <summary>
    /// Clears the port and roster first so renders during the probe show the loading state and a
    /// reload follows. The !_rosterLoading check skips a second load when one is already running,
    /// for example one started by a render posted from the probe's change event.
    /// </summary>
    private async Task RefreshAsync()
    {
        _rosterPort = null;
        _roster = null;
        await _bridge.ProbeLocalAsync(default);
        if (_bridge.LocalPort.Value.HasValue && !_rosterLoading)
            await LoadRosterAsync();
        else
            Dispatcher.UIThread.Post(RenderLocal);
    }

    /// <summary>
    /// The LAN rebuild detaches and reattaches the input boxes, which can drop keyboard focus. The
    /// focused box is captured first and refocused at Input priority after the rebuild, only if it
    /// is one of this view's boxes and is still attached.
    /// </summary>
    private void RenderLan()
    {
        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as TextBox;
        RenderLanCore();
        UpdateGo();
        if (focused != null && (focused == _host || focused == _port || focused == _pin) && focused.Parent != null)
            Dispatcher.UIThread.Post(() => focused.Focus(), DispatcherPriority.Input);
    }

    /// <summary>
    /// Exactly one branch renders and returns: a pending fingerprint confirmation, the unpaired
    /// form, a paired bridge whose certificate changed, or a normal paired bridge.
    /// </summary>
    private void RenderLanCore()
    {
        _lan.Children.Clear();
        _go = null;
        _canGo = null;
        var state = _bridge.Flow.State.Value;
        var pair = _bridge.Pair.Value;
        var error = PosBridge.ErrorText(state.Error);
        // The last argument marks an active pairing flow: a pending confirmation, a certificate
        // change, a busy state or an error text.
        var screen = BridgeScreenState.Of(_bridge.LocalPort.Value, _bridge.LocalChecked.Value, pair != null,
            state.Confirm != null || state.CertChanged != null || state.Busy || error != null);
        // The header invites connecting only when nothing is paired and the local bridge is not
        // known to be missing.
        _lanBox.Header = Ux.Section(pair == null && screen.Local != BridgeScreenLocal.Missing
            ? PosAppStrings.WinBridgeLanConnect
            : PosAppStrings.WinBridgeLanTitle);
        if (_lanAuto != screen.LanExpanded)
        {
            _lanAuto = screen.LanExpanded;
            _lanBox.IsExpanded = screen.LanExpanded;
        }

        // The user compares the short fingerprint shown here with the one on the bridge; the two
        // buttons send false or true to ConfirmAsync and are disabled while the flow is busy.
        LanPairPending confirm = state.Confirm;
        if (confirm != null)
        {
            _lan.Children.Add(Ux.Text(PosAppStrings.AppBridgeFpTitle, "Garvora.Text.Body", null, true, true));
            _lan.Children.Add(Ux.Text(PosAppStrings.AppBridgeFpBody(confirm.ShortFingerprint), "Garvora.Text.Body", null, false, true));
            var fingerprint = Ux.Text(confirm.ShortFingerprint, "Garvora.Text.Headline", null, false, true);
            Ux.Res(fingerprint, TextBlock.FontFamilyProperty, "Pos.Font.Numeric");
            fingerprint.FontFeatures = GarvoraPosStyles.TabularNumerals;
            _lan.Children.Add(fingerprint);
            if (error != null)
                _lan.Children.Add(Ux.Banner(error, BannerTone.Error, null));
            var mismatch = Ux.Button(PosAppStrings.AppBridgeFpMismatch, Ux.Id("pos-bridge-fp-mismatch"),
                () => _ = _bridge.ConfirmAsync(false), ButtonKind.Normal, !state.Busy);
            var match = Ux.Button(PosAppStrings.AppBridgeFpMatch, Ux.Id("pos-bridge-fp-match"),
                () => _ = _bridge.ConfirmAsync(true), ButtonKind.Primary, !state.Busy);
            _lan.Children.Add(Gap(PosSheet.Actions(new Control[] { mismatch, match })));
            return;
        }

        if (pair == null)
        {
            if (screen.LanNote == BridgeScreenLanNote.Unpaired)
            {
                var none = Ux.Muted(PosAppStrings.WinBridgeLanNone);
                none.Margin = new Thickness(0, 0, 0, 6);
                _lan.Children.Add(none);
            }
            _lan.Children.Add(Ux.Caption(PosAppStrings.AppBridgePairHint));
            // Enable removes the box from its previous parent first, since an Avalonia control can
            // have only one visual parent.
            _lan.Children.Add(Ux.Labeled(PosAppStrings.AppBridgeHostLabel, Enable(_host, !state.Busy)));

            var fields = new Grid();
            fields.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(110)));
            fields.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            var portField = Ux.Labeled(PosAppStrings.AppBridgePortLabel, Enable(_port, !state.Busy));
            var pinField = Ux.Labeled(PosAppStrings.AppBridgePinLabel, Enable(_pin, !state.Busy));
            pinField.Margin = new Thickness(12, 4, 0, 4);
            Grid.SetColumn(pinField, 1);
            fields.Children.Add(portField);
            fields.Children.Add(pinField);
            _lan.Children.Add(fields);

            // Same detaching step for the shared error caption before adding it to the rebuilt
            // panel.
            if (_portError.Parent is Panel oldParent)
                oldParent.Children.Remove(_portError);
            _lan.Children.Add(_portError);
            if (error != null)
                _lan.Children.Add(Ux.Banner(error, BannerTone.Error, null));

            // Created enabled; the UpdateGo call in RenderLan then applies _canGo. The click
            // handler checks the port again and trims the host.
            var pairButton = Ux.Button(state.Busy ? "…" : PosAppStrings.AppBridgePairAction, Ux.Id("pos-bridge-pair"), () =>
            {
                if (Port is int port)
                    _ = _bridge.StartPairAsync((_host.Text ?? "").Trim(), port, _pin.Text ?? "");
            }, ButtonKind.Primary, true);
            pairButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            _go = pairButton;
            // The button is enabled only when not busy, the host is non-blank, the port is valid
            // and the PIN has 4 to 6 characters; for example "123" fails, "1234" passes.
            _canGo = () =>
            {
                if (_bridge.Flow.State.Value.Busy || string.IsNullOrWhiteSpace(_host.Text) || !Port.HasValue)
                    return false;
                var length = (_pin.Text ?? "").Length;
                return length >= 4 && length <= 6;
            };
            _lan.Children.Add(Gap(pairButton));
            return;
        }

        _lan.Children.Add(Ux.Text(PosAppStrings.AppBridgePairedAt($"{pair.Host}:{pair.Port}"), "Garvora.Text.Body", null, false, true));
        if (screen.LanNote == BridgeScreenLanNote.Backup)
            _lan.Children.Add(Ux.Caption(PosAppStrings.WinBridgeLanBackup($"{pair.Host}:{pair.Port}")));

        // A changed certificate requires pairing again with the stored host and port; only a new
        // PIN is asked for, with the same 4 to 6 rule.
        LanCertChange certChanged = state.CertChanged;
        if (certChanged != null)
        {
            _lan.Children.Add(Ux.Banner(PosAppStrings.AppBridgeCertChanged, BannerTone.Error, Ux.Id("pos-bridge-cert-changed")));
            _lan.Children.Add(Ux.Caption(PosAppStrings.AppBridgeCertChangedBody(LanTls.ShortFingerprint(certChanged.Presented))));
            _lan.Children.Add(Ux.Labeled(PosAppStrings.AppBridgePinLabel, Enable(_pin, !state.Busy)));
            if (error != null)
                _lan.Children.Add(Ux.Banner(error, BannerTone.Error, null));
            var repair = Ux.Button(state.Busy ? "…" : PosAppStrings.AppBridgeRepairAction, Ux.Id("pos-bridge-repair"),
                () => _ = _bridge.StartPairAsync(pair.Host, pair.Port, _pin.Text ?? ""), ButtonKind.Primary, true);
            _go = repair;
            _canGo = () =>
            {
                if (_bridge.Flow.State.Value.Busy)
                    return false;
                var length = (_pin.Text ?? "").Length;
                return length >= 4 && length <= 6;
            };
            var unpairCert = Ux.Button(PosAppStrings.AppBridgeUnpair, Ux.Id("pos-bridge-unpair"), UnpairAsked, ButtonKind.Danger, true);
            _lan.Children.Add(Gap(Apart(unpairCert, repair)));
            return;
        }

        // A pinned fingerprint shows the secure text with its short form; a null fingerprint shows
        // the insecure text in the danger color.
        var secure = Ux.Caption(pair.Fingerprint is { } fp
            ? PosAppStrings.AppBridgeSecure(LanTls.ShortFingerprint(fp))
            : PosAppStrings.AppBridgeInsecure);
        if (pair.Fingerprint == null)
            ScreenTone.Fg(secure, "Pos.DangerText");
        _lan.Children.Add(secure);

        // While a test runs, its progress text replaces the last test result.
        if (_bridge.Testing.Value)
            _lan.Children.Add(Ux.Muted(PosAppStrings.AppBridgeTesting));
        else if (_bridge.TestResult.Value is BridgeTestOutcome outcome)
            _lan.Children.Add(Ux.Muted(PosBridge.TestText(outcome)));

        var test = Ux.Button(PosAppStrings.AppBridgeTest, Ux.Id("pos-bridge-test"),
            () => _ = _bridge.TestAsync(), ButtonKind.Normal, !_bridge.Testing.Value);
        var unpair = Ux.Button(PosAppStrings.AppBridgeUnpair, Ux.Id("pos-bridge-unpair"), UnpairAsked, ButtonKind.Danger, true);
        _lan.Children.Add(Gap(Apart(unpair, test)));
    }

    /// <summary>
    /// Sets the enabled state and detaches the control from any previous panel so the caller can
    /// add it to a new one.
    /// </summary>
    private static T Enable<T>(T el, bool on) where T : Control
    {
        el.IsEnabled = on;
        if (el.Parent is Panel parent)
            parent.Children.Remove(el);
        return el;
    }

    /// <summary>
    /// Top margin only; any other margin set earlier on the control is overwritten.
    /// </summary>
    private static Control Gap(Control el)
    {
        el.Margin = new Thickness(0, 8, 0, 0);
        return el;
    }
}
