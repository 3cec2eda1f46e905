namespace Garvora.Pos.App;

/// <summary>
/// Launch options: <see cref="SignOutFirst"/> and <see cref="StartMinimized"/>.
/// </summary>
public sealed record PosOptions(bool SignOutFirst, bool StartMinimized);
