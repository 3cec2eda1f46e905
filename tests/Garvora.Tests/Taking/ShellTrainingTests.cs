/*
 * Runs a training-mode sale through the till's shell and then leaves training mode. A training
 * sale must finish payment and count in the training totals without writing an order file, and a
 * ticket parked afterwards must be stored again. Setup adds the toggle to the location's settings
 * file before the shell is built, opens a cash shift, and then drives the screen by tapping
 * controls by automation name. Training mode is held in the process-wide PosTrainingMode.Current,
 * so the class belongs to a collection that has parallel runs disabled.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Garvora.Orders.Pay;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Session;
using Garvora.Pos.Money;
using Garvora.Pos.Service.Training;
using Xunit;
using static Garvora.Tests.Taking.ShellTakingTests;

namespace Garvora.Tests.Taking;

/// <summary>The training mode is one per process (<see cref="PosTrainingMode.Current"/>): its test runs alone.</summary>
[CollectionDefinition(nameof(ShellTrainingTests), DisableParallelization = true)]
public sealed class TrainingAlone;

/// <summary>Training mode as the till's shell turns it on and off.</summary>
[Collection(nameof(ShellTrainingTests))]
public sealed class ShellTrainingTests
{
    [AvaloniaFact]
    public async Task TrainingSaleIsPaidWithoutReachingTheCloudAndAfterTrainingOrdersAreStoredAgain()
    {
        await using var till = await SignedIn.StartAsync("shell-training");
        // The owner puts the training toggle on the menu's "more" sheet.
        var settingsFile = Path.Combine(till.Dir, "cloud", "buckets", "garvora-data", "users/own-1/locations/loc-1/pos-settings.json");
        // The settings are edited on disk before ShellAsync builds the shell, so the toggle is
        // already in the "menuMore" zone when the shell reads its layout.
        var settings = JsonNode.Parse(File.ReadAllText(settingsFile))!;
        settings["workspaces"]!["default"]!["layout"]!["base"]!["design"]!["zones"]!["menuMore"]!.AsArray().Add("trainingToggle");
        File.WriteAllText(settingsFile, settings.ToJsonString());
        var shell = await ShellAsync(till, "manager@example.test");
        var auth = till.Auth;
        // Opens a cash shift for loc-1 through the cash shift API with 5000 as its amount, before
        // any sale is taken.
        await new CashShiftApi(auth.Http, async ct => (await auth.Sessions.BrandAsync(ct)).ApiBase,
            ct => auth.Sessions.CurrentIdTokenAsync(ct)).OpenAsync("loc-1", 5000, null, null, default);
        var orders = Path.Combine(till.Dir, "cloud", "buckets", "garvora-orders", "orders", "loc-1");
        // Counts the order files for loc-1 in the cloud's orders bucket folder, and gives 0 while
        // that folder does not exist yet.
        int Stored() => Directory.Exists(orders) ? Directory.GetFiles(orders).Length : 0;

        await TapAsync(shell, "pos-cmd-menu-more");
        await TapAsync(shell, "pos-cmd-training-toggle");
        await TapAsync(shell, "pos-training-enable-ok");
        // Taps only start work, so the test polls until the mode is actually on before it adds an
        // item.
        await UntilAsync(() => PosTrainingMode.Current.Active);

        await TapAsync(shell, "pos-tile-it-croissant");
        shell.Checkout!.Checkout();
        await UntilAsync(() => Find(shell, "payment-cash-received") is TextBox);
        ((TextBox)Find(shell, "payment-cash-received")!).Text = "200";
        await UntilAsync(() => Find(shell, "payment-confirm") is Button { IsEnabled: true });
        await TapAsync(shell, "payment-confirm");
        var host = ((PosCheckout)shell.Checkout).Host;
        await UntilAsync(() => host.State.Value.Progress is PaymentProgress.Done);
        Assert.True(host.State.Value.ResultTraining);
        Assert.Equal(20, host.State.Value.ResultChange);
        // The sale counts once in the training state, for the croissant's 180.
        Assert.Equal((1, 180.0), (PosTrainingMode.Current.State!.Sales, PosTrainingMode.Current.State.Total));
        // No order file was written, so the paid training sale never reached the cloud.
        Assert.Equal(0, Stored());
        // The payment result is closed before the exit taps.
        host.CloseResult();

        await TapAsync(shell, "pos-training-exit");
        await TapAsync(shell, "pos-training-disable-ok");
        await UntilAsync(() => !PosTrainingMode.Current.Active);
        await TapAsync(shell, "pos-tile-it-croissant");
        // Parking the ticket is what stores it, so one file appearing shows that orders are stored
        // again after training.
        await TapAsync(shell, "pos-cmd-park-ticket");
        await UntilAsync(() => Stored() == 1);
        Assert.Null(shell.Models.TipAfter.State.Value.Target);
    }
}
