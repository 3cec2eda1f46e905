using System.Text.Json.Nodes;
using System.Globalization;
using Garvora.Orders.Logic;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;

namespace Garvora.Pos.Taking;

/// <summary>Правила шапки и строк чека на экране приёма заказа (то, что не зависит от раскладки экрана).</summary>
public static partial class PosTicketWeb
{
    /// <summary>Режим шапки чека из внешнего вида точки; без ключа — поток.</summary>
    public static PosTicketHeaderMode HeaderMode(string? appearanceJson) =>
        (string?)PosTicketWebAppearance.Parse(appearanceJson)?["ticketHeader"] switch
        {
            "fixedBarWrap" or "fixed-bar-wrap" => PosTicketHeaderMode.FixedBarWrap,
            "monitor" => PosTicketHeaderMode.Monitor,
            _ => PosTicketHeaderMode.Flow,
        };

    /// <summary>Есть ли кнопка «⋯» (подробности шапки): у монитора всё видно и так.</summary>
    public static bool HeaderToggle(PosTicketHeaderMode mode) => mode != PosTicketHeaderMode.Monitor;

    /// <summary>Свёрнута ли допродажа в кнопку: "upsellFold": true — всегда, "submit" — когда под чеком его кнопки
    /// отправки (<paramref name="includeSubmit"/>).</summary>
    public static bool UpsellFolded(string? appearanceJson, bool includeSubmit) =>
        PosTicketWebAppearance.Parse(appearanceJson)?["upsellFold"] is JsonValue v
        && ((v.TryGetValue<bool>(out var b) && b) || (v.TryGetValue<string>(out var s) && s == "submit" && includeSubmit));

    /// <summary>Подписи номера строки: сам номер (с гарантией), а без номера — «нет номера» / «нужен номер»
    /// (и обязателен ли он). Товар без учёта номера — ничего.</summary>
    public static (string? Tags, string? Missing, bool Required) SerialTags(Garvora.Orders.Taking.TicketLine line,
        Garvora.Orders.Hall.CdnSerialTracking? tracking, PosSerialTexts t)
    {
        if (tracking is null || !PosSerial.IsActive(line)) return (null, null, false);
        if (line.SerialNumber is { Length: > 0 } n)
        {
            var tag = PosSerialTexts.Fill(t.Tag, "number", n);
            if (tracking.WarrantyMonths is { } w)
                tag += " · " + PosSerialTexts.Fill(t.WarrantyMonths, "n", w.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return (tag, null, tracking.Required);
        }
        return (null, tracking.Required ? t.MissingRequired : t.Missing, tracking.Required);
    }

    public const int GuestCountMin = 1;
    public const int GuestCountMax = 99;
    public static readonly IReadOnlyList<int> GuestPresets = [1, 2, 3, 4, 5, 6, 8, 10];

    /// <summary>Итог чека внизу: сумма со скидкой на чек, сбором и доставкой.</summary>
    public static double DockTotal(TakingUi ui) => ui.Total;

    public static string GuestChipLabel(int? guests, PosTicketWebTexts t) =>
        "👥 " + (guests is > 0 ? guests.Value.ToString(CultureInfo.CurrentCulture) : t.GuestsNone);

    public static int GuestDraftMinus(int? draft) => Math.Max(GuestCountMin, (draft ?? GuestCountMin) - 1);

    public static int GuestDraftPlus(int? draft) => Math.Min(GuestCountMax, (draft ?? 0) + 1);

    /// <summary>Число гостей из поля, в пределах 1–99 (пустое — 1).</summary>
    public static int GuestDraftCommit(int? draft) => Math.Clamp(draft ?? GuestCountMin, GuestCountMin, GuestCountMax);

    /// <summary>Количество на кнопке строки: «2», «0.350».</summary>
    public static string QtyChip(double quantity) => QtyFormat.FormatQty(quantity);

    public static string UpsellFoldLabel(int count) => "✨ " + count.ToString(CultureInfo.CurrentCulture);

    /// <summary>Состояние строки на кухне словами; у новой строки — null.</summary>
    public static string? LineStatus(string? workflowStatus, PosTicketWebTexts t) => workflowStatus switch
    {
        null or "" => null,
        "new" => t.StatusNew,
        "cooking" => t.StatusCooking,
        "ready" => t.StatusReady,
        "served" => t.StatusServed,
        "cancelled" or "rejected" => t.StatusCancelled,
        var other => other,
    };

    /// <summary>«Заказ №12», а у нового чека — «Новый заказ».</summary>
    public static string OrderLabel(TakingUi ui, PosTicketWebTexts t) =>
        ui.TargetOrder is { OrderNumber: > 0 } o ? t.OrderNumber.Replace("{n}", o.OrderNumber.ToString(CultureInfo.CurrentCulture), StringComparison.Ordinal)
        : t.NewOrderAction;

    /// <summary>Стол чека, а без стола — «Выбрать стол».</summary>
    public static string TableLabel(TakingUi ui, PosTicketWebTexts t) =>
        ui.Table?.Name is { Length: > 0 } name ? name : ui.TargetOrder?.QrCodeName is { Length: > 0 } q ? q : t.PickTable;

    /// <summary>Кнопка стола — в режиме столов, у заказа в зале.</summary>
    public static bool TableButtonOn(TakingUi ui, PosServiceMode mode) =>
        mode == PosServiceMode.Table && ui.OrderType is "dine-in" && ui.Active;

    /// <summary>Имя счёта в шапке — в режиме столов.</summary>
    public static bool TabNameInHeader(TakingUi ui, PosServiceMode mode) => mode == PosServiceMode.Table && ui.Active;

    /// <summary>Подпись раскрывающегося блока «заметка / купон»; null — ни того ни другого.</summary>
    public static string? ExtrasLabel(bool notesOn, bool couponOn, string? notes, string? couponCode, PosTicketWebTexts t)
    {
        if (!notesOn && !couponOn) return null;
        var parts = new List<string>();
        if (notesOn) parts.Add(string.IsNullOrWhiteSpace(notes) ? t.Notes : t.Notes + ": " + notes.Trim());
        if (couponOn) parts.Add(string.IsNullOrWhiteSpace(couponCode) ? t.Coupon : t.Coupon + ": " + couponCode);
        return string.Join(" · ", parts);
    }
}
