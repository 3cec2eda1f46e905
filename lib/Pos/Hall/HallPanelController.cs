using Garvora.Core.Models;
using Garvora.Device;
using Garvora.Orders.Hall;
using Garvora.Orders.State;
using Garvora.Pos.Data;
using Garvora.Pos.Hall.Timeline;

namespace Garvora.Pos.Hall;

/// <summary>Вкладки панели зала.</summary>
public enum HallTab
{
    Schema,
    Reservations,
    Calls,
}

/// <summary>Откуда панель зала берёт данные точки: столы, схему (с закреплёнными официантами и статусами столов) и брони.</summary>
public sealed record HallPanelData(TablesRepository Tables, FloorPlanRepository FloorPlans, ReservationsRepository Reservations);

/// <summary>
/// Состояние панели зала: точка, вкладка, схема, столы, брони, официанты столов и ручные статусы столов,
/// загрузка и её сбой, ошибка действия, идущие действия над бронями.
/// </summary>
public sealed record HallPanelUiState
{
    public string? LocationId { get; init; }
    public HallTab Tab { get; init; } = HallTab.Schema;
    public LocationFloorPlan? Floorplan { get; init; }
    public IReadOnlyList<TableCode> TableCodes { get; init; } = [];
    public IReadOnlyList<Reservation> Reservations { get; init; } = [];
    public TableWaitersFile TableWaiters { get; init; } = new();
    public TableStatusDoc TableStatusDoc { get; init; } = new();
    public bool Loading { get; init; }
    public bool LoadFailed { get; init; }
    /// <summary>Данные из копии на диске и когда она взята (мс Unix); null — свежие из облака.</summary>
    public long? CopyAtMs { get; init; }
    public string? Error { get; init; }
    public bool CreatingReservation { get; init; }
    public IReadOnlySet<string> BusyReservationIds { get; init; } = new HashSet<string>();

    /// <summary>Брони, которые ждут подтверждения и ещё не прошли.</summary>
    public int PendingReservationsCount => Reservations.Count(r => r.Status == "pending"
        && (HallLogic.EndMs(r) ?? long.MaxValue) > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
}

/// <summary>Какие действия доступны броне в её статусе.</summary>
public sealed record ReservationActions(bool CanConfirm, bool CanSeat, bool CanOpenTicket, bool CanComplete, bool CanNoShow, bool CanCancel);

public static class HallPanelLogic
{
    /// <summary>
    /// Ожидающая — подтвердить; подтверждённая — посадить; посаженная — открыть чек её стола и завершить; ожидающая
    /// и подтверждённая — неявка и отмена. Пока над бронью идёт действие, ничего нельзя.
    /// </summary>
    public static ReservationActions ReservationActions(Reservation r, bool busy) => busy
        ? new(false, false, false, false, false, false)
        : new(r.Status == "pending", r.Status == "confirmed", r.Status == "seated" && !string.IsNullOrEmpty(r.CodeId),
            r.Status == "seated", r.Status is "pending" or "confirmed", r.Status is "pending" or "confirmed");
}

/// <summary>
/// Панель зала: загружает схему, столы и брони точки, ведёт брони по статусам (подтвердить, посадить, завершить,
/// неявка, отмена), создаёт, правит и пересаживает их и снимает вызовы официанта через монитор заказов.
/// Заказы на столах берутся из монитора; своего потока заказов панель не открывает.
/// </summary>
public sealed class HallPanelController
{
    private readonly OrdersMonitorController _monitor;
    private readonly HallPanelData _data;
    private readonly Action<string> _log;
    private int _loadRev;

    private HallPanelController(OrdersMonitorController monitor, HallPanelData data, Action<string> log)
    {
        _monitor = monitor;
        _data = data;
        _log = log;
    }

    public static HallPanelController For(OrdersMonitorController monitor, HallPanelData data, Action<string> log) =>
        new(monitor, data, log);

    public StateCell<HallPanelUiState> State { get; } = new(new HallPanelUiState());

    /// <summary>Открывает панель на точке: другая точка сбрасывает данные прежней, затем всё грузится заново.</summary>
    public Task OpenAsync(string locationId, CancellationToken ct = default)
    {
        if (State.Value.LocationId != locationId)
            State.Value = new HallPanelUiState { LocationId = locationId, Tab = State.Value.Tab };
        return RefreshAsync(ct);
    }

    /// <summary>Перечитывает схему, столы, брони, официантов и статусы столов точки. Поздний ответ прежней загрузки не применяется.</summary>
    public async Task RefreshAsync(CancellationToken ct)
    {
        if (State.Value.LocationId is not { } loc) return;
        var rev = ++_loadRev;
        State.Update(s => s with { Loading = true, LoadFailed = false });
        try
        {
            var plan = _data.FloorPlans.FetchFloorPlanAsync(loc, ct);
            var tables = _data.Tables.FetchTableCodesAsync(loc, ct);
            var reservations = _data.Reservations.ReadReservationsAsync(loc, ct);
            var waiters = _data.FloorPlans.FetchWaitersAsync(loc, ct);
            var statuses = _data.FloorPlans.FetchTableStatusAsync(loc, ct);
            await Task.WhenAll(plan, tables, reservations, waiters, statuses);
            if (rev != _loadRev || State.Value.LocationId != loc) return;
            if (reservations.Result.Value is not { } list) throw reservations.Result.Error ?? new InvalidOperationException("брони недоступны");
            State.Update(s => s with
            {
                Floorplan = plan.Result,
                TableCodes = tables.Result,
                Reservations = list,
                TableWaiters = waiters.Result,
                TableStatusDoc = statuses.Result,
                Loading = false,
                CopyAtMs = reservations.Result.CopiedAt,
            });
        }
        catch (Exception e) when (e is HttpRequestException or InvalidOperationException or System.Text.Json.JsonException
                                       or TaskCanceledException or IOException && !ct.IsCancellationRequested)
        {
            _log("зал: загрузка не удалась: " + e.Message);
            if (rev == _loadRev) State.Update(s => s with { Loading = false, LoadFailed = true });
        }
    }

    public void SetTab(HallTab tab) => State.Update(s => s with { Tab = tab });

    public void ClearError() => State.Update(s => s with { Error = null });

    /// <summary>Бронь стоит на столе в то же время, что другая живая бронь.</summary>
    public bool Overlaps(Reservation r) =>
        r.IsLive && !string.IsNullOrEmpty(r.CodeId) && HallLogic.ParseIsoMillis(r.Start) is { } start
        && TimelineBooking.Conflicts(r.CodeId, start, r.DurationMinutes, State.Value.Reservations, r.Id);

    public async Task<Reservation?> CreateReservationAsync(NewReservationInput input, CancellationToken ct)
    {
        if (State.Value.LocationId is not { } loc || State.Value.CreatingReservation) return null;
        State.Update(s => s with { CreatingReservation = true, Error = null });
        try
        {
            var created = await _data.Reservations.CreateAsync(loc, input, ct);
            State.Update(s => s with { CreatingReservation = false, Reservations = [.. s.Reservations, created] });
            return created;
        }
        catch (Exception e) when (e is HttpRequestException or InvalidOperationException)
        {
            _log("зал: бронь не создана: " + e.Message);
            State.Update(s => s with { CreatingReservation = false });
            return null;
        }
    }

    /// <summary>Записывает изменённые поля брони.</summary>
    public Task<bool> EditReservationAsync(Reservation r, ReservationPatch patch, CancellationToken ct) =>
        ChangeAsync(r, x => x with
        {
            Start = patch.Start ?? x.Start,
            DurationMinutes = patch.DurationMinutes ?? x.DurationMinutes,
            PartySize = patch.PartySize ?? x.PartySize,
            Name = patch.Name ?? x.Name,
            Phone = patch.Phone ?? x.Phone,
            CodeId = patch.CodeId is null ? x.CodeId : patch.CodeId.Length == 0 ? null : patch.CodeId,
            TableLabel = patch.CodeId is null ? x.TableLabel : patch.TableLabel,
        }, ct);

    /// <summary>Ставит бронь на стол (null — на любой стол).</summary>
    public Task<bool> AssignReservationTableAsync(Reservation r, TableCode? code, CancellationToken ct) =>
        ChangeAsync(r, x => x with { CodeId = code?.Id, TableLabel = code?.Name }, ct);

    public Task<bool> ConfirmReservationAsync(Reservation r, CancellationToken ct) => StatusAsync(r, "confirmed", ct);
    public Task<bool> SeatReservationAsync(Reservation r, CancellationToken ct) => StatusAsync(r, "seated", ct);
    public Task<bool> CompleteReservationAsync(Reservation r, CancellationToken ct) => StatusAsync(r, "completed", ct);
    public Task<bool> NoShowReservationAsync(Reservation r, CancellationToken ct) => StatusAsync(r, "no-show", ct);
    public Task<bool> CancelReservationAsync(Reservation r, CancellationToken ct) => StatusAsync(r, "cancelled", ct);

    private Task<bool> StatusAsync(Reservation r, string status, CancellationToken ct) =>
        ChangeAsync(r, x => x with { Status = status }, ct);

    /// <summary>
    /// Одно действие над бронью за раз: пока оно идёт, бронь занята. Записывается бронь из состояния (свежая),
    /// с изменением; ответ облака заменяет её в списке. Сбой — ошибка панели.
    /// </summary>
    private async Task<bool> ChangeAsync(Reservation r, Func<Reservation, Reservation> change, CancellationToken ct)
    {
        if (State.Value.BusyReservationIds.Contains(r.Id)) return false;
        var current = State.Value.Reservations.FirstOrDefault(x => x.Id == r.Id) ?? r;
        State.Update(s => s with { BusyReservationIds = new HashSet<string>(s.BusyReservationIds) { r.Id }, Error = null });
        try
        {
            var saved = await _data.Reservations.UpdateAsync(change(current), ct);
            State.Update(s => s with
            {
                Reservations = s.Reservations.Select(x => x.Id == saved.Id ? saved : x).ToList(),
                BusyReservationIds = Without(s.BusyReservationIds, r.Id),
            });
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or InvalidOperationException or KeyNotFoundException)
        {
            _log("зал: бронь не изменена: " + e.Message);
            State.Update(s => s with { BusyReservationIds = Without(s.BusyReservationIds, r.Id), Error = e.Message });
            return false;
        }
    }

    private static HashSet<string> Without(IReadOnlySet<string> set, string id) => set.Where(x => x != id).ToHashSet();

    /// <summary>Снимает вызов официанта со стола заказа.</summary>
    public Task DismissCallAsync(OrderSummary order) => _monitor.DismissWaiterCallAsync(order);
}
