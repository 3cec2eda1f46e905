using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Garvora.Core.SupportDiag;

namespace Garvora.Pos.App.Ui;

/// <summary>
/// Support diagnostics for the POS UI thread, active only while the diagnostic journal is enabled:
/// <list type="bullet">
/// <item>a heartbeat canary on the UI thread that knows whether the window is in the foreground;</item>
/// <item>a compositor frame probe, run once ten seconds after the window opens.</item>
/// </list>
/// </summary>
internal static class PosUiDiag
{
    private static DiagUiHeartbeat? _heartbeat;

    public static void Attach(Window window)
    {
        // Runs at most once per process. The journal flag is read only here, so enabling it later
        // attaches nothing.
        if (!DiagJournal.Enabled || _heartbeat is not null)
        {
            return;
        }
        // The tick callback returns true, so the timer keeps running until it is disposed.
        _heartbeat = new DiagUiHeartbeat(
            (period, tick) => DispatcherTimer.Run(() =>
            {
                tick();
                return true;
            }, period, DispatcherPriority.Input),
            null, null, 1000);

        void Follow(object? _, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == Window.WindowStateProperty || e.Property == Visual.IsVisibleProperty)
            {
                Settle();
            }
        }

        // Foreground means visible and not minimized.
        void Settle() => _heartbeat.SetForeground(
            window.IsVisible && window.WindowState != WindowState.Minimized);

        // Ten seconds after opening, one frame probe.
        void Consider()
        {
            _ = ProbeFramesAsync(window, TimeSpan.FromSeconds(2), "opened");
        }

        window.PropertyChanged += Follow;
        Settle();
        window.Opened += (_, _) =>
        {
            Settle();
            DispatcherTimer.RunOnce(Consider, TimeSpan.FromSeconds(10));
        };
        window.Closed += (_, _) => _heartbeat.Dispose();
    }

    private static int _probing;

    /// <summary>
    /// Samples compositor frames for <paramref name="duration"/>; only one probe runs at a time.
    /// </summary>
    public static async Task<DiagFrameStats?> ProbeFramesAsync(TopLevel top,
        TimeSpan duration, string why)
    {
        // A second caller gets null straight away instead of waiting for the probe already
        // running.
        if (!DiagJournal.Enabled || Interlocked.Exchange(ref _probing, 1) == 1)
        {
            return null;
        }
        // The frame callbacks read this flag, and the stop callback clears it so the chain ends at
        // the next frame.
        int active = 0;
        try
        {
            return await DiagFrameProbe.RunAsync(
                request =>
                {
                    Volatile.Write(ref active, 1);
                    top.RequestAnimationFrame(Pump);

                    // Each frame requests the next one, so frames keep arriving for the whole
                    // sampling window.
                    void Pump(TimeSpan _)
                    {
                        if (Volatile.Read(ref active) == 0)
                        {
                            return;
                        }
                        request();
                        top.RequestAnimationFrame(Pump);
                    }
                },
                _ => Volatile.Write(ref active, 0),
                duration, why);
        }
        catch (Exception ex) when (ex is TaskCanceledException or InvalidOperationException)
        {
            return null;
        }
        finally
        {
            // Also cleared on failure, so the frame chain stops and a later probe can start.
            Volatile.Write(ref active, 0);
            Volatile.Write(ref _probing, 0);
        }
    }
}
