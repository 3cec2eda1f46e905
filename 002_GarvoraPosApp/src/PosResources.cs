using System.Runtime.Versioning;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Rendering.Composition;
using Garvora.Core.Resources;
using Garvora.Core.Support;
using Garvora.Core.SupportDiag;
using Garvora.Platform.Linux.Resources;

namespace Garvora.Pos.App;

/// <summary>The POS tablet governs its own render and memory budget: start
/// the sampler and hand decisions to the media cache through
/// <see cref="Profile"/>.</summary>
public static class PosResources
{
    public const string OffEnv = "GARVORA_POS_RESOURCE_PROFILE";

    private static LinuxResourceSampler? s_sampler;
    private static IDisposable? s_sleep;

    /// <summary>The live sampler, for the launch attach after the renderer
    /// exists.</summary>
    public static LinuxResourceSampler? Sampler => Volatile.Read(ref s_sampler);

    public static IResourceProfile? Profile => Sampler?.Profile;

    /// <summary>Whether the resource profile is on for the given environment
    /// value.</summary>
    public static bool Enabled(string? value) => PosRendering.Retained(value);

    /// <summary>Starts the sampler once, logs the budget and its changes,
    /// registers the diagnostic gauges and arms suspend recovery. Null when
    /// turned off; a second start returns the running sampler.</summary>
    public static LinuxResourceSampler? Start(
        string cacheDirectory, ICoreLog log, Func<string, string?> env,
        string? systemBus)
    {
        // When turned off this returns null without checking for a running sampler.
        if (!Enabled(env(OffEnv)))
        {
            return null;
        }

        var live = Sampler;
        if (live != null)
        {
            return live;
        }

        var source = LinuxProcSource.Instance;
        var probe = new LinuxResourceProbe(
            source,
            cacheDirectory,
            null);

        var sampler = new LinuxResourceSampler(
            probe, log, uptime: LinuxResourceSampler.ProcUptime(source));
        // Only one concurrent start wins the slot. The loser disposes its own sampler before
        // logging or wiring anything, so the budget log, change handler and gauges are set up
        // once.
        var winner = Interlocked.CompareExchange(ref s_sampler, sampler, null);
        if (winner != null)
        {
            sampler.Dispose();
            return winner;
        }

        log.Info("resource", Describe(sampler.Profile.Current, sampler.Last));
        sampler.Profile.Changed += (_, e) =>
            log.Info("resource", Describe(e.Current, sampler.Last));
        // The gauges re-read Sampler on every sample instead of capturing this instance, so after
        // Stop they report null.
        DiagJournal.Gauge("res.rev", static () => Sampler?.Profile.Current.Revision);
        // Floating division keeps fractional MiB here, unlike the whole MiB that Describe logs.
        DiagJournal.Gauge("res.decodedMiB", static () =>
            Sampler?.Profile.Current.DecodedTotalBytes / 1048576.0);
        DiagJournal.Gauge("res.diskTargetMiB", static () =>
            Sampler?.Profile.Current.DiskPhotoTargetBytes / 1048576.0);
        DiagJournal.Gauge("res.memEffMiB", static () =>
            Sampler?.Last.Snapshot is { } s ? (s.EffectiveLimitBytes ?? s.PhysicalBytes) / 1048576.0 : null);
        DiagJournal.Gauge("res.diskFreeMiB", static () =>
            Sampler?.Last.Snapshot.DiskFreeBytes is { } v ? v / 1048576.0 : null);

        // Suspend and resume are reported to the sampler.
        s_sleep = LogindSleepWatcher.Start(sampler.NotifySleep, log, systemBus);
        return sampler.Start();
    }

    public static void Stop()
    {
        // The suspend watcher is released before the sampler. Exchanging each field with null
        // makes a repeated Stop a no-op.
        Interlocked.Exchange(ref s_sleep, null)?.Dispose();
        Interlocked.Exchange(ref s_sampler, null)?.Dispose();
    }

    /// <summary>Stream the platform render facts: on open, on screen changes
    /// and on scaling changes the facts are re-read; visibility and window
    /// state feed the foreground flag.</summary>
    public static void Attach(
        Window window, LinuxResourceSampler sampler, Func<string, string?> env)
    {
        // A faulted re-read kicks the sampler instead.
        async void UpdateRender(string trigger)
        {
            try
            {
                sampler.SetRender(await ProbeAsync(window, env));
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                sampler.Kick(trigger);
            }
        }

        window.Opened += (_, _) =>
        {
            UpdateRender("render");
            var screens = window.Screens;
            if (screens is not null)
            {
                screens.Changed += (_, _) =>
                {
                    // The hotplug kick comes before the render re-read, which may finish later or
                    // fail.
                    sampler.Kick("hotplug");
                    UpdateRender("hotplug");
                };
            }
        };
        window.ScalingChanged += (_, _) =>
        {
            UpdateRender("scale");
        };
        window.PropertyChanged += (_, e) =>
        {
            // Foreground means visible and not minimized.
            if (e.Property == Window.WindowStateProperty
                || e.Property == Visual.IsVisibleProperty)
            {
                // Only visibility and window-state changes recompute the flag, and both conditions
                // must hold for foreground.
                sampler.SetForeground(
                    window.IsVisible
                    && window.WindowState != WindowState.Minimized);
            }
        };
    }

    /// <summary>Probes the render facts: whether the compositor offers GPU
    /// interop (null when no compositor is available), the render scale, the
    /// monitor count and the viewport in pixels, classified against the
    /// configured X11 rendering modes.</summary>
    public static async Task<LinuxRenderFacts> ProbeAsync(
        Window window, Func<string, string?> env)
    {
        // This stays null when the window has no compositor, and Classify then reports Unknown
        // rather than framebuffer.
        bool? gpuInterop = null;
        if (ElementComposition.GetElementVisual(window)?.Compositor is { } compositor)
        {
            gpuInterop = await compositor.TryGetCompositionGpuInterop() is not null;
        }
        double scale = window.RenderScaling;
        var monitors = window.Screens?.ScreenCount;
        Size client = window.ClientSize;
        // Each axis is rounded before multiplying, and long keeps the product from overflowing
        // int. For example, 1280×800 at scale 1.5 gives 1920×1200 = 2,304,000 pixels. A zero-sized
        // client gives null.
        long? viewport = client.Width > 0 && client.Height > 0
            ? (long)Math.Round(client.Width * scale) * (long)Math.Round(client.Height * scale)
            : null;
        return Classify(PosRendering.Modes(env("GARVORA_POS_RENDERING")),
            gpuInterop, env, scale, monitors, viewport);
    }

    /// <summary>Evidence precedence: an all-software mode list or an empty
    /// GPU interop answer = framebuffer; an unavailable probe = unknown;
    /// otherwise gl, or unknown when the session forces software GL.
    /// Non-positive scale, monitor count and viewport become null.</summary>
    public static LinuxRenderFacts Classify(
        IReadOnlyList<X11RenderingMode> modes, bool? gpuInterop,
        Func<string, string?> env, double? scale = null,
        int? monitors = null, long? viewport = null)
    {
        RenderAcceleration acceleration;
        string? backend;
        // The Count check is needed because All is true on an empty list, and an unset mode list
        // must not read as all-software.
        if ((modes.Count > 0
             && modes.All(static m => m == X11RenderingMode.Software))
            || gpuInterop == false)
        {
            acceleration = RenderAcceleration.Framebuffer;
            backend = "framebuffer";
        }
        else if (gpuInterop is null)
        {
            // A missing probe is no evidence either way.
            acceleration = RenderAcceleration.Unknown;
            backend = "unknown";
        }
        else
        {
            // The backend stays "gl" even when software GL downgrades the acceleration to Unknown,
            // so the log still shows a GL path was offered.
            acceleration = SoftwareGl(env)
                ? RenderAcceleration.Unknown
                : RenderAcceleration.Gl;
            backend = "gl";
        }
        // A NaN scale fails the > 0 test and becomes null too.
        return new LinuxRenderFacts(acceleration, backend,
            scale is > 0 ? scale.Value : null,
            monitors is > 0 ? monitors.Value : null,
            viewport is > 0 ? viewport.Value : null);
    }

    /// <summary>Software GL forcings: LIBGL_ALWAYS_SOFTWARE or
    /// AVALONIA_GLX_IGNORE_RENDERER_BLACKLIST set to anything but an off
    /// spelling; GALLIUM_DRIVER llvmpipe/softpipe/swr/lavapipe;
    /// MESA_LOADER_DRIVER_OVERRIDE swrast/kms_swrast (case-insensitive).</summary>
    public static bool SoftwareGl(Func<string, string?> env)
    {
        static bool On(string? v) =>
            !string.IsNullOrEmpty(v) && v.Trim().ToLowerInvariant() is not ("0" or "false" or "off" or "no");

        if (On(env("LIBGL_ALWAYS_SOFTWARE"))
            || On(env("AVALONIA_GLX_IGNORE_RENDERER_BLACKLIST")))
        {
            return true;
        }
        // Trim and lower-casing make " LLVMpipe " match too. Unset gives null, which matches
        // nothing.
        var gallium = env("GALLIUM_DRIVER")?.Trim().ToLowerInvariant();
        if (gallium is "llvmpipe" or "softpipe" or "swr" or "lavapipe")
        {
            return true;
        }
        var dri = env("MESA_LOADER_DRIVER_OVERRIDE")?.Trim().ToLowerInvariant();
        return dri is "swrast" or "kms_swrast";
    }

    public static string Describe(ResourceBudget b, LinuxResourceSample s)
    {
        var snap = s.Snapshot;
        var facts = s.Facts;
        return
            $"rev={b.Revision} reasons={string.Join(',', b.Reasons)} " +
            $"decoded={Mb(b.DecodedTotalBytes)}MiB decode={b.DecodeParallel} " +
            $"disk={Mb(b.DiskPhotoTargetBytes)}MiB io={b.DiskIoParallel} effects={(b.EffectsAllowed ? 1 : 0)} | " +
            $"ram={Mb(snap.PhysicalBytes)} eff={Mb(snap.EffectiveLimitBytes)} " +
            $"avail={Mb(snap.AvailableBytes)} psi={snap.Pressure.ToString().ToLowerInvariant()}({facts.PsiSource ?? "none"}) " +
            $"cg=v{facts.CgroupVersion} cores={snap.LogicalCores?.ToString() ?? "?"}/{snap.EffectiveCores?.ToString() ?? "?"} " +
            $"vol={facts.CacheFsType ?? "?"}:{snap.DiskKind.ToString().ToLowerInvariant()} " +
            $"free={Mb(snap.DiskFreeBytes)}/{Mb(snap.DiskCapacityBytes)} " +
            $"render={facts.Render.Backend}:{snap.Render.ToString().ToLowerInvariant()} " +
            $"scale={facts.Render.Scale?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "?"} " +
            $"mon={facts.Render.MonitorCount?.ToString() ?? "?"} battery={(snap.OnBattery is { } battery ? (battery ? 1 : 0).ToString() : "?")} fg={( snap.Foreground ? 1 : 0)}";
    }

    /// <summary>
    /// Integer division truncates, so 3,670,016 bytes (3.5 MiB) logs as 3. The invariant culture
    /// keeps digits stable across locales.
    /// </summary>
    internal static string Mb(long? v) => v is null
        ? "?"
        : (v.Value / 1048576L).ToString(System.Globalization.CultureInfo.InvariantCulture);
}
