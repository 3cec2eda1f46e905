using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Avalonia.Threading;
using Garvora.Pos.Catalog;
using Garvora.Pos.Display;
using System.IO;

namespace Garvora.Pos.App.Ui;

/// <summary>
/// The impure shell that tells the pure lookup up which physical output the window is on.
/// </summary>
internal static class PosScreenPassport
{
    // Physical size per output as xrandr reports it. Read once, off the UI thread; the UI only reads the cache.
    private static IReadOnlyDictionary<string, (double WidthMm, double HeightMm)>? _xrandrMm;

    /// <summary>
    /// Only the first call starts the xrandr query. Later calls return at once, and their callbacks
    /// are never posted.
    /// </summary>
    public static void Watch(Action changed)
    {
        // Posted, not run: `changed` re-measures the window, so it must land on the UI thread.
        if (Interlocked.Exchange(ref _started, 1) == 1)
        {
            return;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                using var runner = new XrandrRunner();
                var snapshot = await runner.QueryAsync();
                if (snapshot is null)
                {
                    return;
                }
                var mm = CustomerScreen.ParseXrandrMm(snapshot);
                if (mm.Count == 0)
                {
                    return;
                }
                // Only a non-empty parse reaches here. A failed or empty read leaves the cache
                // null, so DiagonalOf goes straight to the DRM path.
                _xrandrMm = mm;
                // The table is stored before the post, so the re-measure the callback triggers
                // already sees it.
                Dispatcher.UIThread.Post(changed);
            }
            catch (Exception)
            {
                // No usable xrandr — the DRM and EDID fallback is all there is.
            }
        }, CancellationToken.None);
    }

    private static int _started;

    public static PosScreenProbe Probe()
    {
        try
        {
            Window? window = (Application.Current?.ApplicationLifetime
                as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            if (window is null)
            {
                return PosScreenProbe.Unknown;
            }
            // If the window maps to no screen, the primary screen is used instead.
            Avalonia.Platform.Screen? screen = window.Screens.ScreenFromWindow(window)
                ?? window.Screens.Primary;
            if (screen is null)
            {
                return PosScreenProbe.Unknown;
            }
            // A zero or negative scaling is passed on as unknown (null).
            double? kernelScale = screen.Scaling > 0 ? screen.Scaling : null;
            double? diagonal = DiagonalOf(screen.DisplayName);
            return new PosScreenProbe(diagonal, screen.Bounds.Width, screen.Bounds.Height, kernelScale);
        }
        catch (Exception ex) when (ex is InvalidOperationException or NullReferenceException)
        {
            return PosScreenProbe.Unknown;
        }
    }

    /// <summary>
    /// xrandr wins when it has the output and DiagonalFromMm gives a value. Otherwise the EDID
    /// under /sys/class/drm is tried.
    /// </summary>
    public static double? DiagonalOf(string? output)
    {
        // Tier 1 — the physical size xrandr reported for this output.
        if (!string.IsNullOrWhiteSpace(output) && _xrandrMm is not null
            && _xrandrMm.TryGetValue(output, out var mm)
            && PosScreenSizeClass.DiagonalFromMm(mm.WidthMm, mm.HeightMm) is { } physical)
        {
            return physical;
        }
        // Tier 2 — the kernel's DRM connectors and their EDID.
        return DrmDiagonal(output);
    }

    /// <summary>
    /// The physical panel diagonal read from the EDID of a connected connector under
    /// <c>/sys/class/drm</c>.
    /// <para>
    /// <paramref name="output"/>: the output name, as in <c>Screen.DisplayName</c>. Named, this returns
    /// the answer of the connector that matches it; otherwise only a sole connected panel's answer is
    /// returned. More than one connected panel and no match → <c>null</c>.
    /// </para>
    /// </summary>
    internal static double? DrmDiagonal(string? output, string root = "/sys/class/drm")
    {
        try
        {
            if (!Directory.Exists(root))
            {
                return null;
            }
            var connected = new List<string>();
            foreach (var dir in Directory.EnumerateDirectories(root, "card*-*"))
            {
                var name = Path.GetFileName(dir);
                // A connector with no status file reads as "", which counts as not connected.
                var status = File.Exists(Path.Combine(dir, "status"))
                    ? File.ReadAllText(Path.Combine(dir, "status")).Trim() : "";
                if (status != "connected")
                {
                    continue;
                }
                connected.Add(dir);
                // A name match returns at once, even if other connected connectors came before it.
                // The list is used only when nothing matched.
                if (!string.IsNullOrWhiteSpace(output) && PosEdid.SameDrmConnector(name, output))
                {
                    return Edid(dir);
                }
            }
            // No name matched — only a sole connected panel qualifies as "the" display.
            return connected.Count == 1 ? Edid(connected[0]) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The diagonal of one connector's sibling <c>edid</c> node — at least the 128-byte base block.</summary>
    private static double? Edid(string dir)
    {
        var node = Path.Combine(dir, "edid");
        if (!File.Exists(node))
        {
            return null;
        }
        var edid = File.ReadAllBytes(node);
        // Anything shorter than the 128-byte base block yields null instead of being parsed.
        return edid.Length >= 128 ? PosEdid.DiagonalIn(edid) : null;
    }
}
