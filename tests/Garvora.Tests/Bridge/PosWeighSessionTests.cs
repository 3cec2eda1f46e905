/*
 * Checks the weigh session's timing on a clock passed in milliseconds. Auto-confirm needs a stable
 * weight held long enough, and a changed weight restarts the hold. A read older than FreshMs
 * cannot confirm, and a device roster with no scale in it turns the link to NoBridge.
 */
using Garvora.Pos.Scale;
using Xunit;

namespace Garvora.Tests.Bridge;

public sealed class PosWeighSessionTests
{
    [Fact]
    public void AutoConfirmWaitsForAHeldStableWeightAndStaleOrMissingScaleCannotConfirm()
    {
        var s = new PosWeighSession { Auto = true };
        s.OnRead(new ScaleRead.Weight(500, true), 0);
        // The weight changes: the hold starts again.
        s.OnRead(new ScaleRead.Weight(520, true), 1000);
        // The hold restarts at 1000 with 520 g. At 2000 nothing is due, at 2600 0.52 kg is due,
        // and at 2700 the result is null again once it has been given.
        Assert.Null(s.AutoDue(2000));
        Assert.Equal(0.52, s.AutoDue(2600));
        Assert.Null(s.AutoDue(2700));

        Assert.False(s.CanConfirm(1000 + PosWeighSession.FreshMs + 1));
        s.OnRead(new ScaleRead.Weight(520, true), 5000);
        s.OnRoster(ScaleRoster.ScaleState(200, "{\"devices\":[{\"id\":\"p\",\"role\":\"printer\",\"name\":\"P\",\"health\":\"ok\"}]}"));
        // The roster lists only a printer, so even a fresh read at 5000 cannot be confirmed.
        Assert.Equal(ScaleLink.NoBridge, s.Link(5000));
        Assert.Null(s.ConfirmKg(5000));
    }
}
