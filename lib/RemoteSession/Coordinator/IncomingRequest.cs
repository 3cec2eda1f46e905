namespace Garvora.RemoteSession.Coordinator;

/// <summary>
/// An operator asking to join this station, waiting for staff to accept or decline until
/// <paramref name="ExpiresAt"/> (Unix ms). <paramref name="Rev"/> grows each time the operator
/// changes the request. <paramref name="Self"/> is true when the operator signs in as this station's
/// own account. <paramref name="OperatorKind"/> is <c>garvora</c> (our support) or <c>account</c> (a colleague).
/// </summary>
public sealed record IncomingRequest(
  string  Id,
  int     Rev,
  long    ExpiresAt,
  bool    Self,
  string  Scope,
  string? OperatorName,
  string? OperatorKind,
  string? OperatorFirm);
