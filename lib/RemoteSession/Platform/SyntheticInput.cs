namespace Garvora.RemoteSession.Platform;

/// <summary>
/// Marks input the host raises itself. While a scope from <see cref="Enter"/> is open,
/// <see cref="IsActive"/> is true, so watchers can tell it from the user's own input. Scopes nest.
/// </summary>
public sealed class SyntheticInput
{
  private int _depth;

  public bool IsActive => Volatile.Read(ref _depth) > 0;

  public IDisposable Enter()
  {
    Interlocked.Increment(ref _depth);
    return new Scope(this);
  }

  private sealed class Scope(SyntheticInput owner) : IDisposable
  {
    private int _done;
    /// <summary>Leaving twice leaves once.</summary>
    public void Dispose()
    {
      if (Interlocked.Exchange(ref _done, 1) == 0) Interlocked.Decrement(ref owner._depth);
    }
  }
}
