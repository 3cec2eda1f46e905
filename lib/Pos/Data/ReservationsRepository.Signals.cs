/*
 * Adds an optional sync-signal sink to the reservations repository; this constructor stores it,
 * and each reservation write then raises it.
 */
using Garvora.Auth;
using Garvora.Sync;

namespace Garvora.Pos.Data;

public sealed partial class ReservationsRepository
{
    private readonly SyncSignals? _signals;

    /// <summary>Каждая запись брони сообщается <paramref name="signals"/>.</summary>
    public ReservationsRepository(IS3Storing storage, SessionManager sessions, SyncSignals signals)
        : this(storage, sessions)
    {
        _signals = signals;
    }
}
