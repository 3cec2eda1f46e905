using Garvora.RemoteSession.Contract;

namespace Garvora.RemoteSession.Host;

/// <summary>Pixels of the hosted window. Called on the UI thread.</summary>
public interface IFrameSource
{
  /// <summary>The window's size in frame pixels, or null while there is nothing to show.</summary>
  (int width, int height)? WindowSize();

  /// <summary>The window's pixels now, or null while there is nothing to show.</summary>
  WindowCapture? Capture();
}

/// <summary>The node tree of the hosted window. Called on the UI thread.</summary>
public interface IUiTreeSource
{
  UiTreeSnapshot? Collect();

  /// <summary>Reports changes and the user's own input to <paramref name="signals"/> until disposed.</summary>
  IDisposable Watch(IHostSignals signals);
}

/// <summary>Raises the viewer's input on the hosted window. Called on the UI thread.</summary>
public interface ICommandSink
{
  /// <summary>
  /// Runs <paramref name="cmd"/> against <paramref name="target"/> (the node its tag names, if any)
  /// and calls <paramref name="done"/> exactly once, now or later, with its verdict; null means done.
  /// </summary>
  void Execute(NativeCmd cmd, UiNode? target, Action<Verdict?> done);
}

/// <summary>What a source tells the host between commands.</summary>
public interface IHostSignals
{
  /// <summary>Something on screen may have changed.</summary>
  void Dirty();

  /// <summary>The window went out of sight (true) or came back (false).</summary>
  void Hidden(bool hidden);

  /// <summary>The person at the device used the window themselves.</summary>
  void ClientInput();
}
