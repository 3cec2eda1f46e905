namespace Garvora.Pos.Scale;

/// <summary>
/// Состояние окна взвешивания между опросами весов: последнее чтение и его время, весы в списке
/// моста, автоподтверждение. Время — миллисекунды монотонных часов.
/// </summary>
public sealed class PosWeighSession
{
    /// <summary>Чтение старше этого — уже не показание.</summary>
    public const int FreshMs = 2000;
    /// <summary>Столько стабильный вес должен продержаться до автоподтверждения.</summary>
    public const int AutoHoldMs = 1500;

    private ScaleRead? _last;
    private long _lastAt;
    private ScaleRosterState? _roster;
    private long? _stableSince;
    private int _stableGrams;
    private bool _autoFired;

    /// <summary>Подтверждать стабильный вес самому.</summary>
    public bool Auto { get; set; }

    /// <summary>Кассир трогал ручной ввод — автоподтверждение больше не срабатывает.</summary>
    public bool ManualTouched { get; set; }

    public void OnRead(ScaleRead read, long now)
    {
        _last = read;
        _lastAt = now;
        if (read is ScaleRead.Weight { Stable: true, Grams: > 0 } w)
        {
            // Новый стабильный вес начинает выдержку заново.
            if (_stableSince is null || w.Grams != _stableGrams)
                _stableSince = now;
            _stableGrams = w.Grams;
        }
        else
            _stableSince = null;
    }

    public void OnRoster(ScaleRosterState? state)
    {
        // Непрочитанный список ничего не меняет.
        if (state is not null)
            _roster = state;
    }

    private ScaleRead.Weight? Fresh(long now) => now - _lastAt <= FreshMs ? _last as ScaleRead.Weight : null;

    public ScaleLink Link(long now) => _last switch
    {
        null => ScaleLink.Waiting,
        ScaleRead.Weight when now - _lastAt <= FreshMs && _roster is not (ScaleRosterState.Missing or ScaleRosterState.Failed) => ScaleLink.Ok,
        _ => ScaleLink.NoBridge,
    };

    public int Grams(long now) => Fresh(now)?.Grams ?? 0;

    public bool Stable(long now) => Link(now) == ScaleLink.Ok && Fresh(now) is { Stable: true, Grams: > 0 };

    public bool CanConfirm(long now) => Stable(now);

    public double? ConfirmKg(long now) => CanConfirm(now) ? Grams(now) / 1000d : null;

    /// <summary>Автоподтверждение взведено: включено, ручной ввод не трогали, вес стабилен.</summary>
    public bool AutoArmed(long now) => Auto && !ManualTouched && !_autoFired && Stable(now);

    /// <summary>Вес для автоподтверждения, когда стабильный вес продержался <see cref="AutoHoldMs"/>; один раз.</summary>
    public double? AutoDue(long now)
    {
        if (!AutoArmed(now) || _stableSince is not { } since || now - since < AutoHoldMs)
            return null;
        _autoFired = true;
        return Grams(now) / 1000d;
    }

    /// <summary>Пауза до следующего опроса: часто, пока весы отвечают, реже без моста.</summary>
    public int NextPollMs() => _last is ScaleRead.Weight ? 250 : 1500;
}
