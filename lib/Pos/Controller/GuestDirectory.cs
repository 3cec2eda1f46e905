using Garvora.Pos.Money;

namespace Garvora.Pos.Controller;

/// <summary>
/// Справочник гостей владельца для контроллера заказа: читается из бакета (владелец, файл) через облако, пока лента
/// облака включена, с денежным API для долгов и копией в папке кэша.
/// </summary>
public sealed class GuestDirectory(
    Func<CancellationToken, Task<bool>> cloudEnabled,
    Func<CancellationToken, Task<string?>> ownerId,
    Func<string, string, CancellationToken, Task<byte[]>> getBytes,
    MoneyPost money,
    string cacheDir)
{
    public Func<CancellationToken, Task<bool>> CloudEnabled { get; } = cloudEnabled;
    public Func<CancellationToken, Task<string?>> OwnerId { get; } = ownerId;
    public Func<string, string, CancellationToken, Task<byte[]>> GetBytes { get; } = getBytes;
    public MoneyPost Money { get; } = money;
    public string CacheDir { get; } = cacheDir;
    /// <summary>Бакет данных бренда, где лежит справочник.</summary>
    public Func<string> Bucket { get; init; } = () => "";
}
