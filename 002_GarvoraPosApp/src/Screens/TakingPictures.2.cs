using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Garvora.Pos.App.Ui;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Item pictures in the taking surface — the control's counterpart of WPF's <c>Pictures</c>
/// (<c>avalonia-ui.md</c> §12: images use the same downloaded-picture flow on both platforms).
/// Decode off the UI thread, downsized to the display width, like the control; a picture that fails
/// to load leaves the monogram frame as it is.
/// </summary>
internal static class TakingPictures
{
    /// <summary>
    /// A bordered frame: the monogram first, the picture swapped in behind it when it decodes.
    /// The decode is cached per URL `Task`, so a second caller awaits the same bitmap. Load
    /// failures are evicted on the UI thread — the cache is single-threaded that way, and a
    /// transient outage is retried on the next appearance instead of marking the URL broken for
    /// the rest of the session.
    /// </summary>
    public static Control Frame(string? url, double? width, double height, string monogram, uint placeholderArgb, double corner = 12)
    {
        var border = new Border
        {
            Height = height,
            CornerRadius = new CornerRadius(corner),
            ClipToBounds = true,
            Background = Ux.Argb(placeholderArgb),
        };

        if (width is { } w)
            border.Width = w;

        // Monogram placeholder behind the picture, same as the WPF frame.
        border.Child = new TextBlock
        {
            Text = monogram,
            FontSize = Math.Min(height, width ?? height) * 0.36,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        Task<Bitmap?>? decode = Load(url);

        if (decode is null)
            return border;

        // A finished cached decode is shown at once, with no monogram flash. A finished null
        // result leaves the monogram.
        if (decode.IsCompletedSuccessfully)
        {
            if (decode.Result is { } ready)
                border.Child = Picture(ready);
            return border;
        }

        // url is non-null here because Load returns a task only for an absolute URL.
        _ = ShowWhenLoadedAsync(border, url!, decode);

        return border;
    }

    private static Image Picture(Bitmap bmp) => new()
    {
        Source = bmp,
        Stretch = Stretch.UniformToFill,
    };

    private static async Task ShowWhenLoadedAsync(Border border, string url, Task<Bitmap?> task)
    {
        Bitmap? bmp = await task;

        // The picture swap and the cache removal both run on the UI thread, because the Dictionary
        // has no lock.
        Dispatcher.UIThread.Post(() =>
        {
            if (bmp is not null)
            {
                border.Child = Picture(bmp);
                return;
            }

            // Evict the failed decode so a later view can try again. Only this task.
            if (Cache.TryGetValue(url, out Task<Bitmap?>? cached) && ReferenceEquals(cached, task))
                Cache.Remove(url);
        });
    }

    // Widgets outlive variant changes; pictures are immutable per URL for the session. 360 px is
    // the control's 180 cards at 2x density.
    private static Task<Bitmap?>? Load(string? url)
    {
        // A blank or relative URL caches nothing and leaves the monogram.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
            return null;

        if (Cache.TryGetValue(url, out Task<Bitmap?>? cached))
            return cached;

        Task<Bitmap?> decoded = DownloadAsync(uri);
        // The task is stored before it completes, so frames created meanwhile for the same URL
        // share one download.
        Cache[url] = decoded;
        return decoded;
    }

    private static async Task<Bitmap?> DownloadAsync(Uri uri)
    {
        try
        {
            using HttpResponseMessage response = await Http.GetAsync(uri).ConfigureAwait(false);

            // A non-success status yields null, which is evicted so the next appearance retries.
            if (!response.IsSuccessStatusCode)
                return null;

            byte[] bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

            using var stream = new MemoryStream(bytes);
            // Every picture decodes to 360 px wide whatever the frame's width, keeping its aspect
            // ratio.
            return Bitmap.DecodeToWidth(stream, 360, BitmapInterpolationMode.HighQuality);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException
            or NotSupportedException or ArgumentException or InvalidOperationException or InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// One client is shared by all downloads. Its 30-second timeout surfaces as
    /// TaskCanceledException, which becomes null above.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly Dictionary<string, Task<Bitmap?>> Cache = new();
}
