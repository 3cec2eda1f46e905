namespace Garvora.RemoteSession.Contract;

/// <summary>
/// One element of the window as the viewer reads it: its automation id, role, depth among
/// reported nodes, box in frame pixels and label. A secret node carries no label.
/// <paramref name="Scrollable"/> is <c>v</c>, <c>h</c>, <c>both</c> or null.
/// </summary>
public sealed record UiNode(
  string  Id,
  string  Role,
  int     Depth,
  Box     Bounds,
  string? Label,
  bool    Disabled,
  bool    Secret,
  string? Scrollable);

/// <summary>
/// One reading of the window. <paramref name="Masks"/> are boxes that must never leave the device
/// in a frame (unnamed password fields). On a <paramref name="Secure"/> screen everything is empty.
/// </summary>
public sealed record UiTreeSnapshot(
  IReadOnlyList<UiNode> Nodes,
  IReadOnlyList<Box>    Masks,
  string?               Screen,
  string?               Focus,
  bool                  AtRoot,
  bool                  Secure);

/// <summary>
/// The window's pixels, premultiplied BGRA, rows tightly packed. <paramref name="Masks"/> are boxes
/// the source itself wants blanked, or null.
/// </summary>
public sealed record WindowCapture(int Width, int Height, byte[] Bgra, double Scale, IReadOnlyList<Box>? Masks);
