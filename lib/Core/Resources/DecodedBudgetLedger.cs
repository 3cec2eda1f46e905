namespace Garvora.Core.Resources;

/// <summary>Заявка на байты раскодированной картинки, пока она раскодируется.</summary>
public sealed class DecodeReservation
{
    internal DecodeReservation(long bytes, bool overflow)
    {
        Bytes = bytes;
        Overflow = overflow;
    }

    public long Bytes { get; }

    /// <summary>Выдана сверх бюджета (обязательная картинка).</summary>
    public bool Overflow { get; }

    internal bool Settled { get; set; }
}

/// <summary>Сколько бюджета раскодированных картинок занято.</summary>
public sealed record DecodedBudgetUsage(long BudgetBytes, long ResidentBytes, long PinnedBytes, long InflightBytes);

/// <summary>
/// Учёт байтов раскодированных картинок под бюджетом: заявка до раскодирования, запись по итогу,
/// закрепление на экране и порядок вытеснения (давно не тронутые, не на экране — первыми).
/// </summary>
public sealed class DecodedBudgetLedger(long budgetBytes)
{
    private sealed class Entry(long bytes)
    {
        public long Bytes { get; set; } = bytes;
        public int Pins { get; set; }
        public long Touched { get; set; }
    }

    private readonly Lock _lock = new();
    private readonly Dictionary<string, Entry> _entries = new();
    private long _budget = budgetBytes;
    private long _resident;
    private long _inflight;
    private long _clock;

    public long BudgetBytes
    {
        get { using (_lock.EnterScope()) return _budget; }
    }

    public long InflightBytes
    {
        get { using (_lock.EnterScope()) return _inflight; }
    }

    public long PinnedBytes
    {
        get { using (_lock.EnterScope()) return _entries.Values.Where(e => e.Pins > 0).Sum(e => e.Bytes); }
    }

    public void SetBudget(long bytes)
    {
        using (_lock.EnterScope())
        {
            _budget = Math.Max(0, bytes);
        }
    }

    public DecodedBudgetUsage Usage()
    {
        using (_lock.EnterScope())
        {
            return new DecodedBudgetUsage(_budget, _resident, _entries.Values.Where(e => e.Pins > 0).Sum(e => e.Bytes), _inflight);
        }
    }

    /// <summary>Заявка на <paramref name="bytes"/>: null, если не помещается в бюджет и
    /// <paramref name="allowOverflow"/> не дано.</summary>
    public DecodeReservation? TryReserve(long bytes, bool allowOverflow)
    {
        bytes = Math.Max(0, bytes);
        using (_lock.EnterScope())
        {
            var fits = _resident + _inflight + bytes <= _budget;
            if (!fits && !allowOverflow)
            {
                return null;
            }

            _inflight += bytes;
            return new DecodeReservation(bytes, !fits);
        }
    }

    /// <summary>Возвращает заявку; повторный возврат ничего не делает.</summary>
    public void Cancel(DecodeReservation reservation)
    {
        using (_lock.EnterScope())
        {
            Settle(reservation);
        }
    }

    /// <summary>
    /// Записывает картинку под <paramref name="key"/> с её настоящим размером. False — заявка уже
    /// закрыта, ключ занят без <paramref name="replace"/>, или картинка вышла больше заявки,
    /// выданной в пределах бюджета, и больше в него не помещается.
    /// </summary>
    public bool Commit(DecodeReservation reservation, string key, long measuredBytes, bool replace)
    {
        using (_lock.EnterScope())
        {
            if (reservation.Settled)
            {
                return false;
            }

            Settle(reservation);
            _entries.TryGetValue(key, out var existing);
            if (existing is not null && !replace)
            {
                return false;
            }

            var already = existing?.Bytes ?? 0;
            if (!reservation.Overflow && measuredBytes > reservation.Bytes && _resident - already + _inflight + measuredBytes > _budget)
            {
                return false;
            }

            _resident += measuredBytes - already;
            if (existing is null)
            {
                _entries[key] = existing = new Entry(measuredBytes);
            }

            existing.Bytes = measuredBytes;
            existing.Touched = ++_clock;
            return true;
        }
    }

    public void Touch(string key)
    {
        using (_lock.EnterScope())
        {
            if (_entries.TryGetValue(key, out var e))
            {
                e.Touched = ++_clock;
            }
        }
    }

    /// <summary>Картинка на экране: не вытесняется, пока не снята столько же раз.</summary>
    public void Pin(string key)
    {
        using (_lock.EnterScope())
        {
            if (_entries.TryGetValue(key, out var e))
            {
                e.Pins++;
                e.Touched = ++_clock;
            }
        }
    }

    public void Unpin(string key)
    {
        using (_lock.EnterScope())
        {
            if (_entries.TryGetValue(key, out var e) && e.Pins > 0)
            {
                e.Pins--;
            }
        }
    }

    public void Remove(string key)
    {
        using (_lock.EnterScope())
        {
            if (_entries.Remove(key, out var e))
            {
                _resident -= e.Bytes;
            }
        }
    }

    /// <summary>Ключи, которые можно вытеснить, давно не тронутые первыми; закреплённые — никогда.
    /// В учёте лежат только записанные картинки, так что <paramref name="settledOnly"/> их и даёт.</summary>
    public IReadOnlyList<string> EvictionCandidates(bool settledOnly)
    {
        using (_lock.EnterScope())
        {
            return _entries.Where(kv => kv.Value.Pins == 0).OrderBy(kv => kv.Value.Touched).Select(kv => kv.Key).ToList();
        }
    }

    private void Settle(DecodeReservation reservation)
    {
        if (!reservation.Settled)
        {
            reservation.Settled = true;
            _inflight -= reservation.Bytes;
        }
    }
}
