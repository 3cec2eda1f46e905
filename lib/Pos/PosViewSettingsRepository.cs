using Garvora.Auth;
using Garvora.Auth.Storage;
using Garvora.Pos.Controller;
using Garvora.Sync;

namespace Garvora.Pos;

/// <summary>
/// Файлы вида кассы в бакете данных владельца: настройки экрана точки (users/{owner}/locations/{loc}/pos-settings.json)
/// и кухонные экраны бренда (users/{owner}/kds-settings.json).
/// </summary>
public sealed class PosViewSettingsRepository
{
    private readonly IS3Storing _storage;
    private readonly SessionManager _sessions;

    public PosViewSettingsRepository(IS3Storing storage, SessionManager sessions)
    {
        _storage = storage;
        _sessions = sessions;
    }

    public static string LocationPath(string? ownerId, string locationId) => $"users/{ownerId}/locations/{locationId}/pos-settings.json";

    public static string KdsPath(string? ownerId) => $"users/{ownerId}/kds-settings.json";

    /// <summary>Вид точки; без файла — вид по умолчанию. Прочие сбои хранилища уходят вызывающему.</summary>
    public async Task<PosViewSettings> ReadAsync(string locationId, CancellationToken ct)
    {
        var owner = await _sessions.CurrentOwnerIdAsync(ct) ?? throw new InvalidOperationException("нет входа");
        try
        {
            var brand = await _sessions.BrandAsync(ct);
            return PosViewSettings.Parse(await _storage.DownloadTextAsync(brand.DataBucket, LocationPath(owner, locationId), ct));
        }
        catch (HttpRequestException e) when (StorageErrors.IsNotFound(e))
        {
            return PosViewSettings.Default;
        }
    }
}

/// <summary>Вид экрана для контроллера заказа из <see cref="PosViewSettingsRepository"/>.</summary>
public sealed class ViewSettingsRepositorySource(PosViewSettingsRepository repository) : IViewSettingsSource
{
    public Task<PosViewSettings> LoadAsync(string locationId, CancellationToken ct) => repository.ReadAsync(locationId, ct);
}
