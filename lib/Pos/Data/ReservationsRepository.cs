/*
 * Keeps a location's reservations as one JSON document, read and written through HallDocs. Reads
 * return either the list alone or the list tagged with its source and copy time. Creating and
 * updating both go through ChangeAsync. Under a one-slot semaphore it re-reads the current list,
 * applies a change function and writes the whole document back. When signals were supplied, it
 * then raises a sync signal for the document's path.
 */
using Garvora.Auth;
using Garvora.Orders.Hall;
using Garvora.Pos.Hall;
using Garvora.Sync;

namespace Garvora.Pos.Data;

/// <summary>
/// Брони точки: users/{owner}/locations/{loc}/reservations.json. Новая бронь получает id и время создания;
/// изменение переписывает документ с заменённой бронью.
/// </summary>
public sealed partial class ReservationsRepository(IS3Storing storage, SessionManager sessions)
{
    private readonly HallDocs _docs = new(storage, sessions);
    /// <summary>
    /// Lets only one read-modify-write cycle run at a time in this instance, so two concurrent
    /// changes here do not each write a list that lacks the other's change.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private sealed record ReservationsFile(IReadOnlyList<Reservation>? Reservations);

    private static string PathOf(string locationId) => $"locations/{locationId}/reservations.json";

    public async Task<IReadOnlyList<Reservation>> FetchReservationsAsync(string locationId, CancellationToken ct) =>
        (await _docs.ReadAsync(PathOf(locationId), () => new ReservationsFile([]), ct)).Reservations ?? [];

    /// <summary>Брони с отметкой, откуда они: из облака или (без связи) из машинной копии и когда она взята.</summary>
    public async Task<CopyRead<IReadOnlyList<Reservation>>> ReadReservationsAsync(string locationId, CancellationToken ct)
    {
        var read = await _docs.ReadCopyAsync(PathOf(locationId), () => new ReservationsFile([]), ct);
        // A document without a Reservations array gives an empty list, while a null Value stays
        // null, so callers can tell no data from no reservations.
        return new CopyRead<IReadOnlyList<Reservation>>(read.Value?.Reservations ?? (read.Value is null ? null : []),
            read.State, read.Error, read.CopiedAt);
    }

    public async Task<Reservation> CreateAsync(string locationId, NewReservationInput input, CancellationToken ct)
    {
        // Round-trip ISO 8601 UTC string; the creation and update times start out equal.
        var now = DateTimeOffset.UtcNow.ToString("O");
        var created = new Reservation
        {
            Id = Guid.NewGuid().ToString("N"),
            LocationId = locationId,
            Start = input.Start,
            DurationMinutes = input.DurationMinutes,
            PartySize = input.PartySize,
            Name = input.Name,
            Phone = input.Phone,
            Comment = input.Comment,
            CodeId = input.CodeId,
            TableLabel = input.CodeName,
            Status = "pending",
            Source = "admin",
            CreatedAt = now,
            UpdatedAt = now,
        };
        await ChangeAsync(locationId, list => [.. list, created], ct);
        return created;
    }

    /// <summary>Заменяет бронь с тем же id (время изменения ставится здесь); ответ — записанная бронь.</summary>
    public async Task<Reservation> UpdateAsync(Reservation changed, CancellationToken ct)
    {
        var saved = changed with { UpdatedAt = DateTimeOffset.UtcNow.ToString("O") };
        // When no reservation has the id, the change function throws KeyNotFoundException inside
        // ChangeAsync before the write, so the document is left as it was and the gate is still
        // released.
        await ChangeAsync(changed.LocationId, list =>
            list.Any(r => r.Id == saved.Id)
                ? list.Select(r => r.Id == saved.Id ? saved : r).ToList()
                : throw new KeyNotFoundException(saved.Id), ct);
        return saved;
    }

    private async Task ChangeAsync(string locationId, Func<IReadOnlyList<Reservation>, IReadOnlyList<Reservation>> change, CancellationToken ct)
    {
        // The wait comes before the try, so a cancelled wait never reaches the release.
        await _gate.WaitAsync(ct);
        try
        {
            var list = await FetchReservationsAsync(locationId, ct);
            await _docs.WriteAsync(PathOf(locationId), new ReservationsFile(change(list)), ct);
            // The signal goes out only after the write has completed.
            _signals?.Raise(sessions.Brand.DataBucket, PathOf(locationId));
        }
        finally
        {
            _gate.Release();
        }
    }
}
