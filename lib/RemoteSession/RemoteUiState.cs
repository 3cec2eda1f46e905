namespace Garvora.RemoteSession;

/// <summary>Where remote support stands, as the support panel and the indicator bar show it.</summary>
public abstract record RemoteUiState
{
  /// <summary>Nothing offered, nothing hosted.</summary>
  public sealed record Idle : RemoteUiState;

  /// <summary>Reaching the coordinator.</summary>
  public sealed record Starting : RemoteUiState;

  /// <summary>Waiting for an operator to join with the support code, until <paramref name="ExpiresAt"/> (Unix ms).</summary>
  public sealed record Offering(long ExpiresAt) : RemoteUiState;

  /// <summary>
  /// An operator is connected. <paramref name="Scope"/> is <c>manage</c> (may act) or <c>read</c>;
  /// <paramref name="Phase"/> is <c>active</c> or <c>paused</c> (the window is out of sight);
  /// <paramref name="ExpiresAt"/> is Unix ms, 0 when the session has no end.
  /// </summary>
  public sealed record Hosting(
    string? Operator,
    string? OperatorKind,
    string? Firm,
    string  Scope,
    long    ExpiresAt,
    string  Phase,
    bool    CanExtend,
    bool    Extending) : RemoteUiState;

  /// <summary>
  /// The offer or session is over: <c>offer_expired</c>, <c>client_cancel</c>, <c>operator_end</c>,
  /// <c>expired</c>, <c>revoked</c>.
  /// </summary>
  public sealed record Ended(string Reason) : RemoteUiState;

  /// <summary>It could not start or went down: <c>remote_busy</c>, <c>unauthorized</c>, <c>network</c>, <c>request_gone</c>.</summary>
  public sealed record Failed(string Code) : RemoteUiState;
}
