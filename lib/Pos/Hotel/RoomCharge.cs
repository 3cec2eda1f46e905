using System.Globalization;
using Garvora.Pos.Controller;

namespace Garvora.Pos.Hotel;

/// <summary>Начисление на номер: где доступно, сумма чека, время попытки (для сверки с подтверждением).</summary>
public static class RoomCharge
{
    /// <summary>Гостиница (и её ресторан) записывает заказы на счёт номера.</summary>
    public static bool IsHotel(string? businessType) =>
        businessType is not null && (businessType.Equals("hotel", StringComparison.OrdinalIgnoreCase)
            || businessType.Equals("hostel", StringComparison.OrdinalIgnoreCase) || businessType.Equals("resort", StringComparison.OrdinalIgnoreCase));

    /// <summary>Сумма, которая ляжет на номер: итог чека без того, что заказ уже записал на счета.</summary>
    public static double TicketAmount(TakingUi ui, IReadOnlyList<PosFolio> folios) => Math.Round(ui.Total - Charged(ui.TargetOrder?.OrderId, folios), 2);

    /// <summary>Сколько заказ уже записал на счета точки.</summary>
    public static double Charged(string? orderId, IReadOnlyList<PosFolio> folios) =>
        orderId is null ? 0 : folios.SelectMany(f => f.Charges).Where(c => c.OrderId == orderId).Sum(c => c.Amount);

    /// <summary>Время попытки с точностью до секунды, UTC.</summary>
    public static string AttemptAt(DateTimeOffset now) => now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    /// <summary>Открытые счета с номером, подходящие под поиск (номер или гость), по номеру комнаты.</summary>
    public static IReadOnlyList<PosFolio> Folios(IReadOnlyList<PosFolio> folios, Func<string, string> roomName, string? search)
    {
        var q = (search ?? "").Trim();
        return folios.Where(f => !f.Closed && !string.IsNullOrEmpty(f.RoomId))
            .Where(f => q.Length == 0 || roomName(f.RoomId!).Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || f.Label.Contains(q, StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(f => roomName(f.RoomId!), StringComparer.CurrentCulture).ToList();
    }

    /// <summary>Строка счёта для суммы чека: остаток, почему нельзя начислить, сколько осталось до предела.</summary>
    public static RoomChargeRow Row(PosFolio f, double amount, Func<string, string> roomName)
    {
        var balance = FolioMoney.Balance(f);
        return new RoomChargeRow(f, roomName(f.RoomId ?? ""), balance, f.ChargeBlock(amount),
            f.CreditLimit is { } limit ? Math.Max(0, Math.Round(limit - balance, 2)) : null);
    }
}
