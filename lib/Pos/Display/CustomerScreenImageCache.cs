using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Garvora.Core.Support;

namespace Garvora.Pos.Display;

/// <summary>
/// Картинки и видео заставки экрана покупателя на диске: файл по хэшу адреса, скачивается один раз
/// (видео — докачкой с места обрыва).
/// </summary>
public sealed class CustomerScreenImageCache(
    Func<string> dir,
    Func<string, string, CancellationToken, Task> download,
    ICoreLog log,
    Func<string, string, CancellationToken, Task>? downloadVideo = null)
{
    /// <summary>Скачать адрес в файл целиком.</summary>
    public static Func<string, string, CancellationToken, Task> Http(HttpClient http) => async (url, file, ct) =>
    {
        var bytes = await http.GetByteArrayAsync(url, ct).ConfigureAwait(false);
        await File.WriteAllBytesAsync(file, bytes, ct).ConfigureAwait(false);
    };

    /// <summary>Скачать адрес в файл, продолжая уже скачанное (заголовок Range).</summary>
    public static Func<string, string, CancellationToken, Task> HttpRange(HttpClient http) => async (url, file, ct) =>
    {
        var have = File.Exists(file) ? new FileInfo(file).Length : 0;
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
        using var res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        res.EnsureSuccessStatusCode();
        // Сервер без Range отдаёт файл целиком — тогда пишем с начала.
        var append = have > 0 && res.StatusCode == System.Net.HttpStatusCode.PartialContent;
        await using var output = new FileStream(file, append ? FileMode.Append : FileMode.Create, FileAccess.Write);
        await using var input = await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await input.CopyToAsync(output, ct).ConfigureAwait(false);
    };

    /// <summary>Какая по счёту картинка показывается сейчас при смене каждые <paramref name="intervalSec"/> секунд.</summary>
    public static int SlideAt(DateTimeOffset since, DateTimeOffset now, int intervalSec, int count)
    {
        if (count <= 0) return 0;
        var steps = (long)Math.Max(0, (now - since).TotalSeconds) / Math.Max(1, intervalSec);
        return (int)(steps % count);
    }

    /// <summary>Файл адреса: из кеша или скачанный; null — не скачался.</summary>
    public async Task<string?> GetAsync(string url, bool video, CancellationToken ct)
    {
        var root = dir();
        Directory.CreateDirectory(root);
        var ext = Path.GetExtension(new Uri(url, UriKind.RelativeOrAbsolute).IsAbsoluteUri ? new Uri(url).AbsolutePath : url);
        var file = Path.Combine(root, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(url)))[..32]
            + (ext.Length is > 0 and <= 6 ? ext : ""));
        if (File.Exists(file)) return file;
        var part = file + ".part";
        try
        {
            await (video && downloadVideo is not null ? downloadVideo : download)(url, part, ct).ConfigureAwait(false);
            File.Move(part, file, true);
            return file;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException or UriFormatException)
        {
            if (!ct.IsCancellationRequested) log.Warn("display", "экран покупателя: не скачано " + url, e);
            // Картинку качаем заново, видео — с места обрыва.
            if (!video) File.Delete(part);
            return null;
        }
    }
}

/// <summary>Что заставка показывает сейчас: файлы картинок, видео, постера и логотипа; <see cref="HeldMode"/> — прежний вид, пока новый качается.</summary>
public sealed record CustomerScreenIdleShown(IReadOnlyList<string> Slides, int IntervalSec, string? HeldMode, string? Logo,
    string? Video, string? Poster);

/// <summary>
/// Держит заставку экрана покупателя: по настройке качает её файлы в фоне; пока новые не скачаны,
/// на экране стоит прежняя. Сообщает <see cref="Changed"/> с любого потока.
/// </summary>
public sealed class CustomerScreenIdleHolder(CustomerScreenImageCache cache, ICoreLog log) : IDisposable
{
    private readonly object _gate = new();
    private string? _key;
    private CancellationTokenSource? _cts;
    private CustomerScreenIdleShown _shown = new([], 8, null, null, null, null);
    private string? _shownMode;

    public event Action<CustomerScreenIdleShown>? Changed;

    public void Update(CustomerScreenIdle? idle, string? video, string? logoUrl)
    {
        var key = idle is null && logoUrl is null ? "" : string.Join("|", idle?.Mode, string.Join(",", idle?.Slides ?? []),
            idle?.IntervalSec, video, idle?.Poster, logoUrl);
        CancellationToken ct;
        lock (_gate)
        {
            if (key == _key) return;
            _key = key;
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            ct = _cts.Token;
        }
        if (key.Length == 0)
        {
            Publish(new CustomerScreenIdleShown([], 8, null, null, null, null), null);
            return;
        }
        var mode = idle?.Mode;
        // Прежний вид стоит, пока новый качается.
        if (_shownMode is { } held && held != mode) Publish(_shown with { HeldMode = held }, _shownMode);
        _ = Task.Run(async () =>
        {
            var slides = new List<string>();
            if (mode == "images")
                foreach (var url in idle!.Slides)
                    if (await cache.GetAsync(url, false, ct).ConfigureAwait(false) is { } file) slides.Add(file);
            var movie = mode == "video" && video is not null ? await cache.GetAsync(video, true, ct).ConfigureAwait(false) : null;
            var poster = mode == "video" && idle?.Poster is { } p ? await cache.GetAsync(p, false, ct).ConfigureAwait(false) : null;
            var logo = logoUrl is not null ? await cache.GetAsync(logoUrl, false, ct).ConfigureAwait(false) : null;
            if (ct.IsCancellationRequested) return;
            Publish(new CustomerScreenIdleShown(slides, idle?.IntervalSec ?? 8, null, logo, movie, poster), mode);
        }, ct).ContinueWith(t => log.Warn("display", "экран покупателя: заставка", t.Exception),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    private void Publish(CustomerScreenIdleShown shown, string? mode)
    {
        lock (_gate)
        {
            _shown = shown;
            _shownMode = shown.HeldMode ?? mode;
        }
        Changed?.Invoke(shown);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _cts?.Cancel();
            _cts = null;
        }
    }
}
