using Garvora.RemoteSession.Host;
using Garvora.RemoteSession.Marks;
using Garvora.RemoteSession.Platform;

namespace Garvora.RemoteSession;

/// <summary>
/// What the hosting app hands the support client: how it names itself, its version and platform,
/// its UI thread, and the window's ports (made when a session first needs them).
/// </summary>
public sealed record RemoteSupportConfig(
  IRemoteMarks      Marks,
  string            Version,
  string            Platform,
  IRemoteDispatcher Dispatcher,
  Func<(IFrameSource frames, IUiTreeSource tree, ICommandSink commands)> Ports);
