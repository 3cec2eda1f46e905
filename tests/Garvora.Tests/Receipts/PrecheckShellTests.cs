using System.Reflection;
using System.Text.RegularExpressions;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Garvora.BridgeStandIn;
using Garvora.Orders.Bill;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.UI.Controls;
using Xunit;
using static Garvora.Tests.Checkout.SheetUi;

namespace Garvora.Tests.Receipts;

/// <summary>The pre-check of the bill on the order screen, printed by its command as its button runs it, against the cloud
/// stand-in and the local bridge stand-in on free loopback ports.</summary>
public sealed class PrecheckShellTests
{
    /// <summary>Bill o-a on screen with the bridge stand-in at hand and the pre-check's template saved as
    /// <paramref name="set"/> sets it; then its pre-check is printed.</summary>
    private static async Task<PosShell> PrecheckAsync(SignedIn till, BridgeStandIn.BridgeStandIn bridge, Action<PosPrintDocsModel> set)
    {
        await bridge.StartAsync();
        var shell = await Hall.HallShellTests.TwoBillsAsync(till);
        till.HandLocalBridge(shell.Session, bridge);
        var docs = PosPrintDocsModels.For(shell.Session, () => Task.FromResult(true));
        docs.Open("pos.precheck");
        set(docs);
        await docs.SaveAsync();
        Precheck(shell);
        return shell;
    }

    private static void Precheck(PosShell shell) =>
        typeof(OrderTakingView).GetMethod("RunCommand", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(shell.TakingView, ["precheck"]);

    private static BridgeStandIn.BridgeStandIn Bridge(SignedIn till) =>
        new(new BridgeOptions { Port = 0, LocalPort = 0, DataDir = Path.Combine(till.Dir, "bridge") });

    /// <summary>The template sets 2 copies and a footer: by role the receipt printer prints the footer twice, and so does
    /// the printer picked when the till asks for one.</summary>
    [AvaloniaFact]
    public async Task TwoCopiesOfAPrecheckPrintTwiceByRoleAndOnAPickedPrinter()
    {
        await using var till = await SignedIn.StartAsync("precheck-copies");
        await using var bridge = Bridge(till);
        var shell = await PrecheckAsync(till, bridge, docs => { docs.SetCopies(2); docs.SetText(true, "Ждём вас снова"); });
        int Copies(string printer) => Directory.GetFiles(Path.Combine(bridge.DataDir, "prints"), "*-" + printer + ".txt")
            .Sum(f => Regex.Matches(File.ReadAllText(f), "Ждём вас снова").Count);
        await UntilAsync(() => shell.Session.Flash.Value == PosAppStrings.BillPrintedOk, "пречек не напечатан");
        Assert.Equal(2, Copies("printer-receipt"));

        PosBillPrinters.SetPref(shell.Session, "loc-1", new DevicePrinterPref(AskOnPrecheck: true));
        shell.Session.Flash.Value = null;
        Precheck(shell);
        await UntilAsync(() => till.Window!.GetVisualDescendants().OfType<Button>()
            .FirstOrDefault(b => AutomationProperties.GetAutomationId(b) == "pos-printer-pick-printer-kitchen"), "нет выбора принтера");
        Tap(till.Window!, "pos-printer-pick-printer-kitchen");
        await UntilAsync(() => shell.Session.Flash.Value == PosAppStrings.BillPrintedOk, "пречек на выбранном принтере не напечатан");
        Assert.Equal(2, Copies("printer-kitchen"));
    }

    /// <summary>«Печать чека» on a bill kept open after «Сохранить», with a croissant added since, prints nothing and asks
    /// for the line to be sent first; saved again, the bill prints with the croissant.</summary>
    [AvaloniaFact]
    public async Task PrintReceiptOnAKeptOpenBillWithAnUnsentLinePrintsNothingUntilTheLineIsSent()
    {
        await using var till = await SignedIn.StartAsync("precheck-unsent");
        await using var bridge = Bridge(till);
        await bridge.StartAsync();
        var shell = await Hall.HallShellTests.TwoBillsAsync(till);
        till.HandLocalBridge(shell.Session, bridge);
        var (ctl, host) = (shell.Session.Controller, ((PosTaking)shell.Taking!).Host);
        await host.SaveBillAsync(default);
        ctl.OpenItemOptions(ctl.MenuItem("it-croissant")!);
        bool Unsent() => till.Window!.GetVisualDescendants().Any(c => AutomationProperties.GetAutomationId(c) is { } id && id.StartsWith("pos-line-qty-"));
        await UntilAsync(Unsent, "строки нет в чеке");
        Stored.ShellSaleTests.RunCommand(shell, "printReceipt");
        await UntilAsync(() => shell.Session.Flash.Value == PosAppStrings.ServiceGuestPayUnsent, "печать начата с неотправленной строкой");
        Assert.False(Directory.Exists(Path.Combine(bridge.DataDir, "prints")));

        await host.SaveBillAsync(default);
        await UntilAsync(() => !Unsent(), "строка не отправлена");
        Stored.ShellSaleTests.RunCommand(shell, "printReceipt");
        await UntilAsync(() => shell.Session.Flash.Value == PosAppStrings.BillPrintedOk, "пречек не напечатан");
        Assert.Contains("Круассан", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(bridge.DataDir, "prints")))));
    }

    /// <summary>The printer pick, once its printers are listed, as a template set «Спрашивать каждый раз» shows it.</summary>
    internal static Task<GarvoraDialog> PickAsync(SignedIn till) => UntilAsync(() => till.Window!.GetVisualDescendants().OfType<Button>()
        .Any(b => AutomationProperties.GetAutomationId(b) == "pos-printer-pick-printer-kitchen") ? till.Window.GetVisualDescendants()
        .OfType<GarvoraDialog>().First(d => AutomationProperties.GetAutomationId(d) == "pos-printer-pick-modal") : null, "нет выбора принтера");

    internal static readonly Garvora.Pos.Print.PrintDocPrinter Ask = new("ask", null, null, null, null);

    /// <summary>A pre-check whose template says «Спрашивать каждый раз» shows the printer pick first: closed, it prints
    /// nothing; a printer picked, it prints there.</summary>
    [AvaloniaFact]
    public async Task APrecheckSetToAskShowsThePickFirstAndPrintsWherePickedOrNothingWhenItIsClosed()
    {
        await using var till = await SignedIn.StartAsync("precheck-ask");
        await using var bridge = Bridge(till);
        var shell = await PrecheckAsync(till, bridge, docs => docs.SetPrinter(Ask));
        (await PickAsync(till)).RequestClose(false);
        await UntilAsync(() => shell.Session.Flash.Value is null, "пречек не отменён");
        Precheck(shell);
        await PickAsync(till);
        Tap(till.Window!, "pos-printer-pick-printer-kitchen");
        await UntilAsync(() => shell.Session.Flash.Value == PosAppStrings.BillPrintedOk, "пречек на выбранном принтере не напечатан");
        Assert.EndsWith("-printer-kitchen.txt", Assert.Single(Directory.GetFiles(Path.Combine(bridge.DataDir, "prints"))));
    }

    /// <summary>A pre-check whose template is set «На ККТ» prints on the register's tape and the cashier is told so.</summary>
    [AvaloniaFact]
    public async Task APrecheckSetToTheRegisterPrintsOnItsTapeAndTheCashierIsToldSo()
    {
        await using var till = await SignedIn.StartAsync("precheck-register");
        await using var bridge = Bridge(till);
        var shell = await PrecheckAsync(till, bridge, docs => docs.SetPrinter(PosPrintDocsModel.FiscalHere));
        await UntilAsync(() => shell.Session.Flash.Value == PosAppStrings.BillPrintedOnRegister, "пречек не на ККТ");
        Assert.Single(Directory.GetFiles(Path.Combine(bridge.DataDir, "fiscal-prints")));
        Assert.False(Directory.Exists(Path.Combine(bridge.DataDir, "prints")));
    }
}
