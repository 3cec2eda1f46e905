namespace Garvora.Pos.App.Screens.OrderTaking.Settle;

/// <summary>A check to settle as the discount sheets price against it: its gross and its currency.</summary>
public sealed record PayCheck(double Gross, string PrimaryCurrency);
