/*
 * Switches the order-taking screen's optional features on one by one; every flag defaults to
 * false, so a host gets only what its initializer sets, and Pos turns on all eleven.
 */
namespace Garvora.Pos.Host;

/// <summary>Что умеет экран приёма заказа в этой программе. <see cref="Pos"/> — касса: всё включено.</summary>
public sealed record TakingScreenOptions
{
    public bool DishCard { get; init; }
    public bool SearchAlwaysVisible { get; init; }
    public bool OrderNotes { get; init; }
    public bool LineNotes { get; init; }
    public bool MoveLines { get; init; }
    public bool DiscardTicket { get; init; }
    public bool Scan { get; init; }
    public bool RestoreLine { get; init; }
    public bool OrderType { get; init; }
    public bool RetryMenu { get; init; }
    /// <summary>
    /// TakingScreen reads this for the guest bar, the guest count and the per-line guest; the bar
    /// also needs table service.
    /// </summary>
    public bool Guests { get; init; }

    public static readonly TakingScreenOptions Pos = new()
    {
        DishCard = true,
        SearchAlwaysVisible = true,
        OrderNotes = true,
        LineNotes = true,
        MoveLines = true,
        DiscardTicket = true,
        Scan = true,
        RestoreLine = true,
        OrderType = true,
        RetryMenu = true,
        Guests = true,
    };
}
