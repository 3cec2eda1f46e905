using System.Text.Json.Nodes;

namespace Garvora.Core.Models;

public sealed partial record LocationInfo
{
    /// <summary>Как точка показывает меню гостю (оговорка об аллергенах); null — не задано.</summary>
    public LocationMenuDisplay? MenuDisplay { get; init; }
}

/// <summary>Показ меню точки: оговорка об аллергенах по языкам ("allergenDisclaimer": текст или {язык: текст}).</summary>
public sealed record LocationMenuDisplay(IReadOnlyDictionary<string, string> AllergenDisclaimers)
{
    /// <summary>Оговорка на языке кассы (по двум буквам), иначе общая (""), иначе первая; нет — null.</summary>
    public string? AllergenDisclaimerFor(string? locale)
    {
        var lang = (locale ?? "").Split('-', '_')[0].ToLowerInvariant();
        return AllergenDisclaimers.GetValueOrDefault(lang) ?? AllergenDisclaimers.GetValueOrDefault("")
            ?? AllergenDisclaimers.Values.FirstOrDefault();
    }

    public static LocationMenuDisplay? Parse(JsonObject? o)
    {
        var texts = new Dictionary<string, string>(StringComparer.Ordinal);
        switch (o?["allergenDisclaimer"])
        {
            case JsonValue v when v.TryGetValue(out string? s) && !string.IsNullOrWhiteSpace(s):
                texts[""] = s.Trim();
                break;
            case JsonObject byLang:
                foreach (var (lang, n) in byLang)
                    if (n is JsonValue t && t.TryGetValue(out string? s2) && !string.IsNullOrWhiteSpace(s2))
                        texts[lang.ToLowerInvariant()] = s2.Trim();
                break;
        }
        return texts.Count == 0 ? null : new LocationMenuDisplay(texts);
    }
}
