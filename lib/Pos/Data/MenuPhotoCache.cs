using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Garvora.Core.Resources;
using Garvora.Core.Support;

namespace Garvora.Pos.Data;

/// <summary>
/// Фото меню на диске: файл на адрес (имя — хэш адреса), скачивается при первом запросе. Кэш держится в пределах
/// <see cref="ResourceBudget.DiskPhotoTargetBytes"/>: сверх него уходят давно не читанные файлы. Предзагрузка — только
/// когда бюджет её разрешает.
/// </summary>
public sealed class MenuPhotoCache
{
    private readonly Func<string> _root;
    private readonly Func<string, CancellationToken, Task<byte[]>> _fetch;
    private readonly ICoreLog? _log;
    private readonly Func<ResourceBudget?> _budget;
    private readonly ConcurrentDictionary<string, Task<string?>> _pending = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _io = new(2);

    public MenuPhotoCache(Func<string> root, Func<string, CancellationToken, Task<byte[]>> fetch, ICoreLog? log,
        TimeProvider? clock, Func<ResourceBudget?> budget, Func<bool>? online)
    {
        _root = root;
        _fetch = fetch;
        _log = log;
        _budget = budget;
        _online = online ?? (() => true);
    }

    private readonly Func<bool> _online;

    /// <summary>Файл фото записан заново (адрес).</summary>
    public event Action<string>? Changed;

    /// <summary>Скачивание по HTTP GET.</summary>
    public static Func<string, CancellationToken, Task<byte[]>> Http(HttpClient http) =>
        (url, ct) => http.GetByteArrayAsync(url, ct);

    private string FileOf(string url) =>
        Path.Combine(_root(), Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(url)))[..32] + ".img");

    /// <summary>Путь к файлу фото (скачав его, если нужно); null — фото нет и скачать нельзя.</summary>
    public Task<string?> GetAsync(string url)
    {
        var file = FileOf(url);
        if (File.Exists(file))
        {
            File.SetLastAccessTimeUtc(file, DateTime.UtcNow);
            return Task.FromResult<string?>(file);
        }
        return _pending.GetOrAdd(url, u => DownloadAsync(u, file));
    }

    private async Task<string?> DownloadAsync(string url, string file)
    {
        try
        {
            if (!_online()) return null;
            await _io.WaitAsync();
            try
            {
                var bytes = await _fetch(url, CancellationToken.None);
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                var tmp = file + ".tmp";
                await File.WriteAllBytesAsync(tmp, bytes);
                File.Move(tmp, file, true);
            }
            finally { _io.Release(); }
            Changed?.Invoke(url);
            Trim();
            return file;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException)
        {
            _log?.Warn("photos", "фото меню не скачано: " + url, e);
            return null;
        }
        finally
        {
            _pending.TryRemove(url, out _);
        }
    }

    /// <summary>Проверяет кэш по бюджету: лишнее сверх места под фото удаляется, старые первыми.</summary>
    public void Refresh() => Trim();

    /// <summary>Заранее скачивает фото, если бюджет разрешает предзагрузку.</summary>
    public void Prefetch(IEnumerable<string> urls)
    {
        if (_budget() is { PrefetchAllowed: false }) return;
        foreach (var url in urls.Distinct()) _ = GetAsync(url);
    }

    private void Trim()
    {
        var limit = _budget()?.DiskPhotoTargetBytes ?? 256L * 1024 * 1024;
        var dir = new DirectoryInfo(_root());
        if (!dir.Exists) return;
        var files = dir.GetFiles("*.img").OrderByDescending(f => f.LastAccessTimeUtc).ToList();
        long total = 0;
        foreach (var f in files)
        {
            total += f.Length;
            if (total <= limit) continue;
            try { f.Delete(); }
            catch (IOException) { }
        }
    }
}
