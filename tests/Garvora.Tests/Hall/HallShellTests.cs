using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Session;
using Xunit;

namespace Garvora.Tests.Hall;

/// <summary>The hall plan as the shell opens it: a guest's call is answered at the stand-in and a free table starts its ticket.</summary>
public sealed class HallShellTests
{
    [AvaloniaFact]
    public async Task CallIsAnsweredFromTheHallAndAFreeTableStartsItsTicket()
    {
        await using var till = await SignedIn.StartAsync("hall-shell");
        await till.SignInAsync();
        var call = HallJobsTests.PutOrder(till, "o-call", "open", call: true, table: "t-2");
        var shell = await till.ShellAsync();
        async Task<Control> Part(Func<Control, bool> match, string what)
        {
            for (var i = 0; i < 200; i++)
            {
                if (till.Window!.GetLogicalDescendants().OfType<Control>().FirstOrDefault(match) is { } found) return found;
                await Task.Delay(10);
                AvaloniaHeadlessPlatform.ForceRenderTimerTick();
                Dispatcher.UIThread.RunJobs();
            }
            throw new TimeoutException(what);
        }
        async Task Tap(Func<Control, bool> match, string what)
        {
            var peer = ControlAutomationPeer.CreatePeerForElement(await Part(match, what));
            if (peer is IToggleProvider toggle) toggle.Toggle();
            else ((IInvokeProvider)peer).Invoke();
            Dispatcher.UIThread.RunJobs();
        }
        bool Id(Control c, string id) => AutomationProperties.GetAutomationId(c) == id;
        await Part(_ => shell.Session.Controller.Taking.Value.Location is not null, "location");

        shell.OpenHall();
        await Tap(c => Id(c, "pos-hall-tab-calls"), "calls tab");
        await Tap(c => Id(c, "pos-hall-call-ack-o-call"), "call");
        await Part(_ => File.ReadAllText(call).Contains("\"waiterCallActive\":false"), "call answered at the stand-in");

        await Tap(c => Id(c, "pos-hall-tab-scheme"), "plan tab");
        await Tap(c => c is Button && AutomationProperties.GetName(c) == "1", "table 1");
        Assert.Equal("t-1", ((PosTaking)shell.Taking!).Controller.Taking.Value.Table?.Id);
        Assert.Empty(till.Window!.GetLogicalDescendants().OfType<HallPanelView>());
    }
}
