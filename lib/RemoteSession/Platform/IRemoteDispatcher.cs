namespace Garvora.RemoteSession.Platform;

/// <summary>The UI thread of the hosting toolkit: ports are read and driven only there.</summary>
public interface IRemoteDispatcher
{
  /// <summary>Runs <paramref name="work"/> on the UI thread and hands back its result.</summary>
  Task<T> InvokeAsync<T>(Func<T> work);

  /// <summary>Queues <paramref name="work"/> on the UI thread.</summary>
  void Post(Action work);
}
