using System.Text.Json.Nodes;
using Garvora.Orders.Taking;
using Garvora.Pos.Controller;

namespace Garvora.Pos.Taking;

/// <summary>Счёт одного гостя: его строки (отправленные и новые) и их сумма.</summary>
public sealed record GuestBill(int GuestNo, IReadOnlyList<TicketLine> Lines, double Total)
{
    public static GuestBill Of(IReadOnlyList<TicketLine> lines, IReadOnlyList<TicketLine> sentLines, int guestNo)
    {
        var mine = sentLines.Concat(lines).Where(l => guestNo > 0 && l.GuestNo == guestNo).ToList();
        return new GuestBill(guestNo, mine, Math.Round(mine.Sum(l => l.LineTotal), 2));
    }
}

/// <summary>Строка деления счёта по гостям: номер гостя и сколько ему осталось заплатить.</summary>
public sealed record SplitBillGuest(int GuestNo, double Total);

/// <summary>Деление счёта по гостям: каждый гость со строками — своей строкой; строки без гостя общие и в деление не входят.</summary>
public static class PosSplitBill
{
    /// <summary>Часть гостя — его строки без того, что он уже заплатил по заказу (оплаты с его номером в заказе облака, без чаевых).</summary>
    public static IReadOnlyList<SplitBillGuest> Guests(TakingUi ui, JsonObject? saved)
        => ui.AllLines.Where(l => l.GuestNo is > 0).Select(l => l.GuestNo!.Value).Distinct().Order()
            .Select(no => new SplitBillGuest(no, Math.Round(GuestBill.Of(ui.Lines, ui.SentLines, no).Total
                - ((saved?["payments"] as JsonArray)?.OfType<JsonObject>().Where(p => (int?)p["guestNo"] == no)
                    .Sum(p => ((double?)p["amount"] ?? 0) - ((double?)p["tip"] ?? 0)) ?? 0), 2))).ToList();
}

/// <summary>Тексты деления счёта по гостям.</summary>
public sealed record PosSplitBillTexts(string NoGuests, string Shared)
{
    public static PosSplitBillTexts ForLocale(string? locale) => (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase)
        ? new("Строки не разнесены по гостям: выберите гостя и добавьте ему блюда.", "Строки без гостя — общие: их оплачивают отдельно.")
        : new("No lines are assigned to guests: pick a guest and add their items.", "Lines without a guest are shared and paid separately.");
}
