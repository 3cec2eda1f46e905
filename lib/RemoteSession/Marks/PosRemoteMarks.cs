namespace Garvora.RemoteSession.Marks;

/// <summary>How a hosting app names itself to the coordinator and the operator.</summary>
public interface IRemoteMarks
{
  /// <summary>The app's id, e.g. <c>pos</c>.</summary>
  string App { get; }

  /// <summary>The name the operator sees.</summary>
  string Name { get; }
}

/// <summary>The till's marks.</summary>
public sealed class PosRemoteMarks : IRemoteMarks
{
  public string App  => "pos";
  public string Name => "Garvora POS";
}
