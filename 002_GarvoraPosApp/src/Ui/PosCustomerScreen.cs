/*
 * Shows customer-facing sale content in a borderless, full-screen, topmost window on a second
 * monitor of the point-of-sale machine. The outer class chooses a monitor on each Refresh and
 * creates or closes the window to match. Refresh is triggered by a 30-second poll, screen-change
 * events, debounced moves of the main window and the settings actions. Whether X11 mirrors its
 * outputs is cached from a background xrandr query, keyed by the monitor layout and guarded by an
 * epoch counter. Each input advances a stage (ticket, payment, thanks, idle) and is built into a
 * picture; the nested ScreenBoard rebuilds its controls from that picture, a theme palette and the
 * idle media the idle holder reports. Dispose unhooks events, stops timers and closes the windows.
 */
using System.Diagnostics;
using System.Globalization;
using Garvora.Core.Support;
using Garvora.Linux.Media;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Garvora.Auth.UI;
using Garvora.UI.Controls;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Session;
using Garvora.Pos.Display;
using Garvora.Pos.Host;
using Garvora.UI.Theme;

namespace Garvora.Pos.App.Ui;

/// <summary>
/// Экран покупателя на отдельном мониторе кассы: выбирает монитор, держит на нём полноэкранное окно
/// и рисует в нём чек, оплату, благодарность и заставку. Если запущен отдельный процесс
/// <see cref="StandaloneProcess"/>, здешний экран не показывается.
/// </summary>
public sealed class PosCustomerScreen : IPosCustomerScreen, IDisposable
{
    /// <summary>
    /// Process name looked up by StandaloneRunning. When the screen is enabled and a process with
    /// this name exists, Pick is told a standalone display is running, and this class does not
    /// place its own window.
    /// </summary>
    public const string StandaloneProcess = "garvora-display";

    private readonly Window _pos;
    private readonly PosPrefs _prefs;
    private readonly ICoreLog _log;
    private readonly XrandrRunner _runner;
    private readonly Func<bool> _x11;
    private readonly Func<IReadOnlyList<PosMonitor>>? _screens;
    private readonly Func<bool> _standalone;
    /// <summary>
    /// Ticks every PollInterval to drive OnPoll. The gap between ticks also shows whether the
    /// machine was asleep.
    /// </summary>
    private readonly DispatcherTimer _poll;
    /// <summary>
    /// Debounce for moves of the main window: each move restarts this 400 ms timer, so Refresh runs
    /// once after the window stops moving.
    /// </summary>
    private readonly DispatcherTimer _moved;
    /// <summary>
    /// _window and _board are created together in Place and cleared together in Hide, so a non-null
    /// board means a customer window is open.
    /// </summary>
    private Window? _window;
    private ScreenBoard? _board;
    private DispatcherTimer? _thanksTimer;
    /// <summary>
    /// Stays null until the first input resolves the site settings. The prefs read it back through
    /// CustomerScreenSiteDefault.
    /// </summary>
    private bool? _siteEnabled;
    private readonly CustomerScreenImageCache _images;
    private readonly CustomerScreenIdleHolder _idle;
    /// <summary>
    /// The last idle media reported by the idle holder is kept here so that a board created later
    /// in Place can be given the same state.
    /// </summary>
    private string? _logo;
    private string? _heldMode;
    private (string? Video, string? Poster) _videoFiles;
    private bool _disposed;
    private IReadOnlyList<string> _lines = Array.Empty<string>();
    private CustomerScreenInput _input = CustomerScreenInput.Idle;
    private readonly CustomerScreenStage _stage = new();
    /// <summary>
    /// Starts as an empty legacy picture, so a window placed before any input shows the plain idle
    /// text.
    /// </summary>
    private CustomerScreenPicture _picture = CustomerScreenPicture.LegacyOf(Array.Empty<string>());
    private IReadOnlyList<string> _slides = Array.Empty<string>();
    private int _slideInterval = 8;
    private readonly List<Window> _identify = new();
    private XrandrAnswer? _xrandr;
    /// <summary>
    /// Incremented by Invalidate and by Dispose. Each xrandr query remembers the epoch it started
    /// in, and its answer is dropped if the epoch has moved on.
    /// </summary>
    private int _epoch;
    /// <summary>
    /// -1 means no query is running; otherwise it holds the epoch of the running query.
    /// StartXrandrQuery uses it to allow at most one query per epoch.
    /// </summary>
    private int _xrandrInFlight = -1;
    /// <summary>
    /// Time of the previous poll tick, compared in OnPoll to detect sleep.
    /// </summary>
    private DateTime _lastTick = DateTime.UtcNow;

    /// <summary>Раскладка, на которой окно покупателя уже стоит: та же — окно не пересоздаём.</summary>
    private string? _placedKey;

    /// <summary>По какой раскладке мониторов окно кассы уже перенесли на свой монитор.</summary>
    private string? _homedFor;

    /// <summary>Предложение расширить экраны уже закрыли: не показывать его снова.</summary>
    private bool _extendDismissed;

    /// <summary>Пробный чек на экране покупателя — пропадает сам.</summary>
    private DispatcherTimer? _testTimer;
    private DispatcherTimer? _identifyTimer;
    private bool? _hasTouch;

    /// <summary>
    /// Uses the real xrandr binary and the session environment check. No monitor list is injected,
    /// so the standalone check looks at real processes.
    /// </summary>
    public PosCustomerScreen(Window pos, PosPrefs prefs, ICoreLog log)
        : this(pos, prefs, log, new XrandrRunner("xrandr"), () => IsX11) { }

    /// <param name="standalone">
    /// Запущен ли отдельный процесс экрана покупателя (<see cref="StandaloneProcess"/>).
    /// </param>
    internal PosCustomerScreen(Window pos, PosPrefs prefs, ICoreLog log, XrandrRunner runner, Func<bool> x11,
        Func<IReadOnlyList<PosMonitor>>? screens = null, Func<bool>? standalone = null)
    {
        _pos = pos;
        _prefs = prefs;
        _log = log;
        _runner = runner;
        _x11 = x11;
        _screens = screens;
        // When monitors are injected and no standalone delegate is given, the standalone process
        // counts as never running, so results do not depend on processes on the machine.
        _standalone = standalone ?? (screens is null ? StandaloneRunning : () => false);
        // OpenSettings can be replaced internally, so callers of Extend do not have to launch the
        // desktop settings app.
        OpenSettings = OpenDisplaySettings;
        // Images and videos are cached in a folder under the app's cache directory. Images go
        // through a client with a 20-second timeout; videos use ranged downloads through a client
        // with a 10-minute timeout.
        _images = new CustomerScreenImageCache(
            () => Path.Combine(Garvora.Platform.Linux.LinuxAppPaths.For("pos").Cache,
                "customer-screen-images"),
            CustomerScreenImageCache.Http(ImageHttp), log,
            downloadVideo: CustomerScreenImageCache.HttpRange(VideoHttp));
        _idle = new CustomerScreenIdleHolder(_images, log);
        // The holder may raise Changed off the UI thread, so ShowIdle is posted to the dispatcher.
        _idle.Changed += shown => Dispatcher.UIThread.Post(() => ShowIdle(shown));
        _poll = new DispatcherTimer { Interval = PollInterval };
        _poll.Tick += (_, _) => OnPoll();
        _moved = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _moved.Tick += (_, _) =>
        {
            _moved.Stop();
            Refresh();
        };
        // Lets the prefs ask this screen for the site's default. Dispose sets it back to null.
        prefs.CustomerScreenSiteDefault = () => _siteEnabled;
        PosTheme.Changed += OnPosThemeChanged;
        pos.Screens.Changed += OnScreensChanged;
        pos.PositionChanged += OnPosMoved;
        // No Refresh runs here. The first one comes from a poll tick, a screen event, a window
        // move or a caller.
        _poll.Start();
    }

    /// <summary>Где сейчас экран покупателя и почему.</summary>
    public (PosMonitor? Target, CustomerScreenState State) Status { get; private set; } =
        (null, CustomerScreenState.NoExtendedMonitor);

    /// <summary>
    /// Number of xrandr processes the runner has started.
    /// </summary>
    internal int XrandrRuns => _runner.Started;

    /// <summary>
    /// Зеркалит ли X11 оба выхода на одну картинку. Ответ xrandr кешируется по раскладке мониторов
    /// и перепроверяется не чаще <see cref="XrandrRecheck"/>; запрос идёт в фоне.
    /// </summary>
    private bool XrandrMirrored(string topology)
    {
        // Outside X11, mirroring is reported as false and xrandr is never started.
        if (!_x11()) return false;
        // A cached answer is reused only for the same topology string. Any change in a monitor's
        // id, position or size makes it miss.
        var answer = _xrandr is { } known && known.Topology == topology ? known : null;
        // When there is no answer, or the answer is 10 minutes old or more, a background query
        // starts. This call still returns the old answer, or false, right away; ApplyXrandrAsync
        // calls Refresh later if the mirror state changed.
        if (answer is null || DateTime.UtcNow - answer.At >= XrandrRecheck)
            StartXrandrQuery(topology);
        return answer?.Mirrored ?? false;
    }

    private void StartXrandrQuery(string topology)
    {
        var epoch = _epoch;
        // If a query is already running in this epoch, no second xrandr process is started.
        if (_xrandrInFlight == epoch) return;
        _xrandrInFlight = epoch;
        _ = ApplyXrandrAsync(_runner.QueryAsync(), topology, epoch);
    }

    /// <summary>
    /// X11-сессия: только там есть xrandr. В Wayland-сессии его не запускаем.
    /// </summary>
    private static bool IsX11 =>
        string.Equals(Environment.GetEnvironmentVariable("XDG_SESSION_TYPE"), "x11",
                StringComparison.OrdinalIgnoreCase)
            || (Environment.GetEnvironmentVariable("WAYLAND_DISPLAY") is null
                && Environment.GetEnvironmentVariable("DISPLAY") is not null);

    /// <summary>Раскладка мониторов одной строкой: изменилась — кеш xrandr не тот.</summary>
    private static string Topology(IReadOnlyList<PosMonitor> all) => string.Join(";",
        all.Select(m => $"{m.Id}|{m.X}|{m.Y}|{m.Width}|{m.Height}"));

    /// <summary>
    /// Все мониторы и те, на которые можно поставить экран покупателя
    /// (<see cref="CustomerScreen.Candidates"/>).
    /// </summary>
    public (IReadOnlyList<PosMonitor> All, IReadOnlyList<PosMonitor> Usable) Monitors()
    {
        var all = AllMonitors();
        // Candidates receives all monitors plus the id of the monitor the main window is on.
        return (all, CustomerScreen.Candidates(all, PosMonitorId(all)));
    }

    /// <summary>Хочет ли кто перечитать <see cref="Notice"/>.</summary>
    public event Action? Changed;

    public CustomerScreenNotice Notice { get; private set; }

    /// <summary>Сенсорный монитор, на который окно кассы ушло само (монитор кассы не выбран руками).</summary>
    public PosMonitor? TouchHome { get; private set; }

    /// <summary>
    /// Сырые строки — запасной путь: остальное (сайт, место, язык, логотип) берётся из последнего входа.
    /// </summary>
    public void Show(IReadOnlyList<string> lines)
        => Show(CustomerScreenInput.Of(lines, input: false, fields: false,
            site: _input.Site, workspaceId: _input.WorkspaceId, placeName: _input.PlaceName,
            locale: _input.Locale, logoUrl: _input.LogoUrl));

    public void Show(CustomerScreenInput input)
    {
        // Posting to the UI thread lets Show be called from any thread. Inputs are applied in the
        // order they were posted.
        Dispatcher.UIThread.Post(() =>
        {
            if (_disposed) return;            // закрытое окно не оживляем
            _input = input;
            // The lines are copied into a new array.
            _lines = [.. input.Lines];
            // A missing site source falls back to Empty. Resolve returns the enabled flag and the
            // config for this workspace on the Linux POS.
            var resolved = (input.Site ?? CustomerScreenSiteSource.Empty)
                .Resolve(input.WorkspaceId, CustomerScreenSupport.LinuxPos);
            var thanks = resolved.Config?.Thanks;
            // The thanks phase is used only when the config sets it on. Its length defaults to 5
            // seconds when the config gives none.
            _stage.Next(input, thanks?.On == true, thanks?.Seconds ?? 5, DateTimeOffset.UtcNow);
            // The thanks timer is re-armed from whatever deadline the stage now holds.
            ArmThanks();
            // Refresh runs only when the site's enabled flag differs from the last one seen. That
            // includes the first input, where the stored value is still null.
            if (resolved.Enabled != _siteEnabled) { _siteEnabled = resolved.Enabled; Refresh(); }
            // While a test receipt is shown, the input and stage are still updated. The test
            // timer's own Redraw then shows the current state.
            if (_testTimer is not null) return;    // пробный чек не затираем
            Redraw();
        });
    }

    /// <summary>Включён ли экран покупателя в настройках кассы.</summary>
    public bool Enabled => _prefs.CustomerScreenEnabled;

    /// <summary>Что сейчас на экране покупателя.</summary>
    public CustomerScreenPicture Picture => _picture;

    /// <summary>Неразобранная настройка с сайта не роняет кассу: тогда экран рисуется как раньше.</summary>
    private CustomerScreenPicture Build(CustomerScreenInput input, string phase)
    {
        // Any exception while building the picture, such as a site config that cannot be read,
        // gives a legacy picture instead of crashing the till.
        try
        {
            var theme = PosTheme.Current;
            return CustomerScreenPictures.Build(input, phase, CustomerScreenSupport.LinuxPos, theme.Id,
                theme.Base, id => GarvoraPosThemes.ById(id)?.Base, CustomerScreenTexts.For(input.Locale).Thanks);
        }
        catch (Exception e)
        {
            _log.Warn("display", "экран покупателя: настройка с сайта не разобрана — как раньше", e);
            // The legacy fallback keeps the raw lines only in the ticket and payment phases. Other
            // phases get an empty list, which draws as the plain idle word.
            return CustomerScreenPicture.LegacyOf(phase is "ticket" or "payment" ? input.Lines : []);
        }
    }

    private void Redraw()
    {
        // Rebuilds the picture from the last input and the current stage phase. The log entry is
        // written only when the revision, legacy flag, theme or side changes, so repeated inputs
        // do not flood the log.
        var was = _picture;
        _picture = Build(_input, _stage.Phase);
        if (was.View.Rev != _picture.View.Rev || was.Legacy != _picture.Legacy
            || was.ThemeId != _picture.ThemeId || was.View.Side != _picture.View.Side)
            _log.Info("display", _picture.Legacy
                ? "экран покупателя: как раньше (раздела нет)"
                : $"экран покупателя по настройке: rev {_picture.View.Rev}, " +
                  $"тема {_picture.ThemeId}, сторона {_picture.View.Side}");
        // The board is null when no window is placed. The picture is still kept so that Place can
        // render it later.
        _board?.Render(_picture, CustomerScreenTexts.For(_input.Locale));
        // The window background follows the board's themed background and falls back to the base
        // dark brush.
        if (_window is not null) _window.Background = _board?.Background ?? ScreenBoard.Bg;
        // Legacy pictures give the idle holder null config, video and logo.
        _idle.Update(_picture.Legacy ? null : _picture.View.Config?.Idle,
            _picture.Legacy ? null : _picture.View.IdleVideo,
            _picture.Legacy ? null : _picture.View.LogoUrl);
    }

    private void ShowIdle(CustomerScreenIdleShown shown)
    {
        // Idle updates that arrive after Dispose are ignored.
        if (_disposed) return;
        (_slides, _slideInterval, _heldMode, _logo, _videoFiles) =
            (shown.Slides, shown.IntervalSec, shown.HeldMode,
             shown.Logo, (shown.Video, shown.Poster));
        // Each board setter redraws only when its value changes. The fields above are set first so
        // that a board created later gets the same idle state.
        _board?.SetHeld(_heldMode);
        _board?.SetSlides(_slides, _slideInterval);
        _board?.SetLogo(_logo);
        _board?.SetVideo(_videoFiles.Video, _videoFiles.Poster);
        // A non-null held mode means, as the log says, that the previous idle mode stays on screen
        // while the new media downloads.
        _log.Info("display", $"экран покупателя: заставка — картинок {_slides.Count}, " +
            $"видео {(_videoFiles.Video is null ? "нет" : "есть")}, " +
            $"постер {(_videoFiles.Poster is null ? "нет" : "есть")}" +
            (_heldMode is null ? "" : $", прежняя ({_heldMode}) стоит, новая качается"));
    }

    private void ArmThanks()
    {
        // Any previous timer is stopped first, so at most one thanks timer exists.
        _thanksTimer?.Stop();
        _thanksTimer = null;
        // With no thanks deadline, no timer is created.
        if (_stage.ThanksUntil is not { } at) return;
        // Example: with a 5-second thanks phase armed 2 seconds after it began, left is 3 seconds.
        // If the deadline has already passed, the timer fires after 1 ms.
        var left = at - DateTimeOffset.UtcNow;
        _thanksTimer = new DispatcherTimer
        {
            // срок уже вышел — сработать сразу
            Interval = left > TimeSpan.Zero ? left : TimeSpan.FromMilliseconds(1),
        };
        _thanksTimer.Tick += (_, _) =>
        {
            _thanksTimer?.Stop();
            _thanksTimer = null;
            // Redraws only when the stage reports a change on this tick and no test receipt is on
            // screen.
            if (_stage.Tick(DateTimeOffset.UtcNow) && _testTimer is null) Redraw();
        };
        _thanksTimer.Start();
    }

    /// <summary>
    /// Theme changes can come from any thread. The redraw is posted and skipped after Dispose or
    /// while a test receipt is shown.
    /// </summary>
    private void OnPosThemeChanged(object? sender, EventArgs e)
        => Dispatcher.UIThread.Post(() => { if (!_disposed && _testTimer is null) Redraw(); });

    /// <summary>Заново выбрать монитор и поставить или убрать окно покупателя.</summary>
    public void Refresh()
    {
        // After Dispose, Refresh does nothing, so late timer ticks or posted callbacks cannot
        // reopen the window.
        if (_disposed) return;
        // Errors while reading monitors or placing windows are logged and swallowed, because
        // Refresh runs from timers and event handlers.
        try
        {
            var all = AllMonitors();
            // HomePos runs first, so the main window is moved to its home monitor before the
            // customer monitor is chosen.
            HomePos(all);
            // The process scan runs only when the screen is enabled, and xrandr is asked only when
            // fewer than two monitors are listed. With two or more monitors, no mirror query
            // starts.
            var (target, state) = CustomerScreen.Pick(
                all, PosMonitorId(all), _prefs.CustomerScreenEnabled, _prefs.CustomerScreenMonitor,
                standaloneRunning: _prefs.CustomerScreenEnabled && _standalone(),
                mirrored: all.Count < 2 && XrandrMirrored(Topology(all)));
            var was = Status;
            Status = (target, state);
            // Place returns early when the window already sits on this monitor with the same
            // geometry.
            if (target is not null) Place(target);
            else Hide();
            var notice = NextNotice(state);
            // Listeners are notified and a log line is written only when the state, the target id
            // or the notice changed.
            var changed = was.State != state || was.Target?.Id != target?.Id
                || notice != Notice;
            Notice = notice;
            if (changed)
            {
                _log.Info("display", target is null
                    ? $"экран покупателя не показан: {state}"
                    : $"экран покупателя на мониторе {target.Id} ({target.Width}×{target.Height})");
                Changed?.Invoke();
            }
        }
        catch (Exception e)
        {
            _log.Warn("display", "экран покупателя: мониторы", e);
        }
    }

    /// <summary>
    /// Picks the notice after each refresh. The counter-facing hint is offered once. An existing
    /// hint is kept while the screen is disabled. Otherwise the extend offer appears unless it was
    /// dismissed.
    /// </summary>
    private CustomerScreenNotice NextNotice(CustomerScreenState state)
    {
        // подсказка о мониторе покупателя показывается один раз
        if (CustomerScreen.ShouldHint(state, _prefs.CustomerScreenHintShown))
        {
            // Setting the preference here makes later ShouldHint calls treat the hint as already
            // shown.
            _prefs.CustomerScreenHintShown = true;
            return CustomerScreenNotice.HintCounterFacing;
        }
        // Keeps the hint on screen across refreshes while the state is Disabled. TurnOff clears
        // Notice first, so it does not keep the hint alive.
        if (Notice == CustomerScreenNotice.HintCounterFacing
            && state == CustomerScreenState.Disabled) return Notice;
        return CustomerScreen.ShouldOfferExtend(state, _extendDismissed)
            ? CustomerScreenNotice.ExtendX11 : CustomerScreenNotice.None;
    }

    /// <summary>
    /// Awaits the xrandr output without resuming on the UI thread, so parsing happens off it; only
    /// the result is posted back.
    /// </summary>
    private async Task ApplyXrandrAsync(Task<string?> query, string topology, int epoch)
    {
        string? out0;
        try
        {
            out0 = await query.ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _log.Warn("display", "экран покупателя: xrandr", e);
            // A failed query is treated like no output: no outputs and not mirrored.
            out0 = null;
        }
        var out_ = out0 is null ? Array.Empty<CustomerScreen.XrandrOutput>()
            : CustomerScreen.ParseXrandr(out0);
        var mirrored = out0 is not null && CustomerScreen.XrandrMirrored(out_);
        Dispatcher.UIThread.Post(() =>
        {
            // The in-flight marker is cleared only if it still belongs to this epoch, so a newer
            // query's marker stays in place.
            if (_xrandrInFlight == epoch) _xrandrInFlight = -1;
            // Answers from an older epoch, or after Dispose, are dropped without being stored.
            if (_disposed || epoch != _epoch) return;
            // before is the cached mirror flag for the same topology, or null if there is none.
            var before = _xrandr?.Topology == topology ? _xrandr.Mirrored : (bool?)null;
            _xrandr = new XrandrAnswer(topology, epoch, DateTime.UtcNow, mirrored, out_);
            // Refresh runs only when the result changes what Pick would see. Example: null then
            // true, or true then false, refreshes; null then false does not, because false was
            // already assumed.
            if (before != mirrored && (before.HasValue || mirrored)) Refresh();
        });
    }

    /// <summary>
    /// Раскладка мониторов сменилась: ответ xrandr устарел, а запоздалые ответы прежней эпохи
    /// отбрасываются.
    /// </summary>
    private void Invalidate()
    {
        // Moving the epoch makes any answer still on its way stale. The cache is cleared and the
        // runner cancels pending work.
        _epoch++;
        _xrandr = null;
        _xrandrInFlight = -1;
        _runner.CancelPending();
    }

    /// <summary>Как часто перепроверять мониторы без событий от системы.</summary>
    internal static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Called on each poll tick. A long gap since the previous tick takes the full screen-change
    /// path; otherwise a plain Refresh runs.
    /// </summary>
    private void OnPoll()
    {
        var now = DateTime.UtcNow;
        // With a 30-second interval, a gap longer than 60 seconds counts as sleep. Example: a
        // 5-minute suspend clears the placed-window key and the xrandr cache before refreshing.
        var slept = now - _lastTick > PollInterval * 2;     // таймер долго не тикал — касса спала
        _lastTick = now;
        if (slept)
        {
            _log.Info("display", "экран покупателя: касса проснулась — мониторы заново");
            OnScreensChangedCore();
        }
        else Refresh();
    }

    /// <summary>Окно кассы — на свой монитор, один раз на каждую раскладку мониторов.</summary>
    private void HomePos(IReadOnlyList<PosMonitor> all)
    {
        // Unlike Topology, this key includes the touch flag, so a change in touch detection also
        // counts as a new layout for homing.
        var key = string.Join(";", all.Select(m => $"{m.Id}|{m.X}|{m.Y}|{m.Width}|{m.Height}|{m.Touch}"));
        var home = CustomerScreen.PosHome(all, _prefs.PosMonitor);
        // Recomputed on every call: set only when the home monitor is touch-capable and the main
        // window's monitor was not chosen by hand.
        TouchHome = home is not null && home.Touch && _prefs.PosMonitor is null ? home : null;
        // Homing happens once per layout. If the user moves the main window afterwards, it is not
        // moved back until the layout changes or Extend or SwapMonitors clears _homedFor.
        if (key == _homedFor) return;
        _homedFor = key;
        // No move when there is no home monitor or the window is already on it. Ids are compared
        // ignoring case.
        if (home is null || string.Equals(PosMonitorId(all), home.Id, StringComparison.OrdinalIgnoreCase)) return;
        MovePosTo(home);
    }

    /// <summary>
    /// A minimized main window is left where it is. Otherwise the window is taken out of the
    /// maximized state, positioned on the target monitor and maximized there.
    /// </summary>
    private void MovePosTo(PosMonitor m)
    {
        if (_pos.WindowState == WindowState.Minimized) return;
        _log.Info("display", "окно кассы на мониторе " + m.Id + (m.Touch ? " (сенсорный)" : ""));
        _pos.WindowState = WindowState.Normal;
        // The position is an eighth of the way into the monitor, so it lies inside the target.
        // Example: a 1920×1080 monitor at x=1920, y=0 gives (2160, 135).
        _pos.Position = new PixelPoint(m.X + m.Width / 8, m.Y + m.Height / 8);
        _pos.WindowState = WindowState.Maximized;
    }

    /// <summary>Расширить экраны через xrandr; без X11 или при неудаче — открыть настройки дисплея.</summary>
    public void Extend(Action<bool>? done = null)
    {
        // Without X11, the display settings open at once and done reports false.
        if (!_x11())
        {
            OpenSettings();
            done?.Invoke(false);
            return;
        }
        // Runs in the background. ExtendAsync catches its own errors and reports back on the UI
        // thread.
        _ = ExtendAsync(done);
    }

    /// <summary>
    /// Reads the current xrandr outputs and builds extend arguments from them. Null output or no
    /// arguments count as failure, and so does a null result from running xrandr.
    /// </summary>
    private async Task ExtendAsync(Action<bool>? done)
    {
        IReadOnlyList<string>? args = null;
        var ok = false;
        try
        {
            var output = await _runner.QueryAsync().ConfigureAwait(false);
            args = output is not null
                ? CustomerScreen.XrandrExtendArgs(CustomerScreen.ParseXrandr(output))
                : null;
            ok = args is not null && await _runner.RunAsync([.. args]).ConfigureAwait(false) is not null;
        }
        catch (Exception e)
        {
            _log.Warn("display", "расширить экраны: xrandr", e);
        }
        // The result is applied on the UI thread. After Dispose, neither the settings nor done are
        // called.
        Dispatcher.UIThread.Post(() =>
        {
            if (_disposed) return;
            if (ok)
            {
                _log.Info("display", "расширить экраны: xrandr " + string.Join(' ', args!));
                // On success the xrandr cache is invalidated and homing is reset, so the new
                // layout re-homes the main window and the customer monitor is picked again.
                Invalidate();
                _homedFor = null;
                Refresh();
            }
            else OpenSettings();
            done?.Invoke(ok);
        });
    }

    /// <summary>
    /// Action used to open display settings. It starts as OpenDisplaySettings and can be replaced
    /// internally.
    /// </summary>
    internal Action OpenSettings { get; set; }

    /// <summary>
    /// Starts the GNOME settings app on its display page without the shell. The using block only
    /// disposes the local Process handle. A missing program (Win32Exception) or a start error
    /// (InvalidOperationException) is logged; other exceptions are not caught here.
    /// </summary>
    private void OpenDisplaySettings()
    {
        try
        {
            using var settings = Process.Start(new ProcessStartInfo("gnome-control-center", "display")
            {
                UseShellExecute = false,
            });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            _log.Warn("display", "расширить экраны: нет xrandr (X11) и «Параметров» GNOME", e);
        }
    }

    /// <summary>Поменять местами мониторы кассы и покупателя.</summary>
    public bool SwapMonitors()
    {
        var all = AllMonitors();
        // When Swap finds no valid pair, nothing changes and false is returned.
        if (CustomerScreen.Swap(all, PosMonitorId(all), Status.Target?.Id) is not { } swap) return false;
        var (posHome, customer) = swap;
        // Both monitor choices become explicit preferences, so later picks and homing follow the
        // swap.
        _prefs.PosMonitor = posHome.Id;
        _prefs.CustomerScreenMonitor = customer.Id;
        // The counter-facing hint is dropped, since the user has now arranged the monitors.
        if (Notice == CustomerScreenNotice.HintCounterFacing) Notice = CustomerScreenNotice.None;
        // The customer window is closed first. The Refresh that follows the debounce places it
        // again on the new monitor.
        Hide();
        MovePosTo(posHome);
        // Homing is reset and the move debounce restarted, so Refresh runs 400 ms after the main
        // window has moved.
        _homedFor = null;
        _moved.Stop();
        _moved.Start();
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Turns the screen off in the preferences, then refreshes, which hides the window.
    /// </summary>
    public void TurnOff()
    {
        _prefs.CustomerScreenEnabled = false;
        // The notice is cleared before Refresh. Otherwise NextNotice would keep an existing hint
        // in the Disabled state.
        Notice = CustomerScreenNotice.None;
        Refresh();
        Changed?.Invoke();
    }

    /// <summary>
    /// Closes the current notice.
    /// </summary>
    public void DismissNotice()
    {
        // Only dismissing the extend offer is remembered. The flag resets when a screen change
        // shows more than one monitor.
        if (Notice == CustomerScreenNotice.ExtendX11) _extendDismissed = true;
        Notice = CustomerScreenNotice.None;
        Changed?.Invoke();
    }

    /// <summary>Номер каждого монитора крупно на нём самом, на три секунды.</summary>
    public void Identify()
    {
        // Earlier identify windows are closed first, so repeated calls do not stack windows.
        CloseIdentify();
        // One window per monitor, each showing the number Identify assigns to that monitor.
        foreach (var (m, number) in CustomerScreen.Identify(AllMonitors()))
        {
            var label = new Viewbox
            {
                Child = new TextBlock
                {
                    Text = number.ToString(CultureInfo.InvariantCulture),
                    Foreground = Brushes.White,
                    FontWeight = FontWeight.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                }.TestId("pos-monitor-number"),
                Margin = new Thickness(Math.Min(m.Width, m.Height) / 4.0 / Math.Max(_pos.RenderScaling, 1)),
            };
            // Created small at the monitor's corner, without decorations or focus, and made full
            // screen once opened.
            var w = new Window
            {
                Title = $"Garvora POS · {number}",
                SystemDecorations = SystemDecorations.None,
                CanResize = false,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                Focusable = false,
                Background = new SolidColorBrush(Color.FromArgb(224, 11, 13, 18)),
                Content = label,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Position = new PixelPoint(m.X, m.Y),
                Width = 640,
                Height = 480,
            };
            w.Opened += (_, _) =>
            {
                // The position is applied again after opening, before going full screen, so full
                // screen happens on this monitor.
                w.Position = new PixelPoint(m.X, m.Y);
                w.WindowState = WindowState.FullScreen;
            };
            w.Show();
            _identify.Add(w);
        }
        // A single 3-second timer closes all identify windows together.
        _identifyTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _identifyTimer.Tick += (_, _) => CloseIdentify();
        _identifyTimer.Start();
    }

    /// <summary>
    /// Stops the timer, closes every identify window and empties the list. Safe to call when none
    /// are open.
    /// </summary>
    private void CloseIdentify()
    {
        _identifyTimer?.Stop();
        _identifyTimer = null;
        foreach (var w in _identify) w.Close();
        _identify.Clear();
    }

    /// <summary>Пробный чек на экране покупателя на десять секунд.</summary>
    public bool ShowTestReceipt(IReadOnlyList<string> lines)
    {
        // With no customer window placed, there is nowhere to draw, so false is returned.
        if (_board is null) return false;
        // A new test receipt replaces the previous one and restarts the 10-second period.
        _testTimer?.Stop();
        // Built from the last real input with the lines swapped in and the ticket parsed from
        // them. An empty list draws the idle phase.
        var input = _input with { Lines = lines, Ticket = CustomerDisplay.TicketOf(lines), Frozen = false };
        // Drawn directly on the board. The stage and _picture are left alone, so the real sale
        // state is untouched.
        _board.Render(Build(input, lines.Count > 0 ? "ticket" : "idle"), CustomerScreenTexts.For(input.Locale));
        if (_window is not null) _window.Background = _board.Background;
        _testTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _testTimer.Tick += (_, _) =>
        {
            _testTimer?.Stop();
            // The timer is cleared before Redraw, so Show, theme changes and the thanks timer draw
            // again normally afterwards.
            _testTimer = null;
            Redraw();
        };
        _testTimer.Start();
        return true;
    }

    /// <summary>
    /// Returns the injected monitor list or Avalonia's screens converted to monitors, possibly with
    /// one panel marked as touch.
    /// </summary>
    private IReadOnlyList<PosMonitor> AllMonitors()
    {
        // Touch hardware is probed once and then cached for the lifetime of this object.
        _hasTouch ??= PosDeviceClass.HasTouch();
        var all = _screens is not null
            ? _screens().ToList()
            : _pos.Screens.All.Select(ToMonitor).ToList();
        // With touch input, more than one monitor and exactly one built-in panel, that panel is
        // marked as touch. With two panels or a single monitor, nothing is marked.
        var panels = all.Where(m => CustomerScreen.IsInternalPanel(m.Id)).ToList();
        // единственная встроенная панель при сенсорном вводе и есть сенсорный монитор
        if (_hasTouch == true && all.Count > 1 && panels.Count == 1)
            all[all.IndexOf(panels[0])] = panels[0] with { Touch = true };
        return all;
    }

    /// <summary>
    /// The id is the display name, or "screen@x,y" from the bounds when the name is blank. The
    /// touch flag always starts false.
    /// </summary>
    private static PosMonitor ToMonitor(Screen s) => new(
        string.IsNullOrWhiteSpace(s.DisplayName) ? $"screen@{s.Bounds.X},{s.Bounds.Y}" : s.DisplayName,
        s.Bounds.X, s.Bounds.Y, s.Bounds.Width, s.Bounds.Height, s.IsPrimary, false);

    /// <summary>
    /// With injected monitors, the first one counts as the main window's monitor. Otherwise
    /// Avalonia's screen for the window is used. If it finds none, the screen under the window's
    /// center is used.
    /// </summary>
    private string? PosMonitorId(IReadOnlyList<PosMonitor> all)
    {
        if (_screens is not null) return all.FirstOrDefault()?.Id;
        var screen = _pos.Screens.ScreenFromWindow(_pos);
        if (screen is not null) return ToMonitor(screen).Id;
        // Bounds are in device-independent units, so they are multiplied by render scaling to get
        // pixels. Example: a window at (100, 50), 800×600 at scaling 1.25 has its center at (600,
        // 425).
        var center = _pos.Position + new PixelPoint(
            (int)(_pos.Bounds.Width * _pos.RenderScaling / 2),
            (int)(_pos.Bounds.Height * _pos.RenderScaling / 2));
        return CustomerScreen.MonitorAt(all, center.X, center.Y)?.Id;
    }

    /// <summary>
    /// Each Process object returned by the lookup is disposed. Any error in the lookup counts as
    /// not running.
    /// </summary>
    private static bool StandaloneRunning()
    {
        try
        {
            var found = Process.GetProcessesByName(StandaloneProcess);
            foreach (var p in found) p.Dispose();
            return found.Length != 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Opens the customer window on the given monitor, or keeps the existing one when monitor id
    /// and geometry are unchanged.
    /// </summary>
    private void Place(PosMonitor m)
    {
        var key = $"{m.Id}|{m.X}|{m.Y}|{m.Width}|{m.Height}";
        if (_window is not null && key == _placedKey) return;
        // Any other window is closed first, together with its board, video and slide timer.
        Hide();
        // The new board is given the stored idle media before its first render, so the idle screen
        // matches what was shown before.
        _board = new ScreenBoard();
        _board.SetHeld(_heldMode);
        _board.SetSlides(_slides, _slideInterval);
        _board.SetLogo(_logo);
        _board.SetVideo(_videoFiles.Video, _videoFiles.Poster);
        // A failing idle video is only logged. The board itself falls back to the poster.
        _board.VideoFailed = reason =>
            _log.Warn("display", "видео заставки не играет — постер: " + reason, null);
        _board.Render(_picture, CustomerScreenTexts.For(_input.Locale));
        var w = new Window
        {
            Title = "Garvora POS · Customer",
            SystemDecorations = SystemDecorations.None,
            CanResize = false,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            Focusable = false,
            Cursor = new Cursor(StandardCursorType.None),
            Background = _board.Background ?? ScreenBoard.Bg,
            Content = _board,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Position = new PixelPoint(m.X, m.Y),
            Width = 640,
            Height = 480,
        };
        // The window is created small at the monitor's corner and made full screen on the target
        // monitor once opened.
        w.Opened += (_, _) =>
        {
            w.Position = new PixelPoint(m.X, m.Y);
            w.WindowState = WindowState.FullScreen;
        };
        // The placed key is recorded with the window, so the next Place for the same monitor
        // returns early.
        _window = w;
        _placedKey = key;
        w.Show();
    }

    /// <summary>
    /// Closes the customer window if there is one. The board is released and the placed key
    /// cleared, so the next Place builds everything again.
    /// </summary>
    private void Hide()
    {
        if (_window is null) return;
        var w = _window;
        _window = null;
        // The slide rotation and the video are stopped before the window closes.
        _board?.SetSlides(Array.Empty<string>(), _slideInterval);
        _board?.CloseVideo();
        _board = null;
        _placedKey = null;
        w.Close();
    }

    /// <summary>
    /// Screen events are posted to the UI thread before handling.
    /// </summary>
    private void OnScreensChanged(object? sender, EventArgs e)
        => Dispatcher.UIThread.Post(OnScreensChangedCore);

    /// <summary>
    /// Full re-check after a screen change or wake: the window is forced to be placed again, the
    /// xrandr cache is invalidated, and the monitor is picked again.
    /// </summary>
    internal void OnScreensChangedCore()
    {
        if (_disposed) return;
        // Clearing the key makes Place rebuild the window even on a monitor with the same
        // geometry.
        _placedKey = null;
        Invalidate();
        // When more than one monitor is present again, a dismissed extend offer may be shown
        // again.
        if (AllMonitors().Count > 1) _extendDismissed = false;
        Refresh();
    }

    /// <summary>
    /// Each move restarts the 400 ms debounce.
    /// </summary>
    private void OnPosMoved(object? sender, PixelPointEventArgs e)
    {
        _moved.Stop();
        _moved.Start();
    }

    /// <summary>
    /// Runs once; later calls return at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Moving the epoch makes an xrandr answer still in flight drop itself when it arrives.
        _epoch++;
        _runner.Dispose();
        _idle.Dispose();
        PosTheme.Changed -= OnPosThemeChanged;
        // Stops the prefs from reading the site default through this object after disposal.
        _prefs.CustomerScreenSiteDefault = null;
        _thanksTimer?.Stop();
        _pos.Screens.Changed -= OnScreensChanged;
        _pos.PositionChanged -= OnPosMoved;
        _poll.Stop();
        _moved.Stop();
        _testTimer?.Stop();
        CloseIdentify();
        // The customer window goes last, after all timers and event sources are stopped.
        Hide();
    }

    /// <summary>
    /// Static clients are shared by every instance. Images time out after 20 seconds, videos after
    /// 10 minutes.
    /// </summary>
    private static readonly HttpClient ImageHttp = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly HttpClient VideoHttp = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>Через сколько ответ xrandr для той же раскладки перепроверяется.</summary>
    internal static readonly TimeSpan XrandrRecheck = TimeSpan.FromMinutes(10);

    /// <summary>
    /// A cached xrandr result. This class reads only Topology, At and Mirrored.
    /// </summary>
    private sealed record XrandrAnswer(string Topology, int Epoch, DateTime At, bool Mirrored,
        IReadOnlyList<CustomerScreen.XrandrOutput> Outputs);

    /// <summary>Содержимое окна покупателя: чек, оплата, благодарность и заставка.</summary>
    internal sealed class ScreenBoard : UserControl
    {
        /// <summary>
        /// Base background, used for legacy pictures and as the window's fallback.
        /// </summary>
        public static readonly IBrush Bg = Ux.Argb(0xFF0B0D12);
        private static readonly IBrush Fg = Ux.Argb(0xFFFFFFFF);
        private static readonly IBrush IdleBrush = Ux.Argb(0xFF8B91A3);

        /// <summary>
        /// Starts as an empty legacy picture, so the constructor's first Draw shows the plain idle
        /// word.
        /// </summary>
        private CustomerScreenPicture _shown = CustomerScreenPicture.LegacyOf(Array.Empty<string>());
        /// <summary>
        /// English defaults used until the first Render brings texts for the input's locale.
        /// </summary>
        private CustomerScreenTexts _texts = new("Thank you!", "You saved {amount}", "To pay");
        /// <summary>
        /// Size of the last draw. Starting at -1 makes the first real size change redraw.
        /// </summary>
        private Size _drawn = new(-1, -1);
        private IReadOnlyList<string> _slides = Array.Empty<string>();
        private int _slideInterval = 8;
        /// <summary>
        /// Time the current slide list started. SlideAt uses it to work out which slide is due.
        /// </summary>
        private DateTimeOffset _slidesSince = DateTimeOffset.UtcNow;
        private DispatcherTimer? _slideTimer;
        /// <summary>
        /// Loaded bitmaps by path. A failed load is stored as null, so it is not retried on every
        /// draw.
        /// </summary>
        private readonly Dictionary<string, Bitmap?> _bitmaps = new(StringComparer.Ordinal);
        private string? _videoPath;
        private string? _posterPath;
        private IdleVideoPlayer? _player;
        /// <summary>
        /// Set when the current Draw put the video player into the layout. If it stays false,
        /// ParkVideo detaches and stops the player.
        /// </summary>
        private bool _playerPlaced;
        private readonly Func<string, IdleVideoPlayer> _newPlayer;
        private string? _heldMode;
        private string? _logoPath;

        public Action<string>? VideoFailed { get; set; }

        internal IdleVideoPlayer? VideoPlayer => _player;

        /// <summary>
        /// The player factory can be injected. By default the player is created from the file path
        /// only.
        /// </summary>
        public ScreenBoard(Func<string, IdleVideoPlayer>? newPlayer = null)
        {
            _newPlayer = newPlayer ?? (path => new IdleVideoPlayer(path, null));
            Focusable = false;
            this.TestId("pos-customer-screen");
            // Font sizes depend on the height, so any size change of more than half a unit
            // rebuilds the content.
            SizeChanged += (_, e) =>
            {
                if (Math.Abs(e.NewSize.Height - _drawn.Height) > 0.5
                    || Math.Abs(e.NewSize.Width - _drawn.Width) > 0.5)
                    Draw();
            };
            Draw();
        }

        public void SetSlides(IReadOnlyList<string> paths, int intervalSec)
        {
            // Same list and interval: nothing changes, and the slide timer and start time keep
            // running.
            if (paths.SequenceEqual(_slides) && intervalSec == _slideInterval) return;
            _slides = paths;
            // The interval is at least 1 second. Example: 0 becomes 1.
            _slideInterval = Math.Max(1, intervalSec);
            _slidesSince = DateTimeOffset.UtcNow;
            _slideTimer?.Stop();
            _slideTimer = null;
            // A timer is needed only for two or more slides. Each tick redraws only while slides
            // are actually shown, and Draw picks the slide that is due.
            if (paths.Count > 1)
            {
                _slideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(_slideInterval) };
                _slideTimer.Tick += (_, _) =>
                {
                    if (ShowsSlides) Draw();
                };
                _slideTimer.Start();
            }
            Draw();
        }

        /// <summary>
        /// The held mode, when set, overrides the view's idle mode. Slides need a non-legacy
        /// picture, images mode, at least one slide, and a phase other than thanks.
        /// </summary>
        private bool ShowsSlides =>
            !_shown.Legacy
            && (_heldMode ?? _shown.View.IdleMode) == "images"
            && _slides.Count > 0
            && _shown.Phase != "thanks";

        /// <summary>
        /// Sets the idle mode held on screen while new media loads, and redraws on change.
        /// </summary>
        public void SetHeld(string? mode)
        {
            if (mode == _heldMode) return;
            _heldMode = mode;
            Draw();
        }

        /// <summary>
        /// A new video path closes the current player. A change of poster only keeps the player
        /// running.
        /// </summary>
        public void SetVideo(string? video, string? poster)
        {
            if (video == _videoPath && poster == _posterPath) return;
            if (video != _videoPath) CloseVideo();
            _videoPath = video;
            _posterPath = poster;
            Draw();
        }

        /// <summary>
        /// _player is cleared before the view is detached and disposed, so callbacks from the old
        /// player fail their identity checks and do nothing.
        /// </summary>
        public void CloseVideo()
        {
            var player = _player;
            if (player is null) return;
            _player = null;
            Detach(player.View);
            player.Dispose();
        }

        /// <summary>
        /// True when a video path is set and the player has not failed. A player not created yet
        /// counts as playable.
        /// </summary>
        private bool PlaysVideo => _videoPath is not null && _player?.HasFailed != true;

        /// <summary>
        /// Video idle needs a non-legacy picture in video mode, outside the thanks phase, with a
        /// playable video or at least a poster.
        /// </summary>
        private bool ShowsVideo =>
            !_shown.Legacy
            && (_heldMode ?? _shown.View.IdleMode) == "video"
            && _shown.Phase != "thanks"
            && (PlaysVideo || _posterPath is not null);

        /// <summary>
        /// Creates the player lazily and keeps it across draws. Its callbacks redraw only while it
        /// is still the current player.
        /// </summary>
        private IdleVideoPlayer Player()
        {
            if (_player is not null) return _player;
            var p = _newPlayer(_videoPath!);
            p.View.Stretch = Stretch.Uniform;
            p.Opened += () =>
            {
                if (_player == p) Draw();
            };
            p.Failed += reason =>
            {
                if (_player != p) return;
                VideoFailed?.Invoke(reason);
                // The redraw after a failure is posted to the UI thread. PlaysVideo is then false,
                // so the poster takes the video's place.
                Dispatcher.UIThread.Post(() =>
                {
                    if (_player == p) Draw();
                });
            };
            return _player = p;
        }

        /// <summary>
        /// A control can have only one parent, so the player's view is removed from its previous
        /// parent before being added to a new grid. Parents of other kinds are left as they are.
        /// </summary>
        private static void Detach(Control c)
        {
            switch (c.Parent)
            {
                case Panel panel:
                    panel.Children.Remove(c);
                    break;
                case Decorator decorator:
                    decorator.Child = null;
                    break;
                case ContentControl content:
                    content.Content = null;
                    break;
            }
        }

        /// <summary>Видео заставки, а пока кадра нет или видео не играет — постер.</summary>
        private Control? VideoIdle()
        {
            // Poster and video share one clipped cell, with the video on top.
            var grid = new Grid { ClipToBounds = true };
            var player = PlaysVideo ? Player() : null;
            // The poster shows while there is no player, after the player fails, or until the
            // first frame arrives.
            if (_posterPath is not null && (player is null || player.HasFailed || !player.HasFrame)
                && Bitmap(_posterPath) is { } poster)
                grid.Children.Add(new Image { Source = poster, Stretch = Stretch.Uniform }
                    .TestId("pos-customer-screen-idle-poster"));
            // The view is moved from the previous layout and stays hidden until it has a frame.
            // Play is called on every draw that shows it.
            if (player is not null && !player.HasFailed)
            {
                Detach(player.View);
                player.View.IsVisible = player.HasFrame;
                grid.Children.Add(player.View.TestId("pos-customer-screen-idle-video"));
                _playerPlaced = true;
                player.Play();
            }
            // Null when there is neither a poster nor a working player, so Idle falls back to
            // slides or text.
            return grid.Children.Count > 0 ? grid : null;
        }

        /// <summary>Видео не попало в новую раскладку — снять его с экрана и остановить.</summary>
        private void ParkVideo()
        {
            // Runs after every Draw. If that draw did not place the player, the player is detached
            // and stopped but kept, so a later switch back to video reuses it.
            if (_playerPlaced || _player is not { } player) return;
            Detach(player.View);
            player.Stop();
        }

        /// <summary>
        /// Sets the local logo file and redraws on change.
        /// </summary>
        public void SetLogo(string? path)
        {
            if (path == _logoPath) return;
            _logoPath = path;
            Draw();
        }

        private Bitmap? LogoImage(CustomerScreenPicture p)
        {
            // The logo shows only for non-legacy pictures whose view names a logo URL and when a
            // local file is known.
            if (p.Legacy || p.View.LogoUrl is null || _logoPath is null) return null;
            return Bitmap(_logoPath);
        }

        private Bitmap? Bitmap(string path)
        {
            // A cached entry, including a null for a failed load, is returned without touching the
            // disk.
            if (_bitmaps.TryGetValue(path, out var cached)) return cached;
            Bitmap? loaded;
            try
            {
                loaded = new Bitmap(path);
            }
            catch (Exception)
            {
                loaded = null;
            }
            // Above 16 entries, everything except the logo, the poster and the current slides is
            // disposed and dropped. Example: 17 entries with 3 slides, a logo and a poster leave
            // 5, and the new one makes 6.
            if (_bitmaps.Count > 16)
            {
                foreach (var (key, old) in _bitmaps.ToList())
                {
                    if (key != _logoPath && key != _posterPath && !_slides.Contains(key))
                    {
                        old?.Dispose();
                        _bitmaps.Remove(key);
                    }
                }
            }
            return _bitmaps[path] = loaded;
        }

        public void Render(CustomerScreenPicture picture, CustomerScreenTexts texts)
        {
            // Skips the rebuild when the picture is equal, the texts are the same and content
            // already exists.
            if (picture.Equals(_shown) && texts == _texts && Content is not null) return;
            _shown = picture;
            _texts = texts;
            Draw();
        }

        private void Draw()
        {
            // Remembers the size used, for the SizeChanged comparison.
            _drawn = Bounds.Size;
            var p = _shown;
            // Every size below is multiplied by k, which comes from the board's height and the
            // view's text scale.
            var k = CustomerScreen.Scale(Bounds.Height) * p.View.TextScale;
            // Reset on each draw. The idle builders set it again if they place the player.
            _playerPlaced = false;
            // Legacy pictures, and pictures without a theme, use the fixed dark layout with raw
            // lines.
            if (p.Legacy || p.ThemeId is null)
            {
                Background = Bg;
                Content = Legacy(p.View.Lines, k);
                ParkVideo();
                return;
            }
            var c = new Palette(GarvoraPosThemes.Resolve(p.ThemeId, p.ThemeBase));
            Background = c.Bg;
            var grid = new Grid { Background = c.Bg };
            switch (p.Phase)
            {
                case "thanks":
                    grid.Children.Add(Thanks(p, c, k));
                    break;
                case "ticket":
                case "payment":
                    // Before layout the bounds are zero, so 1920×1080 is assumed when choosing the
                    // side.
                    var side = p.SideFor(Bounds.Width > 0 ? Bounds.Width : 1920,
                        Bounds.Height > 0 ? Bounds.Height : 1080);
                    var ticket = TicketColumn(p, c, k);
                    if (side == "full")
                    {
                        // Full width caps the ticket at 960 × k, so it does not stretch across a
                        // wide screen.
                        ticket.MaxWidth = 960 * k;
                        grid.Children.Add(ticket);
                        break;
                    }
                    var left = side == "left";
                    // The ticket column always gets 45 parts and the idle column 55. Side left
                    // puts the ticket in column 0; side right puts it in column 1, with the
                    // divider on the edge that faces the idle area.
                    grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(left ? 45 : 55, GridUnitType.Star)));
                    grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(left ? 55 : 45, GridUnitType.Star)));
                    var panel = new Border
                    {
                        Background = c.Panel,
                        BorderBrush = c.Divider,
                        BorderThickness = left ? new Thickness(0, 0, 1, 0) : new Thickness(1, 0, 0, 0),
                        Child = ticket,
                    };
                    // The idle area next to a ticket is drawn at 0.8 of the normal scale.
                    var idle = Idle(p, c, k * 0.8);
                    Grid.SetColumn(panel, left ? 0 : 1);
                    Grid.SetColumn(idle, left ? 1 : 0);
                    grid.Children.Add(idle);
                    grid.Children.Add(panel.TestId("pos-customer-screen-side-" + side));
                    break;
                default:
                    grid.Children.Add(Idle(p, c, k));
                    break;
            }
            Content = grid;
            // Parks the player if the new content did not include it.
            ParkVideo();
        }

        /// <summary>
        /// No lines give the centered brand word. Otherwise the lines are drawn with the last one
        /// styled as the total.
        /// </summary>
        private static Control Legacy(IReadOnlyList<string> lines, double k)
        {
            var grid = new Grid { Background = Bg };
            if (lines.Count == 0)
            {
                grid.Children.Add(new TextBlock
                {
                    Text = "Garvora",
                    Foreground = IdleBrush,
                    FontSize = 36 * k,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                }.TestId("pos-customer-screen-idle"));
                return grid;
            }
            grid.Children.Add(LinesView(lines, Fg, k, null));
            return grid;
        }

        private static ScrollViewer LinesView(IReadOnlyList<string> lines, IBrush fg, double k, IBrush? totalBrush)
        {
            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            for (var i = 0; i < lines.Count; i++)
            {
                // The last line is treated as the total: 56 × k instead of 26 × k, extra bold, and
                // in totalBrush when one is given.
                var total = i == lines.Count - 1;
                stack.Children.Add(new TextBlock
                {
                    Text = lines[i],
                    Foreground = total && totalBrush is not null ? totalBrush : fg,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    FontSize = (total ? 56 : 26) * k,
                    FontWeight = total ? FontWeight.ExtraBold : FontWeight.Normal,
                    Margin = new Thickness(0, i == 0 ? 0 : 12 * k, 0, 0),
                }.TestId(total ? "pos-customer-screen-total" : $"pos-customer-screen-line-{i}"));
            }
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(32, 24, 32, 24),
                Content = stack,
                Focusable = false,
            };
            // Scrolled to the end once loaded, so the newest lines and the total stay visible on
            // long receipts.
            scroll.Loaded += (_, _) => scroll.ScrollToEnd();
            return scroll;
        }

        private Control Idle(CustomerScreenPicture p, Palette c, double k)
        {
            // Order of choice: video or poster, then a slide, then logo and text.
            if (ShowsVideo && VideoIdle() is { } video) return video;
            if (ShowsSlides)
            {
                // Starts at the slide due for the elapsed time and tries each one in turn,
                // skipping files that fail to load. Example: 3 slides, start 2, slide 2 broken, so
                // slide 0 shows.
                var start = CustomerScreenImageCache.SlideAt(_slidesSince, DateTimeOffset.UtcNow,
                    _slideInterval, _slides.Count);
                for (var i = 0; i < _slides.Count; i++)
                {
                    if (Bitmap(_slides[(start + i) % _slides.Count]) is { } slide)
                        return new Image
                        {
                            Source = slide,
                            Stretch = Stretch.Uniform,
                            Margin = new Thickness(24 * k),
                        }.TestId("pos-customer-screen-idle-image");
                }
            }
            var stack = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(32 * k),
            };
            // Text mode drops the logo, uses the primary text color at 48 × k, and may add the
            // place name. Other modes use the secondary color at 50.4 × k.
            var textOnly = p.View.IdleMode == "text";
            if (!textOnly && LogoImage(p) is { } logo)
                stack.Children.Add(new Image
                {
                    Source = logo,
                    Stretch = Stretch.Uniform,
                    MaxHeight = 240 * k,
                    MaxWidth = 360 * k,
                    Margin = new Thickness(0, 0, 0, 16 * k),
                }.TestId("pos-customer-screen-idle-logo"));
            stack.Children.Add(new TextBlock
            {
                Text = p.IdleText,
                Foreground = textOnly ? c.Text : c.Secondary,
                FontSize = (textOnly ? 48 : 50.4) * k,
                FontWeight = FontWeight.Bold,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
            }.TestId("pos-customer-screen-idle"));
            // The place name is added only in text mode, and only when it is non-empty and differs
            // from the idle text.
            if (textOnly && p.PlaceName.Length > 0 && p.PlaceName != p.IdleText)
                stack.Children.Add(new TextBlock
                {
                    Text = p.PlaceName,
                    Foreground = c.Muted,
                    FontSize = 26 * k,
                    Margin = new Thickness(0, 16 * k, 0, 0),
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    HorizontalAlignment = HorizontalAlignment.Center,
                }.TestId("pos-customer-screen-idle-name"));
            return stack;
        }

        private Control Thanks(CustomerScreenPicture p, Palette c, double k)
        {
            var stack = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(32 * k),
            };
            // Change due is shown above the thanks text when the ticket has it.
            if (p.View.Ticket?.Change is { } change)
                stack.Children.Add(new TextBlock
                {
                    Text = change.Line(),
                    Foreground = c.Text,
                    FontSize = 36 * k,
                    FontWeight = FontWeight.Bold,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 24 * k),
                }.TestId("pos-customer-screen-change"));
            stack.Children.Add(new TextBlock
            {
                Text = p.ThanksText.Length > 0 ? p.ThanksText : _texts.Thanks,
                Foreground = c.Accent,
                FontSize = 64 * k,
                FontWeight = FontWeight.ExtraBold,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
            }.TestId("pos-customer-screen-thanks"));
            if (p.PlaceName.Length > 0)
                stack.Children.Add(new TextBlock
                {
                    Text = p.PlaceName,
                    Foreground = c.Muted,
                    FontSize = 26 * k,
                    Margin = new Thickness(0, 16 * k, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                });
            return stack;
        }

        private Control TicketColumn(CustomerScreenPicture p, Palette c, double k)
        {
            var view = p.View;
            // Views not rendered as a ticket, or without a parsed ticket, show plain lines with
            // the last line in the accent color.
            if (view.Render != "ticket" || view.Ticket is not { } ticket)
                return LinesView(view.Lines, c.Text, k, c.Accent);
            var stack = new StackPanel
            {
                Margin = new Thickness(40 * k, 32 * k, 40 * k, 32 * k),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Blocks appear in VisibleBlocks order. Unknown names, and blocks whose builder
            // returns null, are skipped.
            foreach (var block in view.VisibleBlocks)
            {
                Control? part = block switch
                {
                    "header" => Header(p, c, k),
                    "ticketLines" => Rows(ticket.Items.Select(r => (r.Qty + r.Name, r.Amount)), c.Text, c.Text, k,
                        "pos-customer-screen-line-", view.ItemImages ? ticket.Items : null),
                    "savings" => Savings(ticket, c, k),
                    "fees" => Rows(ticket.Fees.Select(a => (a.Label, a.Amount)), c.Secondary, c.Secondary, k,
                        "pos-customer-screen-fee-"),
                    "tips" => Rows(ticket.Tips.Select(a => (a.Label, a.Amount)), c.Secondary, c.Secondary, k,
                        "pos-customer-screen-tip-"),
                    "total" => Total(ticket, view.Phase, c, k),
                    "payQr" => PayQr(ticket, c, k),
                    _ => null,
                };
                if (part is not null) stack.Children.Add(part.TestId("pos-customer-screen-block-" + block));
            }
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalAlignment = VerticalAlignment.Center,
                Content = stack,
                Focusable = false,
            };
            scroll.Loaded += (_, _) => scroll.ScrollToEnd();
            return scroll;
        }

        private Control? Header(CustomerScreenPicture p, Palette c, double k)
        {
            // The place name takes precedence over the view's name. With neither a name nor a
            // logo, the header is left out.
            var name = p.PlaceName.Length > 0 ? p.PlaceName : p.View.Name;
            var logo = LogoImage(p);
            if (name.Length == 0 && logo is null) return null;
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 20 * k),
            };
            if (logo is not null)
                row.Children.Add(new Image
                {
                    Source = logo,
                    Stretch = Stretch.Uniform,
                    Width = 56 * k,
                    Height = 56 * k,
                    Margin = new Thickness(0, 0, 14 * k, 0),
                }.TestId("pos-customer-screen-header-logo"));
            if (name.Length > 0)
            {
                var title = Text(name, c.Secondary, 30 * k, FontWeight.Bold, default);
                title.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(title);
            }
            return row;
        }

        private static TextBlock Text(string text, IBrush fg, double size, FontWeight weight, Thickness margin) => new()
        {
            Text = text,
            Foreground = fg,
            FontSize = size,
            FontWeight = weight,
            Margin = margin,
            TextWrapping = TextWrapping.Wrap,
        };

        /// <summary>
        /// Each row is a grid: optional photo, wrapping label, then an amount that does not wrap.
        /// </summary>
        private static StackPanel Rows(IEnumerable<(string Left, string Right)> rows, IBrush left, IBrush right,
            double k, string testPrefix, IReadOnlyList<CustomerScreenRow>? photos = null)
        {
            var stack = new StackPanel();
            var i = 0;
            foreach (var (label, amount) in rows)
            {
                var grid = new Grid
                {
                    Margin = new Thickness(0, 6 * k, 0, 6 * k),
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                };
                // Photos line up with rows by index, so row i uses item i. A photo is drawn only
                // when that item has an image URL.
                if (photos is not null && i < photos.Count && photos[i] is { ImageUrl: { } url } item)
                {
                    var size = 26 * 1.8 * k;
                    var photo = TakingPictures.Frame(url, size, size, TakingScreen.Monogram(item.Name),
                        TakingScreen.PlaceholderArgb(item.Name), 8 * k, null);
                    photo.Margin = new Thickness(0, 0, 14 * k, 0);
                    photo.VerticalAlignment = VerticalAlignment.Top;
                    grid.Children.Add(photo.TestId($"{testPrefix}photo-{i}"));
                }
                var name = Text(label, left, 26 * k, FontWeight.Normal, new Thickness(0, 0, 24 * k, 0));
                name.VerticalAlignment = VerticalAlignment.Center;
                var sum = Text(amount, right, 26 * k, FontWeight.SemiBold, default);
                sum.TextWrapping = TextWrapping.NoWrap;
                sum.VerticalAlignment = VerticalAlignment.Center;
                // The tnum feature gives digits equal widths, so amounts line up from row to row.
                sum.FontFeatures = new FontFeatureCollection { FontFeature.Parse("tnum") };
                Grid.SetColumn(name, 1);
                Grid.SetColumn(sum, 2);
                grid.Children.Add(name);
                grid.Children.Add(sum);
                stack.Children.Add(grid.TestId(testPrefix + i++));
            }
            return stack;
        }

        private StackPanel Savings(CustomerScreenTicket t, Palette c, double k)
        {
            var rows = Rows(t.Savings.Select(a => (a.Label, a.Amount)), c.Success, c.Success, k,
                "pos-customer-screen-saving-");
            // A non-empty saved total adds one summary line under the individual savings.
            if (t.Saved.Length > 0)
                rows.Children.Add(Text(_texts.SavedLine(t.Saved), c.Success, 26 * 0.85 * k, FontWeight.SemiBold,
                    new Thickness(0, 2 * k, 0, 6 * k)).TestId("pos-customer-screen-saved"));
            return rows;
        }

        private static Control? PayQr(CustomerScreenTicket t, Palette c, double k)
        {
            // No QR data means no block.
            if (t.PayQr is not { } qr) return null;
            var stack = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 24 * k, 0, 0),
            };
            stack.Children.Add(new Border
            {
                Background = Brushes.White,
                Padding = new Thickness(8 * k),
                CornerRadius = new CornerRadius(8 * k),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new QrCodeView { Payload = qr.Url, Width = 180 * k, Height = 180 * k },
            }.TestId("pos-customer-screen-pay-qr"));
            if (qr.Hint.Length > 0)
            {
                var hint = Text(qr.Hint, c.Secondary, 26 * 0.85 * k, FontWeight.Normal,
                    new Thickness(0, 10 * k, 0, 0));
                hint.TextAlignment = TextAlignment.Center;
                stack.Children.Add(hint);
            }
            // The hint also becomes the accessible name of the QR block.
            AutomationProperties.SetName(stack, qr.Hint);
            return stack;
        }

        private Border Total(CustomerScreenTicket t, string phase, Palette c, double k)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            // The payment phase shows the localized to-pay label. Other phases use the ticket's
            // total label, or empty.
            var label = Text(phase == "payment" ? _texts.ToPay : t.Total?.Label ?? "", c.Text, 26 * 1.3 * k,
                FontWeight.Bold, new Thickness(0, 0, 16 * k, 0));
            label.VerticalAlignment = VerticalAlignment.Bottom;
            var amount = Text(t.Total?.Amount ?? "", c.Accent, 56 * k, FontWeight.ExtraBold, default);
            amount.TextWrapping = TextWrapping.NoWrap;
            amount.FontFeatures = new FontFeatureCollection { FontFeature.Parse("tnum") };
            amount.TestId("pos-customer-screen-total");
            // The Viewbox only shrinks, so a long total scales down to fit the column and never
            // grows past 56 × k.
            var fit = new Viewbox
            {
                Child = amount,
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.DownOnly,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            Grid.SetColumn(fit, 1);
            grid.Children.Add(label);
            grid.Children.Add(fit);
            return new Border
            {
                BorderBrush = c.Divider,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(0, 16 * k, 0, 0),
                Margin = new Thickness(0, 16 * k, 0, 0),
                Child = grid,
            };
        }

        /// <summary>
        /// Brushes for one theme, built once per Draw from the theme's color values.
        /// </summary>
        private sealed class Palette
        {
            public readonly IBrush Bg;
            public readonly IBrush Panel;
            public readonly IBrush Text;
            public readonly IBrush Secondary;
            public readonly IBrush Muted;
            public readonly IBrush Accent;
            public readonly IBrush Success;
            public readonly IBrush Divider;

            public Palette(GarvoraPosTheme t)
            {
                Bg = Ux.Argb(t.BgApp);
                Panel = Ux.Argb(t.BgPanel);
                Text = Ux.Argb(t.TextPrimary);
                Secondary = Ux.Argb(t.TextSecondary);
                Muted = Ux.Argb(t.TextMuted);
                Accent = Ux.Argb(t.AccentText);
                Success = Ux.Argb(t.SuccessText);
                Divider = Ux.Argb(t.Border);
            }
        }
    }
}
