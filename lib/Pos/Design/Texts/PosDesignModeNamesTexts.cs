namespace Garvora.Pos.Design.Texts;

/// <summary>
/// Названия для режима настройки из таблицы строк приложения: зоны, списки, окна, плотности и
/// причины отказа. Ключа нет — null, и вызывающий берёт свой запасной текст.
/// </summary>
public sealed class PosDesignModeNamesTexts
{
    private readonly PosText _text;

    public PosDesignModeNamesTexts(PosText text) => _text = text;

    /// Таблица отдаёт ключ без текста как есть: такой ключ — нет названия.
    private string? Get(string key)
    {
        try { return _text[key] is { Length: > 0 } s && s != key ? s : null; }
        catch (KeyNotFoundException) { return null; }
    }

    public string? ZoneName(string zone) => Get("design.zone." + zone);
    public string? ListName(string id) => Get("design.list." + id);
    public string? WindowName(string id) => Get("design.window." + id);
    public string? Density(string value) => Get("design.density." + value);
    public string? RefMissing(string problem) => Get("design.refMissing." + problem);

    /// Своя кнопка ведёт на то, чего больше нет: блюдо, плитку быстрого меню, ссылку.
    public string FlagRefMissingDish => _text["DesignModeFlagRefMissingDish"];
    public string FlagRefMissingQuickSet => _text["DesignModeFlagRefMissingQuickSet"];
    public string FlagRefMissingLink => _text["DesignModeFlagRefMissingLink"];

    /// Причина отказа; {zone} и {name} в тексте заменяются зоной и элементом.
    public string? Refuse(string code, string? zone = null, string? name = null) =>
        Get("design.refuse." + code)?.Replace("{zone}", zone ?? "").Replace("{name}", name ?? "");
}
