using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Pos.Device;
using Garvora.Pos.Hotel;

namespace Garvora.Pos.App.Session;

/// <summary>
/// Гостиница точки на кассе (одна на сеанс): счета гостей, номера и занятые номера из облака (<see cref="HotelClient"/>),
/// холды бара через терминал моста с журналом незаконченных холдов в папке данных кассы, расчёты по счёту.
/// Changed — данные изменились (с любого потока).
/// </summary>
public sealed class PosHotelModel
{
    static readonly ConditionalWeakTable<PosSession, PosHotelModel> Models = new();

    readonly PosSession _session;
    readonly HotelClient _client;
    readonly object _gate = new();
    readonly Dictionary<string, IReadOnlyList<PosFolio>> _folios = new(StringComparer.Ordinal);
    readonly Dictionary<string, string> _rooms = new(StringComparer.Ordinal);
    // Начисления, ждущие подтверждения: счёт, заказ, время попытки, кому сказать.
    readonly List<(string Location, string FolioId, string OrderId, string AttemptAt, Action<string> Say)> _watched = [];

    PosHotelModel(PosSession session)
    {
        _session = session;
        _client = new HotelClient(session.StaffApi.PostAsync);
        Bridge = new PosHoldBridge(session.Bridge);
        Journal = new PendingHoldJournal(Path.Combine(session.DataRoot, "pending-holds.json"));
    }

    public static PosHotelModel For(PosSession session) => Models.GetValue(session, s => new PosHotelModel(s));

    public event Action? Changed;

    /// <summary>Терминал моста для холдов.</summary>
    public PosHoldBridge? Bridge { get; }

    /// <summary>Журнал незаконченных холдов этой кассы.</summary>
    public PendingHoldJournal Journal { get; }

    /// <summary>Занятые номера по последнему чтению; null — ещё не прочитаны.</summary>
    public IReadOnlyCollection<string>? Occupants { get; private set; }

    public IReadOnlyList<PosFolio> FoliosAt(string locationId)
    {
        lock (_gate) return _folios.GetValueOrDefault(locationId) ?? [];
    }

    /// <summary>Счёт, на который записан заказ.</summary>
    public PosFolio? FolioOfOrder(string locationId, string orderId) =>
        FoliosAt(locationId).FirstOrDefault(f => f.Charges.Any(c => c.OrderId == orderId));

    public string RoomName(string roomId)
    {
        lock (_gate) return _rooms.GetValueOrDefault(roomId) ?? roomId;
    }

    /// <summary>Перечитывает счета точки (и номера гостиницы); подтверждённые начисления сообщаются.</summary>
    public async Task RefreshAsync(string locationId, bool hotel, CancellationToken ct)
    {
        var folios = await _client.FoliosAsync(locationId, ct);
        // Названия номеров нужны и не гостинице, когда её счета записаны на номера (начисление на номер из ресторана).
        if (hotel || folios.Any(f => !string.IsNullOrEmpty(f.RoomId))) await OccupantsAsync(locationId, ct);
        lock (_gate) _folios[locationId] = folios;
        ReportConfirmed(locationId, folios);
        Changed?.Invoke();
    }

    /// <summary>Свежие занятые номера точки; null — не прочитались.</summary>
    public async Task<IReadOnlyCollection<string>?> OccupantsAsync(string locationId, CancellationToken ct)
    {
        try
        {
            var (names, occupied) = await _client.RoomsAsync(locationId, ct);
            lock (_gate)
                foreach (var (id, name) in names) _rooms[id] = name;
            return Occupants = occupied;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _session.Log.Warn("hotel", "номера точки", ex);
            return Occupants = null;
        }
    }

    /// <summary>Записывает холд в счёт в облаке; счёт в списке заменяется ответом.</summary>
    public async Task<HoldSaveResult> SaveHoldAsync(LocationInfo loc, string folioId, FolioHold hold, string? by, CancellationToken ct)
    {
        try
        {
            Replace(loc.Id, await _client.SaveHoldAsync(loc.Id, folioId, hold, by, ct));
            return new HoldSaveResult(true, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _session.Log.Warn("hotel", "холд не записан в счёт", ex);
            return new HoldSaveResult(false, ex.Message);
        }
    }

    /// <summary>Расчёт прошёл: его оплаты (и закрытие счёта, если это не оплата проживания) — в облако и в список.</summary>
    public void ApplySettle(string locationId, PosFolio folio, string op, IReadOnlyList<JsonObject> payments, string at)
    {
        var close = op.Contains(":settle:", StringComparison.Ordinal);
        Replace(locationId, folio with
        {
            Payments = [.. folio.Payments, .. payments.Select(p => new FolioPayment((double?)p["amount"] ?? 0, (string?)p["method"] ?? "", op, at))],
            Closed = folio.Closed || close,
        });
        _ = Task.Run(async () =>
        {
            try { Replace(locationId, await _client.SettleAsync(locationId, folio.Id, op, payments, close, _session.Life)); }
            catch (Exception ex) when (ex is not OperationCanceledException) { _session.Log.Warn("hotel", "расчёт по счёту не записан в облако", ex); }
        });
    }

    /// <summary>Следит, когда начисление заказа появится в счёте, и говорит об этом кассиру.</summary>
    public void WatchCharge(string locationId, string folioId, string orderId, string attemptAt, Action<string> say)
    {
        lock (_gate) _watched.Add((locationId, folioId, orderId, attemptAt, say));
        _ = RefreshAsync(locationId, true, _session.Life);
    }

    void Replace(string locationId, PosFolio folio)
    {
        lock (_gate)
            _folios[locationId] = [.. FoliosAt(locationId).Where(f => f.Id != folio.Id), folio];
        Changed?.Invoke();
    }

    void ReportConfirmed(string locationId, IReadOnlyList<PosFolio> folios)
    {
        List<(string, string, string, string, Action<string>)> done;
        lock (_gate)
        {
            done = _watched.Where(w => w.Location == locationId && folios.Any(f => f.Id == w.FolioId
                && f.Charges.Any(c => c.OrderId == w.OrderId && DateTimeOffset.TryParse(c.At, CultureInfo.InvariantCulture, out var at)
                    && at >= DateTimeOffset.Parse(w.AttemptAt, CultureInfo.InvariantCulture)))).ToList();
            _watched.RemoveAll(done.Contains);
        }
        var text = RoomChargeTexts.ForLocale(_session.Locale);
        foreach (var (_, folioId, _, _, say) in done)
            say(text.Confirmed.Replace("{folio}", folios.First(f => f.Id == folioId).Label, StringComparison.Ordinal));
    }
}
