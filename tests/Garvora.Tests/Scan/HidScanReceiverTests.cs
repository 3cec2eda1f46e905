using Xunit;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Garvora.Scan;
using Garvora.Scan.Hid;
using Garvora.Scan.Linux;

namespace Garvora.Tests.Scan;

public class HidScanReceiverTests
{
    private static (Window Window, TextBox Box) FocusedField()
    {
        var box = new TextBox();
        var window = new Window { Content = box };
        window.Show();
        box.Focus();
        return (window, box);
    }

    private static void Enter(Window w) => w.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);

    [AvaloniaFact]
    public void Reader_burst_is_one_scan_and_the_field_keeps_the_persons_text()
    {
        var (window, box) = FocusedField();
        var hub = new ScanHub(0, "till-1");
        var scans = new List<ScanEvent>();
        using var claim = hub.Claim(scans.Add);
        // The receiver as the hub attaches it, on a clock the test moves (real time split the burst on a loaded machine).
        long now = 0;
        hub.Attach(new AvaloniaHidScanReceiver(window, new HidScanConfig { IdleFlushMs = 0 }, monotonic: () => now) { DeviceId = hub.DeviceId });

        foreach (var c in "ab") { window.KeyTextInput(c.ToString()); now += 300; }
        foreach (var c in "4601234567890") { now += 5; window.KeyTextInput(c.ToString()); }
        now += 5;
        Enter(window);

        var scan = Assert.IsType<ScanEvent.Barcode>(Assert.Single(scans));
        Assert.Equal("4601234567890", scan.Raw);
        Assert.Equal(ScanSource.HidWedge, scan.Source);
        Assert.Equal(("till-1", "hid"), (scan.DeviceId, scan.Via));
        Assert.Equal("ab", box.Text);
    }

    [AvaloniaFact]
    public void Slow_typing_is_no_scan()
    {
        var (window, box) = FocusedField();
        long now = 0;
        var hub = new ScanHub(0, null);
        var scans = new List<ScanEvent>();
        using var claim = hub.Claim(scans.Add);
        hub.Attach(new AvaloniaHidScanReceiver(window, monotonic: () => now));

        foreach (var c in "4601") { now += 120; window.KeyTextInput(c.ToString()); }
        now += 120;
        Enter(window);

        Assert.Empty(scans);
        Assert.Equal("4601", box.Text);
    }

    private sealed class Direct(bool takes) : IHidDirectInput
    {
        public List<ScanEvent> Got { get; } = [];
        public bool OnHidScan(ScanEvent scan) { Got.Add(scan); return takes; }
    }

    [AvaloniaFact]
    public void Enter_seen_first_by_the_shell_hands_the_scan_to_a_direct_input_sheet()
    {
        var (window, _) = FocusedField();
        var hub = new ScanHub(0, null);
        var scans = new List<ScanEvent>();
        using var claim = hub.Claim(scans.Add);
        var hid = new AvaloniaHidScanReceiver(window, monotonic: () => 0); // every key at once
        hub.Attach(hid);
        Direct taker = new(true), passer = new(false);

        foreach (var c in "0042") window.KeyTextInput(c.ToString());
        Assert.True(hid.CompleteOnEnter(taker));
        Assert.Equal("0042", Assert.Single(taker.Got).Raw);
        Assert.Empty(scans);

        foreach (var c in "0043") window.KeyTextInput(c.ToString());
        Assert.True(hid.CompleteOnEnter(passer));
        Assert.Equal("0043", Assert.Single(scans).Raw);
        Assert.False(hid.CompleteOnEnter(taker)); // nothing pending: the sheet's own Enter
    }
}
