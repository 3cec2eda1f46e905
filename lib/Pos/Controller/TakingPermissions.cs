namespace Garvora.Pos.Controller;

/// <summary>Что кассиру на экране можно без PIN старшего.</summary>
public sealed record TakingPermissions(bool CanVoid, bool CanApprove);
