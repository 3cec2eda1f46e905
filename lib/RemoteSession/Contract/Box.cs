namespace Garvora.RemoteSession.Contract;

/// <summary>A rectangle in frame pixels: the window's top-left corner is (0, 0).</summary>
public readonly record struct Box(int X, int Y, int W, int H);

/// <summary>A point in frame pixels.</summary>
public readonly record struct PxPoint(int X, int Y);
