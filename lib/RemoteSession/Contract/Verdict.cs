namespace Garvora.RemoteSession.Contract;

/// <summary>
/// Why a command did not run as asked. A command that ran reports no verdict (<c>null</c>).
/// <paramref name="Code"/> is the kind (<c>invalid</c>, <c>unsupported</c>, <c>stale_node</c>,
/// <c>no_focus</c>, <c>forbidden</c>, <c>secure</c>, <c>hidden</c>), <paramref name="Reason"/> narrows
/// it (<c>op</c>, <c>element</c>, <c>node_missing</c>…), <paramref name="Detail"/> names what it concerns.
/// </summary>
public sealed record Verdict(string Code, string? Reason, string? Detail);
