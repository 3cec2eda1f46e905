using System.Text.Json.Nodes;

namespace Garvora.Auth;

/// <summary>Настройки владельца, которые касса берёт у входа: принтер этикеток (id устройства моста; null — принтер
/// этикеток моста по умолчанию).</summary>
public sealed record OwnerSettings(string? GarvoraLabelPrinter)
{
    public static readonly OwnerSettings None = new((string?)null);
}

public sealed partial class SessionManager
{
    private static readonly TimeSpan OwnerSettingsFresh = TimeSpan.FromMinutes(5);
    private OwnerSettings _ownerSettings = OwnerSettings.None;
    private DateTimeOffset _ownerSettingsAt;
    private int _ownerSettingsLoading;

    /// <summary>
    /// Настройки владельца текущего входа (users/{владелец}/owner-settings.json в бакете данных: {"labelPrinter"}),
    /// как они прочитаны последний раз; прочитанные давно перечитываются в фоне, а пока отдаются прежние.
    /// </summary>
    public OwnerSettings OwnerSettings
    {
        get
        {
            if (DateTimeOffset.UtcNow - _ownerSettingsAt > OwnerSettingsFresh && Interlocked.Exchange(ref _ownerSettingsLoading, 1) == 0)
                _ = LoadOwnerSettingsAsync();
            return _ownerSettings;
        }
    }

    private async Task LoadOwnerSettingsAsync()
    {
        try
        {
            if (await CurrentOwnerIdAsync() is not { } owner) return;
            var json = JsonNode.Parse(await _storage.DownloadTextAsync(Brand.DataBucket, $"users/{owner}/owner-settings.json"));
            _ownerSettings = new OwnerSettings((string?)json?["labelPrinter"]);
            _ownerSettingsAt = DateTimeOffset.UtcNow;
        }
        catch (HttpRequestException e) when (e.StatusCode is System.Net.HttpStatusCode.NotFound)
        {
            _ownerSettings = OwnerSettings.None;
            _ownerSettingsAt = DateTimeOffset.UtcNow;
        }
        catch (Exception e) when (e is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException)
        {
            _log.Warn("auth", "настройки владельца", e);
        }
        finally
        {
            Interlocked.Exchange(ref _ownerSettingsLoading, 0);
        }
    }
}
