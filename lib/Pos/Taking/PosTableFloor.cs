using System.Globalization;
using Garvora.Core.Models;
using Garvora.Orders.Hall;

namespace Garvora.Pos.Taking;

/// <summary>Вид выбора стола: список кодов или схема залов.</summary>
public enum PosTablePickView
{
    List,
    Plan,
}

public enum PosTablePickKind
{
    /// <summary>Стол становится столом чека.</summary>
    Table,
    /// <summary>У стола открытый заказ: открыть его.</summary>
    Busy,
}

/// <summary>Выбор в листе столов: стол для чека или открытый заказ стола.</summary>
public sealed record PosTablePick(PosTablePickKind Kind, TableCode Table, OrderSummary? Busy = null);

/// <summary>Место схемы с его столом, открытыми заказами стола, видом и значком заказа.</summary>
public sealed record PosTableFloorSpot(string ElementId, TableCode Table, IReadOnlyList<OrderSummary> Orders,
    TableFloorView View, string? Badge, bool Selected)
{
    /// <summary>Последний открытый заказ стола; null — стол свободен.</summary>
    public OrderSummary? Busy => Orders.Count > 0 ? Orders[^1] : null;
}

/// <summary>Зал схемы выбора стола: места по id элемента; пустой — в зале нет привязанных мест.</summary>
public sealed record PosTableFloorHall(HallPlan Hall, IReadOnlyDictionary<string, PosTableFloorSpot> Spots)
{
    public bool Empty => Spots.Count == 0;
}

/// <summary>Всё для листа выбора стола: залы со статусами мест и столы, которых нет на схеме.</summary>
public sealed record PosTableFloorModel(IReadOnlyList<PosTableFloorHall> Halls, IReadOnlyList<TableCode> Unplaced, int StartHall)
{
    public bool HasScheme => Halls.Count > 0;
    public PosTablePickView DefaultView => HasScheme ? PosTablePickView.Plan : PosTablePickView.List;

    public PosTableFloorSpot? SpotOf(string elementId) =>
        Halls.Select(h => h.Spots.GetValueOrDefault(elementId)).FirstOrDefault(s => s != null);
}

/// <summary>Подписи листа выбора стола.</summary>
public sealed record PosTableFloorTexts(string Scheme, string List, string EmptyHall, string NotOnScheme,
    string OrdersOfTable, string Back)
{
    public static PosTableFloorTexts For(string? locale) => locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true
        ? new("Floor plan", "List", "No tables are placed in this hall yet.", "Not on the plan", "Orders at table {0}", "Back")
        : new("Схема", "Список", "В этом зале ещё нет столов на схеме.", "Нет на схеме", "Заказы стола {0}", "Назад");
}

/// <summary>Подписи кнопок столов: имя и, у занятого, номер и сумма заказа.</summary>
public static class PosTableChips
{
    /// <summary>Открытый заказ стола среди счетов (последний); null — стол свободен.</summary>
    public static OrderSummary? BusyBill(IReadOnlyList<OrderSummary> bills, TableCode table) =>
        bills.LastOrDefault(b => string.Equals(b.QrCode, table.Id, StringComparison.OrdinalIgnoreCase)
                                 && HallLogic.IsOpenOrderStatus(b.Status));

    public static string Label(TableCode table, OrderSummary? bill, Func<double, string> price) =>
        bill is null ? table.Name : $"{table.Name} · {PosTableFloor.OrderLabel(bill.OrderNumber, bill.OrderId)} · {price(bill.TotalAmount)}";
}

/// <summary>
/// Схема выбора стола: статус каждого места по открытым заказам и броням и что значит касание места.
/// </summary>
public static class PosTableFloor
{
    /// <summary>
    /// Строит модель: в каждом зале места с кодом стола. Открытые заказы кода — место занято (счёт выставлен —
    /// «счёт»); иначе бронь, которая уже идёт, — «забронирован», бронь, которая начнётся в пределах
    /// <see cref="HallLogic.ReserveAheadMs"/>, — «скоро бронь»; иначе свободно. Гость зовёт официанта — значок.
    /// Столы, которых нет на схеме, идут отдельным списком. Стартовый зал — тот, где выбранный стол.
    /// </summary>
    public static PosTableFloorModel Build(LocationFloorPlan? floorplan, IReadOnlyList<TableCode> tables,
        IReadOnlyList<OrderSummary> openBills, IReadOnlyList<Reservation> reservations, long now,
        string? selectedTableId, string? holdTableId)
    {
        var halls = new List<PosTableFloorHall>();
        var placed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var start = 0;
        foreach (var hall in floorplan?.Halls ?? [])
        {
            var spots = new Dictionary<string, PosTableFloorSpot>();
            foreach (var el in hall.Elements.Where(e => e.IsBoundPlace))
            {
                var code = el.CodeId!;
                var table = tables.FirstOrDefault(t => string.Equals(t.Id, code, StringComparison.OrdinalIgnoreCase))
                            ?? new TableCode(code, el.Label ?? code, "", false, "percentage", 0) { Seats = el.Seats };
                placed.Add(table.Id);
                var orders = openBills.Where(o => string.Equals(o.QrCode, code, StringComparison.OrdinalIgnoreCase)
                                                  && HallLogic.IsOpenOrderStatus(o.Status)).ToList();
                var selected = string.Equals(selectedTableId, code, StringComparison.OrdinalIgnoreCase);
                if (selected) start = halls.Count;
                spots[el.Id] = new PosTableFloorSpot(el.Id, table, orders,
                    ViewOf(code, orders, reservations, now), BadgeOf(orders), selected);
            }
            // Зал без привязанных мест всё равно показывается: на нём пишут, что столов нет.
            halls.Add(new PosTableFloorHall(hall, spots));
        }
        if (halls.All(h => h.Empty)) halls.Clear();
        var unplaced = tables.Where(t => !placed.Contains(t.Id)).ToList();
        return new PosTableFloorModel(halls, unplaced, halls.Count == 0 ? 0 : start);
    }

    private static TableFloorView ViewOf(string code, IReadOnlyList<OrderSummary> orders,
        IReadOnlyList<Reservation> reservations, long now)
    {
        var badges = new List<TableFloorBadge>();
        if (orders.Any(o => o.WaiterCallActive)) badges.Add(TableFloorBadge.CallWaiter);
        if (orders.Count > 0)
            return new TableFloorView(orders.All(o => o.Status == "billed") ? TableFloorStatus.Bill : TableFloorStatus.Busy, badges);
        var holding = reservations
            .Where(r => string.Equals(r.CodeId, code, StringComparison.OrdinalIgnoreCase) && HallLogic.Holds(r, now))
            .Select(r => HallLogic.ParseIsoMillis(r.Start)!.Value)
            .ToList();
        if (holding.Count == 0) return new TableFloorView(TableFloorStatus.Free, badges);
        return new TableFloorView(holding.Min() <= now ? TableFloorStatus.Reserved : TableFloorStatus.ReservationSoon, badges);
    }

    private static string? BadgeOf(IReadOnlyList<OrderSummary> orders) => orders.Count switch
    {
        0 => null,
        1 => OrderLabel(orders[0].OrderNumber, orders[0].OrderId),
        _ => $"{OrderLabel(orders[^1].OrderNumber, orders[^1].OrderId)} +{orders.Count - 1}",
    };

    /// <summary>"#12"; у заказа без номера — начало его id.</summary>
    public static string OrderLabel(int orderNumber, string orderId) =>
        "#" + (orderNumber > 0 ? orderNumber.ToString(CultureInfo.InvariantCulture) : orderId[..Math.Min(6, orderId.Length)]);

    /// <summary>
    /// Касание стола: у занятого стола при пустом чеке, к которому ничего не дописывается, открывается его
    /// заказ; иначе стол становится столом чека.
    /// </summary>
    public static PosTablePick Tap(TableCode table, OrderSummary? bill, int ticketLines, bool appending) =>
        bill is not null && ticketLines == 0 && !appending
            ? new PosTablePick(PosTablePickKind.Busy, table, bill)
            : new PosTablePick(PosTablePickKind.Table, table);

    /// <summary>Касание места схемы; null — такого места нет.</summary>
    public static PosTablePick? TapElement(PosTableFloorModel model, string elementId, int ticketLines, bool appending) =>
        model.SpotOf(elementId) is { } spot ? Tap(spot.Table, spot.Busy, ticketLines, appending) : null;

    /// <summary>Касание плашки заказов: один заказ открывается сразу; при нескольких — null (выбирают из списка).</summary>
    public static PosTablePick? TapOrders(PosTableFloorSpot spot) =>
        spot.Orders.Count == 1 ? PickOrder(spot, spot.Orders[0]) : null;

    public static PosTablePick PickOrder(PosTableFloorSpot spot, OrderSummary order) =>
        new(PosTablePickKind.Busy, spot.Table, order);
}
