using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Garvora.Pos;
using Garvora.Pos.App.Design.ListMode;
using Garvora.Pos.Design.Model;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Design.Write;
using Garvora.Pos.Money;
using Xunit;

namespace Garvora.Tests.Design;

/// <summary>Design mode as the shell opens it: the manager's PIN admits, a move is undone, a rename is saved and the stand-in serves it.</summary>
public sealed class DesignShellTests
{
    [AvaloniaFact]
    public async Task ApprovedEditIsUndoneThenSavedAndServedByTheStandIn()
    {
        await using var till = await SignedIn.StartAsync("design-shell");
        await till.SignInAsync();
        var shell = await till.ShellAsync();
        async Task<Control> Part(Func<Control, bool> match, string what)
        {
            for (var i = 0; i < 1000; i++)
            {
                if (till.Window!.GetLogicalDescendants().OfType<Control>().FirstOrDefault(match) is { } found) return found;
                await Task.Delay(10);
                AvaloniaHeadlessPlatform.ForceRenderTimerTick();
                Dispatcher.UIThread.RunJobs();
            }
            throw new TimeoutException(what);
        }
        async Task Tap(string id)
        {
            var peer = ControlAutomationPeer.CreatePeerForElement(await Part(c => AutomationProperties.GetAutomationId(c) == id && c.IsEffectivelyEnabled, id));
            ((IInvokeProvider)peer).Invoke();
            Dispatcher.UIThread.RunJobs();
        }
        await Part(_ => shell.Session.Controller.Taking.Value.Location is not null, "location");
        var pad = shell.Models.Operator;

        shell.Design.OpenEntry(PosDesignVia.Command);
        await Tap(shell.Design.CanDesign() ? "pos-dm-entry-here" : "pos-dm-entry-approve");
        await Part(_ => pad.Pad.Value.Request is PinPadRequest.Approve, "manager PIN pad");
        foreach (var c in "1111") pad.Digit(c);
        await pad.SubmitAsync();
        await Part(_ => shell.Design.Overlay is { } o && o.Registry.Items.Any(i => i.Zone == "menuBar"), "design mode");

        var items = shell.Design.Overlay!.Registry.Items.Where(i => i.Zone == "menuBar").Select(i => i.Id).ToList();
        Assert.Null(shell.Design.Apply(PosDesignOp.Move(items[^1], "menuBar", 0)));
        await Tap("pos-dm-undo");
        Assert.False(shell.Design.Session!.Dirty);
        await Tap("pos-dm-view-list");
        Assert.True(PosDesignViewState.For(shell.Design)!.ListActive);
        await Tap("pos-dm-view-screen");

        await Tap("pos-dm-redo");
        var w = await shell.Design.SaveAsync();
        Assert.Equal(PosDesignSaveKind.Saved, w?.Kind);
        var served = await shell.Session.ReadDesignFileAsync(shell.Session.CurrentLocation!.Id, default);
        Assert.Contains($"\"menuBar\":[\"{items[^1]}\"", served!.Value.File.ToJsonString());
        Assert.False(shell.Design.Active);
    }
}
