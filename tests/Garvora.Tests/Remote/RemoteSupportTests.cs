/*
 * Runs remote support end to end: a relay on a free port, a RemoteSupport host over a headless
 * Avalonia window, and a viewer stub that joins with the support code the host publishes. One test
 * follows a session from Allow through Offering and Hosting, reads the tree and taps a button,
 * then ends it from the viewer. The other declines a join request and checks that accepting it
 * afterwards fails.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Garvora.RemoteSession;
using Garvora.RemoteSession.Avalonia;
using Garvora.RemoteSession.Marks;
using Garvora.RemoteViewerStub;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Garvora.Tests.Remote;

public class RemoteSupportTests
{
  /// <summary>
  /// Polls every 20 ms for up to 500 tries, about ten seconds, then asserts, so a condition that
  /// never holds fails the test instead of hanging.
  /// </summary>
  private static async Task Until(Func<bool> done)
  {
    for (var i = 0; i < 500 && !done(); i++) await Task.Delay(20);
    Assert.True(done());
  }

  private static async Task<(WebApplication relay, Uri url)> StartRelay()
  {
    // Port 0 lets the relay pick a free port; the trailing slash keeps relative paths resolving
    // under its base URL.
    var relay = Relay.Build(["--port", "0"]);
    await relay.StartAsync();
    return (relay, new Uri(relay.Urls.First() + "/"));
  }

  /// <summary>
  /// Each host gets a fixed staff token and a support-code file in a fresh temp directory, so tests
  /// never share a code.
  /// </summary>
  private static RemoteSupport Support(Window window, Uri relay) => new(
    new RemoteSupportConfig(new PosRemoteMarks(), "1.0.0", "linux", AvaloniaRemoteDispatcher.Instance,
                            () => new AvaloniaWindowHost(window).Ports()),
    new HttpClient(), _ => Task.FromResult<string?>("staff-token"), () => relay,
    Path.Combine(Path.GetTempPath(), "garvora-remote-" + Guid.NewGuid().ToString("N"), "support-code.json"));

  [AvaloniaFact]
  public async Task Operator_joins_by_code_reads_the_tree_taps_and_ends_the_session()
  {
    var (relay, url) = await StartRelay();
    await using var _ = relay;
    var clicks = 0;
    var pay = new Button { Content = "Pay" };
    AutomationProperties.SetAutomationId(pay, "pay");
    pay.Click += (_, _) => clicks++;
    var window = new Window { Width = 300, Height = 200, Content = pay };
    window.Show();
    // Renders the window once so the viewer's tap lands on the laid-out button.
    WindowHostTests.Shown();
    using var support = Support(window, url);

    support.Allow();
    await Until(() => support.State is RemoteUiState.Offering);
    using var viewer = await ViewerSession.ConnectAsync(url, support.SupportCode!, new Dictionary<string, string?> { ["name"] = "Ирина", ["scope"] = "manage" });
    Assert.Equal("started", (await viewer.WaitStartedAsync()).GetProperty("t").GetString());
    await Until(() => support.State is RemoteUiState.Hosting);
    // The operator name and scope come from the parameters the viewer joined with.
    Assert.Equal(("Ирина", "manage"), (((RemoteUiState.Hosting)support.State).Operator, ((RemoteUiState.Hosting)support.State).Scope));

    var tree = await viewer.AskAsync(new { op = "tree" });
    Assert.Contains(tree.GetProperty("tree").GetProperty("nodes").EnumerateArray(), n => n.GetProperty("id").GetString() == "pay");
    Assert.True((await viewer.AskAsync(new { op = "tap", tag = "pay" })).GetProperty("ok").GetBoolean());
    Assert.Equal(1, clicks);

    await viewer.CloseAsync();
    await Until(() => support.State is RemoteUiState.Ended);
    Assert.Equal("operator_end", ((RemoteUiState.Ended)support.State).Reason);
  }

  [AvaloniaFact]
  public async Task Declined_request_leaves_the_panel_and_cannot_be_accepted_later()
  {
    var (relay, url) = await StartRelay();
    await using var _ = relay;
    var window = new Window { Width = 300, Height = 200 };
    window.Show();
    using var support = Support(window, url);
    using var watch = support.WatchRequests();
    await Until(() => support.SupportCode is not null);

    // With request set, the join shows up as an Incoming request for the till to accept or
    // decline.
    using var viewer = await ViewerSession.ConnectAsync(url, support.SupportCode!,
      new Dictionary<string, string?> { ["name"] = "Олег", ["kind"] = "account", ["scope"] = "read", ["request"] = "1" });
    await Until(() => support.Incoming is not null);
    var req = support.Incoming!;
    Assert.Equal(("Олег", "account", "read"), (req.OperatorName, req.OperatorKind, req.Scope));

    support.Decline(req);
    Assert.Null(support.Incoming);
    Assert.Equal("declined", (await viewer.WaitStartedAsync()).GetProperty("t").GetString());

    // Accepting the request after it was declined drives the host to Failed with request_gone.
    support.Accept(req);
    await Until(() => support.State is RemoteUiState.Failed);
    Assert.Equal("request_gone", ((RemoteUiState.Failed)support.State).Code);
  }
}
