using Garvora.RemoteSession.Contract;
using Garvora.RemoteSession.Platform;

namespace Garvora.RemoteSession.Host;

/// <summary>What the host gives back for one command: a verdict, or the tree or frame asked for.</summary>
public sealed record HostReply(Verdict? Verdict, UiTreeSnapshot? Tree = null, WindowCapture? Frame = null);

/// <summary>
/// The device's side of a session. Takes the viewer's commands, runs each through the ports on the
/// UI thread and hands back its verdict, tree or frame; turns what the sources report between
/// commands into signals for the viewer.
/// </summary>
public sealed class RemoteCommandHost : IHostSignals, IDisposable
{
  /// <summary>The ops that act on the window; everything else only reads it.</summary>
  private static readonly HashSet<string> InputOps = ["tap", "longPress", "swipe", "scrollBy", "text", "key", "nav"];

  private readonly IFrameSource      _frames;
  private readonly IUiTreeSource     _tree;
  private readonly ICommandSink      _sink;
  private readonly IRemoteDispatcher _ui;
  /// <summary>One gesture at a time: a long press holds the pointer until it reports.</summary>
  private readonly SemaphoreSlim     _gesture = new(1, 1);
  private IDisposable? _watch;
  private int  _dirtySent;
  private bool _disposed;

  public RemoteCommandHost(IFrameSource frames, IUiTreeSource tree, ICommandSink commands, IRemoteDispatcher ui)
  { _frames = frames; _tree = tree; _sink = commands; _ui = ui; }

  /// <summary>False in a view-only session: input is refused, frame and tree are still served.</summary>
  public bool Control { get; set; } = true;

  /// <summary>True while the window is out of sight.</summary>
  public bool IsHidden { get; private set; }

  /// <summary>
  /// <c>dirty</c> (once until the viewer reads the tree or a frame again), <c>hidden</c>,
  /// <c>shown</c>, <c>input</c> (the person at the device used it). Raised on the UI thread.
  /// </summary>
  public event Action<string>? Signal;

  /// <summary>Starts watching the window. A second call does nothing.</summary>
  public Task StartAsync() => _ui.InvokeAsync(() =>
  {
    if (!_disposed) _watch ??= _tree.Watch(this);
    return true;
  });

  public async Task<HostReply> RunAsync(NativeCmd cmd)
  {
    // "nav.back" is the viewer's spelling of nav with direction back.
    if (cmd.Op == "nav.back") cmd = cmd with { Op = "nav", Dir = "back" };
    switch (cmd.Op)
    {
      case "frame": return await _ui.InvokeAsync(Frame);
      case "tree":  return await _ui.InvokeAsync(Tree);
      case "":      return new HostReply(new Verdict("invalid", "op", null));
    }
    if (!InputOps.Contains(cmd.Op)) return new HostReply(new Verdict("unsupported", "op", cmd.Op));
    if (!Control) return new HostReply(new Verdict("forbidden", "scope", cmd.Op));

    await _gesture.WaitAsync();
    try
    {
      var done  = new TaskCompletionSource<Verdict?>(TaskCreationOptions.RunContinuationsAsynchronously);
      var early = await _ui.InvokeAsync(() =>
      {
        if (_frames.WindowSize() is null) return new Verdict("hidden", null, null);
        // Commands name nodes by automation id; the node is looked up afresh, never kept.
        var target = cmd.Tag is { } tag ? _tree.Collect()?.Nodes.FirstOrDefault(n => n.Id == tag) : null;
        _sink.Execute(cmd, target, v => done.TrySetResult(v));
        return null;
      });
      return new HostReply(early ?? await done.Task);
    }
    finally { _gesture.Release(); }
  }

  private HostReply Tree()
  {
    Interlocked.Exchange(ref _dirtySent, 0);
    var tree = _tree.Collect();
    return tree is null ? new HostReply(new Verdict("hidden", null, null)) : new HostReply(null, Tree: tree);
  }

  /// <summary>
  /// The window's pixels with every box that must not leave the device blanked: the source's own
  /// masks, the tree's masks and its secret nodes. A secure screen is blanked whole.
  /// </summary>
  private HostReply Frame()
  {
    Interlocked.Exchange(ref _dirtySent, 0);
    if (_frames.WindowSize() is null || _frames.Capture() is not { } cap) return new HostReply(new Verdict("hidden", null, null));
    var tree = _tree.Collect();
    if (tree is { Secure: true }) Blank(cap, new Box(0, 0, cap.Width, cap.Height));
    else
    {
      foreach (var b in cap.Masks ?? []) Blank(cap, b);
      foreach (var b in tree?.Masks ?? []) Blank(cap, b);
      foreach (var n in tree?.Nodes ?? []) if (n.Secret) Blank(cap, n.Bounds);
    }
    return new HostReply(null, Frame: cap);
  }

  /// <summary>Paints <paramref name="b"/>, clipped to the frame, opaque black.</summary>
  internal static void Blank(WindowCapture cap, Box b)
  {
    var x0 = Math.Max(0, b.X); var y0 = Math.Max(0, b.Y);
    var x1 = Math.Min(cap.Width, b.X + b.W); var y1 = Math.Min(cap.Height, b.Y + b.H);
    for (var y = y0; y < y1; y++)
      for (var x = x0; x < x1; x++)
      {
        var i = (y * cap.Width + x) * 4;
        cap.Bgra[i] = 0; cap.Bgra[i + 1] = 0; cap.Bgra[i + 2] = 0; cap.Bgra[i + 3] = 255;
      }
  }

  /// <summary>Layout fires many times a second: the viewer hears "dirty" once until it reads again.</summary>
  public void Dirty()
  {
    if (Interlocked.Exchange(ref _dirtySent, 1) == 0) Signal?.Invoke("dirty");
  }

  public void Hidden(bool hidden)
  {
    IsHidden = hidden;
    Signal?.Invoke(hidden ? "hidden" : "shown");
  }

  public void ClientInput() => Signal?.Invoke("input");

  public void Dispose()
  {
    if (_disposed) return;
    _disposed = true;
    _ui.Post(() => { _watch?.Dispose(); _watch = null; });
  }
}
