using Avalonia.Controls;
using Garvora.Pos.Service.Parcels;

namespace Garvora.Pos.Hotel;

/// <summary>Счёт в списке начисления на номер: номер, остаток, почему нельзя начислить, сколько до предела.</summary>
public sealed record RoomChargeRow(PosFolio Folio, string RoomName, double Balance, string? Blocked, double? LimitLeft);

/// <summary>
/// Что окну начисления на номер нужно от кассы: тексты, сумма чека, формат денег, счета точки, идёт ли чтение, стол
/// чека, перечитать, название номера, начисление на счёт; пакет питания, слип, расчёт по счёту — по возможности.
/// </summary>
public sealed record RoomChargeViewData(
    PosPaymentCommandsTexts Texts,
    double Amount,
    Func<double, string> Money,
    Func<IReadOnlyList<PosFolio>> Folios,
    Func<bool> Loading,
    Func<string?> Table,
    Action Retry,
    Func<string, string> RoomName,
    Func<PosFolio, Task<bool>> Confirm)
{
    /// <summary>Ошибка чтения счетов; null — нет.</summary>
    public Func<string?> Error { get; init; } = () => null;
    /// <summary>Час на кассе (для приёма пищи по умолчанию).</summary>
    public Func<int> Hour { get; init; } = () => DateTime.Now.Hour;
    public Func<MealPackages?> Meals { get; init; } = () => null;
    public IReadOnlyList<MealLine> MealLines { get; init; } = [];
    public MealStamp? OwnStamp { get; init; }
    public string? OwnFolioId { get; init; }
    public int TicketGuests { get; init; } = 1;
    public Func<PosFolio, MealChoice?, double, Task<bool>>? ConfirmMeal { get; init; }
    public Func<PosFolio, double, Control?>? Slip { get; init; }
    public Func<PosFolio, (string, bool)?>? SettleOf { get; init; }
    public Action<PosFolio>? Settle { get; init; }
}

/// <summary>Позиция слипа начисления на номер.</summary>
public sealed record RoomChargeSlipItem(string Name, double Quantity, double Total);

/// <summary>Слип начисления на номер: счёт, номер, сумма на счёт, валюта, позиции; гостиница и номер заказа.</summary>
public sealed record RoomChargeSlipInput(PosFolio Folio, string RoomName, double Amount, string Currency, IReadOnlyList<RoomChargeSlipItem> Items)
{
    public string? HotelName { get; init; }
    public string? OrderNumber { get; init; }
}
