/*
 * Drives AvaloniaWindowHost's frame, tree and command ports through RemoteCommandHost on headless
 * windows. Open lays the given controls in a panel, shows and renders the window, then wires the
 * host. A null Verdict marks a command that ran, and the view-only test expects the code
 * forbidden. The tests cover reading the tree, tapping, typing, going back, capturing frames and
 * hiding password boxes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Garvora.RemoteSession.Avalonia;
using Garvora.RemoteSession.Contract;
using Garvora.RemoteSession.Host;
using Xunit;

namespace Garvora.Tests.Remote;

public class WindowHostTests
{
  private static (Window window, RemoteCommandHost host) Open(params Control[] children)
  {
    var panel = new StackPanel();
    panel.Children.AddRange(children);
    var window = new Window { Width = 320, Height = 200, Content = panel };
    window.Show();
    Shown();
    var (frames, tree, commands) = new AvaloniaWindowHost(window).Ports();
    return (window, new RemoteCommandHost(frames, tree, commands, AvaloniaRemoteDispatcher.Instance));
  }

  /// <summary>Lays the window out and renders it once, so hit tests see it.</summary>
  internal static void Shown()
  {
    // Jobs run before and after the forced render tick, so layout is done before the frame and any
    // work it queues is flushed.
    Dispatcher.UIThread.RunJobs();
    AvaloniaHeadlessPlatform.ForceRenderTimerTick();
    Dispatcher.UIThread.RunJobs();
  }

  /// <summary>
  /// The automation id is what the host reports as the node id and accepts as the tap tag.
  /// </summary>
  private static T Tagged<T>(T control, string id) where T : Control
  {
    AutomationProperties.SetAutomationId(control, id);
    return control;
  }

  [AvaloniaFact]
  public async Task Viewer_reads_taps_types_and_captures_a_live_window()
  {
    var clicks = 0;
    var pay = Tagged(new Button { Content = "Pay" }, "pay");
    pay.Click += (_, _) => clicks++;
    var note = Tagged(new TextBox(), "note");
    var (window, host) = Open(pay, note);

    var tree = (await host.RunAsync(new NativeCmd { Op = "tree" })).Tree!;
    var node = Assert.Single(tree.Nodes, n => n.Id == "pay");
    Assert.Equal(("button", "Pay"), (node.Role, node.Label));

    Assert.Null((await host.RunAsync(new NativeCmd { Op = "tap", Tag = "pay" })).Verdict);
    Assert.Equal(1, clicks);

    Assert.Null((await host.RunAsync(new NativeCmd { Op = "text", Tag = "note", Insert = "table 4" })).Verdict);
    Assert.Equal("table 4", note.Text);

    var escapes = 0;
    // handledEventsToo counts the Escape even if a control marks it handled.
    window.AddHandler(InputElement.KeyDownEvent, (_, e) => escapes += e.Key == Key.Escape ? 1 : 0, handledEventsToo: true);
    // nav.back is expected to arrive as exactly one Escape key press.
    Assert.Null((await host.RunAsync(new NativeCmd { Op = "nav.back" })).Verdict);
    Assert.Equal(1, escapes);

    var frame = (await host.RunAsync(new NativeCmd { Op = "frame" })).Frame!;
    var px = PixelSize.FromSize(window.ClientSize, window.RenderScaling);
    Assert.Equal((px.Width, px.Height), (frame.Width, frame.Height));
    // Four BGRA bytes per pixel, at client size times render scaling.
    Assert.Equal(px.Width * px.Height * 4, frame.Bgra.Length);
  }

  [AvaloniaFact]
  public async Task View_only_session_refuses_input_and_frames_hide_passwords()
  {
    var clicks = 0;
    var pay = Tagged(new Button { Content = "Pay" }, "pay");
    pay.Click += (_, _) => clicks++;
    var pin = new TextBox { PasswordChar = '*', Text = "1234", Width = 100, Background = Avalonia.Media.Brushes.White };
    var (_, host) = Open(pay, pin);
    // Turning off Control makes the session view-only.
    host.Control = false;

    Assert.Equal("forbidden", (await host.RunAsync(new NativeCmd { Op = "tap", Tag = "pay" })).Verdict?.Code);
    Assert.Equal(0, clicks);

    var tree  = (await host.RunAsync(new NativeCmd { Op = "tree" })).Tree!;
    var mask  = Assert.Single(tree.Masks);
    var frame = (await host.RunAsync(new NativeCmd { Op = "frame" })).Frame!;
    // Every pixel in the password box's mask rectangle must be opaque black, read at byte offset
    // (y × width + x) × 4.
    for (var y = mask.Y; y < mask.Y + mask.H; y++)
      for (var x = mask.X; x < mask.X + mask.W; x++)
        Assert.Equal(new byte[] { 0, 0, 0, 255 }, frame.Bgra.AsSpan((y * frame.Width + x) * 4, 4).ToArray());
  }
}
