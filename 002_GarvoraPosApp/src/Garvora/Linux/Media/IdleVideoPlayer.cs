/*
 * Plays a video file in a loop inside an Avalonia `Image` by running ffmpeg, which writes raw BGRA
 * frames to its standard output. `Play` asks ffprobe for the frame size and fits it into a bounded
 * box, then starts ffmpeg, a background pump and a first-frame watchdog. The pump keeps only the
 * newest frame and posts to the UI thread, where `Show` copies that frame into a
 * `WriteableBitmap`. A generation counter is captured by every callback, and each `Play` and
 * `Stop` bumps it, so work queued for an older process is dropped. A failure is raised once,
 * through `Fail`, and ends playback for good.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace Garvora.Linux.Media;

public sealed class IdleVideoPlayer : IDisposable
{
    /// <summary>
    /// Bounds for the decoded frame; FitSize only scales down to fit them, never up.
    /// </summary>
    public const int MaxWidth = 1280;
    public const int MaxHeight = 720;
    public const int Fps = 25;

    public static readonly TimeSpan FirstFrameTimeout = TimeSpan.FromSeconds(15);
    private readonly string _path;
    private readonly Func<string, string?> _which;
    private readonly Image _image;
    /// <summary>
    /// Reused across frames and recreated only when the frame size changes.
    /// </summary>
    private WriteableBitmap? _bitmap;
    private Process? _proc;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Newest complete frame from the pump; each frame gets a new array, so Show never reads a
    /// buffer that is still being filled.
    /// </summary>
    private byte[]? _ready;
    /// <summary>
    /// 1 while a Show is queued on the UI thread, so a burst of frames leads to one post.
    /// </summary>
    private int _pending;
    /// <summary>
    /// Captured by the pump, the watchdog and Show; a captured value that no longer matches means
    /// the callback belongs to a stopped process.
    /// </summary>
    private int _generation;
    private bool _disposed;

    public IdleVideoPlayer(string path, Func<string, string?>? which = null)
    {
        _path = path;
        _which = which ?? Which;
        _image = new Image { Stretch = Stretch.Uniform, IsHitTestVisible = false, Focusable = false };
    }

    public Image View => _image;
    public string Path => _path;
    public bool HasFrame { get; private set; }
    public bool HasFailed { get; private set; }
    public bool Playing => _proc is not null;

    public event Action? Opened;
    public event Action<string>? Failed;

    public void Play()
    {
        // HasFailed is only ever set to true, so a player that failed cannot be started again.
        if (_disposed || HasFailed || _proc is not null) return;
        var ffmpeg = _which("ffmpeg");
        if (ffmpeg is null) { Fail("ffmpeg-not-found"); return; }

        // If ffprobe is missing or gives no size, FitSize falls back to a 16:9 box.
        var (w, h) = FitSize(Probe(_which("ffprobe"), _path), MaxWidth, MaxHeight);
        var psi = new ProcessStartInfo(ffmpeg)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in Arguments(_path, w, h, Fps)) psi.ArgumentList.Add(a);

        Process p;
        try { p = Process.Start(psi) ?? throw new InvalidOperationException("ffmpeg не запустился"); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        { Fail("ffmpeg-start:" + ex.GetType().Name); return; }

        _proc = p;
        var gen = ++_generation;
        var cts = _cts = new();
        var stderr = new StderrTail();
        // Only the last stderr line is kept; it is appended to the failure reason.
        p.ErrorDataReceived += (_, e) => stderr.Add(e.Data);
        p.BeginErrorReadLine();
        // The pump runs on the thread pool; the watchdog is started without awaiting it.
        _ = Task.Run(() => PumpAsync(p, w, h, gen, stderr, cts.Token));
        _ = WatchFirstFrameAsync(gen, cts.Token);
    }

    private async Task WatchFirstFrameAsync(int gen, CancellationToken ct)
    {
        // Cancelled by Stop, or when the pump ends, through the same token source.
        try { await Task.Delay(FirstFrameTimeout, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        Dispatcher.UIThread.Post(() =>
        {
            // Checked on the UI thread, so it cannot race with Show setting HasFrame.
            if (gen == _generation && !HasFrame && !HasFailed) Fail("no-frame-timeout");
        });
    }

    private async Task PumpAsync(Process p, int w, int h, int gen, StderrTail stderr, CancellationToken ct)
    {
        // Bytes per BGRA frame, e.g. 1280 × 720 × 4 = 3,686,400.
        var frame = w * h * 4;
        var stream = p.StandardOutput.BaseStream;
        long frames = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var buf = new byte[frame];
                if (!await ReadFrameAsync(stream, buf, ct).ConfigureAwait(false)) break;
                frames++;
                Volatile.Write(ref _ready, buf);
                // Only the first frame after Show clears the flag posts a Show; later frames
                // replace _ready, so the UI skips to the newest frame.
                if (Interlocked.Exchange(ref _pending, 1) == 0)
                    Dispatcher.UIThread.Post(() => Show(gen, w, h), DispatcherPriority.Render);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException or InvalidOperationException) { }

        // Cancellation means Stop already cleaned up, so no restart and no failure are reported.
        if (ct.IsCancellationRequested) return;
        var reason = "ffmpeg-exit";
        // Waits up to 2 s so the exit code can go into the reason.
        try { if (p.WaitForExit(2000)) reason = $"ffmpeg-exit:{p.ExitCode}"; }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        if (stderr.Last is { } line) reason += " " + line;
        var played = frames;
        Dispatcher.UIThread.Post(() =>
        {
            if (gen != _generation) return;
            _proc = null;
            _cts?.Cancel(); _cts?.Dispose(); _cts = null;
            p.Dispose();
            // A process that produced frames and then ended is restarted; one that ended with no
            // frames counts as a failure.
            if (played > 0) { if (!HasFailed) Play(); }
            else Fail(reason);
        });
    }

    /// <summary>
    /// Fills the whole buffer across partial reads; returns false if the stream ends first, and the
    /// partial frame is discarded.
    /// </summary>
    internal static async Task<bool> ReadFrameAsync(Stream s, byte[] buf, CancellationToken ct)
    {
        var got = 0;
        while (got < buf.Length)
        {
            var n = await s.ReadAsync(buf.AsMemory(got), ct).ConfigureAwait(false);
            if (n <= 0) return false;
            got += n;
        }
        return true;
    }

    private void Show(int gen, int w, int h)
    {
        // Cleared before copying, so a frame that arrives during the copy posts a new Show.
        Interlocked.Exchange(ref _pending, 0);
        if (gen != _generation || _disposed) return;
        var data = Volatile.Read(ref _ready);
        if (data is null) return;

        if (_bitmap is null || _bitmap.PixelSize.Width != w || _bitmap.PixelSize.Height != h)
        {
            _bitmap?.Dispose();
            _bitmap = new WriteableBitmap(new PixelSize(w, h), new Avalonia.Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
            _image.Source = _bitmap;
        }
        using (var fb = _bitmap.Lock())
        {
            var row = w * 4;
            // Copies in one block when the bitmap stride equals w*4; otherwise copies row by row,
            // e.g. 5120 bytes per row at width 1280.
            if (fb.RowBytes == row) Marshal.Copy(data, 0, fb.Address, row * h);
            else for (var y = 0; y < h; y++) Marshal.Copy(data, y * row, fb.Address + y * fb.RowBytes, row);
        }
        _image.InvalidateVisual();
        // Opened is raised only for the first frame shown.
        if (!HasFrame) { HasFrame = true; Opened?.Invoke(); }
    }

    private void Fail(string reason)
    {
        if (HasFailed) return;
        HasFailed = true;
        Stop();
        Failed?.Invoke(reason);
    }

    public void Stop()
    {
        // Bumped even when nothing is running, which invalidates any Show or watchdog callback
        // already queued.
        _generation++;
        _cts?.Cancel(); _cts?.Dispose(); _cts = null;
        var p = _proc;
        if (p is null) return;
        _proc = null;
        // Kills the whole process tree; errors from a process that already exited are ignored.
        try { if (!p.HasExited) p.Kill(entireProcessTree: true); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }
        p.Dispose();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
        _image.Source = null;
        _bitmap?.Dispose(); _bitmap = null;
    }

    /// <summary>
    /// `-re` paces reading at native speed, and `-stream_loop -1` loops the input forever. Audio,
    /// subtitle and data streams are dropped. Frames are scaled to the fitted size at a fixed rate
    /// and written as raw bgra to stdout. The invariant culture keeps the numbers free of locale
    /// separators.
    /// </summary>
    public static IReadOnlyList<string> Arguments(string path, int width, int height, int fps) =>
        new[]
        {
            "-hide_banner", "-loglevel", "error", "-nostdin",
            "-re", "-stream_loop", "-1", "-i", path,
            "-an", "-sn", "-dn",
            "-vf", string.Create(CultureInfo.InvariantCulture, $"scale={width}:{height}:flags=bilinear,fps={fps}"),
            "-pix_fmt", "bgra", "-f", "rawvideo", "pipe:1",
        };

    public static (int W, int H) FitSize((int W, int H)? source, int maxW, int maxH)
    {
        // With no usable size, 1280×720 gives (1280, min(720, 1280*9/16 = 720)) = (1280, 720).
        if (source is not { W: > 0, H: > 0 } s) return (Even(maxW), Even(Math.Min(maxH, maxW * 9 / 16)));
        // e.g. a 1920×1080 source gives scale = min(1, 0.667, 0.667), so 1280×720; a 641×361
        // source keeps scale 1 and is evened down to 640×360, never below 2.
        var scale = Math.Min(1.0, Math.Min((double)maxW / s.W, (double)maxH / s.H));
        var w = Math.Max(2, Even((int)Math.Round(s.W * scale)));
        var h = Math.Max(2, Even((int)Math.Round(s.H * scale)));
        return (w, h);
    }

    /// <summary>
    /// Clears the lowest bit, rounding down to an even number.
    /// </summary>
    private static int Even(int v) => v & ~1;

    internal static (int W, int H)? Probe(string? ffprobe, string path)
    {
        if (ffprobe is null) return null;
        try
        {
            var psi = new ProcessStartInfo(ffprobe)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // The csv format with separator x prints a line such as "1920x1080".
            foreach (var a in new[] { "-v", "error", "-select_streams", "v:0",
                "-show_entries", "stream=width,height", "-of", "csv=p=0:s=x", path })
                psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p is null) return null;
            // Stdout is read before waiting, so a full pipe cannot block ffprobe; it gets 3 s and
            // is killed after that.
            var outTask = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(3000)) { try { p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } return null; }
            return ParseProbe(outTask.GetAwaiter().GetResult());
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException) { return null; }
    }

    internal static (int W, int H)? ParseProbe(string output)
    {
        // Uses the first non-empty trimmed line; NumberStyles.None rejects signs and spaces, and a
        // zero size returns null.
        var line = output?.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
        if (line is null) return null;
        var parts = line.Split('x');
        if (parts.Length < 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var w)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var h) || w <= 0 || h <= 0) return null;
        return (w, h);
    }

    public static string? Which(string name)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(path)) return null;
        // PATH is split on ':' and the first directory holding a file of that name wins; the file
        // is not checked for being executable.
        foreach (var dir in path.Split(':', StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = System.IO.Path.Combine(dir, name);
            if (System.IO.File.Exists(candidate)) return candidate;
        }
        return null;
    }

    private sealed class StderrTail
    {
        private string? _last;
        public void Add(string? line)
        {
            // Null and blank lines, including the null that ends the stream, are skipped; long
            // lines are cut to 160 characters.
            if (!string.IsNullOrWhiteSpace(line)) Volatile.Write(ref _last, line.Length > 160 ? line[..160] : line);
        }
        public string? Last => Volatile.Read(ref _last);
    }
}
