using Avalonia.Threading;
using Garvora.RemoteSession.Platform;

namespace Garvora.RemoteSession.Avalonia;

/// <summary>Avalonia's UI thread for the remote-session host: the ports run only there.</summary>
public sealed class AvaloniaRemoteDispatcher : IRemoteDispatcher
{
  public static readonly AvaloniaRemoteDispatcher Instance = new();

  private AvaloniaRemoteDispatcher() { }

  /// <summary>Runs at once when already on the UI thread, so a caller there never waits on itself.</summary>
  public Task<T> InvokeAsync<T>(Func<T> work)
  {
    if (!Dispatcher.UIThread.CheckAccess()) return Dispatcher.UIThread.InvokeAsync(work).GetTask();
    try { return Task.FromResult(work()); }
    catch (Exception e) { return Task.FromException<T>(e); }
  }

  public void Post(Action work) => Dispatcher.UIThread.Post(work);
}
