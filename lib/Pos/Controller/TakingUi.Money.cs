using Garvora.Orders.Taking;
using Garvora.Pos.Hotel;

namespace Garvora.Pos.Controller;

public sealed partial record TakingUi
{
    /// <summary>Строки, уже сохранённые в заказе (их знает облако).</summary>
    public IReadOnlyList<TicketLine> SavedLines => SentLines;
    /// <summary>Счёт гостя, на который записан этот чек; null — не записан с этой кассы.</summary>
    public string? FolioId { get; init; }
    /// <summary>Приём пищи пакета, которым закрыт этот чек (для остатка мест пакета).</summary>
    public MealStamp? MealStamp { get; init; }
}
