using System.Text.Json.Nodes;
using Garvora.Pos.Design.Write;

namespace Garvora.Pos.App.Session;

/// Режим настройки экрана: безопасный вид, файл настройки точки и исходящие правки.
public sealed partial class PosSession
{
    /// Безопасный вид включён ключом запуска.
    public static bool SafeViewAtLaunch { get; set; }

    private bool? _safeView;
    private DesignOutbox? _designOutbox;

    /// Безопасный вид: касса показывает экран без настройки точки.
    public bool SafeView => _safeView ?? SafeViewAtLaunch;

    public event Action<bool>? SafeViewChanged;

    public void SetSafeView(bool on)
    {
        if (SafeView == on) return;
        _safeView = on;
        SafeViewChanged?.Invoke(on);
    }

    private DesignStorageFiles DesignFiles => new(Storage, () => Auth.Sessions.Brand.DataBucket);

    /// Правки настройки, ждущие на этой кассе (отложенные и не дошедшие до облака).
    public DesignOutbox DesignOutbox => _designOutbox ??= new DesignOutbox(
        new PosDesignPendingStore(Path.Combine(DataRoot, "design-pending")), DesignFiles,
        (owner, loc) => PosViewSettingsRepository.LocationPath(owner, loc));

    private async Task<string?> DesignPathAsync(string loc, CancellationToken ct) =>
        await Auth.Sessions.CurrentOwnerIdAsync(ct) is { Length: > 0 } owner ? PosViewSettingsRepository.LocationPath(owner, loc) : null;

    /// Файл настройки точки из облака с ключом его версии; null — файла нет или облако недоступно.
    public async Task<(JsonObject File, string Key, bool Fresh)?> ReadDesignFileAsync(string loc, CancellationToken ct)
    {
        try
        {
            if (await DesignPathAsync(loc, ct) is not { } path || await DesignFiles.ReadAsync(path, ct) is not { } read) return null;
            return JsonNode.Parse(read.Text) is JsonObject file ? (file, read.Key, true) : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or System.Text.Json.JsonException)
        {
            _log.Warn("pos.design", "файл настройки точки", ex);
            return null;
        }
    }

    /// Ключ версии файла настройки точки; null — файла нет или облако недоступно.
    public async Task<string?> DesignKeyAsync(string loc, CancellationToken ct) =>
        (await ReadDesignFileAsync(loc, ct))?.Key;
}
