/*
 * Turns `--smoke` into a timed self-check. When the window opens, two one-shot timers start. After
 * 2.5 s the window is rendered to a PNG and a JSON report is written, and then the app exits with
 * 0. Any exception exits with 3. If neither happens, the 30 s timer exits with 2.
 */
using System.Text.Json;
using Garvora.Platform.Linux;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Garvora.Pos.App;

/// <summary>
/// Self-verifying render (<c>--smoke</c>) for visual regression: 2.5s after
/// the window opens, render the real window to PNG and write a report with
/// version/channel/paths and the system font list.
/// </summary>
internal static class PosSmoke
{
    public const string Arg = "--smoke";

    public static void Attach(Window window, IClassicDesktopStyleApplicationLifetime life, string dir, IReadOnlyList<string> args)
    {
        // Both timers are scheduled each time Opened fires.
        window.Opened += (_, _) =>
        {
            // Fallback so a stuck render can't hang CI forever.
            DispatcherTimer.RunOnce(() => life.Shutdown(2), TimeSpan.FromSeconds(30));
            DispatcherTimer.RunOnce(() =>
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    // Bounds are cut to whole pixels and kept at least 1×1, so a window with zero
                    // size still gives a valid bitmap.
                    using (var bmp = new RenderTargetBitmap(
                               new PixelSize(
                                   Math.Max(1, (int)window.Bounds.Width),
                                   Math.Max(1, (int)window.Bounds.Height)),
                               new Vector(96, 96)))
                    {
                        bmp.Render(window);
                        bmp.Save(Path.Combine(dir, "window.png"));
                    }
                    // An anonymous object, serialized with its property names as written; the args
                    // are passed through unchanged.
                    File.WriteAllText(Path.Combine(dir, "report.json"), JsonSerializer.Serialize(new
                    {
                        app = "pos",
                        version = Program.Version,
                        channel = LinuxInstall.Tag(LinuxInstall.Current("pos")),
                        baseDirectory = AppContext.BaseDirectory,
                        display = Environment.GetEnvironmentVariable("DISPLAY"),
                        waylandDisplay = Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"),
                        os = Environment.OSVersion.ToString(),
                        arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
                        window = new { width = window.Bounds.Width, height = window.Bounds.Height },
                        args,
                        fonts = SystemFonts(),
                    }, new JsonSerializerOptions { WriteIndented = true }));
                    // Runs only after both files have been written.
                    life.Shutdown(0);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("smoke: " + ex);
                    life.Shutdown(3);
                }
            }, TimeSpan.FromMilliseconds(2500));
        };
    }

    /// <summary>
    /// Returns the font count, the first 8 names in ordinal order and the default family. On an
    /// exception it returns only the error message, so the report is still written.
    /// </summary>
    private static object SystemFonts()
    {
        try
        {
            var families = Avalonia.Media.FontManager.Current.SystemFonts
                .Select(f => f.Name)
                .Order(StringComparer.Ordinal)
                .ToArray();
            return new
            {
                count = families.Length,
                sample = families.Take(8),
                defaultFamily = Avalonia.Media.FontManager.Current.DefaultFontFamily.Name,
            };
        }
        catch (Exception ex)
        {
            return new { error = ex.Message };
        }
    }
}
