namespace Garvora.Pos.Offline;

/// <summary>Счётчик офлайн-номеров кассы (хранится в её настройках).</summary>
public interface IOfflineSeqCounter
{
    Task<int> NextAsync();
}

/// <summary>Номера документов, выданных без облака: префикс кассы и её собственный счёт.</summary>
public static class OfflineNumbering
{
    /// <summary>Четыре знака из идентификатора установки: у разных касс точки номера не совпадут.</summary>
    public static string DevicePrefix(string deviceId)
    {
        var letters = new string(deviceId.Where(char.IsAsciiLetterOrDigit).ToArray()).ToUpperInvariant();
        return letters.Length >= 4 ? letters[..4] : letters.PadLeft(4, '0');
    }

    public static string Format(string prefix, int seq) => $"{prefix}-{seq:D6}";
}

/// <summary>Выдаёт номер документа без облака: «ПРЕФ-000042».</summary>
public sealed class OfflineRefIssuer(string prefix, IOfflineSeqCounter counter)
{
    public string Prefix => prefix;

    public async Task<string> NextAsync() => OfflineNumbering.Format(prefix, await counter.NextAsync());
}
