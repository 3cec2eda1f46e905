using System.Globalization;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Design.Model;

/// Чтение узлов файла настройки без исключений: строка, число, список строк.
public static class PosDesignJson
{
    /// Строка узла или null, если узел не строка.
    public static string? Str(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// Целое узла: число или строка с числом.
    public static int? Int(JsonNode? n)
    {
        if (n is not JsonValue v) return null;
        if (v.TryGetValue<int>(out var i)) return i;
        if (v.TryGetValue<double>(out var d) && d == Math.Floor(d)) return (int)d;
        return v.TryGetValue<string>(out var s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out i) ? i : null;
    }

    /// Строки массива; всё, что не строка, пропускается.
    public static IReadOnlyList<string> Strings(JsonNode? n) =>
        n is JsonArray a ? a.Select(Str).OfType<string>().ToList() : [];

    /// Время в миллисекундах Unix как ISO 8601 UTC с миллисекундами.
    public static string IsoTime(long ms) =>
        DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// Первые max кодовых точек строки (суррогатная пара не разрывается).
    public static string TakeCodePoints(string s, int max)
    {
        var i = 0;
        for (var n = 0; i < s.Length && n < max; n++) i += char.IsSurrogatePair(s, i) ? 2 : 1;
        return s[..i];
    }
}
