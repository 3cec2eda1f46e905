using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Device;
using Garvora.Pos.Bridge;

namespace Garvora.Pos.App.Session;

/// <summary>
/// Предложение поставить мост на этот компьютер и ожидание, пока он появится. На Linux касса ставить мост
/// сама не умеет: она показывает команду установки и ждёт, пока локальный мост ответит.
/// </summary>
public sealed class BridgeInstallModel
{
    /// <summary>Команда установки моста на Linux (пакет из репозитория площадки).</summary>
    public const string LinuxCommand = "sudo apt install garvora-bridge";

    private static readonly ConditionalWeakTable<PosBridge, BridgeInstallModel> Models = new();
    private static readonly TimeSpan WaitLimit = TimeSpan.FromMinutes(10);
    private readonly PosSession _session;
    private DateTime _snoozedUntil;
    private CancellationTokenSource? _wait;

    public BridgeInstallModel(PosSession session)
    {
        _session = session;
        Models.AddOrUpdate(session.Bridge, this);
    }

    /// <summary>Модель окна, заведённая для этого моста; null — окна нет.</summary>
    public static BridgeInstallModel? For(PosBridge bridge) => Models.TryGetValue(bridge, out var model) ? model : null;

    public StateCell<BridgeOfferReason> Offer { get; } = new(BridgeOfferReason.None);
    public StateCell<BridgeInstallState> State { get; } = new(new BridgeInstallState());

    /// <summary>Ставить мост из кассы нельзя: установка — командой, которую касса показывает.</summary>
    public bool CanInstallInApp => false;

    public string DownloadPage
    {
        get
        {
            var domain = "garvora.com";
            try
            {
                if (_session.Auth.Sessions.Brand.Domain is { Length: > 0 } brand)
                    domain = brand;
            }
            catch (Exception e) when (e is InvalidOperationException or NullReferenceException)
            {
            }
            return "https://" + domain + "/apps/bridge";
        }
    }

    /// <summary>
    /// Нужен ли мост: есть локальный — нет; связка по LAN и «Не сейчас» глушат только само предложение,
    /// кнопка в настройках спрашивает всегда.
    /// </summary>
    public async Task EvaluateAsync(BridgeNeedTrigger trigger)
    {
        if (trigger == BridgeNeedTrigger.Offer && DateTime.UtcNow < _snoozedUntil)
            return;
        var bridge = _session.Bridge;
        await bridge.ProbeLocalAsync(default);
        if (bridge.LocalPort.Value is not null || (trigger == BridgeNeedTrigger.Offer && bridge.Pair.Value is not null))
        {
            if (_wait is null)
                Offer.Value = BridgeOfferReason.None;
            return;
        }
        State.Value = new BridgeInstallState();
        Offer.Value = BridgeOfferReason.Local;
    }

    /// <summary>«Не сейчас»: до завтра предложение не всплывает само.</summary>
    public void Snooze()
    {
        _snoozedUntil = DateTime.UtcNow.AddDays(1);
        Close();
    }

    public void Close()
    {
        _wait?.Cancel();
        if (Offer.Value != BridgeOfferReason.None)
            Offer.Value = BridgeOfferReason.None;
    }

    /// <summary>Установки из кассы нет — ждём установленный командой мост.</summary>
    public Task InstallAsync() => WaitExternalAsync();

    /// <summary>Ждём, пока локальный мост ответит (каждые 2 с, не дольше 10 минут); окно закрыли — перестаём.</summary>
    public async Task WaitExternalAsync()
    {
        if (_wait is not null)
            return;
        using var wait = _wait = new CancellationTokenSource(WaitLimit);
        State.Value = new BridgeInstallState(BridgeInstallStep.Wait, true);
        try
        {
            while (true)
            {
                await _session.Bridge.ProbeLocalAsync(wait.Token);
                if (_session.Bridge.LocalPort.Value is not null)
                {
                    State.Value = new BridgeInstallState(BridgeInstallStep.Paired, LocationName: _session.CurrentLocation?.DisplayName);
                    return;
                }
                await Task.Delay(TimeSpan.FromSeconds(2), wait.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // Закрыли окно — тихо; вышло время — мост так и не запустился.
            if (Offer.Value != BridgeOfferReason.None)
                State.Value = new BridgeInstallState(BridgeInstallStep.Failed, Failure: BridgeInstallFailure.Runtime);
        }
        finally
        {
            _wait = null;
        }
    }
}
