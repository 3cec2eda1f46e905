namespace Garvora.Pos;

/// <summary>Тексты кассы по ключу из таблицы строк (язык решает таблица); ключ без текста возвращается как есть.</summary>
public sealed class PosText
{
    private readonly Func<string, string> _lookup;

    public PosText(Func<string, string> lookup) => _lookup = lookup;

    public string this[string key] => _lookup(key);

    /// <summary>Текст ключа с подставленными значениями {имя}.</summary>
    public string Format(string key, params (string Name, object? Value)[] args)
    {
        var text = _lookup(key);
        foreach (var (name, value) in args)
        {
            text = text.Replace("{" + name + "}", Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture));
        }
        return text;
    }
}
