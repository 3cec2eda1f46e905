using System.Globalization;

namespace Garvora.Pos.Catalog;

/// <summary>Слова заведения для людей на экране: как называется гость (клиент, пациент, покупатель).</summary>
public sealed record PosTerms(string Guest)
{
    private static readonly IReadOnlyDictionary<string, (string Ru, string En)> Guests = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase)
    {
        ["retail"] = ("покупатель", "customer"),
        ["shop"] = ("покупатель", "customer"),
        ["store"] = ("покупатель", "customer"),
        ["grocery"] = ("покупатель", "customer"),
        ["pharmacy"] = ("покупатель", "customer"),
        ["salon"] = ("клиент", "client"),
        ["beauty"] = ("клиент", "client"),
        ["services"] = ("клиент", "client"),
        ["clinic"] = ("пациент", "patient"),
        ["hotel"] = ("гость", "guest"),
    };

    /// <summary>Слова для вида заведения на языке интерфейса (английский — для "en", иначе русский); вид без своих слов — null.</summary>
    public static PosTerms? Of(string? businessType) =>
        businessType is not null && Guests.TryGetValue(businessType.Trim(), out var w)
            ? new PosTerms(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en" ? w.En : w.Ru)
            : null;
}
