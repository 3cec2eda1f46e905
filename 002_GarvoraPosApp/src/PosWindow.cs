using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Threading;
using Garvora.Auth;
using Garvora.Auth.Screens;
using Garvora.Core.Platform;
using Garvora.Core.Support;
using Garvora.Core.Telemetry;
using Garvora.Core.Update;
using Garvora.Pos.App.Companions;
using Garvora.Pos.App.Platform;
using Garvora.Pos.App.Remote;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Display;
using Garvora.Pos.Offline;
using Garvora.Platform.Linux;
using Garvora.Platform.Linux.Autostart;
using Garvora.Platform.Linux.Protocol;
using Garvora.Sync;
using Garvora.UI.Controls;
using Garvora.UI.Preferences;
using Garvora.UI.Strings;
using Garvora.UI.Windowing;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Garvora.Pos.App;

/// <summary>
/// Главное окно кассы: меняет содержимое между входом и рабочей сменой.
/// Работу ведёт сессия (PosSession); здесь — только навигация и смена машины состояний входа.
/// </summary>
public sealed class PosWindow : Window
{
    private readonly AuthServices _auth;
    private readonly AppDataLayout _layout;
    private readonly ErrorTelemetry _telemetry;
    private readonly ICoreLog _log;
    private readonly PosOptions _options;
    private SignInHost? _signIn;
    private PosSession? _session;

    /// <summary>Станция кассы, под сессию которой открыт этот запуск в дежурном режиме (null — обычная работа с аккаунта).</summary>
    private PosStationAccount? _stationAccount;
    /// <summary>Обратный адрес прихода по ссылке до готовности окна.</summary>
    private string? _pendingCallback;
    private readonly DispatcherTimer _stationCheck = new() { Interval = TimeSpan.FromMinutes(1) };

    public PosWindow(
        AuthServices auth, LinuxAppLayout layout, ISecretStore bridgeSecrets,
        UiPreferencesStore uiPrefs, ErrorTelemetry telemetry, ICoreLog log, PosOptions options, PosAppTheme? theme = null)
    {
        _auth = auth;
        _layout = layout.Data;
        UiPreferences = uiPrefs;
        _telemetry = telemetry;
        _log = log;
        _options = options;
        Prefs = new PosPrefs(Path.Combine(_layout.Root, "pos-prefs.json"), bridgeSecrets);
        AppTheme = theme ?? new PosAppTheme(_layout.Root, log);
        AppTheme.Log ??= log;
        AppTheme.Touch = PosDeviceClass.TouchInput(Prefs.TouchScreen);
        AppTheme.Attach(this);
        Bridge = new PosBridge(Prefs, SyncRuntime.LoadInstallationId(_layout));
        Title = "Garvora POS";
        // Начальный размер сжимается до рабочей области экрана, положение — до видимого участка.
        // Границы запоминаются между запусками JSON-файлом в данных кассы.
        _boundsPath = Path.Combine(_layout.Root, WindowBoundsFile);
        _fitted = FitToScreen(startup: null); // после инициализации полей: загрузка запомненных границ читает их.
        RememberBounds();
        Icon = new WindowIcon(PosApp.Icon());

        Workstation = new PosWorkstationGuard(this, Prefs, LinuxAutostart.For("pos", Program.Identity.Binary, Program.Identity.DisplayName), log);
        Workstation.Changed += () => Dispatcher.UIThread.Post(ShowLockNotice);
        Workstation.MaintenanceRequested += () => _ = RequestMaintenanceAsync();
        if (options.StartMinimized && !Workstation.State.Locked)
        {
            // Автозапуск сворачивается только вне блокировки: экран блокировки должны увидеть.
            WindowState = WindowState.Minimized;
        }

        // Режим кассы по PIN: при отзыве входа учётные данные остаются, если на устройстве подготовлена станция.
        _auth.Sessions.RetainIdentityOnRevoke = () => PosStationMode.HasProvisionedStation(_auth.Secrets);
        // Prefs.Account is a delegate, so the account key is read every time it is used, not once
        // here.
        _auth.UsePerAccountCache();
        Prefs.Account = () => _auth.Sessions.CacheAccountKey;

        // The session event may come from another thread. Posting keeps all window state on the UI
        // thread.
        _auth.Sessions.SessionDormant += () => Dispatcher.UIThread.Post(async () => await OnSessionDormantAsync());
        _stationCheck.Tick += async (_, _) => await RecheckStationAsync();

        Updates = PosUpdates.Create(auth, _layout, log);
        Updates.Changed += () => Dispatcher.UIThread.Post(ShowUpdateNotice);
        // This handler is not posted and reads _session on whatever thread raises the event.
        Updates.Changed += () => _session?.NotifyUpdateReport();
        // Busy state is checked again on each tick, every 30 seconds.
        _updateTick.Tick += async (_, _) => await Updates.TickAsync(UpdateFree());

        Opened += async (_, _) =>
        {
            // Без сведений об экранах в конструкторе размер подгоняется здесь; иначе окно лишь
            // возвращается в пределы текущего экрана.
            if (!_fitted)
            {
                _fitted = FitToScreen(Screens.ScreenFromWindow(this));
            }
            else
            {
                KeepInside();
            }
            // Витрина покупателя создаётся только после появления этого окна на экране.
            CustomerScreen = new PosCustomerScreen(this, Prefs, _log);
            CustomerScreen.Changed += () => Dispatcher.UIThread.Post(ShowScreenNotice);
            CustomerScreen.Refresh();
            _updateTick.Start();
            await StartAsync();
        };
        Closed += async (_, _) =>
        {
            _updateTick.Stop();
            // On close the update timer stops first. Then the workstation guard and customer
            // screen are disposed, and the session is closed.
            Workstation.Dispose();
            CustomerScreen?.Dispose();
            await EndSessionAsync();
        };
        Activated += (_, _) =>
        {
            // Activating the window starts a sync of the current session, if there is one.
            _session?.Sync.Kick();
            _session?.OnWindowActivated();
        };
    }

    // ---- Геометрия окна: хелперы WindowFit/WindowBoundsStore ----

    /// <summary>Естественный (запасной, без запомненных границ) размер окна кассы, дип.</summary>
    public const double PreferredWidth = 1280, PreferredHeight = 820;

    /// <summary>Файл запомненных границ окна кассы в данных кассы.</summary>
    public const string WindowBoundsFile = "pos-window.json";

    private readonly string _boundsPath;
    /// <summary>Первая раскладка сделана (прогнозом в конструкторе или реальными позициями при
    /// открытии окна).</summary>
    private bool _fitted;
    /// <summary>Запоминаемые обычные (не развёрнутые) границы окна на устройстве.</summary>
    private PixelBox? _normalBounds;
    private bool _maximized;
    /// <summary>Место запуска, объявленное при входе кодом с устройства; передаётся в сессию при её создании.</summary>
    private PosLaunchPlace? _launchPlace;

    private static ScreenArea Area(Avalonia.Platform.Screen s) => new(
        new PixelBox(s.WorkingArea.X, s.WorkingArea.Y, s.WorkingArea.Width, s.WorkingArea.Height),
        s.Scaling, s.IsPrimary);

    /// <summary>Ставит начальный размер/положение/минимум под свободное место рабочего стола.
    /// Без сведений об экранах ставит запасной размер по центру и возвращает false — тогда
    /// подгонка повторяется при открытии окна.</summary>
    private bool FitToScreen(Avalonia.Platform.Screen? startup)
    {
        var all = Screens.All.Select(Area).ToList();
        // With no startup screen the primary screen is used; if there is none either, current
        // stays null.
        var current = startup is null ? Screens.Primary is { } p ? Area(p) : null : Area(startup);
        var store = WindowBoundsStore.Load(_boundsPath);
        // The minimum of 720×560 dip matches the fallback minimum below.
        var placement = WindowFit.Place(all, current, PreferredWidth, PreferredHeight, 720, 560, store);
        // На тесной рабочей области касса стартует развёрнутой.
        if (placement is { Maximized: false } && PosAdaptiveFit.StartMaximized(AppTheme.Touch, placement.Screen.Work.Width / placement.Screen.Scale, placement.Screen.Work.Height / placement.Screen.Scale))
        {
            placement = placement with { Maximized = true };
        }
        if (placement is null)
        {
            // Без экранов информации нет: прогноз и поправка на Opened.
            Width = PreferredWidth;
            Height = PreferredHeight;
            MinWidth = 720;
            MinHeight = 560;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return false;
        }

        _log.Info("window", $"окно кассы: {placement.Bounds.Width}×{placement.Bounds.Height} px в {placement.Screen.Work.Width}×{placement.Screen.Work.Height}{(placement.Maximized ? ", развёрнуто" : "")}");
        _normalBounds = placement.Bounds;
        _maximized = placement.Maximized;
        WindowStartupLocation = WindowStartupLocation.Manual;
        MinWidth = placement.MinWidth;
        MinHeight = placement.MinHeight;
        Position = new PixelPoint(placement.Bounds.X, placement.Bounds.Y);
        Width = placement.WidthDip;
        Height = placement.HeightDip;
        // A window that is already minimized stays minimized. The maximized flag is still kept in
        // _maximized.
        if (placement.Maximized && WindowState is not WindowState.Minimized)
        {
            WindowState = WindowState.Maximized;
        }
        return true;
    }

    /// <summary>После готовности реального размера: если высоты заголовка/рамки и размер клиентской
    /// области заметно отличаются от прогноза, окно может торчать за правый/нижний край.</summary>
    private void KeepInside()
    {
        if (WindowState != WindowState.Normal || Screens.ScreenFromWindow(this) is not { } screen)
        {
            return;
        }

        double scale = RenderScaling;
        // ClientSize is in dips, so it is scaled to pixels, for example 1280 dip × 1.25 = 1600 px.
        // The frame is not included.
        var bounds = new PixelBox(Position.X, Position.Y, (int)Math.Round(ClientSize.Width * scale), (int)Math.Round(ClientSize.Height * scale));
        var area = Area(screen);
        var clamped = WindowFit.Clamp(area, bounds);
        if (clamped == bounds)
        {
            return;
        }

        // If the window is larger than the work area, moving it cannot make it fit, so it is
        // maximized.
        if (bounds.Width > area.Work.Width || bounds.Height > area.Work.Height)
        {
            // Окно шире рабочей области: разворачивается.
            WindowState = WindowState.Maximized;
            return;
        }

        Position = new PixelPoint(clamped.X, clamped.Y);
    }

    /// <summary>Запоминает обычную (не развёрнутую) позицию и размер; запись — при закрытии окна.</summary>
    private void RememberBounds()
    {
        PositionChanged += (_, _) => RememberNormal();
        PropertyChanged += (_, e) =>
        {
            if (e.Property == ClientSizeProperty || e.Property == WindowStateProperty || e.Property == IsVisibleProperty)
            {
                RememberNormal();
            }
        };
        Closing += (_, _) =>
        {
            RememberNormal();
            // Nothing is saved until one set of normal bounds is known.
            if (_normalBounds is { } b)
            {
                WindowBoundsStore.Save(_boundsPath, new SavedWindowBounds(b.X, b.Y, b.Width, b.Height, _maximized));
            }
        };
    }

    /// <summary>Снимает текущие границы, пока окно не свёрнуто; развёрнутое окно помечает только флаг.</summary>
    private void RememberNormal()
    {
        // A minimized window keeps the last normal bounds and the maximized flag, so a restore is
        // saved as it was before minimizing.
        if (WindowState == WindowState.Minimized)
        {
            return;
        }
        _maximized = WindowState == WindowState.Maximized;
        // Maximized or hidden windows leave _normalBounds alone, so the size saved is always the
        // last normal one.
        if (WindowState != WindowState.Normal || !IsVisible)
        {
            return;
        }
        double scale = RenderScaling;
        _normalBounds = new PixelBox(Position.X, Position.Y, (int)Math.Round(ClientSize.Width * scale), (int)Math.Round(ClientSize.Height * scale));
    }

    public static string AppTitle => PosAppStrings.AppAppTitle;

    public PosAppTheme AppTheme { get; }
    /// <summary>Общие настройки интерфейса устройства.</summary>
    public UiPreferencesStore UiPreferences { get; }

    public PosPrefs Prefs { get; }
    public PosBridge Bridge { get; }
    public ErrorTelemetry Telemetry => _telemetry;
    /// <summary>Журналы устройства; сессии передаются в момент её создания.</summary>
    public DeviceLogs? DeviceLogs { get; init; }
    /// <summary>Общий журнал приложения: окно пишет в него те же строки, что сессия.</summary>
    public ICoreLog Log => _log;
    public UpdateController Updates { get; }

    /// <summary>Свободна ли касса от открытых работ для установки обновления: открытые листы,
    /// оформление чека и приёмка считаются занятостью. Касса не создана — готова к установке.</summary>
    public bool UpdateFree()
    {
        if (_shell is not { } shell)
        {
            return true;
        }
        // Taking is looked at only when it is a PosTaking; otherwise null is passed as the taking
        // state.
        return PosUpdateTexts.Activity(shell.HasSheets, shell.Checkout, (shell.Taking as PosTaking)?.Controller.Taking.Value).Free;
    }

    /// <summary>Запускает установку обновления; занятость кассы перепроверяется функцией UpdateFree.</summary>
    public void InstallUpdate() =>
        Updates.InstallAsync(UpdateFree);

    public Task CheckUpdatesAsync() =>
        Updates.CheckNowAsync(UpdateFree());

    public void ReconcileUpdates() =>
        Updates.Reconcile(UpdateFree());

    private void RestartAfterUpdate()
    {
        if (!UpdateFree())
        {
            // Касса успела стать занятой: полоска пересчитывается.
            ReconcileUpdates();
            return;
        }
        // The workstation state is closed before the process restarts.
        Workstation.State.Close();
        PosUpdates.Restart(_log);
    }

    /// <summary>Копирует команду из записи неудачи установки в буфер обмена.</summary>
    private async Task CopyUpdateCommandAsync(string command)
    {
        if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
        {
            await clipboard.SetTextAsync(command);
        }
    }

    public PosWorkstationGuard Workstation { get; }

    /// <summary>Вход в обслуживание из блокировки: только при открытой кассе и после подтверждения PIN администратора.</summary>
    public async Task RequestMaintenanceAsync()
    {
        if (!Workstation.State.Locked)
        {
            return;
        }
        if (_shell is not { } shell)
        {
            await GarvoraDialogs.ShowAsync(this, new GarvoraDialog
            {
                Title = PosAppStrings.WinWorkstationLockTitle,
                Content = GarvoraDialogs.Message(PosAppStrings.WinWorkstationSignInFirst("Ctrl+Shift+F12")),
                PrimaryText = UiStrings.Ok,
                ShowSecondary = false,
                PrimaryTestId = "pos-workstation-signin-first-ok",
            }.TestId("pos-workstation-signin-first"));
            return;
        }
        if (!await PosWorkstationApproval.AskAsync(shell.Models.Operator, PosWorkstationAction.Maintenance, true, _log))
        {
            return;
        }
        if (Workstation.State.EnterMaintenance())
        {
            _log.Info("pos-lock", "открыто для обслуживания (PIN администратора)");
        }
    }

    public PosCustomerScreen? CustomerScreen { get; private set; }
    public PosRemote? Remote => _remote;
    /// <summary>Открытая оболочка кассы.</summary>
    internal PosShell? Shell => _shell;

    private PosShell? _shell;
    private PosRemote? _remote;
    private readonly ContentControl _remoteBar = new() { Focusable = false, IsTabStop = false };
    /// <summary>Подключает удалённый сеанс и показывает его полоску.</summary>
    internal void UseRemote(PosRemote remote)
    {
        _remote?.Dispose();
        _remote = remote;
        _remoteBar.Content = remote.Bar;
    }

    internal void NavigateShell(PosShell shell) => Navigate(shell, "pos");

    private void SyncRemote(bool cloud)
    {
        if (cloud)
        {
            // An existing remote session is kept. A new one is made only for cloud sign-in.
            _remote ??= PosRemote.ForSession(this, () => _shell, _auth, _layout.Root, Program.Version);
        }
        else
        {
            _remote?.Dispose();
            _remote = null;
        }
        _remoteBar.Content = _remote?.Bar;
    }

    /// <summary>Старт после открытия окна: восстановление входа и первый экран.</summary>
    private async Task StartAsync()
    {
        if (_options.SignOutFirst)
        {
            await _auth.Gateway.SignOutAsync();
        }
        await _auth.Sessions.RestoreAsync();
        await ShowCurrentAsync();
        // A callback that arrived early is used only if the first screen is sign-in.
        if (_pendingCallback is { } link && _signIn is not null)
        {
            _pendingCallback = null;
            await _signIn.Flow.CompleteSocialAsync(link);
        }
    }

    /// <summary>Приход второй копии по протоколу возврата соцвхода. При открытом входе разбирается
    /// в экране входа; иначе запоминается в _pendingCallback и забирается по готовности окна.</summary>
    public async void OnLaunch(LaunchRequest req)
    {
        // Only the first argument with the social sign-in scheme is used, and the scheme is
        // matched ignoring case.
        string? uri = req.Uris.FirstOrDefault(a =>
            a.StartsWith(Program.Social.Scheme + "://", StringComparison.OrdinalIgnoreCase));
        if (uri is null)
        {
            return;
        }

        _log.Info("activate", "пришёл адрес протокола (возврат соцвхода)");
        // Before StartAsync shows a screen there is no sign-in host, so the address waits in
        // _pendingCallback.
        if (_signIn is null)
        {
            _pendingCallback = uri;
            return;
        }
        await _signIn.Flow.CompleteSocialAsync(uri);
    }

    /// <summary>Решает, какое состояние кассы сейчас разумно: вход, работа с аккаунта или дежурство по PIN.</summary>
    public async Task ShowCurrentAsync()
    {
        var (start, account) = await ResolveStartAsync();
        if (start == PosStart.SignIn)
        {
            await EndSessionAsync();
            ShowSignIn();
            return;
        }

        // With the shell about to show, no sign-in screen is open. OnSessionDormantAsync checks
        // this field to decide whether to replace the screen.
        _signIn = null;
        if (start == PosStart.Cloud && _stationAccount is { } station)
        {
            // Вход восстановлен после дежурства: тот же владелец — сессия продолжается с аккаунта,
            // иначе касса запирается и сессия закрывается.
            _stationAccount = null;
            // Work goes on only if the restored account matches the station's account. The brand
            // is compared ignoring case and the owner id exactly. With no live session, current
            // stays null and the else branch runs.
            var current = _session is not null ? await PosStationMode.CurrentAccountAsync(_auth.Sessions) : null;
            if (current is not null && string.Equals(current.Brand, station.Brand, StringComparison.OrdinalIgnoreCase) && current.OwnerId == station.OwnerId)
            {
                await _session!.ResumeCloudAsync();
            }
            else
            {
                // The autonomy is locked before disposal, so nothing keeps using the station
                // session of another owner.
                _session?.Autonomy.Lock();
                await EndSessionAsync();
            }
        }
        if (start == PosStart.StationMode)
        {
            _stationAccount = account;
        }

        PosSession? started = null;
        // An existing session is kept, for example when the account sign-in returns with the same
        // owner; only its station flag is updated.
        if (_session is null)
        {
            _session = new PosSession(_auth, _layout, Prefs, Bridge, _log);
            _session.Companions.Changed += OnCompanionsChanged;
            _session.AttachDeviceLogs(DeviceLogs);
            _session.Telemetry = _telemetry;
            _session.CustomerScreen = CustomerScreen;
            _session.UpdateReport = () => Updates.Report();
            Updates.SessionStarted();
            // The flag is set before StartLocalAsync so the session starts in the right mode.
            _session.StationMode.Value = start == PosStart.StationMode;
            // This is called before StartLocalAsync so a new session gets the place before it
            // starts. The call below covers an existing session. The second call does nothing if
            // the first used the place, because HandLaunchPlace clears it.
            HandLaunchPlace();
            try
            {
                await _session.StartLocalAsync();
                started = _session;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.Error("session", "старт сессии", ex);
                _telemetry.Capture(ex, "pos.session-start");
            }
        }
        else if (start == PosStart.StationMode)
        {
            _session.StationMode.Value = true;
        }
        HandLaunchPlace();
        ShowShell();
        // Сеть и свежие данные — только потом и в фоне: между экраном и первой строкой кассы не должно быть ни сомнений, ни сетевого запроса.
        if (started is not null)
        {
            // This runs in the background on purpose. FinishStartAsync catches every exception, so
            // nothing escapes the discarded task.
            _ = FinishStartAsync(started);
        }
    }

    /// <summary>Передаёт запомненное место запуска в сессию один раз.</summary>
    private void HandLaunchPlace()
    {
        if (_launchPlace is not { } place || _session is not { } session)
        {
            return;
        }
        _launchPlace = null;
        session.ExpectLaunchPlace(place);
    }

    private async Task FinishStartAsync(PosSession session)
    {
        try
        {
            await session.StartNetworkAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Касса уже закрыта или заменена: поздний сбой сети неуместен.
            if (session != _session || session.Life.IsCancellationRequested)
            {
                return;
            }
            _log.Error("session", "старт сессии (сеть)", ex);
            _telemetry.Capture(ex, "pos.session-start");
        }
    }

    /// <summary>Вход и аккаунт станции для решения о старте; без действующего входа проверяется станция кассы.</summary>
    private async Task<(PosStart Start, PosStationAccount? Account)> ResolveStartAsync()
    {
        var signedIn = await _auth.Sessions.IsSignedInAsync();
        // A dormant account is looked up only when there is no active sign-in.
        var dormant = signedIn ? null : await PosStationMode.DormantAccountAsync(_auth.Sessions);

        PosStationProbe? probe = null;
        if (dormant is not null)
        {
            // A live session's station is probed directly. Otherwise a temporary autonomy is
            // built, probed on the thread pool and disposed straight after.
            if (_session is { } live)
            {
                probe = PosStationMode.Probe(live.Autonomy.Station);
            }
            else
            {
                var autonomy = PosAutonomy.Create(_auth, SyncRuntime.LoadInstallationId(_layout), _log);
                probe = await Task.Run(() => PosStationMode.Probe(autonomy.Station));
                await autonomy.DisposeAsync();
            }
        }

        var start = PosStationMode.Decide(signedIn, dormant, probe, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        if (dormant is not null && start == PosStart.SignIn)
        {
            _log.Warn("session", "вход отвергнут, станция кассы не действует для этого аккаунта — экран входа");
        }

        // The account is returned only for station mode; callers store it in _stationAccount.
        return (start, start == PosStart.StationMode ? dormant : null);
    }

    /// <summary>Место запуска при входе кодом с устройства: точка и экран кассы сохраняются в настройках
    /// и передаются сессии.</summary>
    private void RememberLaunchPlace(SignedInEvent e)
    {
        // Cleared on every sign-in event, so a place from an earlier device-code sign-in is never
        // carried over.
        _launchPlace = null;
        if (e.Via != SignInVia.DeviceGrant || PosLaunchPlace.From(e.Device) is not { } place)
        {
            return;
        }

        // The location and workspace go to the prefs as well as to the session.
        place.Apply(loc => Prefs.ShiftLocationId = loc, w => Prefs.SetWorkspaceChoice(place.LocationId, w));
        _launchPlace = place;
        _log.Info("session", $"вход кодом с устройства: точка {place.LocationId}, экран кассы {place.WorkspaceId ?? "по маршрутизации"}");
    }

    private void ShowSignIn()
    {
        _launchPlace = null;
        Workstation.State.SetSignedIn(false);
        _stationAccount = null;
        _stationCheck.Stop();
        // A shell built for the ended session must not be reused after a new sign-in.
        _shell = null; // оболочка кассы устарела с закрытием сессии
        _signIn = new SignInHost(_auth, async e => { RememberLaunchPlace(e); await ShowCurrentAsync(); });
        Navigate(_signIn, "sign-in");
    }

    private void ShowShell()
    {
        if (_session is not { } session)
        {
            return;
        }
        var shell = new PosShell(this, session);
        _shell = shell;
        // Панель телефонов — на языке кассы, он мог смениться с её последней отрисовки.
        ShowCompanionsBar(session.Companions.View);
        Workstation.State.SetSignedIn(true);
        SyncRemote(_stationAccount is null);
        if (_stationAccount is null)
        {
            _stationCheck.Stop();
            Navigate(shell, "pos");
            return;
        }

        _stationCheck.Start();
        var reauth = Ux.Button(PosAppStrings.AutonomyReauthAction, "autonomy-reauth-signin", ShowReauth, ButtonKind.Primary, true);
        reauth.Margin = new Thickness(12, 0, 0, 0);
        reauth.VerticalAlignment = VerticalAlignment.Center;
        var banner = new DockPanel { Margin = new Thickness(12, 8, 12, 4) };
        DockPanel.SetDock(reauth, Dock.Right);
        banner.Children.Add(reauth);
        banner.Children.Add(Ux.Banner(PosAppStrings.AutonomyReauthHint, BannerTone.Warning, "autonomy-reauth-chip"));
        var host = new DockPanel();
        DockPanel.SetDock(banner, Dock.Top);
        host.Children.Add(banner);
        host.Children.Add(shell);
        // A station without an open session asks for one once the shell has loaded.
        if (session.Autonomy.Station?.Session is null)
        {
            shell.Loaded += (_, _) => shell.OpenAutonomyPick();
        }
        // Смена и снятие кассира на дежурстве — тоже через выбор станции: её PIN возвращает человека.
        shell.Models.Operator.StationPick = shell.OpenAutonomyPick;
        Navigate(host, "pos-station");
    }

    /// <summary>Вход по аккаунту поверх дежурной кассы; кнопка «назад» возвращает к дежурству.</summary>
    private void ShowReauth()
    {
        Workstation.State.SetSignedIn(false);
        _signIn = new SignInHost(_auth, async e => { RememberLaunchPlace(e); await ShowCurrentAsync(); });
        // Going back clears the sign-in host before the station shell is rebuilt.
        var back = Ux.Button("← " + PosAppStrings.AutonomyReauthBack, "autonomy-reauth-back", () => { _signIn = null; ShowShell(); }, ButtonKind.Normal, true);
        back.HorizontalAlignment = HorizontalAlignment.Left;
        back.Margin = new Thickness(8);
        var host = new DockPanel();
        DockPanel.SetDock(back, Dock.Top);
        host.Children.Add(back);
        host.Children.Add(_signIn);
        Navigate(Ux.Group("autonomy-reauth-screen", host, PosAppStrings.AutonomyReauthAction), "pos-station-reauth");
    }

    /// <summary>Вход отвергнут посреди работы: при действующей станции касса переходит в режим по PIN,
    /// иначе — на экран входа.</summary>
    private async Task OnSessionDormantAsync()
    {
        // This also keeps a repeated dormant event from re-entering while station mode is already
        // set.
        if (_session is null || _stationAccount is not null)
        {
            return; // без сессии решать нечего, дежурство уже идёт
        }

        var (start, account) = await ResolveStartAsync();
        if (start == PosStart.StationMode)
        {
            _log.Info("session", "вход отвергнут посреди работы — режим кассы по PIN станции");
            _stationAccount = account;
            _session.StationMode.Value = true;
            // If the account sign-in screen is open over the station, it stays, and the shell is
            // shown only when none is open.
            if (_signIn is null)
            {
                ShowShell();
            }
            return;
        }
        // Any other result, such as the cloud sign-in coming back, changes nothing here.
        if (start == PosStart.SignIn)
        {
            await ShowCurrentAsync();
        }
    }

    /// <summary>Периодическая перепроверка дежурной станции: пропавший допуск запирает кассу,
    /// появившийся вход возвращает работу с аккаунта.</summary>
    private async Task RecheckStationAsync()
    {
        if (_stationAccount is null || _session is null)
        {
            return;
        }

        var (start, _) = await ResolveStartAsync();
        if (start == PosStart.StationMode)
        {
            return;
        }

        // The register is locked before ShowCurrentAsync shows sign-in. For the cloud result,
        // ShowCurrentAsync decides whether the session resumes or is closed.
        if (start == PosStart.SignIn)
        {
            _log.Warn("session", "режим кассы: допуск станции больше не действует — касса заперта, экран входа");
            _session.Autonomy.Lock();
        }
        await ShowCurrentAsync();
    }

    /// <summary>Штатный выход: сессия сначала дописывает несохранённое, затем вход снимается.</summary>
    public async Task SignOutAsync()
    {
        if (_session is not null)
        {
            // Order matters: unsaved work is drained while the session still runs, the session is
            // closed, and only then is the sign-in removed.
            await _session.DrainBeforeSignOutAsync();
        }
        await EndSessionAsync();
        await _auth.Gateway.SignOutAsync();
        await ShowCurrentAsync();
    }

    /// <summary>Выход с забыванием кассира на этой кассе.</summary>
    public async Task ForgetMeAndSignOutAsync()
    {
        var s = _session;
        if (s is not null)
        {
            await s.DrainBeforeSignOutAsync();
            // Forgetting the cashier happens after the drain, so pending writes are not lost.
            s.ForgetMeOnThisRegister();
        }
        await EndSessionAsync();
        await _auth.Gateway.SignOutAsync();
        await ShowCurrentAsync();
    }

    /// <summary>Панель телефонов станции обновляется в потоке интерфейса.</summary>
    private void OnCompanionsChanged(StationHubView v)
    {
        Dispatcher.UIThread.Post(() => ShowCompanionsBar(v));
    }

    private void ShowCompanionsBar(StationHubView v)
    {
        if (_session is not { } session)
        {
            _companionsBar.Content = null;
            return;
        }
        _companionsBar.Content = CompanionsBar.Build(
            v,
            PosStationTexts.ForLocale(session.Locale),
            () => _ = OpenCompanionsAsync(),
            () => _ = OpenPhoneHandoffAsync());
    }

    /// <summary>Окно «Телефоны станции»; одновременно открыто не больше одного такого окна.</summary>
    public async Task OpenCompanionsAsync()
    {
        // One flag is shared with the phone handoff window, so only one of the two sheets can be
        // open at a time.
        if (_session is not { } session || _companionsOpen)
        {
            return;
        }
        _companionsOpen = true;
        try
        {
            await CompanionsSheet.ShowAsync(_companionsBar, session);
        }
        catch (InvalidOperationException ex)
        {
            _log.Warn("station", "окно «Телефоны станции»", ex);
        }
        finally
        {
            _companionsOpen = false;
        }
    }

    /// <summary>Окно «Взять кассу на телефон»; только при открытой сессии.</summary>
    public async Task OpenPhoneHandoffAsync()
    {
        if (_session is not { } session || _companionsOpen)
        {
            return;
        }
        _companionsOpen = true;
        try
        {
            await PhoneHandoffSheet.ShowAsync(_companionsBar, session, "pos");
        }
        catch (InvalidOperationException ex)
        {
            _log.Warn("station", "окно «Взять кассу на телефон»", ex);
        }
        finally
        {
            _companionsOpen = false;
        }
    }

    private void Navigate(Control screen, string route)
    {
        // A control can have only one parent, so every shared bar is removed from the previous
        // screen's panel before it is reused.
        if (_screenNotice.Parent is Panel previous)
        {
            previous.Children.Remove(_screenNotice);
        }
        if (_updateNotice.Parent is Panel updatePanel)
        {
            updatePanel.Children.Remove(_updateNotice);
        }
        if (_companionsBar.Parent is Panel barPanel)
        {
            barPanel.Children.Remove(_companionsBar);
        }
        if (_remoteBar.Parent is Panel remotePanel)
        {
            remotePanel.Children.Remove(_remoteBar);
        }
        if (_lockNotice.Parent is Panel lockPanel)
        {
            lockPanel.Children.Remove(_lockNotice);
        }
        // A scaffold screen becomes the root by itself and shows none of the bars.
        if (screen is ScreenScaffold scaffold)
        {
            // Экран сам является корнем.
            Content = scaffold;
        }
        else
        {
            // Полоски встают над экраном, экран занимает остаток.
            var d = new DockPanel();
            // This array sets the order of the bars from top to bottom.
            foreach (var bar in new Control[] { _remoteBar, _lockNotice, _screenNotice, _updateNotice, _companionsBar })
            {
                DockPanel.SetDock(bar, Dock.Top);
                d.Children.Add(bar);
            }
            d.Children.Add(screen);
            Content = new ScreenScaffold { ShowHeader = false, Content = d };
        }
        _telemetry.AddBreadcrumb("navigation", route);
        _log.Info("nav", route);
    }

    private readonly ContentControl _screenNotice = new() { Focusable = false, IsTabStop = false };
    private readonly ContentControl _companionsBar = new() { Focusable = false, IsTabStop = false };
    private bool _companionsOpen;
    private readonly ContentControl _updateNotice = new() { Focusable = false, IsTabStop = false };
    private readonly ContentControl _lockNotice = new() { Focusable = false, IsTabStop = false };
    private readonly DispatcherTimer _updateTick = new() { Interval = TimeSpan.FromSeconds(30) };

    /// <summary>Полоска состояния витрины покупателя.</summary>
    private void ShowScreenNotice()
    {
        _screenNotice.Content = CustomerScreen is { } c ? PosScreenNoticeBar.Build(c) : null;
    }

    /// <summary>Полоска обновления по состоянию менеджера обновлений.</summary>
    private void ShowUpdateNotice()
    {
        _updateNotice.Content = PosUpdateBar.Build(Updates, InstallUpdate, RestartAfterUpdate, CopyUpdateCommandAsync);
    }

    private void ShowLockNotice()
    {
        if (Workstation.State.Level != PosWorkstationLevel.Maintenance)
        {
            _lockNotice.Content = null;
            return;
        }
        var relockButton = Ux.Button(PosAppStrings.WinWorkstationRelock, "pos-workstation-relock-bar", () => Workstation.State.Relock(), ButtonKind.Primary, true);
        relockButton.Margin = new Thickness(12, 0, 0, 0);
        relockButton.VerticalAlignment = VerticalAlignment.Center;
        var relock = new DockPanel { Margin = new Thickness(12, 8, 12, 4) };
        DockPanel.SetDock(relockButton, Dock.Right);
        relock.Children.Add(relockButton);
        // The limit is shown in whole minutes; the int cast drops any fraction, so 90.5 becomes
        // 90.
        relock.Children.Add(Ux.Banner(PosAppStrings.WinWorkstationMaintenanceBar(((int)PosWorkstationLock.MaintenanceLimit.TotalMinutes).ToString()), BannerTone.Warning, "pos-workstation-maintenance-bar"));
        _lockNotice.Content = relock;
    }

    internal async Task EndSessionAsync()
    {
        // The fields are cleared before the await, so handlers that run while the old session is
        // disposing see no session and no shell. The old session is still disposed through the
        // local copy.
        var s = _session;
        _session = null;
        _shell = null;
        _stationAccount = null;
        _stationCheck.Stop();
        SyncRemote(false);
        if (s is not null)
        {
            // Unsubscribing first keeps a late hub event from the closing session from rebuilding
            // the companions bar.
            s.Companions.Changed -= OnCompanionsChanged;
            _companionsBar.Content = null;
            s.CustomerScreen = null;
            // Витрина покупателя с выходом кассира переходит в режим ожидания.
            CustomerScreen?.Show(CustomerScreenInput.Idle);
            try
            {
                await s.DisposeAsync();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.Warn("session", "остановка сессии", ex);
            }
        }
    }
}
