/*
 * Runs the label dialog's stepper against a fake bridge link that answers every request with a
 * healthy label printer. The print callback decides per product how many copies the printer took.
 * Job it-1 (3 copies) gets one copy per call, so it needs retries, while it-2 (2 copies) never
 * prints and ends in the retry queue kept under a temp directory. The directory is removed even if
 * an assert fails.
 */
using Garvora.Pos.Print.Client;
using Garvora.Pos.Service.LabelPrint;
using Garvora.Print.Bridge;
using Xunit;

namespace Garvora.Tests.Labels;

/// <summary>The label dialog's print steps: copies the printer did not take are retried, what never prints waits.</summary>
public sealed class LabelStepperTests
{
    [Fact]
    public async Task CopiesThePrinterDidNotTakeAreRetriedAndWhatNeverPrintsWaitsInTheRetryQueue()
    {
        var dir = Directory.CreateTempSubdirectory("garvora-labelstep-").FullName;
        try
        {
            // The delay is static; setting it to zero keeps retries from sleeping during the test.
            PosLabelPrintStepper.RetryDelay = TimeSpan.Zero;
            // Every bridge request gets the same 200 reply listing printer-label as ok, so the
            // device check passes.
            var link = new BridgeLink(BridgeLink.LocalRoute, (_, _, _, _, _) => Task.FromResult<BridgeHttpReply>(
                new BridgeHttpReply.Answered(200, """{"devices":[{"id":"printer-label","health":"ok"}]}""")));
            var settings = new PosPrintSettings((_, _) => Task.FromResult(link), dir);
            var retry = new PrintRetryQueue(settings, () => "own-1");
            var stepper = new PosLabelPrintStepper(new GarvoraApiDeviceStatusSource(new LabelDeviceTransport(settings, () => null, () => "b")),
                retry, new PosNoLabelGuardStore(null!, "b", () => null));
            var bread = new LabelProduct("it-1", "Хлеб", 50, "pcs", false, null, null, null);
            var data = new LabelData("Хлеб", "50.00", null, null, null, null, Symbology.Auto, null);
            LabelJob[] jobs = [new(bread, null, data, 3), new(bread with { Id = "it-2" }, null, data, 2)];
            var steps = new List<PosLabelStep>();

            // The printer takes one copy of "it-1" a time and none of "it-2".
            var whole = await stepper.RunAsync(jobs, j => Task.FromResult(j.Product.Id == "it-1" ? 1 : 0), () => false, default, steps.Add);

            // The stepper reports 1, and only it-1 ever got copies out.
            Assert.Equal(1, whole);
            Assert.Equal(2, retry.Count);
            Assert.Contains(steps, s => s.State == PosLabelStepState.Retrying);
            // The final step reported is Queued, after the retries were used up.
            Assert.Equal(new PosLabelStep(2, 1, PosLabelStepState.Queued, null), steps[^1]);
        }
        finally
        {
            TestDirs.Remove(dir);
        }
    }
}
