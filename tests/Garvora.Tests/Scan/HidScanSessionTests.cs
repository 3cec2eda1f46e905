using Xunit;
using Garvora.Scan;
using Garvora.Scan.Classify;
using Garvora.Scan.Hid;

namespace Garvora.Tests.Scan;

public class HidScanSessionTests
{
    private static HidStep Type(HidScanSession s, string text, ref long now, int gapMs)
    {
        HidStep last = default;
        foreach (var k in VirtualKeyMap.FromText(text)) { now += gapMs; last = s.OnKey(k, now); }
        return last;
    }

    private static readonly HidKey Enter = new("Enter", null, false, false, false);

    [Fact]
    public void With_capture_a_typed_code_is_manual_and_a_burst_after_stray_keys_is_the_burst_alone()
    {
        var s = new HidScanSession { Capture = true };
        long now = 0;
        Type(s, "1234", ref now, 200);
        var manual = s.OnKey(Enter, now += 200);
        Assert.True(manual.Handled);
        Assert.Equal(("1234", true), (manual.Scan!.Raw, manual.Scan.Manual));

        Type(s, "7", ref now, 200);
        now += 200;
        Type(s, "46012", ref now, 10);
        var read = s.OnKey(Enter, now += 10);
        Assert.Equal(("46012", false, 10), (read.Scan!.Raw, read.Scan.Manual, read.Scan.Timing.MaxGapMs));
    }

    [Fact]
    public void A_burst_with_no_terminator_ends_after_the_idle_pause_and_keeps_gs_and_capitals()
    {
        var s = new HidScanSession();
        long now = 0;
        Type(s, "01", ref now, 5);
        s.OnKey(new HidKey("]", "BracketRight", true, false, false), now += 5);
        s.OnKey(new HidKey("Shift", null, false, true, false), now += 5);
        Type(s, "Аb", ref now, 5); // Cyrillic А is the F key in the Russian layout
        Assert.Null(s.FlushIfIdle(now + 50));
        Assert.Equal("01\u001DFb", s.FlushIfIdle(now + 100)!.Raw);
        Assert.Equal(0, s.Pending);

        // A person typing fast (a key each 40 ms, pressed and released: 20 ms from key to key) into a field is no
        // reader: the pause makes no scan of it.
        Type(s, "1000", ref now, 20);
        Assert.Null(s.FlushIfIdle(now + 100));
    }

    [Fact]
    public void The_hub_gives_a_card_track_as_a_card_number_to_the_latest_claim_only()
    {
        var hub = new ScanHub(0, null);
        var src = new FakeSource();
        hub.Attach(src);
        var first = new List<ScanEvent>();
        var second = new List<ScanEvent>();
        using var a = hub.Claim(first.Add);
        var b = hub.Claim(second.Add);

        src.Sink!(new ScanEvent(";6280001234567890=2512?", ScanSource.HidWedge, 0));
        b.Dispose();
        src.Sink!(new ScanEvent("4601234567890", ScanSource.HidWedge, 0));

        Assert.Equal("6280001234567890", Assert.IsType<ScanEvent.MagStripe>(Assert.Single(second)).CardNumber);
        Assert.IsType<ScanEvent.Barcode>(Assert.Single(first));
    }

    private sealed class FakeSource : IScanSource
    {
        public Action<ScanEvent>? Sink;
        public bool IsRunning => Sink is not null;
        public void Start(Action<ScanEvent> sink) => Sink = sink;
        public void Start() { }
        public void Stop() => Sink = null;
    }
}
