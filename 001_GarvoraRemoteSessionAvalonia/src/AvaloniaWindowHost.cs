using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garvora.RemoteSession.Contract;
using Garvora.RemoteSession.Host;
using Garvora.RemoteSession.Platform;

namespace Garvora.RemoteSession.Avalonia;

/// <summary>The seams the composition root fills in — what this server shows depends on what it is hosting.</summary>
/// <param name="Screen">The registry name of the screen the app currently presents, or <c>null</c>.</param>
/// <param name="Secure">True while the current screen must show nothing — a PIN, a balance, a card. The tree is then reported empty.</param>
/// <param name="AtRoot">True at the application's root screen. When unset, the host reports that it is at the root.</param>
/// <param name="Back">
/// Presses the window's own back control, in-process, and reports whether there was one. Without one,
/// <c>nav.back</c> is delivered as Escape to the focused element.
/// </param>
public sealed record AvaloniaHostOptions(
  Func<string?>? Screen = null,
  Func<bool>?    Secure = null,
  Func<bool>?    AtRoot = null,
  Func<bool>?    Back   = null);

/// <summary>
/// Binds one running Avalonia window to the host's ports: pixels from <see cref="RenderTargetBitmap"/>,
/// the node tree from the live visual tree, and input raised as routed events on the controls themselves.
/// </summary>
public sealed class AvaloniaWindowHost : IFrameSource, IUiTreeSource, ICommandSink
{
  /// <summary>Hold length for synthesized <c>longPress</c>, milliseconds.</summary>
  public const int LongPressMs = 600;

  /// <summary>Length of a synthesized <c>swipe</c>, milliseconds.</summary>
  public const int SwipeMs = 300;

  /// <summary>Gap between synthesized swipe moves, milliseconds.</summary>
  private const int SwipeStepMs = 16;

  /// <summary>Collection bound: 2000 nodes.</summary>
  private const int MaxNodes = 2000;

  private readonly TopLevel              _top;
  private readonly AvaloniaHostOptions   _opts;

  /// <summary>Runs one command against the window and reports its verdict; <c>null</c> means done.</summary>
  public void Execute(NativeCmd cmd, UiNode? target, Action<Verdict?> done)
  {
    Verdict? verdict;
    try
    {
      switch (cmd.Op)
      {
        case "tap":
          verdict = Tap(cmd, target);
          break;
        case "longPress":
          Press(cmd, target, Math.Clamp(cmd.Ms ?? LongPressMs, 1, 5000), null, done);
          // Press reports through done later, from its timer, so this path must not fall through
          // to the done call below.
          return;
        case "swipe":
          if (cmd.To is not { } to)
          {
            verdict = new Verdict("invalid", null, null);
            break;
          }
          Press(cmd, target, Math.Clamp(cmd.Ms ?? SwipeMs, 1, 2000), new Point(to.X / Scale, to.Y / Scale), done);
          return;
        case "scrollBy":
          verdict = ScrollBy(cmd, target);
          break;
        case "text":
          verdict = TextCmd(cmd);
          break;
        case "key":
          verdict = KeyCmd(cmd);
          break;
        case "nav":
          verdict = cmd.Dir == "back" ? Back() : new Verdict("unsupported", "op", null);
          break;
        default:
          verdict = new Verdict("unsupported", "op", null);
          break;
      }
    }
    catch (Exception e) when (e is not OutOfMemoryException)
    {
      // Any failure while raising input is reported as a detached node. OutOfMemoryException is
      // left to propagate.
      verdict = new Verdict("stale_node", "node_detached", null);
    }
    done(verdict);
  }

  /// <summary>The command's point in window DIPs: its explicit point, else the centre of the target.</summary>
  private Point? WindowPoint(NativeCmd cmd, UiNode? target)
  {
    var scale = Scale;
    // An explicit point wins over the target. Bounds (100, 40, 60, 20) at scale 2 give the centre
    // (65, 25).
    if (cmd.Pt is { } pt) return new Point(pt.X / scale, pt.Y / scale);
    if (target is null) return null;
    var bounds = target.Bounds;
    return new Point((bounds.X + bounds.W / 2d) / scale, (bounds.Y + bounds.H / 2d) / scale);
  }

  /// <summary>The control under <paramref name="windowDip"/>, top-most surface first, with its root and the point in that root.</summary>
  internal (Control control, TopLevel root, Point local)? HitTest(Point windowDip)
  {
    var surfaces = Surfaces();
    var scale    = Scale;
    for (var i = surfaces.Count - 1; i >= 0; i--)
    {
      var surface = surfaces[i];
      // Surface offsets are in pixels, so they are divided by the scale to match the DIP point.
      var local   = new Point(windowDip.X - surface.Offset.X / scale, windowDip.Y - surface.Offset.Y / scale);
      var size    = surface.Root.ClientSize;
      if (local.X < 0 || local.Y < 0 || local.X >= size.Width || local.Y >= size.Height) continue;
      if (surface.Root.InputHitTest(local) is Control hit) return (hit, surface.Root, local);
      // A popup that covers the point takes it even where nothing in it is hit-testable.
      if (i > 0) return (surface.Root, surface.Root, local);
    }
    return null;
  }

  /// <summary>The live control with automation id <paramref name="tag"/>; with <paramref name="near"/>, the one closest to that box.</summary>
  internal Control? FindByTag(string tag, Box? near = null)
  {
    Control? best = null;
    var bestDistance = double.MaxValue;
    foreach (var live in CollectLive(out _))
    {
      if (live.Node.Id != tag) continue;
      if (near is not { } n) return live.Control;
      // Uses the Manhattan distance between top-left corners. On a tie, the earlier match is kept.
      var distance = Math.Abs(live.Node.Bounds.X - n.X) + Math.Abs(live.Node.Bounds.Y - n.Y);
      if (distance < bestDistance)
      {
        bestDistance = distance;
        best = live.Control;
      }
    }
    return best;
  }

  private Verdict? Tap(NativeCmd cmd, UiNode? target)
  {
    // No point at all means the node is missing. A point that hits nothing means it has detached.
    if (WindowPoint(cmd, target) is not { } at) return new Verdict("stale_node", "node_missing", null);
    if (HitTest(at) is not { } hit) return new Verdict("stale_node", "node_detached", null);
    // Each gesture gets a fresh pointer id, so capture from an earlier gesture does not carry
    // over.
    var pointer = new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true);
    // The scope marks these events as synthetic, so Watch does not count them as the user's.
    using (Synthetic.Enter())
    {
      var source = RaiseDown(pointer, hit.control, hit.root, hit.local);
      RaiseUp(pointer, source, hit.root, hit.local);
    }
    return null;
  }

  /// <summary>
  /// Presses at the command's point, holds for <paramref name="ms"/> and releases — moving towards
  /// <paramref name="to"/> on the way when given, which makes it a swipe.
  /// </summary>
  private void Press(NativeCmd cmd, UiNode? target, int ms, Point? to, Action<Verdict?> done)
  {
    if (WindowPoint(cmd, target) is not { } at)
    {
      done(new Verdict("stale_node", "node_missing", null));
      return;
    }
    if (HitTest(at) is not { } hit)
    {
      done(new Verdict("stale_node", "node_detached", null));
      return;
    }
    var pointer = new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true);
    var root    = hit.root;
    // The hit surface's origin in window DIPs; the end point moves into that surface by the same amount.
    var shift   = new Point(at.X - hit.local.X, at.Y - hit.local.Y);
    IInputElement source;
    using (Synthetic.Enter())
      source = RaiseDown(pointer, hit.control, root, hit.local);

    var started = Environment.TickCount64;
    var last    = hit.local;
    // From here on, done is called exactly once: after the release, or on the first failure.
    DispatcherTimer.Run(() =>
    {
      // Elapsed time as a fraction of the gesture, capped at 1. For example, 150 ms into a 300 ms
      // swipe gives 0.5.
      var progress = Math.Min(1d, (double)(Environment.TickCount64 - started) / ms);
      try
      {
        using (Synthetic.Enter())
        {
          if (to is { } end)
          {
            var goal = new Point(end.X - shift.X, end.Y - shift.Y);
            last = new Point(hit.local.X + (goal.X - hit.local.X) * progress, hit.local.Y + (goal.Y - hit.local.Y) * progress);
            // Once the press has captured the pointer, moves go to the captor, as real input
            // would.
            RaiseMove(pointer, pointer.Captured ?? source, root, last);
          }
          // Returning true keeps the timer running. The release happens only on the tick where
          // progress reaches 1.
          if (progress < 1d) return true;
          RaiseUp(pointer, source, root, last);
        }
      }
      catch (Exception e) when (e is not OutOfMemoryException)
      {
        done(new Verdict("stale_node", "node_detached", null));
        return false;
      }
      done(null);
      return false;
    }, TimeSpan.FromMilliseconds(to is null ? ms : SwipeStepMs));
  }

  private static ulong Now() => (ulong)Environment.TickCount64;

  private static IInputElement RaiseDown(Pointer pointer, Control element, TopLevel root, Point local)
  {
    var props = new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed);
    var args  = new PointerPressedEventArgs(element, pointer, root, local, Now(), props, KeyModifiers.None, 1);
    element.RaiseEvent(args);
    return element;
  }

  private static void RaiseMove(Pointer pointer, IInputElement element, TopLevel root, Point local)
  {
    // Elements that are not Interactive cannot receive routed events and get no move.
    if (element is not Interactive target) return;
    var props = new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.Other);
    target.RaiseEvent(new PointerEventArgs(InputElement.PointerMovedEvent, element, pointer, root, local, Now(), props, KeyModifiers.None));
  }

  /// <summary>Releases on whatever captured the pointer since the press, else on the pressed element.</summary>
  private static void RaiseUp(Pointer pointer, IInputElement source, TopLevel root, Point local)
  {
    var element = pointer.Captured ?? source;
    var props   = new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.LeftButtonReleased);
    if (element is Interactive target)
      target.RaiseEvent(new PointerReleasedEventArgs(element, pointer, root, local, Now(), props, KeyModifiers.None, MouseButton.Left));
    // Releases any capture taken during the gesture.
    pointer.Capture(null);
  }

  /// <summary>Scrolls the nearest ancestor <see cref="ScrollViewer"/> that can move in the requested direction.</summary>
  private Verdict? ScrollBy(NativeCmd cmd, UiNode? target)
  {
    if (WindowPoint(cmd, target) is not { } at) return new Verdict("stale_node", "node_missing", null);
    Visual? hit = HitTest(at)?.control;
    // When the point hits nothing, the tagged control nearest the target's box is used instead.
    if (hit is null && target is not null) hit = FindByTag(target.Id, target.Bounds);
    if (hit is null) return new Verdict("stale_node", "node_detached", null);

    var dx = cmd.Dx / Scale;
    var dy = cmd.Dy / Scale;
    for (var v = hit; v is not null; v = v.GetVisualParent())
    {
      if (v is not ScrollViewer sv) continue;
      // The half-DIP margin stops a rounding excess from counting as scrollable. An extent of
      // 600.3 over a viewport of 600 does not scroll.
      var vertical   = dy != 0 && sv.Extent.Height > sv.Viewport.Height + 0.5;
      var horizontal = dx != 0 && sv.Extent.Width  > sv.Viewport.Width  + 0.5;
      // A viewer that cannot move along a requested axis is skipped, so the search continues to an
      // outer one.
      if (!vertical && !horizontal) continue;
      // Only the axes that can move are changed. The ScrollViewer keeps the offset within its
      // range.
      sv.Offset = new Vector(horizontal ? sv.Offset.X + dx : sv.Offset.X, vertical ? sv.Offset.Y + dy : sv.Offset.Y);
      return null;
    }
    return new Verdict("unsupported", "element", null);
  }

  /// <summary>Types text into the focused field, focusing the tagged one first when the command names it.</summary>
  private Verdict? TextCmd(NativeCmd cmd)
  {
    // Focuses the named field only when focus is not already inside it.
    if (cmd.Tag is { } tag && FindByTag(tag) is { IsKeyboardFocusWithin: false } field)
    {
      using (Synthetic.Enter())
        field.Focus(NavigationMethod.Pointer);
    }
    if (Focused() is not Interactive focused) return new Verdict("no_focus", null, null);
    if (focused is not (TextBox or AutoCompleteBox or NumericUpDown)) return new Verdict("unsupported", "element", null);
    using (Synthetic.Enter())
      focused.RaiseEvent(new TextInputEventArgs { RoutedEvent = InputElement.TextInputEvent, Source = focused, Text = cmd.Insert ?? "" });
    return null;
  }

  /// <summary>
  /// A printable character with no modifier but Shift is typed as text into the focused field; anything
  /// else is pressed as a key on the focused element, or on the window when nothing has focus.
  /// </summary>
  private Verdict? KeyCmd(NativeCmd cmd)
  {
    var key    = cmd.Key ?? "";
    var mods   = ModsOf(cmd.Mods);
    var target = Focused() as Interactive ?? _top;
    // Length 2 is accepted only for a surrogate pair, so a character made of two UTF-16 units counts
    // as one character. Space is left to MapKey so it arrives as Key.Space. Any modifier besides
    // Shift, as in Ctrl+A, makes this a key press, not text.
    if ((key.Length == 1 || key.Length == 2 && char.IsSurrogatePair(key[0], key[1])) && !char.IsControl(key[0]) && key != " " && (mods & ~KeyModifiers.Shift) == 0)
    {
      if (target is not (TextBox or AutoCompleteBox or NumericUpDown)) return new Verdict("unsupported", "element", null);
      using (Synthetic.Enter())
        target.RaiseEvent(new TextInputEventArgs { RoutedEvent = InputElement.TextInputEvent, Source = target, Text = key });
      return null;
    }
    if (MapKey(key) is not { } mapped) return new Verdict("unsupported", "element", null);
    using (Synthetic.Enter())
      RaiseKey(target, mapped, mods, key.Length == 1 ? key : null);
    return null;
  }

  private static void RaiseKey(Interactive target, Key key, KeyModifiers mods, string? symbol)
  {
    target.RaiseEvent(new KeyEventArgs
    {
      RoutedEvent = InputElement.KeyDownEvent, Source = target, Key = key, KeyModifiers = mods, KeySymbol = symbol,
    });
    target.RaiseEvent(new KeyEventArgs
    {
      RoutedEvent = InputElement.KeyUpEvent, Source = target, Key = key, KeyModifiers = mods, KeySymbol = symbol,
    });
  }

  /// <summary>Wire modifier bits (1 Shift, 2 Control, 4 Alt, 8 Meta) to Avalonia's.</summary>
  internal static KeyModifiers ModsOf(int m)
    => ((m & 1) != 0 ? KeyModifiers.Shift   : KeyModifiers.None)
     | ((m & 2) != 0 ? KeyModifiers.Control : KeyModifiers.None)
     | ((m & 4) != 0 ? KeyModifiers.Alt     : KeyModifiers.None)
     | ((m & 8) != 0 ? KeyModifiers.Meta    : KeyModifiers.None);

  /// <summary>
  /// Letters map by offset from Key.A, case-insensitively, so "c" and "C" both give Key.C. Digits
  /// map from Key.D0. Both rely on Avalonia's Key enum listing A to Z and D0 to D9 in order.
  /// </summary>
  internal static Key? MapKey(string name) => name switch
  {
    "Enter"      => Key.Enter,
    "Tab"        => Key.Tab,
    "Backspace"  => Key.Back,
    "Delete"     => Key.Delete,
    "Escape"     => Key.Escape,
    "ArrowUp"    => Key.Up,
    "ArrowDown"  => Key.Down,
    "ArrowLeft"  => Key.Left,
    "ArrowRight" => Key.Right,
    "PageUp"     => Key.PageUp,
    "PageDown"   => Key.PageDown,
    "Home"       => Key.Home,
    "End"        => Key.End,
    "Space" or " " => Key.Space,
    _ when name.Length == 1 && char.IsAsciiLetter(name[0]) => Key.A + (char.ToUpperInvariant(name[0]) - 'A'),
    _ when name.Length == 1 && char.IsAsciiDigit(name[0])  => Key.D0 + (name[0] - '0'),
    _ => null,
  };

  /// <summary>The app's own back control when it offers one, else Escape on the focused element.</summary>
  private Verdict? Back()
  {
    using (Synthetic.Enter())
    {
      // Running inside the synthetic scope keeps input raised by the app's back action from
      // counting as the user's. If there is no back action, or it returns false, Escape follows.
      if (_opts.Back?.Invoke() ?? false) return null;
      RaiseKey(Focused() as Interactive ?? _top, Key.Escape, KeyModifiers.None, null);
    }
    return null;
  }

  public AvaloniaWindowHost(TopLevel top, AvaloniaHostOptions? options = null,
                            SyntheticInput? synthetic = null)
  { _top = top; _opts = options ?? new(); Synthetic = synthetic ?? new(); }

  /// <summary>
  /// Marks input this host raises itself, so that <see cref="Watch"/> does not count it as the user's.
  /// </summary>
  public SyntheticInput Synthetic { get; }

  /// <summary>The window this host watches.</summary>
  public TopLevel Top => _top;

  /// <summary>The three ports this host fills.</summary>
  public (IFrameSource frames, IUiTreeSource tree, ICommandSink commands) Ports() => (this, this, this);

  /// <summary>
  /// Falls back to 1 when the window reports no positive scaling.
  /// </summary>
  internal double Scale => _top.RenderScaling > 0 ? _top.RenderScaling : 1.0;

  internal readonly record struct Surface(TopLevel Root, PixelPoint Offset);

  internal List<Surface> Surfaces()
  {
    // The window is always first, at offset zero. Popups follow their owners, so a later entry is
    // higher in the stacking order. HitTest and Focused walk the list backwards for that reason.
    var list = new List<Surface> { new(_top, default) };
    PixelPoint origin;
    // If the window cannot report its screen position, only the window itself is returned.
    try { origin = _top.PointToScreen(default); } catch (Exception e) when (e is not OutOfMemoryException) { return list; }
    AddPopups(_top, origin, list, level: 0);
    return list;
  }

  /// <summary>
  /// Adds the native popups opened from <paramref name="owner"/>, and theirs, with their offset from the window.
  /// <paramref name="level"/> bounds the recursion.
  /// </summary>
  private static void AddPopups(TopLevel owner, PixelPoint origin, List<Surface> list, int level)
  {
    // Levels 0 to 4 are followed, so at most five levels of nested popups.
    if (level > 4) return;
    IReadOnlyList<Popup> opened;
    try { opened = owner.OpenedPopups; } catch (Exception e) when (e is not OutOfMemoryException) { return; }
    foreach (var popup in opened)
    {
      // Overlay-layer popups live in the window's own visual tree and are already covered by it.
      if (!popup.IsOpen || popup.IsUsingOverlayLayer) continue;
      var child = popup.Child;
      if (child is null) continue;
      // A root equal to its owner is skipped so the recursion cannot revisit it.
      if (TopLevel.GetTopLevel(child) is not PopupRoot root || ReferenceEquals(root, owner) || !root.IsVisible) continue;

      PixelPoint at;
      try { at = root.PointToScreen(default); } catch (Exception e) when (e is not OutOfMemoryException) { continue; }
      // Offsets are in pixels, relative to the window's origin, not to the owning popup.
      list.Add(new Surface(root, new PixelPoint(at.X - origin.X, at.Y - origin.Y)));
      AddPopups(root, origin, list, level + 1);
    }
  }

  /// <summary>True while there is nothing on screen to read — a minimised or invisible window.</summary>
  internal bool IsHidden()
    => _top is Window w && w.WindowState == WindowState.Minimized || !_top.IsVisible;

  /// <summary>The window's size in frame pixels — where input is scaled from, and where we know whether a click landed.</summary>
  public (int width, int height)? WindowSize()
  {
    if (IsHidden()) return null;
    // An 800×600 DIP client area at scale 1.5 is 1200×900 pixels.
    var px = PixelSize.FromSize(_top.ClientSize, Scale);
    // A window with a zero dimension has nothing to capture or aim at.
    return px.Width > 0 && px.Height > 0 ? (px.Width, px.Height) : null;
  }

  /// <summary>The window and its native popups, rendered at the window's size and scale.</summary>
  public WindowCapture? Capture()
  {
    if (WindowSize() is not (var width, var height)) return null;
    var scale = Scale;
    var px    = new PixelSize(width, height);
    var bgra  = Render(_top, px, scale);
    if (bgra is null) return null;

    // Overlay-layer popups are part of the window's visual tree and were rendered with it; a native
    // popup is its own window, so it is rendered separately and composited over the window.
    var surfaces = Surfaces();
    // Index 0 is the window, already rendered. Popups are composited in list order, so nested ones
    // land above their owners.
    for (var i = 1; i < surfaces.Count; i++)
    {
      var s  = surfaces[i];
      var ppx = PixelSize.FromSize(s.Root.ClientSize, scale);
      if (ppx.Width <= 0 || ppx.Height <= 0) continue;
      var pb = Render(s.Root, ppx, scale);
      if (pb is not null) BlendOver(bgra, width, height, pb, ppx.Width, ppx.Height, s.Offset.X, s.Offset.Y);
    }
    return new WindowCapture(width, height, bgra, scale, null);
  }

  /// <summary>
  /// Draws a window's visual tree to premultiplied BGRA bytes at <paramref name="px"/>, with
  /// <paramref name="scale"/> as the render DPI factor.
  /// </summary>
  internal static byte[]? Render(TopLevel root, PixelSize px, double scale)
  {
    // A DPI of 96 × scale makes px pixels cover the window's size in DIPs. Scale 2 gives 192 DPI.
    using var bmp = new RenderTargetBitmap(px, new Vector(96 * scale, 96 * scale));
    bmp.Render(root);
    // Rows are tightly packed at 4 bytes per pixel, with no padding.
    var stride = px.Width * 4;
    var bgra   = new byte[stride * px.Height];
    // The array is pinned so native code can write into it, and it is freed even if the copy
    // throws.
    var pin    = GCHandle.Alloc(bgra, GCHandleType.Pinned);
    try { bmp.CopyPixels(new PixelRect(0, 0, px.Width, px.Height), pin.AddrOfPinnedObject(), bgra.Length, stride); }
    finally { pin.Free(); }

    if (bmp.Format is { } f && f == PixelFormat.Rgba8888) SwapRb(bgra);
    // BlendOver expects premultiplied pixels, so unpremultiplied output is converted here.
    if (bmp.AlphaFormat == AlphaFormat.Unpremul) Premultiply(bgra);
    return bgra;
  }

  private static void SwapRb(byte[] b)
  {
    for (var i = 0; i + 3 < b.Length; i += 4) (b[i], b[i + 2]) = (b[i + 2], b[i]);
  }

  private static void Premultiply(byte[] b)
  {
    for (var i = 0; i + 3 < b.Length; i += 4)
    {
      var a = b[i + 3];
      if (a is 255) continue;
      // Integer arithmetic truncates, so 200 at alpha 128 becomes 100.
      b[i] = (byte)(b[i] * a / 255); b[i + 1] = (byte)(b[i + 1] * a / 255); b[i + 2] = (byte)(b[i + 2] * a / 255);
    }
  }

  /// <summary>
  /// <paramref name="src"/>, <paramref name="sw"/>×<paramref name="sh"/>, composited over <paramref name="dst"/> at (x,y) as the <b>foreground</b>,
  /// source-over on premultiplied pixels, which keeps the antialiasing of rounded corners.
  /// </summary>
  internal static void BlendOver(byte[] dst, int dw, int dh, byte[] src, int sw, int sh, int x, int y)
  {
    // Clips the source rectangle to the destination. A popup reaching past any edge of the window
    // loses only the part outside.
    var x0 = Math.Max(0, x); var y0 = Math.Max(0, y);
    var x1 = Math.Min(dw, x + sw); var y1 = Math.Min(dh, y + sh);
    for (var yy = y0; yy < y1; yy++)
    {
      var di = (yy * dw + x0) * 4;
      // The first source column is x0 − x. With x = −10, copying starts at source column 10.
      var si = ((yy - y) * sw + (x0 - x)) * 4;
      for (var xx = x0; xx < x1; xx++)
      {
        var a = src[si + 3];
        if (a != 0)
        {
          if (a == 255) { dst[di] = src[si]; dst[di + 1] = src[si + 1]; dst[di + 2] = src[si + 2]; dst[di + 3] = 255; }
          else
          {
            var inv = 255 - a;
            // With premultiplied source, each channel is at most a, so src + dst×(255−a)/255 never
            // exceeds 255 and the byte cast cannot wrap. With a 128, src 100 and dst 200, the
            // result is 100 + 99 = 199.
            dst[di]     = (byte)(src[si]     + dst[di]     * inv / 255);
            dst[di + 1] = (byte)(src[si + 1] + dst[di + 1] * inv / 255);
            dst[di + 2] = (byte)(src[si + 2] + dst[di + 2] * inv / 255);
            dst[di + 3] = (byte)(a           + dst[di + 3] * inv / 255);
          }
        }
        di += 4; si += 4;
      }
    }
  }

  /// <summary>
  /// Layout and visibility notifications, and the user's own input. There is no navigation hook — a
  /// screen change in Avalonia is itself a layout change.
  /// </summary>
  public IDisposable Watch(IHostSignals signals)
  {
    // Starts from the current state so Hidden is signalled only on a change.
    var hidden = IsHidden();
    EventHandler layout = (_, _) => signals.Dirty();

    EventHandler<AvaloniaPropertyChangedEventArgs> props = (_, e) =>
    {
      if (e.Property != Window.WindowStateProperty && e.Property != Visual.IsVisibleProperty
          && e.Property != TopLevel.ClientSizeProperty) return;
      var h = IsHidden();
      if (h != hidden) { hidden = h; signals.Hidden(h); }
      signals.Dirty();
    };

    // Tunnelling handlers on the root see input for every control in the window. A synthesized
    // input is the request's own, so only the user's count.
    void Input(object? sender, RoutedEventArgs e) { if (!Synthetic.IsActive) signals.ClientInput(); }

    _top.LayoutUpdated += layout;
    _top.PropertyChanged += props;
    // Tunnel handlers with handledEventsToo: true still see input that a control marks handled.
    _top.AddHandler(InputElement.PointerPressedEvent, Input, RoutingStrategies.Tunnel, handledEventsToo: true);
    _top.AddHandler(InputElement.PointerWheelChangedEvent, Input, RoutingStrategies.Tunnel, handledEventsToo: true);
    _top.AddHandler(InputElement.KeyDownEvent, Input, RoutingStrategies.Tunnel, handledEventsToo: true);
    _top.AddHandler(InputElement.TextInputEvent, Input, RoutingStrategies.Tunnel, handledEventsToo: true);

    return new Unwatch(() =>
    {
      _top.LayoutUpdated -= layout;
      _top.PropertyChanged -= props;
      _top.RemoveHandler(InputElement.PointerPressedEvent, Input);
      _top.RemoveHandler(InputElement.PointerWheelChangedEvent, Input);
      _top.RemoveHandler(InputElement.KeyDownEvent, Input);
      _top.RemoveHandler(InputElement.TextInputEvent, Input);
    });
  }

  private sealed class Unwatch(Action off) : IDisposable
  {
    private bool _done;
    /// <summary>
    /// Disposing twice detaches only once.
    /// </summary>
    public void Dispose() { if (_done) return; _done = true; off(); }
  }

  /// <summary>
  /// One reading of the window. While the app marks its screen secure the reading is empty. Which
  /// screen is showing comes from the app's <see cref="AvaloniaHostOptions.Screen"/>.
  /// </summary>
  public UiTreeSnapshot? Collect()
  {
    // A secure screen reports no nodes, no masks, no screen name and no focus.
    if (_opts.Secure?.Invoke() ?? false)
      return new UiTreeSnapshot([], [], null, null, AtRoot(), Secure: true);

    var nodes = CollectLive(out var masks);
    return new UiTreeSnapshot(
      nodes.ConvertAll(l => l.Node),
      masks,
      _opts.Screen?.Invoke(),
      FocusId(),
      AtRoot(),
      Secure: false);
  }

  /// <summary>True when the app declines to say — a host with one root is always at it.</summary>
  private bool AtRoot() => _opts.AtRoot?.Invoke() ?? true;

  /// <summary>The automation id of the focused element, or of its nearest ancestor that has one.</summary>
  private string? FocusId()
  {
    if (Focused() is not Visual focused) return null;
    for (Visual? v = focused; v is not null; v = v.GetVisualParent())
    {
      if (v is not Control c) continue;
      var id = AutomationProperties.GetAutomationId(c);
      if (!string.IsNullOrEmpty(id)) return id;
    }
    return null;
  }

  /// <summary>The focused element, searching the window and its popups, top-most first.</summary>
  internal IInputElement? Focused()
  {
    var surfaces = Surfaces();  // _top is always among them
    // Each popup root has its own focus manager, so the top-most one with focus wins.
    for (var i = surfaces.Count - 1; i >= 0; i--)
    {
      var f = surfaces[i].Root.FocusManager?.GetFocusedElement();
      if (f is not null) return f;
    }
    return null;
  }

  /// <summary>
  /// Every element <i>currently</i> reachable by its automation id, paired with the control, and the
  /// boxes of unnamed password fields in <paramref name="masks"/>. Commands re-resolve against this
  /// rather than holding references from <see cref="Collect"/>.
  /// </summary>
  internal List<Live> CollectLive(out List<Box> masks)
  {
    var live  = new List<Live>();
    var secrets = new List<Box>();
    var scale = Scale;
    // Each surface is walked with its own client area as the starting clip. Window nodes come
    // first, then the popups'.
    foreach (var surface in Surfaces())
    {
      var s = surface.Root.ClientSize;
      Walk(surface, surface.Root, new Rect(0, 0, s.Width, s.Height), 0, scale, live, secrets);
    }
    masks = secrets;
    return live;
  }

  internal readonly record struct Live(UiNode Node, Control Control, Surface Surface);

  /// <summary>
  /// <paramref name="clip"/> is the region of the window still visible at <paramref name="v"/> — the
  /// intersection of every clipping ancestor between it and the window. Without it a control scrolled
  /// out of its panel would report its declared box.
  /// </summary>
  private static void Walk(Surface surface, Visual v, Rect clip, int depth, double scale, List<Live> nodes, List<Box> masks)
  {
    // The node cap is checked on entry. Invisible or fully transparent elements are skipped
    // together with their subtrees.
    if (nodes.Count >= MaxNodes || !v.IsVisible || v.Opacity <= 0) return;
    Rect visibleBounds;
    try
    {
      var origin = v.TranslatePoint(default, surface.Root);
      // An element that cannot be placed in its root gets an empty box and is not reported itself.
      visibleBounds = origin is { } o ? new Rect(o, v.Bounds.Size) : default;
    }
    catch (Exception e) when (e is not OutOfMemoryException) { return; }

    var visible  = visibleBounds.Intersect(clip);
    // Only clipping elements narrow what their descendants can show.
    if (v.ClipToBounds) clip = visible;

    // Depth grows only under reported nodes, so unnamed wrappers add no levels.
    var childDepth = depth;
    if (v is Control c)
    {
      var id       = AutomationProperties.GetAutomationId(c);
      // A PasswordChar of '\0' means the field does not mask its text.
      var isSecret = c is TextBox { PasswordChar: not '\0' };

      // A transparent panel paints nothing of its own, so the area it occupies is the union of its
      // children's. A panel with a background painted its own box and is left alone.
      if (!string.IsNullOrEmpty(id) && c is Panel { Background: null } panel)
        visible = ChildrenRect(surface, panel).Intersect(visible);

      // A node must show at least 1 DIP in each direction to be reported.
      if (visible.Width >= 1 && visible.Height >= 1)
      {
        var box = ToBox(visible, scale, surface.Offset);
        if (!string.IsNullOrEmpty(id))
        {
          // Password contents never enter the tree: a secret node carries no label.
          nodes.Add(new Live(new UiNode(id, RoleOf(c), depth, box, isSecret ? null : LabelOf(c),
                                        Disabled: !c.IsEffectivelyEnabled, Secret: isSecret, Scrollable: ScrollOf(c)), c, surface));
          childDepth = depth + 1;
        }
        else if (isSecret) masks.Add(box);
      }
      // A secret hides its children's text too — the password inside.
      if (isSecret) return;
    }

    if (clip.Width < 1 || clip.Height < 1) return;  // nothing under it can be visible either
    foreach (var child in v.GetVisualChildren())
      Walk(surface, child, clip, childDepth, scale, nodes, masks);
  }

  /// <summary>
  /// The union of a panel's visible children's boxes, in the surface's DIPs. Empty when it has no
  /// visible children.
  /// </summary>
  private static Rect ChildrenRect(Surface surface, Panel panel)
  {
    Rect? union = null;
    foreach (var child in panel.Children)
    {
      if (!child.IsVisible || child.Opacity <= 0 || child.Bounds.Width <= 0 || child.Bounds.Height <= 0) continue;
      if (child.TranslatePoint(default, surface.Root) is not { } o) continue;
      var box = new Rect(o, child.Bounds.Size);
      union = union is { } u ? u.Union(box) : box;
    }
    // With no visible children, the empty result makes the panel itself go unreported.
    return union ?? default;
  }

  /// <summary>
  /// Rect (10.4, 20, 100.25, 50) at scale 1.5 with offset (200, 0) gives X 216, Y 30, W 150, H 75.
  /// </summary>
  internal static Box ToBox(Rect r, double scale, PixelPoint offset) => new(
    X: (int)Math.Round(r.X * scale) + offset.X,
    Y: (int)Math.Round(r.Y * scale) + offset.Y,
    W: (int)Math.Round(r.Width  * scale),
    H: (int)Math.Round(r.Height * scale));

  /// <summary>
  /// The role an app knows a control by, read from its type; anything unrecognised is a
  /// <c>dialog</c> when its type name says so, else <c>other</c>.
  /// </summary>
  internal static string RoleOf(Control c) => c switch
  {
    TopLevel                                            => "screen",
    CheckBox                                            => "checkbox",
    RadioButton or ToggleSwitch or ToggleButton         => "toggle",
    HyperlinkButton                                     => "link",
    Button                                              => "button",
    TextBox or AutoCompleteBox or NumericUpDown         => "input",
    TabItem                                             => "tab",
    ListBoxItem or TreeViewItem or MenuItem             => "item",
    MenuFlyoutPresenter or ContextMenu or Menu          => "menu",
    ListBox or ComboBox or TreeView or ItemsControl     => "list",
    TextBlock                                           => "text",
    Image                                               => "image",
    _ when c.GetType().Name.EndsWith("Dialog", StringComparison.Ordinal) => "dialog",
    _                                                   => "other",
  };

  /// <summary>Which directions this element will scroll, or null.</summary>
  internal static string? ScrollOf(Control c)
  {
    if (c is not ScrollViewer sv) return null;
    // Uses the same half-DIP margin as ScrollBy, so a node reported as scrollable is one ScrollBy
    // will move.
    var v = sv.Extent.Height > sv.Viewport.Height + 0.5;
    var h = sv.Extent.Width  > sv.Viewport.Width  + 0.5;
    return v && h ? "both" : v ? "v" : h ? "h" : null;
  }

  /// <summary>
  /// The label an app reads a control by, in the order a person reads it: an explicit name, then
  /// the text inside (possibly nested), then a field's placeholder. Role says what a control IS;
  /// this says what it SAYS.
  /// </summary>
  internal static string? LabelOf(Control c)
  {
    var named = AutomationProperties.GetName(c);
    if (!string.IsNullOrWhiteSpace(named)) return named;

    switch (c)
    {
      // A field's own text is deliberately NOT the label: what was typed into it is not its name.
      // The placeholder is the sign.
      case TextBox tb: return !string.IsNullOrWhiteSpace(tb.Watermark) ? tb.Watermark : null;
      // A pick-list's current value is not its label either.
      case AutoCompleteBox:
      case NumericUpDown:
      case ComboBox:
        return null;
      case TextBlock tb:
        return !string.IsNullOrWhiteSpace(tb.Text) ? tb.Text : null;
      // Non-string content falls through to FirstText.
      case ContentControl { Content: string s }:
        return !string.IsNullOrWhiteSpace(s) ? s : null;
      default:
        break;
    }
    return FirstText(c, 0);
  }

  /// <summary>First readable text at or under <paramref name="v"/>, visible controls only, bounded in depth.</summary>
  private static string? FirstText(Visual v, int level)
  {
    if (level > 6) return null;  // a row's text is at most a few Panels deep
    foreach (var child in v.GetVisualChildren())
    {
      // Editable fields and text presenters are skipped so typed text never becomes a label.
      if (!child.IsVisible || child is TextBox or TextPresenter or AutoCompleteBox or NumericUpDown) continue;
      if (child is TextBlock tb && tb.Text is { } t && !string.IsNullOrWhiteSpace(t)) return t;
      if (FirstText(child, level + 1) is { } found) return found;
    }
    return null;
  }

}
