/*
 * Keeps a location's waitlist document and the screen state built around it. WaitlistRepository
 * maps a location id to its waitlist.json path and reads or writes it through HallDocs.
 * WaitlistController holds the UI state in a StateCell and sends every edit through AddAsync or
 * EntryAsync into ChangeAsync, which fetches the stored document, applies a change function and
 * saves the whole file. RefreshAsync loads the list, possibly from a machine copy, and closes
 * active entries older than twelve hours. OpenAsync must set the location first; without a
 * LocationId every write reports ReadOnly.
 */
using Garvora.Auth;
using Garvora.Device;
using Garvora.Orders.Hall;
using Garvora.Pos.Data;
using Garvora.Sync;

namespace Garvora.Pos.Hall.Waitlist;

/// <summary>Лист ожидания точки в бакете данных: users/{owner}/locations/{loc}/waitlist.json.</summary>
public sealed class WaitlistRepository(IS3Storing storage, SessionManager sessions)
{
    private readonly HallDocs _docs = new(storage, sessions);

    private static string PathOf(string locationId) => $"locations/{locationId}/waitlist.json";

    /// <summary>
    /// Returns the document alone and is what ChangeAsync uses before each write; the lambda hands
    /// HallDocs a new empty WaitlistFile as the default value.
    /// </summary>
    public Task<WaitlistFile> FetchAsync(string locationId, CancellationToken ct) =>
        _docs.ReadAsync(PathOf(locationId), () => new WaitlistFile(), ct);

    /// <summary>Лист с отметкой, откуда он: из облака или (без связи) из машинной копии.</summary>
    public Task<CopyRead<WaitlistFile>> ReadAsync(string locationId, CancellationToken ct) =>
        _docs.ReadCopyAsync(PathOf(locationId), () => new WaitlistFile(), ct);

    /// <summary>
    /// Replaces the whole document, so callers build the complete next file from a fresh fetch
    /// first.
    /// </summary>
    public Task SaveAsync(string locationId, WaitlistFile file, CancellationToken ct) => _docs.WriteAsync(PathOf(locationId), file, ct);
}

/// <summary>
/// Save comes from ChangeAsync's catch, ReadOnly from a failed CanWrite check, NameRequired from
/// AddAsync.
/// </summary>
public enum WaitlistError
{
    None,
    Save,
    ReadOnly,
    NameRequired,
    /// <summary>Гость отмечен севшим, но стол уже занят бронью — пусть официант выберет другой.</summary>
    SeatPartial,
}

/// <summary>Сводка листа для кнопки на экране заказа: сколько гостей ждёт.</summary>
public sealed record WaitlistSummary(string LocationId, int Count);

/// <summary>Состояние листа ожидания: точка, документ, загрузка, ошибка, сообщение о посадке, идущие действия.</summary>
public sealed record WaitlistUiState
{
    public string? LocationId { get; init; }
    public WaitlistFile File { get; init; } = new();
    public bool Loading { get; init; }
    public bool LoadFailed { get; init; }
    /// <summary>
    /// Copied from read.CopiedAt; non-null means the list shown came from the machine copy.
    /// </summary>
    public long? CopyAtMs { get; init; }
    public WaitlistError? Error { get; init; }
    /// <summary>
    /// Set only together with SeatPartial, to name the table held by a reservation.
    /// </summary>
    public string? ErrorTable { get; init; }
    /// <summary>Стол последней посадки (для сообщения); null — сообщения нет.</summary>
    public string? SeatedTable { get; init; }
    public bool Adding { get; init; }
    /// <summary>
    /// Ids of entries with an edit in flight; EntryAsync refuses a second edit of the same id and
    /// always replaces the set instead of mutating it.
    /// </summary>
    public IReadOnlySet<string> BusyIds { get; init; } = new HashSet<string>();
}

/// <summary>
/// Лист ожидания: очередь гостей без брони. Добавить, пригласить, посадить за свободный стол (предложенный или
/// выбранный), отметить неявку, убрать и вернуть в очередь. Каждое изменение перечитывает документ и пишет его
/// целиком; без сети лист только читается. Гости, простоявшие в очереди больше полусуток, закрываются сами.
/// </summary>
public sealed class WaitlistController
{
    /// <summary>
    /// Twelve hours, 43,200,000 ms: an entry created at 08:00 UTC becomes stale after 20:00 UTC.
    /// </summary>
    private const long StaleMs = 12 * 3600_000L;
    /// <summary>Лист старше минуты перечитывается, когда его сводку показывают снова.</summary>
    private const long FreshMs = 60_000L;

    private readonly WaitlistRepository _repo;
    private readonly HallPanelController _hall;
    private readonly Func<string, CancellationToken, Task<IReadOnlyList<Reservation>>> _reservations;
    private readonly Func<bool> _online;
    /// <summary>
    /// Zero means not loaded; set on a successful refresh and reset when OpenAsync switches
    /// location, which is what Summary and NeedsRefresh test.
    /// </summary>
    private long _loadedAtMs;

    private WaitlistController(WaitlistRepository repo, HallPanelController hall,
        Func<string, CancellationToken, Task<IReadOnlyList<Reservation>>> reservations, Func<bool> online)
    {
        _repo = repo;
        _hall = hall;
        _reservations = reservations;
        _online = online;
    }

    public static WaitlistController ForHall(WaitlistRepository repo, HallPanelController hall,
        Func<string, CancellationToken, Task<IReadOnlyList<Reservation>>> reservations, Func<bool> online) =>
        new(repo, hall, reservations, online);

    public StateCell<WaitlistUiState> State { get; } = new(new WaitlistUiState());

    /// <summary>
    /// Needs all three: a connection, a chosen location and a last load that did not fail.
    /// </summary>
    public bool CanWrite => _online() && State.Value.LocationId is not null && !State.Value.LoadFailed;

    public bool Online => _online();

    /// <summary>Лист другой точки, не загружен или загружен больше минуты назад — и сейчас не грузится.</summary>
    public bool NeedsRefresh(string locationId) =>
        State.Value.LocationId != locationId
        || (!State.Value.Loading && Now() - _loadedAtMs > FreshMs);

    /// <summary>Сколько гостей ждёт в загруженной точке; null — лист не загружен.</summary>
    public WaitlistSummary? Summary() => State.Value.LocationId is { } loc && _loadedAtMs > 0
        ? new WaitlistSummary(loc, WaitlistLogic.Active(State.Value.File.Entries).Count)
        : null;

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public Task OpenAsync(string locationId, CancellationToken ct)
    {
        // Switching location drops the old file and load time so the previous location's list
        // never shows under the new one; reopening the same location keeps the current list
        // visible while it reloads.
        if (State.Value.LocationId != locationId)
        {
            _loadedAtMs = 0;
            State.Value = new WaitlistUiState { LocationId = locationId };
        }
        return RefreshAsync(ct);
    }

    public async Task RefreshAsync(CancellationToken ct)
    {
        if (State.Value.LocationId is not { } loc) return;
        State.Update(s => s with { Loading = true, LoadFailed = false });
        try
        {
            var read = await _repo.ReadAsync(loc, ct);
            // A read without a value throws its own error or an InvalidOperationException, which
            // the catch below turns into LoadFailed.
            var file = read.Value ?? throw read.Error ?? new InvalidOperationException("лист недоступен");
            var now = Now();
            // A missing or unparseable CreatedAt falls back to now, giving age zero, so such
            // entries never count as stale.
            var stale = file.Entries.Where(e => WaitlistStatus.IsActive(e.Status) && now - (WaitlistCodec.Ms(e.CreatedAt) ?? now) > StaleMs).ToList();
            // Auto-closing is saved only when online and the read did not come from a copy
            // (CopiedAt is null).
            if (stale.Count > 0 && _online() && read.CopiedAt is null)
            {
                file = Replace(file, stale.Select(e => e with { Status = "cancelled", ClosedBy = "auto", ClosedAt = WaitlistCodec.Iso(now) }));
                await _repo.SaveAsync(loc, file, ct);
            }
            // If the location changed during the awaits, the result is not shown.
            if (State.Value.LocationId != loc) return;
            _loadedAtMs = now;
            State.Update(s => s with { File = file, Loading = false, CopyAtMs = read.CopiedAt });
        }
        catch (Exception e) when (e is HttpRequestException or InvalidOperationException or System.Text.Json.JsonException
                                       or TaskCanceledException or IOException && !ct.IsCancellationRequested)
        {
            // The filter also requires the token not to be cancelled, so a cancelled refresh
            // rethrows instead of marking the load failed.
            State.Update(s => s with { Loading = false, LoadFailed = true });
        }
    }

    public void ClearError() => State.Update(s => s with { Error = null, ErrorTable = null });

    public void ClearSeated() => State.Update(s => s with { SeatedTable = null });

    /// <summary>Пустой черновик нового гостя (id и время — при добавлении).</summary>
    public WaitlistEntry NewDraft() => new();

    public async Task<bool> AddAsync(WaitlistEntry draft, CancellationToken ct)
    {
        // The name is checked before writability, so an empty name reports NameRequired even
        // offline.
        if (string.IsNullOrWhiteSpace(draft.Name))
        {
            State.Update(s => s with { Error = WaitlistError.NameRequired });
            return false;
        }
        if (!CanWrite || State.Value.LocationId is not { } loc)
        {
            State.Update(s => s with { Error = WaitlistError.ReadOnly });
            return false;
        }
        State.Update(s => s with { Adding = true, Error = null });
        var ok = await ChangeAsync(loc, file =>
        {
            var now = Now();
            // The first ten characters of the UTC ISO string are yyyy-MM-dd, and NextTicket gets
            // the UTC zone too, so ticket numbers restart at UTC midnight: with tickets 3 and 5
            // already issued today, the new entry gets 6.
            var today = WaitlistCodec.Iso(now)[..10];
            // Id, status and creation time are set only here; PartySize 0 becomes 1 and a negative
            // QuotedWaitMin becomes 0.
            var entry = draft with
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = draft.Name.Trim(),
                Phone = string.IsNullOrWhiteSpace(draft.Phone) ? null : draft.Phone.Trim(),
                Comment = string.IsNullOrWhiteSpace(draft.Comment) ? null : draft.Comment.Trim(),
                PartySize = Math.Max(1, draft.PartySize),
                QuotedWaitMin = Math.Max(0, draft.QuotedWaitMin),
                Status = "queued",
                TicketNo = WaitlistLogic.NextTicket(file.Entries, today, TimeZoneInfo.Utc),
                CreatedAt = WaitlistCodec.Iso(now),
            };
            return file with { Entries = [.. file.Entries, entry] };
        }, ct);
        // Cleared whatever the outcome.
        State.Update(s => s with { Adding = false });
        return ok;
    }

    /// <summary>
    /// Each change function returns null when the entry is not in the status it expects; EntryAsync
    /// then saves nothing and returns false. Inviting works only from queued.
    /// </summary>
    public Task<bool> InviteAsync(WaitlistEntry e, CancellationToken ct) =>
        EntryAsync(e, x => x.Status == "queued" ? x with { Status = "invited", InvitedAt = WaitlistCodec.Iso(Now()) } : null, ct);

    public Task<bool> NoShowAsync(WaitlistEntry e, CancellationToken ct) =>
        EntryAsync(e, x => x.Status == "invited" ? Close(x, "no_show") : null, ct);

    /// <summary>
    /// Removal applies to queued or invited entries.
    /// </summary>
    public Task<bool> RemoveAsync(WaitlistEntry e, CancellationToken ct) =>
        EntryAsync(e, x => WaitlistStatus.IsActive(x.Status) ? Close(x, "cancelled") : null, ct);

    /// <summary>
    /// Requeue resets CreatedAt to now, which moves the guest to the end of the Active ordering.
    /// </summary>
    public Task<bool> RequeueAsync(WaitlistEntry e, CancellationToken ct) =>
        EntryAsync(e, x => WaitlistLogic.CanRequeue(x) ? WaitlistLogic.Requeue(x, Now()) : null, ct);

    private static WaitlistEntry Close(WaitlistEntry x, string status) =>
        x with { Status = status, ClosedAt = WaitlistCodec.Iso(Now()), ClosedBy = "staff" };

    /// <summary>
    /// Сажает гостя: за выбранный стол или, если не выбран, за предложенный. Перед записью брони точки
    /// перечитываются: стол, который бронь держит прямо сейчас, не занимается (ошибка с его подписью).
    /// Ответ — стол посадки; null — посадить не удалось.
    /// </summary>
    public async Task<WaitlistFreeTable?> SeatAsync(WaitlistEntry e, WaitlistFreeTable? picked, CancellationToken ct)
    {
        if (!CanWrite || State.Value.LocationId is not { } loc)
        {
            State.Update(s => s with { Error = WaitlistError.ReadOnly });
            return null;
        }
        var now = Now();
        var hall = _hall.State.Value;
        IReadOnlyList<Reservation> fresh;
        // On HttpRequestException the hall panel's cached reservations are used instead; other
        // exceptions propagate.
        try { fresh = await _reservations(loc, ct); }
        catch (HttpRequestException) { fresh = hall.Reservations; }
        var table = picked;
        if (table is null)
        {
            // Floorplan and table codes come from the hall state only when it shows the same
            // location. Open orders are passed empty, so only tables held by a reservation or
            // marked dirty or cleaning are excluded.
            var free = WaitlistLogic.FreeTables(hall.LocationId == loc ? hall.Floorplan : null, [], fresh,
                hall.LocationId == loc ? hall.TableCodes : [], hall.TableStatusDoc, now);
            // Picks the smallest fitting table, preferring one without a reservation starting
            // within DefaultTurnMin: party 3, tables of 2, 4 and 6 with the 4 booked in 30 minutes
            // and a 90-minute turn gives the 6.
            table = WaitlistLogic.SuggestTable(free, e.PartySize, WaitlistLogic.SoonReserved(fresh, State.Value.File.Settings.DefaultTurnMin, now));
        }
        // No suggestion returns null without setting an error.
        if (table is null) return null;
        // A picked table is checked too: a live, not yet seated reservation whose span contains
        // now holds it, e.g. start 19:00 for 120 minutes with now at 20:30.
        if (fresh.Any(r => r.CodeId == table.CodeId && r.IsLive && r.Status != "seated"
                           && HallLogic.ParseIsoMillis(r.Start) is { } s && s <= now && now < s + r.DurationMinutes * 60_000L))
        {
            State.Update(s => s with { Error = WaitlistError.SeatPartial, ErrorTable = table.Label });
            return null;
        }
        var seated = table;
        // Only an active entry can be seated; seating stores the table and closes the entry.
        var ok = await EntryAsync(e, x => WaitlistStatus.IsActive(x.Status)
            ? x with { Status = "seated", CodeId = seated.CodeId, TableLabel = seated.Label, ClosedAt = WaitlistCodec.Iso(now), ClosedBy = "staff" }
            : null, ct);
        if (!ok) return null;
        State.Update(s => s with { SeatedTable = seated.Label });
        return seated;
    }

    /// <summary>Меняет одну запись (по свежему документу); null от изменения — запись уже в другом статусе.</summary>
    private async Task<bool> EntryAsync(WaitlistEntry e, Func<WaitlistEntry, WaitlistEntry?> change, CancellationToken ct)
    {
        if (!CanWrite || State.Value.LocationId is not { } loc)
        {
            State.Update(s => s with { Error = WaitlistError.ReadOnly });
            return false;
        }
        // A second action on an entry already in flight returns false without an error.
        if (State.Value.BusyIds.Contains(e.Id)) return false;
        State.Update(s => s with { BusyIds = new HashSet<string>(s.BusyIds) { e.Id }, Error = null });
        // The entry is looked up by id in the freshly fetched file, not taken from the argument,
        // so a status set elsewhere is respected; a missing id means no save.
        var ok = await ChangeAsync(loc, file =>
            file.Entries.FirstOrDefault(x => x.Id == e.Id) is { } current && change(current) is { } next
                ? Replace(file, [next])
                : null, ct);
        // The id is released whatever the outcome.
        State.Update(s => s with { BusyIds = s.BusyIds.Where(x => x != e.Id).ToHashSet() });
        return ok;
    }

    private static WaitlistFile Replace(WaitlistFile file, IEnumerable<WaitlistEntry> changed)
    {
        // Entries not in changed stay as they are; changed ids absent from the file are not added.
        var byId = changed.ToDictionary(x => x.Id);
        return file with { Entries = file.Entries.Select(x => byId.GetValueOrDefault(x.Id) ?? x).ToList() };
    }

    private async Task<bool> ChangeAsync(string loc, Func<WaitlistFile, WaitlistFile?> change, CancellationToken ct)
    {
        try
        {
            var file = await _repo.FetchAsync(loc, ct);
            if (change(file) is not { } next)
            {
                // Even without a change, the freshly fetched file is shown so the screen matches
                // the stored document.
                State.Update(s => s.LocationId == loc ? s with { File = file } : s);
                return false;
            }
            await _repo.SaveAsync(loc, next, ct);
            // State is updated only if the screen still shows this location.
            State.Update(s => s.LocationId == loc ? s with { File = next } : s);
            return true;
        }
        catch (Exception x) when (x is HttpRequestException or InvalidOperationException or System.Text.Json.JsonException)
        {
            // Only these exception types become a Save error; others, such as cancellation,
            // propagate.
            State.Update(s => s with { Error = WaitlistError.Save });
            return false;
        }
    }
}
