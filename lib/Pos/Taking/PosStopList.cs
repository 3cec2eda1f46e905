using Garvora.Orders.Hall;

namespace Garvora.Pos.Taking;

/// <summary>Строка стоп-листа: товар и его категория.</summary>
public sealed record PosStopRow(CdnMenuItem Item, string CategoryName);

/// <summary>Стоп-лист экрана: строки меню, разделённые на остановленные и в продаже, с поиском по названию.</summary>
public static class PosStopList
{
    /// <summary>Каждый товар меню один раз, в порядке меню.</summary>
    public static IReadOnlyList<PosStopRow> Rows(IReadOnlyList<CdnCategory> menu) =>
        menu.SelectMany(c => c.Items.Select(i => new PosStopRow(i, c.Name))).DistinctBy(r => r.Item.Id).ToList();

    public static (IReadOnlyList<PosStopRow> Stopped, IReadOnlyList<PosStopRow> Waiting) Split(IReadOnlyList<PosStopRow> rows, string query)
    {
        var q = query.Trim();
        var hit = rows.Where(r => q.Length == 0 || r.Item.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();
        return (hit.Where(r => r.Item.Stoplist).ToList(), hit.Where(r => !r.Item.Stoplist).ToList());
    }
}

/// <summary>Состояние листа стопов: какой товар сейчас пишется и последняя ошибка.</summary>
public sealed record PosStopListUi(string? BusyItemId, string? Error)
{
    public PosStopListUi() : this(null, null) { }

    public PosStopListUi Opened() => new();

    public PosStopListUi Closed() => new();

    public PosStopListUi Started(string itemId) => this with { BusyItemId = itemId, Error = null };

    /// <summary>Запись кончилась: ошибка остаётся в листе и показывается вспышкой.</summary>
    public (PosStopListUi Model, string? Flash) Finished(string? error) => (new PosStopListUi(null, error), error);
}
