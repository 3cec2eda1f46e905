namespace Garvora.RemoteSession.Contract;

/// <summary>
/// One command from the viewer, as it comes over the wire. <see cref="Op"/> says what it is:
/// <c>tap</c>, <c>longPress</c>, <c>swipe</c>, <c>scrollBy</c>, <c>text</c>, <c>key</c>, <c>nav</c>
/// (with <see cref="Dir"/> <c>back</c>; <c>nav.back</c> is read the same), <c>frame</c>, <c>tree</c>.
/// The other fields belong to the ops that use them; points and distances are in frame pixels.
/// </summary>
public sealed record NativeCmd
{
  public string  Op     { get; init; } = "";

  /// <summary>Automation id of the node the command aims at.</summary>
  public string? Tag    { get; init; }

  /// <summary>An explicit point; wins over <see cref="Tag"/>.</summary>
  public PxPoint? Pt    { get; init; }

  /// <summary>Where a swipe ends.</summary>
  public PxPoint? To    { get; init; }

  /// <summary>Length of a long press or a swipe, milliseconds.</summary>
  public int?    Ms     { get; init; }

  public double  Dx     { get; init; }
  public double  Dy     { get; init; }

  /// <summary>Text to type (<c>text</c>).</summary>
  public string? Insert { get; init; }

  /// <summary>Key name or one character (<c>key</c>).</summary>
  public string? Key    { get; init; }

  /// <summary>Modifier bits: 1 Shift, 2 Control, 4 Alt, 8 Meta.</summary>
  public int     Mods   { get; init; }

  /// <summary>Direction of <c>nav</c>: <c>back</c>.</summary>
  public string? Dir    { get; init; }
}
