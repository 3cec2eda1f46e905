namespace Garvora.Pos;

/// <summary>
/// Переводимые строки приложения по ключу: обёртка над таблицей строк. Ключа нет в таблице —
/// <see cref="Find"/> даёт null.
/// </summary>
public sealed class PosText
{
    private readonly Func<string, string> _get;

    public PosText(Func<string, string> get) => _get = get;

    public string this[string key] => Find(key) ?? key;

    public string? Find(string key)
    {
        try
        {
            var s = _get(key);
            return string.IsNullOrEmpty(s) || s == key ? null : s;
        }
        catch (KeyNotFoundException) { return null; }
    }
}
