/*
 * Tests the key filter: Ctrl+Shift+F12 yields Maintenance once per press, and its repeats and
 * release are swallowed. Alt+Tab and LWin are swallowed together with the Tab release, and
 * ordinary keys pass.
 */
using Garvora.Core.ScreenLock;
using Xunit;

namespace Garvora.Tests.Core;

public sealed class ScreenKeyFilterTests
{
    [Fact]
    public void ChordFiresOncePerPressAndSystemCombosAreSwallowedWithTheirRelease()
    {
        var f = new ScreenKeyFilter();
        const ScreenModifiers CtrlShift = ScreenModifiers.Ctrl | ScreenModifiers.Shift;

        Assert.Equal(ScreenKeyVerdict.Maintenance, f.Decide("F12", CtrlShift, down: true));
        // The filter keeps per-key state, so a second down event without a release counts as a
        // repeat.
        Assert.Equal(ScreenKeyVerdict.Swallow, f.Decide("F12", CtrlShift, down: true)); // auto-repeat
        Assert.Equal(ScreenKeyVerdict.Swallow, f.Decide("F12", CtrlShift, down: false));
        Assert.Equal(ScreenKeyVerdict.Maintenance, f.Decide("F12", CtrlShift, down: true));

        Assert.Equal(ScreenKeyVerdict.Swallow, f.Decide("Tab", ScreenModifiers.Alt, down: true));
        // The Tab release is swallowed without modifiers because its press was.
        Assert.Equal(ScreenKeyVerdict.Swallow, f.Decide("Tab", ScreenModifiers.None, down: false));
        Assert.Equal(ScreenKeyVerdict.Swallow, f.Decide("LWin", ScreenModifiers.None, down: true));
        // Ctrl without Shift is not the chord.
        Assert.Equal(ScreenKeyVerdict.Pass, f.Decide("F12", ScreenModifiers.Ctrl, down: true));
        Assert.Equal(ScreenKeyVerdict.Pass, f.Decide("D5", ScreenModifiers.None, down: true));
        Assert.Equal(ScreenKeyVerdict.Pass, f.Decide("D5", ScreenModifiers.None, down: false));
    }
}
