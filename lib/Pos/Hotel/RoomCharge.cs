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

    /// <summary>Сумма, которая ляжет на номер: итог чека.</summary>
    public static double TicketAmount(TakingUi ui) => ui.Total;

    /// <summary>Время попытки с точностью до секунды, UTC.</summary>
    public static string AttemptAt(DateTimeOffset now) => now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
}
