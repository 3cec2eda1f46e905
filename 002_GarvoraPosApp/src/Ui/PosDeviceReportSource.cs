using Avalonia;
using Garvora.Pos.App.Session;
using Garvora.Pos.Catalog;
using Garvora.Pos.Data;
using Garvora.Pos.Display;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Platform;
using Avalonia.Threading;

namespace Garvora.Pos.App.Ui;

/// <summary>
/// Collects a snapshot of this machine's displays, touch input and identity for the
/// diagnostic report. A machine without a window or screens reports no snapshot.
/// </summary>
internal static class PosDeviceReportSource
{
    private static Action? _changed;
    private static Window? _watched;

    /// <summary>
    /// The callback is hooked to a window's screen changes on the next Collect, not here.
    /// </summary>
    public static void Watch(Action changed) => _changed = changed;

    public static void Post(Action action) => Dispatcher.UIThread.Post(action);

    // Screens are read on the UI thread.
    public static Task<PosDeviceSnapshot?> CollectAsync(PosSession session)
        => Dispatcher.UIThread.InvokeAsync(() => Collect(session)).GetTask();

    private static Window? MainWindow()
        => Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lt ? lt.MainWindow : null;

    // A display's identity across reports: its name, else its position.
    private static string Id(Screen s) => string.IsNullOrWhiteSpace(s.DisplayName)
        ? $"screen@{s.Bounds.X},{s.Bounds.Y}"
        : s.DisplayName!;

    private static PosDeviceSnapshot? Collect(PosSession session)
    {
        var window = MainWindow();
        if (window == null)
            return null;
        // Subscribes once per main window. A callback set by Watch only takes effect on a later
        // Collect.
        if (!ReferenceEquals(_watched, window) && _changed is { } changed)
        {
            _watched = window;
            window.Screens.Changed += (_, _) => changed();
        }
        var all = window.Screens.All.ToList();
        if (all.Count == 0)
            return null;
        var wayland = IsWayland();
        var touchDetected = PosDeviceClass.HasTouch();
        var touch = session.Prefs.TouchScreen;
        var customerId = (session.CustomerScreen as PosCustomerScreen)?.Status.Item1?.Id;
        // The cashier window sits on one display; the primary one stands in when it can't be found.
        var cashier = window.Screens.ScreenFromWindow(window);
        // Matched by Id rather than by reference. Without a match the primary display is used, and
        // index 0 when none is primary.
        var cashierIndex = cashier == null ? -1 : all.FindIndex(s => Id(s) == Id(cashier));
        if (cashierIndex < 0)
            cashierIndex = Math.Max(0, all.FindIndex(s => s.IsPrimary));
        var displays = new List<PosScreenInfo>();
        for (var i = 0; i < all.Count; i++)
        {
            var s = all[i];
            // The cashier role wins even when the same display is also the customer screen.
            var role = i == cashierIndex ? "cashier"
                : string.Equals(Id(s), customerId, StringComparison.OrdinalIgnoreCase) ? "customer"
                : "free";
            // Touch is not a display property; this window's setting is the nearest answer.
            bool? displayTouch = i == cashierIndex ? (touch ?? touchDetected)
                : touchDetected ? null : false;
            // Scaling is not reported under Wayland. Otherwise it is rounded to 3 places and gives
            // the DPI, e.g. 1.25 × 96 = 120.
            double? scale = !wayland && s.Scaling > 0 ? Math.Round(s.Scaling, 3) : null;
            displays.Add(new PosScreenInfo(
                s.Bounds.Width, s.Bounds.Height,
                scale, scale is { } k ? Math.Round(k * 96) : null,
                displayTouch, s.IsPrimary, role, PosScreenPassport.DiagonalOf(s.DisplayName)));
        }
        PosWindowInfo? windowUsable = null;
        var usable = window.Bounds;
        // Only a window with positive bounds is reported.
        if (usable.Width > 0 && usable.Height > 0)
            windowUsable = new PosWindowInfo((int)Math.Round(usable.Width), (int)Math.Round(usable.Height),
                cashierIndex, window.WindowState == WindowState.FullScreen);
        // A screen's own name says whether it is an integrated panel.
        var terminal = all.Any(s => CustomerScreen.IsInternalPanel(Id(s)));
        // No touch gives "pc". Touch plus an integrated panel gives "posTerminal", and touch
        // without one gives null.
        var formFactor = touchDetected ? terminal ? "posTerminal" : null : "pc";
        // Under Wayland the screen count is null and the following flag is false.
        return new PosDeviceSnapshot(
            "linux", displays, "pos", formFactor,
            PosWorkspaces.Wire(PosDeviceClass.Detect(touch)),
            "Linux", OsRelease(), Dmi("sys_vendor"), Dmi("product_name"),
            Program.Version, wayland ? null : all.Count, !wayland, windowUsable);
    }

    /// <summary>
    /// Either variable is enough to count the session as Wayland.
    /// </summary>
    private static bool IsWayland()
        => string.Equals(Environment.GetEnvironmentVariable("XDG_SESSION_TYPE"), "wayland",
               StringComparison.OrdinalIgnoreCase)
        || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));

    internal static string? OsRelease(string path = "/etc/os-release")
    {
        try
        {
            // Each line splits at its first '=' only, and quotes are trimmed, e.g. NAME="Foo" and
            // VERSION_ID="1.2" give "Foo 1.2".
            var values = File.ReadAllLines(path)
                .Select(l => l.Split('=', 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim(), p => p[1].Trim().Trim('"'), StringComparer.Ordinal);
            var name = values.GetValueOrDefault("NAME");
            var version = values.GetValueOrDefault("VERSION_ID");
            // Without NAME the result is null even when VERSION_ID exists.
            return name == null ? null : version == null ? name : $"{name} {version}";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // Placeholder values firmware leaves in its DMI fields.
    private static readonly string[] Junk =
        ["to be filled by o.e.m.", "system manufacturer", "system product name", "default string", "not applicable", "none", "o.e.m.", "oem"];

    // Vendor and product name only, read from /sys/class/dmi/id.
    private static string? Dmi(string name)
    {
        try
        {
            var value = File.ReadAllText(Path.Combine("/sys/class/dmi/id", name)).Trim();
            // Compared lower-cased, so placeholders match in any casing. An empty value also
            // counts as absent.
            return value.Length == 0 || Junk.Contains(value.ToLowerInvariant()) ? null : value;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
