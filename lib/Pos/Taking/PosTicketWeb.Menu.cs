using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;

namespace Garvora.Pos.Taking;

/// <summary>Как рисуется строка чека в узком веб-чеке: обычной строкой, карточкой (количество, имя, сумма),
/// с полосой действий под выбранной строкой или под замком.</summary>
public enum PosLineTightView
{
    None,
    Card,
    Rail,
    Locked,
}

public static partial class PosTicketWeb
{
    /// <summary>Вид строки: не узкий чек — обычная строка; отправленная под замком — замок; выбранная — с полосой
    /// действий; остальные — карточка.</summary>
    public static PosLineTightView LineView(bool tight, bool selected, PosSentLineMark sent) =>
        !tight ? PosLineTightView.None
        : sent == PosSentLineMark.Locked ? PosLineTightView.Locked
        : selected ? PosLineTightView.Rail
        : PosLineTightView.Card;

    /// <summary>Купон в чеке — пока идёт заказ; уже применённый купон виден всегда.</summary>
    public static bool CouponOn(TakingUi ui) => ui.Active || ui.Coupon is not null;

    /// <summary>Состав итога раскрыт всегда, без переключателя (appearance "detailsExpanded": true).</summary>
    public static bool DetailsExpanded(string? appearanceJson) =>
        PosTicketWebAppearance.Parse(appearanceJson)?["detailsExpanded"] is JsonValue v && v.TryGetValue(out bool b) && b;

    /// <summary>Блок «⋯» шапки: у монитора он открыт всегда, иначе — пока его открыли.</summary>
    public static bool HeaderMoreShown(PosTicketHeaderMode mode, bool opened) => mode == PosTicketHeaderMode.Monitor || opened;

    /// <summary>
    /// Фишки шапки по двум строкам: в первой — состояния (и задачи смены), во второй — гости и таймер стола, а также
    /// фишки, которые раскладка экрана ставит в одну зону с гостями. Обе строки — в порядке раскладки.
    /// </summary>
    public static (IReadOnlyList<string> Row1, IReadOnlyList<string> Row2) HeaderRows(PosScreenView screen,
        IReadOnlyList<string> chips, bool tasks, bool guests, bool timer)
    {
        var guestZone = screen.Resolved?.Placement.GetValueOrDefault("guestCount");
        bool InGuestRow(string id) => guestZone is not null && screen.Resolved!.Placement.GetValueOrDefault(id) == guestZone;
        var all = tasks ? [.. chips, "shiftTasks"] : chips.ToList();
        var row2 = new List<string>();
        if (guests) row2.Add("guestCount");
        if (timer) row2.Add("tableTimer");
        row2.AddRange(all.Where(InGuestRow));
        return (PosScreenBlocks.Arrange(screen, all.Where(id => !InGuestRow(id))), PosScreenBlocks.Arrange(screen, row2));
    }

    /// <summary>Подробности счёта в блоке «⋯»: статус, стол, гости, когда открыт, официант — что из этого есть.</summary>
    public static IReadOnlyList<(string Label, string Value)> Details(TakingUi ui, PosTicketWebTexts t, Func<string, string> status)
    {
        var rows = new List<(string, string)>();
        var order = ui.TargetOrder;
        if (order is not null) rows.Add((t.DetailStatus, status(order.Status)));
        if (ui.Table?.Name is { Length: > 0 } table) rows.Add((t.DetailTable, table));
        if (ui.Guests is > 0 and var g) rows.Add((t.DetailGuests, g.ToString(CultureInfo.CurrentCulture)));
        if (order?.SessionStart is { } start
            && DateTimeOffset.TryParse(start, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at))
            rows.Add((t.DetailOpened, at.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture)));
        if (order?.WaiterName is { Length: > 0 } waiter) rows.Add((t.DetailWaiter, waiter));
        return rows;
    }
}

/// <summary>Строки чека: сжатые ли они и размер их клавиш.</summary>
public static class PosTicketLines
{
    /// <summary>Наименьшая и наибольшая сторона клавиши строки в сжатом чеке.</summary>
    public const double KeyMin = 32, KeyMax = 40;

    /// <summary>Строки сжаты: чек узкий или внешний вид просит сжатые строки (appearance "lineDensity": "compact").</summary>
    public static bool Compact(PosViewSettings view, bool ticketCompact) =>
        ticketCompact || (string?)PosTicketWebAppearance.Parse(view.AppearanceJson)?["lineDensity"] == "compact";

    /// <summary>Сторона клавиши строки в сжатом чеке: обычная клавиша, но в пределах 32–40.</summary>
    public static double TargetDip(double step) => Math.Clamp(step, KeyMin, KeyMax);
}
