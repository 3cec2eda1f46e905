using Avalonia.Controls;
using Garvora.Scan.Hid;

namespace Garvora.Scan.Linux;

/// <summary>Avalonia hub sugar.</summary>
public static class ScanHubAvaloniaExtensions
{
    /// <summary>Observes the window's keystrokes as a feed and inherits the hub's device id.</summary>
    public static AvaloniaHidScanReceiver AttachHid(this ScanHub hub, Control window, HidScanConfig? config = null)
    {
        // DeviceId is copied once here, so later changes to the hub's DeviceId do not reach this
        // receiver.
        var receiver = new AvaloniaHidScanReceiver(window, config) { DeviceId = hub.DeviceId };
        hub.Attach(receiver);
        return receiver;
    }
}
