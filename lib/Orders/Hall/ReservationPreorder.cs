using System.Globalization;
using Garvora.Pos.Controller;

namespace Garvora.Orders.Hall;

/// <summary>Предзаказ брони: отдаётся на кухню, когда гости сели.</summary>
public static class ReservationPreorder
{
    public static bool Eligible(Reservation r) => !string.IsNullOrEmpty(r.PreorderOrderId);

    /// <summary>Плашка предзаказа видна, пока на экране счёт брони.</summary>
    public static bool BannerVisible(TakingUi ui) => ui.Preorder is not null;

    /// <summary>Время брони для плашки: часы сегодня, иначе день и часы; время не читается — null.</summary>
    public static string? BannerTime(string? at, DateTimeOffset now, TimeZoneInfo zone)
    {
        if (!DateTimeOffset.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t)) return null;
        var local = TimeZoneInfo.ConvertTime(t, zone);
        var today = TimeZoneInfo.ConvertTime(now, zone).Date;
        return local.Date == today
            ? local.ToString("HH:mm", CultureInfo.CurrentCulture)
            : local.ToString("dd.MM HH:mm", CultureInfo.CurrentCulture);
    }
}
