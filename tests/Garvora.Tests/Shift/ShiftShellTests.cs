/*
 * Drives the till's Avalonia shell headlessly for the cash shift. It checks which cashier owns a
 * shift opened after a PIN switch, the tickets screen's shift chip, and the labels of the
 * register's cash-in amount and of a bank drop's deposit document. Two of the tests open a loc-1
 * shift with a 5000 float before the shell is built, so the shell starts with that shift already
 * open. Controls are found by automation id or name and polled with UntilAsync.
 */
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.Money;
using Xunit;
using static Garvora.Tests.Checkout.SheetUi;

namespace Garvora.Tests.Shift;

/// <summary>The shift as the till's shell shows it, with the location's shift already open in the cloud when the till starts.</summary>
public sealed class ShiftShellTests
{
    /// <summary>
    /// Opens the shift through a CashShiftApi built without a journal, before the shell exists, and
    /// returns the till so the caller disposes it with await using.
    /// </summary>
    private static async Task<(SignedIn Till, PosShell Shell)> OpenShiftThenStartAsync(string name)
    {
        var till = await SignedIn.StartAsync(name);
        var auth = await till.SignInAsync();
        await new CashShiftApi(auth.Http, async ct => (await auth.Sessions.BrandAsync(ct)).ApiBase,
            ct => auth.Sessions.CurrentIdTokenAsync(ct)).OpenAsync("loc-1", 5000, null, null, default);
        return (till, await Taking.ShellTakingTests.ShellAsync(till));
    }

    /// <summary>A shift opened while a cashier works the manager's till by PIN is the cashier's.</summary>
    [AvaloniaFact]
    public async Task AShiftOpenedByAPinCashierIsTheCashiers()
    {
        // Starts on the manager's sign-in with no shift open; PIN 2222 switches the operator, and
        // the shift opened afterwards names that cashier, st-2.
        await using var till = await SignedIn.StartAsync("shift-pin-cashier");
        var shell = await Taking.ShellTakingTests.ShellAsync(till, "manager@example.test");
        shell.Models.Operator.OpenSwitch();
        foreach (var d in "2222") shell.Models.Operator.Digit(d);
        await shell.Models.Operator.SubmitAsync();
        await shell.Models.Shift.RefreshAsync();
        await shell.Models.Shift.OpenAsync(1000, null, null);
        Assert.Equal(new ShiftCashier("st-2", "Борис Котов"), shell.Models.Shift.State.Value.Current?.Cashier);
    }

    [AvaloniaFact]
    public async Task TheTicketsShiftChipShowsTheOpenShiftWithoutTheShiftSheet()
    {
        var (till, shell) = await OpenShiftThenStartAsync("shift-chip");
        await using var _ = till;
        // Polls until the chip is a checked ToggleButton, its state for a shift that was open
        // before the shell started.
        await UntilAsync(() => Taking.ShellTakingTests.Find(shell, "pos-cash-shift-chip") is ToggleButton { IsChecked: true }, "чип смены говорит «закрыта»");
    }

    /// <summary>The register's cash-in amount names the location's currency; a drop to the bank asks for its deposit document.</summary>
    [AvaloniaFact]
    public async Task CashInAmountAndDepositDocumentAreLabelledByWhatTheyTake()
    {
        var (till, shell) = await OpenShiftThenStartAsync("shift-texts");
        await using var _ = till;
        shell.OpenFiscalOps();
        var ops = await UntilAsync(() => Sheet<FiscalOpsView>(till.Window!), "операции ККТ не открылись");
        Tap(ops, "fiscal-ops-cash-in");
        var amount = await UntilAsync(() => ops.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(b => AutomationProperties.GetAutomationId(b) == "fiscal-ops-cash-amount"), "суммы нет");
        Assert.DoesNotContain("{currency}", AutomationProperties.GetName(amount));
        shell.Close(ops);

        shell.OpenCashShift(CashShiftEntry.Drop);
        var sheet = await UntilAsync(() => Sheet<CashShiftView>(till.Window!), "лист смены не открылся");
        var bank = PosShiftModel.CategoryNames()[CashMovementCategories.Bank];
        var chip = await UntilAsync(() => sheet.GetVisualDescendants().OfType<ToggleButton>().FirstOrDefault(b => AutomationProperties.GetName(b) == bank), "категории нет");
        ((IToggleProvider)ControlAutomationPeer.CreatePeerForElement(chip)).Toggle();
        // Waits for the deposit-document input to appear after the bank chip is toggled through
        // its automation peer. The input's label is the first TextBlock in its StackPanel; it must
        // differ from the pay-in label and match the input's accessible name.
        var doc = await UntilAsync(() => sheet.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(b => AutomationProperties.GetAutomationId(b) == "shift-move-deposit-doc-input"), "документа нет");
        var label = ((StackPanel)doc.Parent!).Children.OfType<TextBlock>().First().Text;
        Assert.NotEqual(PosAppStrings.PosMovementPayIn, label);
        Assert.Equal(label, AutomationProperties.GetName(doc));
    }
}
