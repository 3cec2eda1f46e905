namespace Garvora.Pos.App.Session;

/// <summary>
/// Автоблокировка: касса без дела дольше правила (<see cref="PosPrefs.WorkChoice"/>, минуты; 0 — не запирать)
/// запирается PIN-панелью. Пока идёт оплата (<c>busy</c>), бездействие не копится.
/// </summary>
public sealed class PosIdleLockWatch
{
    private readonly PosPrefs _prefs;
    private readonly PosOperatorModel _operator;
    private readonly Func<bool> _busy;
    private readonly Func<DateTimeOffset> _clock;
    private DateTimeOffset _last;

    public PosIdleLockWatch(PosPrefs prefs, PosOperatorModel op, Func<bool> busy, Func<DateTimeOffset>? clock)
    {
        _prefs = prefs;
        _operator = op;
        _busy = busy;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _last = _clock();
    }

    public void NoteActivity() => _last = _clock();

    /// <summary>true — касса только что заперта.</summary>
    public bool Tick()
    {
        var minutes = _prefs.WorkChoice.AutoLockMinutes.Value;
        if (minutes <= 0 || _operator.IsLocked)
        {
            return false;
        }
        if (_busy())
        {
            NoteActivity();
            return false;
        }
        if (_clock() - _last < TimeSpan.FromMinutes(minutes))
        {
            return false;
        }
        _operator.Lock(null);
        return true;
    }
}
