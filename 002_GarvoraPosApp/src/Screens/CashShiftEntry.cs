namespace Garvora.Pos.App.Screens;

/// <summary>The entry points of the cash shift sheet.</summary>
public enum CashShiftEntry
{
    /// <summary>
    /// Values are explicit, so reordering the members keeps their numbers.
    /// </summary>
    Main = 0,
    Open = 1,
    PayIn = 2,
    PayOut = 3,
    Drop = 4,
    Close = 5,
}
