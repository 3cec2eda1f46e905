using System.Text.Json.Nodes;
using Garvora.Orders.Taking;
using Garvora.Pos.Controller;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Host;

/// <summary>Знак «нет связи» в шапке: касса без сети или с неотправленными операциями (сколько их ждёт).</summary>
public sealed record OfflineIndicatorView(bool Offline, int Queued);

/// <summary>Свой тип заказа точки (appearance "orderTypes": [{"id", "name", "base"}]): база — "dine-in", "pickup"
/// или "delivery", от неё тип берёт правила.</summary>
public sealed record PosCustomOrderType(string Id, string Name, string Base);

public static partial class TakingScreen
{
    /// <summary>Знак связи: без сети — «офлайн» (со счётом очереди); в сети, пока очередь не ушла, — «отправляется»;
    /// в сети и без очереди — знака нет.</summary>
    public static OfflineIndicatorView? OfflineIndicator(bool online, int waiting) =>
        !online ? new OfflineIndicatorView(true, Math.Max(0, waiting))
        : waiting > 0 ? new OfflineIndicatorView(false, waiting)
        : null;

    /// <summary>В меню есть товары по периодам: тогда экран перерисовывается по часам, чтобы период сменился сам.</summary>
    public static bool HasMenuSchedules(TakingUi ui) => ui.Categories.Any(c => c.Items.Any(i => i.Periods.Count > 0));

    /// <summary>Шапка чека (стол, гости) стоит в самом чеке, а не над меню: appearance "ticketHeaderIn": "ticket".</summary>
    public static bool TicketHeaderInTicket(PosViewSettings view) =>
        (string?)PosTicketWebAppearance.Parse(view.AppearanceJson)?["ticketHeaderIn"] == "ticket";

    /// <summary>
    /// Порядок общей строки шапки чека — "table" и "guestCount" (appearance "ticketHeaderRow": [...]; без ключа — стол,
    /// потом гости); в строку идут только те, что есть.
    /// </summary>
    public static IReadOnlyList<string> TicketHeaderRow(PosViewSettings view, bool hasTable, bool hasGuests)
    {
        var order = PosTicketWebAppearance.Parse(view.AppearanceJson)?["ticketHeaderRow"] is JsonArray a
            ? a.Select(n => n is JsonValue v && v.TryGetValue(out string? s) ? s : null).OfType<string>().ToList()
            : ["table", "guestCount"];
        foreach (var key in (string[])["table", "guestCount"])
            if (!order.Contains(key)) order.Add(key);
        return order.Distinct().Where(k => k switch { "table" => hasTable, "guestCount" => hasGuests, _ => false }).ToList();
    }

    /// <summary>Свои типы заказа точки (appearance "orderTypes"), с базой из трёх известных; прочие пропускаются.</summary>
    public static IReadOnlyList<PosCustomOrderType> OrderTypeChoices(TakingUi ui)
    {
        if (PosTicketWebAppearance.Parse(ui.View.AppearanceJson)?["orderTypes"] is not JsonArray a) return [];
        var list = new List<PosCustomOrderType>();
        foreach (var n in a.OfType<JsonObject>())
        {
            var id = (string?)n["id"];
            var name = (string?)n["name"];
            var b = (string?)n["base"] ?? "dine-in";
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name) || b is not ("dine-in" or "pickup" or "delivery")) continue;
            if (list.Any(t => t.Id == id)) continue;
            list.Add(new PosCustomOrderType(id, name, b));
        }
        return list;
    }

    /// <summary>Подпись закреплённого типа заказа: свой тип точки — его имя (по id или значению «база:id»),
    /// доставка — <paramref name="delivery"/>, иначе сам тип.</summary>
    public static string LockedOrderTypeLabel(TakingUi ui, string delivery) =>
        OrderTypeChoices(ui).FirstOrDefault(t => ui.OrderType == t.Id || ui.OrderType == t.Base + ":" + t.Id)?.Name
        ?? (ui.OrderType == "delivery" ? delivery : ui.OrderType);
}

public static partial class TakingScreen
{
    /// <summary>Имя курса: своё имя точки (первый курс — первое имя), без него — «Курс N».</summary>
    public static string CourseName(PosCoursing coursing, int course, Func<int, string> label) =>
        course >= 1 && course <= coursing.Names.Count && !string.IsNullOrWhiteSpace(coursing.Names[course - 1])
            ? coursing.Names[course - 1].Trim()
            : label(course);

    /// <summary>Значок курса у строки — когда точка подаёт по курсам, или у строки уже есть курс дальше первого.</summary>
    public static bool LineCourseOn(TakingUi ui, TakingScreenOptions o) =>
        o.Guests && ui.Active && (ui.View.Coursing.On || ui.AllLines.Any(l => l.Course is > 1));
}
