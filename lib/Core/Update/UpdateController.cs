/*
 * Drives the cashier's update bar (State) and the device menu's check row (Row) from one
 * IUpdateSource. A window timer calls TickAsync, which checks the feed once _nextCheck has passed
 * and otherwise only recomputes visibility. CheckNowAsync fills Row and moves State to Available.
 * InstallAsync writes the attempt note before installing, so the constructor of the next run can
 * compare the target version with the running one. Every change to State or Row raises Changed,
 * and Reconcile keeps State.Visible in step with the stage, the last known free flag and the
 * cashier's Later and Dismiss choices.
 */
using System.Text.Json;
using Garvora.Core.Support;

namespace Garvora.Core.Update;

/// <summary>
/// Обновления приложения: периодическая проверка ленты, установка по кнопке кассира (только когда
/// касса свободна), готовность к перезапуску и проверка после него, применилось ли обновление.
/// </summary>
public sealed class UpdateController
{
    /// <summary>Ошибка обновления: после перезапуска версия прежняя (текст полоски — на языке кассы).</summary>
    public const string NotApplied = "не применилось";

    /// <summary>Между проверками ленты.</summary>
    public static readonly TimeSpan CheckPeriod = TimeSpan.FromHours(4);

    private readonly IUpdateSource _source;
    private readonly string _current;
    private readonly UpdateAttemptNote _note;
    private readonly ICoreLog _log;
    /// <summary>
    /// The offer last accepted into State: InstallAsync installs it, and CheckNowAsync compares new
    /// versions with it to decide whether Later is reset.
    /// </summary>
    private UpdateOffer? _offer;
    /// <summary>
    /// MinValue makes the first tick check the feed at once.
    /// </summary>
    private DateTimeOffset _nextCheck = DateTimeOffset.MinValue;
    /// <summary>
    /// The free flag from the last Reconcile; Later, Dismiss, SessionStarted and Set reuse it
    /// because they get no fresh value.
    /// </summary>
    private bool _free = true;
    private bool _later;
    private bool _dismissed;

    public UpdateController(IUpdateSource source, string currentVersion, UpdateAttemptNote note, ICoreLog log)
    {
        _source = source;
        _current = currentVersion;
        _note = note;
        _log = log;
        State = new UpdateState(UpdateStage.Idle);
        // The note is cleared on either outcome, so an attempt is reported only once. Example:
        // note 1.2 → 1.3 with current 1.3 logs success; with current 1.2 the state starts as Error
        // with NotApplied.
        if (note.Read() is { } attempt)
        {
            note.Clear();
            if (attempt.To == currentVersion)
            {
                log.Info("update", $"обновлено: {attempt.From} → {attempt.To}");
            }
            else
            {
                // The restart came back on another version: the install did not take.
                log.Warn("update", $"обновление до {attempt.To} не применилось, версия {currentVersion}");
                State = new UpdateState(UpdateStage.Error, attempt.To, Error: NotApplied);
            }
        }
    }

    public bool Enabled => _source.Enabled;

    public UpdateState State { get; private set; }

    public UpdateRow Row { get; private set; } = new(UpdateRowStage.Idle);

    public event Action? Changed;

    /// <summary>Тик таймера окна: проверяет ленту, когда подошёл срок, иначе пересчитывает полоску.</summary>
    public Task TickAsync(bool free)
    {
        // A disabled source never checks the feed; ticks only recompute visibility.
        if (Enabled && DateTimeOffset.UtcNow >= _nextCheck)
        {
            return CheckNowAsync(free);
        }

        Reconcile(free);
        return Task.CompletedTask;
    }

    /// <summary>Проверяет ленту сейчас; вторая проверка, пока идёт первая, ничего не делает.</summary>
    public async Task CheckNowAsync(bool free)
    {
        // Row is set to Checking before the first await, so a second call made while the first is
        // still awaiting returns here.
        if (!Enabled || Row.Stage == UpdateRowStage.Checking)
        {
            return;
        }

        // The next check is scheduled before the request, so a failing feed is also retried only
        // after CheckPeriod and not on every tick.
        _nextCheck = DateTimeOffset.UtcNow + CheckPeriod;
        Row = Row with { Stage = UpdateRowStage.Checking };
        Changed?.Invoke();
        UpdateOffer? offer;
        try
        {
            offer = await _source.CheckAsync(_current, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException or JsonException or FormatException)
        {
            _log.Warn("update", "лента обновлений недоступна", e);
            Row = Row with { Stage = UpdateRowStage.Failed, CheckedAt = DateTimeOffset.UtcNow };
            Changed?.Invoke();
            Reconcile(free);
            return;
        }

        Row = offer is null
            ? new UpdateRow(UpdateRowStage.UpToDate, CheckedAt: DateTimeOffset.UtcNow)
            : new UpdateRow(UpdateRowStage.Available, offer.Version, offer.SizeBytes, DateTimeOffset.UtcNow);
        // An offer replaces only Idle, Available or Error; a check during Downloading, Installing,
        // Ready, Restarting or Manual leaves State alone, while Row still shows the found version.
        if (offer is not null && State.Stage is UpdateStage.Idle or UpdateStage.Available or UpdateStage.Error)
        {
            // Only a different version clears Later, so the same version found again stays hidden
            // after the cashier postponed it.
            if (offer.Version != _offer?.Version)
            {
                _log.Info("update", $"доступна версия {offer.Version}");
                _later = false;
            }

            _offer = offer;
            State = new UpdateState(UpdateStage.Available, offer.Version, offer.SizeBytes);
        }

        Changed?.Invoke();
        Reconcile(free);
    }

    /// <summary>Качает и ставит предложенную версию. Занятая касса (<paramref name="free"/> = false)
    /// ничего не начинает.</summary>
    public async Task InstallAsync(Func<bool> free)
    {
        // Nothing to install, or an install is already under way or finished.
        if (_offer is not { } offer || State.Stage is UpdateStage.Downloading or UpdateStage.Installing or UpdateStage.Ready or UpdateStage.Restarting)
        {
            return;
        }

        // free is read at the moment of the request and read again after the install, since the
        // till may have become busy meanwhile.
        if (!free())
        {
            Reconcile(false);
            return;
        }

        _dismissed = false;
        Set(new UpdateState(UpdateStage.Downloading, offer.Version, offer.SizeBytes));
        // The note is written before the download so a restart mid-install is still checked; each
        // failure path below clears it so no false NotApplied appears.
        _note.Write(new UpdateAttemptNote.Attempt(_current, offer.Version, DateTimeOffset.UtcNow));
        UpdateInstallResult result;
        try
        {
            // Stages moves State from Downloading to Installing when progress reaches 1.
            result = await _source.InstallAsync(offer, new Stages(this, offer), CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException or InvalidDataException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            _note.Clear();
            _log.Warn("update", $"установка {offer.Version} не удалась", e);
            Set(new UpdateState(UpdateStage.Error, offer.Version, offer.SizeBytes, Error: e.Message));
            return;
        }

        // The source handed the install to an administrator via Command; no restart is expected,
        // so the note is dropped.
        if (!result.Installed)
        {
            _note.Clear();
            _log.Info("update", $"версию {offer.Version} ставит администратор: {result.Command}");
            Set(new UpdateState(UpdateStage.Manual, offer.Version, offer.SizeBytes, result.Command));
            return;
        }

        _log.Info("update", $"версия {offer.Version} установлена, ждёт перезапуска");
        _later = false;
        Set(new UpdateState(UpdateStage.Ready, offer.Version, offer.SizeBytes));
        Reconcile(free());
    }

    /// <summary>Пересчитывает, показывать ли полоску: предложение и готовность — только когда касса
    /// свободна и кассир не отложил; ошибка и ручная установка — пока не закрыты.</summary>
    public void Reconcile(bool free)
    {
        _free = free;
        // Idle, and any stage not listed, never shows the bar.
        var visible = State.Stage switch
        {
            UpdateStage.Available or UpdateStage.Ready => free && !_later,
            UpdateStage.Error or UpdateStage.Manual => !_dismissed,
            UpdateStage.Downloading or UpdateStage.Installing or UpdateStage.Restarting => true,
            _ => false,
        };
        // Changed is raised only when visibility actually flips.
        if (visible != State.Visible)
        {
            State = State with { Visible = visible };
            Changed?.Invoke();
        }
    }

    /// <summary>«Позже»: полоска предложения скрыта до следующей смены или новой версии.</summary>
    public void Later()
    {
        _later = true;
        Reconcile(_free);
    }

    /// <summary>Закрывает полоску ошибки или ручной установки.</summary>
    public void Dismiss()
    {
        _dismissed = true;
        Reconcile(_free);
    }

    /// <summary>Начало смены: отложенное снова предлагается, лента проверяется на ближайшем тике.</summary>
    public void SessionStarted()
    {
        _later = false;
        _nextCheck = DateTimeOffset.MinValue;
        Reconcile(_free);
    }

    public UpdateReport Report() => new(_current, State.Stage, Row.Available, State.Error, Row.CheckedAt);

    /// <summary>
    /// Raises Changed for the new stage, then Reconcile may raise it again if visibility changed.
    /// </summary>
    private void Set(UpdateState state)
    {
        State = state;
        Changed?.Invoke();
        Reconcile(_free);
    }

    /// <summary>Закачка докачана — началась установка.</summary>
    private sealed class Stages(UpdateController owner, UpdateOffer offer) : IProgress<double>
    {
        public void Report(double value)
        {
            // Only the first report of 1 or more while Downloading switches stages; later reports
            // find Installing and do nothing.
            if (value >= 1 && owner.State.Stage == UpdateStage.Downloading)
            {
                owner.Set(new UpdateState(UpdateStage.Installing, offer.Version, offer.SizeBytes));
            }
        }
    }
}
