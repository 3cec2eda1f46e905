/*
 * Builds the settings screen for the card bridge, with one section for a bridge on this machine
 * and one for pairing over the network. While the view is loaded it listens to observable values
 * on the PosBridge. Each change posts a full rebuild of the matching section to the UI thread, and
 * the rebuild reads the current values back from the bridge. The host, port and PIN text boxes are
 * created once and moved into each new layout. _go and _canGo remember the current primary button,
 * so typing only re-evaluates whether it is enabled.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Garvora.Auth;
using Garvora.Auth.UI;
using Garvora.Core.Support;
using Garvora.Device.Bridge;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Card;
using Garvora.Pos.Settings;
using System;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Мост карт в настройках: отдельный раздел с двумя карточками. Локальный
/// мост нашёлся на машине сам — прочее не спрашивается; не нашёлся —
/// ссылка на страницу установки и повторная проверка; путь по сети —
/// хост/порт/PIN ниже. Смена отпечатка не принимается молча —
/// «да, другой терминал» плюс новый PIN.
/// </summary>
/// <remarks>
/// Подписки на состояние <see cref="PosBridge"/> живут между Loaded/Unloaded.
/// </remarks>
public sealed class BridgeSettingsView : UserControl
{
    private readonly PosBridge _bridge;
    /// <summary>
    /// Created once in the constructor and reused by every rebuild, so text the user typed survives
    /// a re-render triggered by a bridge state change.
    /// </summary>
    private readonly TextBox _host, _port, _pin;
    private readonly StackPanel _local = new();
    private readonly StackPanel _lan = new();
    /// <summary>
    /// Cleared at the start of each network rebuild. Only the unpaired and certificate-changed
    /// layouts set these two, so elsewhere UpdateGo does nothing.
    /// </summary>
    private Button? _go;
    private Func<bool>? _canGo;

    public BridgeSettingsView(PosBridge bridge)
    {
        _bridge = bridge;
        _host = Ux.Input(Ux.Id("pos-bridge-host"), PosAppStrings.AppBridgeHostLabel, "");
        // The port defaults to 9101, the same fallback the pair button uses when the typed port
        // cannot be parsed.
        _port = Ux.Input(null, PosAppStrings.AppBridgePortLabel, "9101", true, false, 5);
        _pin = Ux.Input(Ux.Id("pos-bridge-pin"), PosAppStrings.AppBridgePinLabel, "", true, false, 6);
        // Port edits are not wired here, because _canGo never checks the port; a bad port falls
        // back at click time.
        _host.TextChanged += (_, _) => UpdateGo();
        _pin.TextChanged += (_, _) => UpdateGo();
        Content = Ux.Column(8,
            Ux.Section(PosAppStrings.WinBridgeLocalTitle), _local,
            Ux.Section(PosAppStrings.WinBridgeLanTitle), _lan);

        // Renders right after subscribing, so the screen shows current values even if no Changed
        // event ever fires.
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
            // Одна проверка порта на открытие экрана, без таймера.
            bridge.ProbeLocalAsync();
        };
        // Detaches exactly the handlers attached in Loaded, so a later reload does not stack
        // duplicate renders.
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
    /// The new value is ignored. The handler only queues a rebuild on the UI thread, and that
    /// rebuild re-reads the bridge itself.
    /// </summary>
    private void OnLocal<T>(T _) => Avalonia.Threading.Dispatcher.UIThread.Post(RenderLocal);
    private void OnLan<T>(T _) => Avalonia.Threading.Dispatcher.UIThread.Post(RenderLan);

    private void RenderLocal()
    {
        _local.Children.Clear();
        // A found port wins over the checked flag. An ellipsis shows until the first check ends,
        // and only a finished check with no port shows the warning and buttons.
        if (_bridge.LocalPort.Value is int localPort)
        {
            _local.Children.Add(Ux.Banner(PosAppStrings.WinBridgeLocalFound(localPort), BannerTone.Success));
            return;
        }
        if (!_bridge.LocalChecked.Value)
        {
            _local.Children.Add(Ux.Muted("…"));
            return;
        }
        _local.Children.Add(Ux.Banner(PosAppStrings.WinBridgeLocalMissing, BannerTone.Warning));
        // Ссылка на установку — первичное действие, повторная проверка — вторичное.
        var install = Ux.Button(InstallUrl().Replace("https://", ""), null, OpenStore, ButtonKind.Primary, true);
        var check = Ux.Button(PosAppStrings.WinBridgeLocalCheck, null, () => _bridge.ProbeLocalAsync(), ButtonKind.Normal, true);
        check.Margin = new Thickness(8, 0, 0, 0);
        var row = Ux.Row(install, check);
        row.Margin = new Thickness(0, 8, 0, 0);
        _local.Children.Add(row);
    }

    /// <summary>
    /// Страница установки моста: «https://» + домен площадки из текущей
    /// сессии (`Brand.Domain`) + «/apps/bridge». Не удалось достать —
    /// откат на «garvora.com».
    /// </summary>
    private string InstallUrl()
    {
        var domain = "garvora.com";
        try
        {
            // Works only when an ancestor PosShell with a session exists. An empty Brand.Domain
            // counts as missing and keeps the fallback.
            if (this.FindAncestorOfType<PosShell>()?.Session is { } session
                && session.Auth.Sessions.Brand.Domain is { Length: > 0 } host)
                domain = host;
        }
        catch (Exception e) when (e is System.InvalidOperationException or System.NullReferenceException)
        {
            // откат без следа
        }
        return "https://" + domain + "/apps/bridge";
    }

    private void OpenStore()
    {
        var log = this.FindAncestorOfType<PosShell>()?.Window.Log;
        // Without a PosShell ancestor the log is null, and a browser that fails to open goes
        // unreported.
        if (!new SystemBrowser(log).Open(InstallUrl()) && log is not null)
            log.Warn("bridge", "страница установки моста: браузер не открылся");
    }

    /// <summary>
    /// После смены поля ввода пересчитываем только доступность кнопки,
    /// без перерисовки самой страницы.
    /// </summary>
    private void UpdateGo()
    {
        // The result is recomputed from live field text and bridge state at each call.
        if (_go is not null && _canGo is not null)
            _go.IsEnabled = _canGo();
    }

    private void RenderLan()
    {
        // Перед пересборкой запоминаем поле ввода с фокусом и возвращаем
        // фокус ему после вставки.
        var owner = global::Avalonia.Controls.TopLevel.GetTopLevel(this);
        // Captured before the rebuild. Only the three reused text boxes can be refocused, because
        // every other control is recreated.
        var hadFocus = owner?.FocusManager?.GetFocusedElement() as TextBox;

        RenderLanCore();

        // The pair and repair buttons are created without an enabled flag, so their initial state
        // comes from _canGo here.
        UpdateGo();
        if (hadFocus is not null && (ReferenceEquals(hadFocus, _host) || ReferenceEquals(hadFocus, _port) || ReferenceEquals(hadFocus, _pin)))
        {
            // A field is re-parented only in layouts that use it; in the plain paired view host
            // and port are not inserted, so no focus is restored. Posting at Input priority defers
            // the Focus call until after the rebuild has returned.
            if (hadFocus.Parent is not null)
                Avalonia.Threading.Dispatcher.UIThread.Post(
                    () => hadFocus.Focus(),
                    Avalonia.Threading.DispatcherPriority.Input);
        }
    }

    private void RenderLanCore()
    {
        _lan.Children.Clear();
        _go = null;
        _canGo = null;
        var state = _bridge.Flow.State.Value;
        var pair = _bridge.Pair.Value;
        // A null text means there is no error banner in any branch.
        var err = PosBridge.ErrorText(state.Error);

        // Fingerprint confirmation takes precedence over everything, even when a pair already
        // exists.
        if (state.Confirm is { } confirm)
        {
            _lan.Children.Add(Ux.Text(PosAppStrings.AppBridgeFpTitle, "Garvora.Text.Body", null, true, true));
            _lan.Children.Add(Ux.Text(PosAppStrings.AppBridgeFpBody(confirm.ShortFingerprint),
                "Garvora.Text.Body",
                null, false, true));
            var fp = Ux.Text(confirm.ShortFingerprint, "Garvora.Text.Headline", null, false, true);
            fp.FontFamily = new global::Avalonia.Media.FontFamily("Ubuntu Mono, DejaVu Sans Mono, monospace");
            _lan.Children.Add(fp);
            if (err is not null)
                _lan.Children.Add(Ux.Banner(err, BannerTone.Error));
            // Both answers are disabled while the flow is busy, so a second confirm cannot start
            // mid-request.
            var mismatch = Ux.Button(PosAppStrings.AppBridgeFpMismatch, Ux.Id("pos-bridge-fp-mismatch"),
                () => _bridge.ConfirmAsync(false),
                ButtonKind.Normal,
                !state.Busy);
            var match = Ux.Button(PosAppStrings.AppBridgeFpMatch, Ux.Id("pos-bridge-fp-match"),
                () => _bridge.ConfirmAsync(true),
                ButtonKind.Primary,
                !state.Busy);
            _lan.Children.Add(Gap(PosSheet.Actions(mismatch, match)));
            return;
        }

        if (pair is null)
        {
            _lan.Children.Add(Ux.Muted(PosAppStrings.AppBridgeNotPaired));
            _lan.Children.Add(Ux.Caption(PosAppStrings.AppBridgePairHint));
            // Enable detaches the shared field from its previous panel first, since a control can
            // have only one parent.
            _lan.Children.Add(Ux.Labeled(PosAppStrings.AppBridgeHostLabel, Enable(_host, !state.Busy)));
            var port = Ux.Labeled(PosAppStrings.AppBridgePortLabel, Enable(_port, !state.Busy));
            var pin = Ux.Labeled(PosAppStrings.AppBridgePinLabel, Enable(_pin, !state.Busy));
            pin.Margin = new Thickness(12, 4, 0, 4);
            // The port sits in a fixed 110-unit column and the PIN takes the remaining width with
            // a left indent.
            var paths = new Grid();
            paths.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(110)));
            paths.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
            Grid.SetColumn(pin, 1);
            paths.Children.Add(port);
            paths.Children.Add(pin);
            _lan.Children.Add(paths);
            if (err is not null)
                _lan.Children.Add(Ux.Banner(err, BannerTone.Error));
            var link = Ux.Button(state.Busy ? "…" : PosAppStrings.AppBridgePairAction, Ux.Id("pos-bridge-pair"),
                () =>
                {
                    // An empty or out-of-range port falls back: "8080" gives 8080, "70000" or ""
                    // gives 9101. The host is trimmed but the PIN is passed as typed.
                    var portNumber = int.TryParse(_port.Text, out var p) && p is > 0 and < 65536 ? p : 9101;
                    _bridge.StartPairAsync((_host.Text ?? "").Trim(), portNumber, _pin.Text ?? "");
                },
                ButtonKind.Primary);
            // `Ux.Button` тянется на всю ширину колонки — на этот экран слишком широко.
            link.HorizontalAlignment = HorizontalAlignment.Left;
            _go = link;
            // Reads Busy live. For example, a PIN "123" keeps the button disabled and "1234"
            // enables it, and a whitespace-only host disables it.
            _canGo = () => !_bridge.Flow.State.Value.Busy
                && !string.IsNullOrWhiteSpace(_host.Text)
                && (_pin.Text ?? "").Length is >= 4 and <= 6;
            _lan.Children.Add(Gap(link));
            return;
        }

        _lan.Children.Add(Ux.Text(PosAppStrings.AppBridgePairedAt($"{pair.Host}:{pair.Port}"), "Garvora.Text.Body", null, false, true));
        // When the presented certificate changed, only a new PIN is asked for. The stored host and
        // port are reused for re-pairing.
        if (state.CertChanged is { } changed)
        {
            _lan.Children.Add(Ux.Banner(PosAppStrings.AppBridgeCertChanged, BannerTone.Error,
                Ux.Id("pos-bridge-cert-changed")));
            _lan.Children.Add(Ux.Caption(PosAppStrings.AppBridgeCertChangedBody(LanTls.ShortFingerprint(changed.Presented))));
            _lan.Children.Add(Ux.Labeled(PosAppStrings.AppBridgePinLabel, Enable(_pin, !state.Busy)));
            if (err is not null)
                _lan.Children.Add(Ux.Banner(err, BannerTone.Error));
            var repair = Ux.Button(state.Busy ? "…" : PosAppStrings.AppBridgeRepairAction, Ux.Id("pos-bridge-repair"),
                () => _bridge.StartPairAsync(pair.Host, pair.Port, _pin.Text ?? ""),
                ButtonKind.Primary);
            _go = repair;
            // No host check here, because the host comes from the existing pair.
            _canGo = () => !_bridge.Flow.State.Value.Busy
                && (_pin.Text ?? "").Length is >= 4 and <= 6;
            var unpairAfterChange = Ux.Button(PosAppStrings.AppBridgeUnpair, Ux.Id("pos-bridge-unpair"), _bridge.Unpair);
            _lan.Children.Add(Gap(PosSheet.Actions(unpairAfterChange, repair)));
            return;
        }

        {
            // A pair without a fingerprint is shown as insecure and painted in the danger brush.
            var fingerprint = pair.Fingerprint;
            var fp = Ux.Caption(fingerprint is not null
                ? PosAppStrings.AppBridgeSecure(LanTls.ShortFingerprint(fingerprint))
                : PosAppStrings.AppBridgeInsecure);
            if (pair.Fingerprint is null)
                Ux.Res(fp, Avalonia.Controls.TextBlock.ForegroundProperty, "Garvora.Brand.Danger.Brush");
            _lan.Children.Add(fp);
        }

        // A running test hides the previous result until it finishes.
        if (_bridge.Testing.Value)
            _lan.Children.Add(Ux.Muted(PosAppStrings.AppBridgeTesting));
        else if (_bridge.TestResult.Value is { } test)
            _lan.Children.Add(Ux.Muted(PosBridge.TestText(test)));

        // Depends only on Testing, not on the pairing flow's Busy flag.
        var test2 = Ux.Button(PosAppStrings.AppBridgeTest, Ux.Id("pos-bridge-test"), () => _bridge.TestAsync(), ButtonKind.Normal, !_bridge.Testing.Value);
        var unpair = Ux.Button(PosAppStrings.AppBridgeUnpair, Ux.Id("pos-bridge-unpair"), _bridge.Unpair);
        _lan.Children.Add(Gap(PosSheet.Actions(unpair, test2)));
    }

    // Поле ввода переиспользуется между пересборками: снимаем его с прежнего
    // родителя, прежде чем вставить в новую разметку.
    private static T Enable<T>(T el, bool on) where T : Avalonia.Controls.Control
    {
        el.IsEnabled = on;
        // Only a Panel parent is detached here; a field under any other kind of parent is left
        // where it is.
        if (el.Parent is Avalonia.Controls.Panel p)
            p.Children.Remove(el);
        return el;
    }

    /// <summary>Отступ сверху у блока действий.</summary>
    private static Avalonia.Controls.Control Gap(Avalonia.Controls.Control el)
    {
        // Overwrites any margin the element already had.
        el.Margin = new Thickness(0, 8, 0, 0);
        return el;
    }
}
