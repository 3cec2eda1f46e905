/*
 * Drives the till's whole shell in a headless window: bridge offers, staff access, the sync
 * attention bar, the language switch, the phones sheet, and the hints of pads and sheets. Most
 * tests start a signed-in till, wait on shell state with UntilAsync, act by automation id through
 * TapAsync and Find, and pump the dispatcher by hand where work is posted. Tests that change the
 * language save the static override first and restore it in finally, because the setting outlives
 * the test.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garvora.BridgeStandIn;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.Money;
using Garvora.Sync;
using Garvora.UI.Localization;
using Xunit;
using static Garvora.Tests.Taking.ShellTakingTests;

namespace Garvora.Tests.Device;

/// <summary>Staff access, the sync attention bar and the language as the till's shell shows them, and what the pads
/// and sheets say they are for.</summary>
public sealed class DeviceShellTests
{
    /// <summary>The bridge offer closed with its ✕ stays closed when the order list changes at the same places (an order
    /// saved), as it did not before and kept taking the screen from the sheet opened next. A place chosen within the first
    /// offer's delay is not offered on at once: the offer comes once, after the delay.</summary>
    [AvaloniaFact]
    public async Task BridgeOfferClosedStaysClosedWhenAnOrderIsSavedAtTheSamePlaces()
    {
        await using var till = await SignedIn.StartAsync("bridge-offer-closed");
        await till.SignInAsync("manager@example.test");
        var shell = await till.ShellAsync();
        await UntilAsync(() => shell.IsLoaded);
        // Choosing loc-2 brings the bridge install offer. Its ✕ closes it, and no sheet may
        // remain.
        shell.Session.ChooseLocation("loc-2");
        await TapAsync(shell, "pos-bridge-install-close");
        await UntilAsync(() => !shell.HasSheets);
        var ctl = shell.Session.Controller;
        // Waits until the menu has the beer, then opens its options. The order is saved without
        // sending it to the kitchen or keeping it open.
        await UntilAsync(() => ctl.MenuItem("it-beer") is not null);
        ctl.OpenItemOptions(ctl.MenuItem("it-beer")!);
        await ctl.SaveAsync(default, sendKitchen: false, keepOpen: false);
        // For up to about 4 s, pumping the dispatcher, no sheet may come back after the save.
        for (var i = 0; i < 400 && !shell.HasSheets; i++) { await Task.Delay(10); Dispatcher.UIThread.RunJobs(); }
        Assert.False(shell.HasSheets);
    }

    /// <summary>With a network bridge paired and none on this computer, «Установить мост» on the bridge sheet opens the
    /// install prompt; the offer after sign-in stays away while the network bridge is paired.</summary>
    [AvaloniaFact]
    public async Task InstallBridgeOnTheBridgeSheetOpensThePromptWhileANetworkBridgeIsPaired()
    {
        await using var till = await SignedIn.StartAsync("bridge-install-paired");
        await using var bridge = new BridgeStandIn.BridgeStandIn(new BridgeOptions { Port = 0, DataDir = Path.Combine(till.Dir, "bridge") });
        await bridge.StartAsync();
        await till.SignInAsync("manager@example.test");
        var shell = await till.ShellAsync();
        // The offer after sign-in, with no bridge yet, is closed with its ✕ (not put off).
        await TapAsync(shell, "pos-bridge-install-close");
        await UntilAsync(() => !shell.HasSheets);
        // The network bridge is paired only after the first offer was closed.
        await shell.Session.Bridge.StartPairAsync("127.0.0.1", bridge.Port, bridge.Pin);
        await shell.Session.Bridge.ConfirmAsync(true);
        var model = BridgeInstallModel.For(shell.Session.Bridge)!;
        await model.EvaluateAsync(Garvora.Pos.Bridge.BridgeNeedTrigger.Offer);
        // With a network bridge paired, the offer evaluates to None.
        Assert.Equal(Garvora.Pos.Bridge.BridgeOfferReason.None, model.Offer.Value);

        // The bridge sheet's local install button still opens the install command and sets the
        // offer reason to Local.
        shell.OpenBridge();
        await TapAsync(shell, "pos-bridge-local-install");
        await UntilAsync(() => Find(shell, "pos-bridge-install-command") is not null);
        Assert.Equal(Garvora.Pos.Bridge.BridgeOfferReason.Local, model.Offer.Value);
    }

    [AvaloniaFact]
    public async Task SavedPinStaysNotedOnTheStaffAccessSheet()
    {
        await using var till = await SignedIn.StartAsync("staff-access");
        var shell = await ShellAsync(till, "manager@example.test");
        var flow = shell.Session.StaffCredentials;
        flow.Open();
        foreach (var c in "1111") flow.AuthKey(c);
        await flow.AuthenticateAsync();
        // 1111 signs in st-1, whose session then picks st-3 to edit.
        flow.Pick("st-3");
        await UntilAsync(() => Find(shell, "pos-staff-credentials-pin") is TextBox);
        ((TextBox)Find(shell, "pos-staff-credentials-pin")!).Text = "4321";
        // Waits until the typed text reaches the flow, so saving has a PIN to send.
        await UntilAsync(() => flow.Ui.Value.CanSavePin);

        await TapAsync(shell, "pos-staff-credentials-pin-save");
        await UntilAsync(() => Find(shell, "pos-staff-credentials-note") is not null);
        // Keeps the dispatcher running for about 200 ms after the note appears, so a later update
        // that cleared it would be caught.
        for (var i = 0; i < 20; i++)
        {
            await Task.Delay(10);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.Equal(StaffCredentialsMsg.PinSaved, flow.Ui.Value.Note);
    }

    [AvaloniaFact]
    public async Task CardReadersBurstIntoTheBadgeBoxLinksTheCardOnceAndTheSheetStillCloses()
    {
        await using var till = await SignedIn.StartAsync("staff-badge-burst");
        var shell = await ShellAsync(till, "manager@example.test");
        var flow = shell.Session.StaffCredentials;
        flow.Open();
        foreach (var c in "1111") flow.AuthKey(c);
        await flow.AuthenticateAsync();
        flow.Pick("st-2");
        await UntilAsync(() => Find(shell, "pos-staff-credentials-badge") is TextBox);
        var box = (TextBox)Find(shell, "pos-staff-credentials-badge")!;
        // Focus makes the raised key events act as typing into this box.
        box.Focus();

        // A card reader types like a keyboard, each digit coming while the till still works on the one before, then
        // Return; the dispatcher is left to run on its own, as the till's.
        void Type(int i)
        {
            // After nine digits, Enter at index 9 ends the card input.
            if (i == 9)
            {
                box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
                return;
            }
            box.RaiseEvent(new TextInputEventArgs { RoutedEvent = InputElement.TextInputEvent, Text = "800777888"[i].ToString() });
            // Each next digit is posted rather than typed at once, so the dispatcher interleaves
            // it with the till's work on the one before.
            Dispatcher.UIThread.Post(() => Type(i + 1));
        }
        Dispatcher.UIThread.Post(() => Type(0));
        // Waits up to about 3 s for the saved note and an emptied box.
        for (var i = 0; i < 300 && (flow.Ui.Value.Note != StaffCredentialsMsg.BadgeSaved || box.Text != ""); i++) await Task.Delay(10);
        Assert.Equal((StaffCredentialsMsg.BadgeSaved, ""), (flow.Ui.Value.Note, box.Text));
        // Exactly one credentials call is logged, carrying the full badge, so the card was linked
        // once.
        Assert.Contains("\"badge\":\"800777888\"", Assert.Single(File.ReadAllLines(Path.Combine(till.Dir, "cloud", "rpc", "staff-credentials.jsonl"))));

        // The sheet must still close after the burst.
        await TapAsync(shell, "pos-staff-credentials-close");
        await UntilAsync(() => !shell.HasSheets);
    }

    [AvaloniaFact]
    public async Task ShiftOpenThatTheCloudRefusedLeavesTheTillOnceAcknowledged()
    {
        await using var till = await SignedIn.StartAsync("shift-refused");
        var shell = await ShellAsync(till);
        var shift = shell.Models.Shift;
        await UntilAsync(() => shift.State.Value.LocationId == "loc-1");
        // With the cloud stopped, opening the shift leaves it pending in the sync journal.
        await till.StopCloudAsync();
        await shift.OpenAsync(1000, null, null);
        Assert.True(shift.State.Value.Current?.Pending);
        var journal = shell.Session.Sync.Journal!;
        var open = (await journal.SnapshotAsync()).Single(r => r.Route == ShiftJournal.Route);
        // Marks that journal entry rejected with 400 by hand, as a refusing cloud would.
        await journal.ApplyAsync(open, new CommandOutcome(CommandResult.Rejected, null, "400"), 50);
        await till.RestartCloudAsync();

        // Acknowledging the rejection on the sync status sheet must clear the pending shift.
        shell.OpenSyncStatus();
        await TapAsync(shell, "pos-sync-attention-toggle");
        await TapAsync(shell, "pos-sync-ack");
        await UntilAsync(() => shift.State.Value.Current is null);
    }

    [AvaloniaFact]
    public async Task LanguageChosenOnTheTillRedrawsThePhonesBarAndTheDeviceRowNamesALanguage()
    {
        var language = GarvoraLanguage.Override;
        try
        {
            await using var till = await SignedIn.StartAsync("language");
            var shell = await ShellAsync(till);
            await using var bridge = new BridgeStandIn.BridgeStandIn(new BridgeOptions { Port = 0, LocalPort = 0, DataDir = Path.Combine(till.Dir, "bridge") });
            await bridge.StartAsync();
            // Hands the bridge to the session as its local bridge, which brings up the station
            // bar.
            till.HandLocalBridge(shell.Session, bridge);
            await shell.Session.Companions.RefreshAsync();
            await UntilAsync(() => Find(shell, "pos-station-bar") is not null);
            PosLanguageSheet.Open(shell);
            await UntilAsync(() => Find(shell, "language-option-system") is not null);
            // The system option's accessible name must not end with a dangling dot separator.
            Assert.DoesNotMatch(@"·\s*$", AutomationProperties.GetName(Find(shell, "language-option-system")!));

            Checkout.SheetUi.Tap(till.Window!, "language-option-en");
            // Choosing English rebuilds the shell. The station bar must then be named by the
            // English text for zero connected phones.
            await UntilAsync(() => till.Window!.Shell != shell);
            Assert.Equal(PosStationTexts.ForLocale("en").Connected(0), AutomationProperties.GetName(Find(shell, "pos-station-bar")!));
        }
        finally
        {
            GarvoraLanguage.SetOverride(language);
        }
    }

    [AvaloniaFact]
    public async Task PhonesSheetNamesTheStaffSignedInOnADevice()
    {
        await using var till = await SignedIn.StartAsync("phones-who");
        var shell = await ShellAsync(till);
        var session = shell.Session;
        await using var bridge = new BridgeStandIn.BridgeStandIn(new BridgeOptions { Port = 0, LocalPort = 0, DataDir = Path.Combine(till.Dir, "bridge") });
        await bridge.StartAsync();
        till.HandLocalBridge(session, bridge);
        await session.Companions.RefreshAsync();
        _ = Garvora.Pos.App.Companions.CompanionsSheet.ShowAsync(shell, session);
        // Pairs the till itself as a companion, then signs st-3 in on it by PIN.
        await TapAsync(shell, "pos-station-pair-self");
        await UntilAsync(() => session.Companions.Companion?.Identity is not null);
        Assert.True((await session.Companions.Companion!.SignInAsync("st-3", "3333")).Ok);
        // Refreshes every 20 ms, up to 100 times, until the device list shows the staff member's
        // display name. The raw st-3 id must not appear.
        for (var i = 0; i < 100 && !Shown("Вера Лисова"); i++)
        {
            await session.Companions.RefreshAsync();
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.True(Shown("Вера Лисова"));
        Assert.False(Shown("st-3"));

        // True only when the device list exists and one of its text blocks contains the text.
        bool Shown(string who) => Find(shell, "pos-station-devices") is { } list
            && list.GetVisualDescendants().OfType<TextBlock>().Any(b => b.Text?.Contains(who) == true);
    }

    [Fact]
    public void PadsAndSheetsSayWhatTheyAreFor()
    {
        var language = GarvoraLanguage.Override;
        try
        {
            GarvoraLanguage.SetOverride("ru");
            // Maintenance maps to the general settings hint. Exit puts the sign-out action into
            // the override hint.
            Assert.Equal(PosAppStrings.PosPinApproveHintSettings, PinPadView.SettingsHint("Maintenance"));
            Assert.Equal(PosAppStrings.PosPinApproveHintOverride(PosAppStrings.AppSignOut), PinPadView.SettingsHint("Exit"));
            Assert.Equal(PosAppStrings.PosPinApproveHintOverride("Изъятие"), PinPadView.HintFor(new PinPadRequest.Approve(ApprovalKind.Register, "Изъятие")));
            // The no_operator reason must be worded for people, not shown as its code.
            Assert.DoesNotContain("no_operator", PosStationTexts.ForLocale("ru").Reason("no_operator"));
            Assert.Contains("кассы и моста", PosAppStrings.DiagSelfBody(PosAppStrings.DiagAndBridge));
            GarvoraLanguage.SetOverride("en");
            // Switching to English changes the same self-report body.
            Assert.Contains("logs and the bridge", PosAppStrings.DiagSelfBody(PosAppStrings.DiagAndBridge));
        }
        finally
        {
            GarvoraLanguage.SetOverride(language);
        }
    }
}
