using Garvora.Core.Orders;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;

namespace Garvora.Pos.Host;

/// <summary>Аллергия гостя на экране заказа: названия, плашка, строки с опасными товарами.</summary>
public static class TakingGuestAllergy
{
    /// <summary>Блок аллергии показывается, когда экран ведёт заметки заказа и идёт заказ.</summary>
    public static bool Offered(TakingUi ui, TakingScreenOptions options) => options.OrderNotes && ui.Active;

    public static string NameOf(string code, string locale) => Allergens.Label(code, AllergenNames.For(locale));

    /// <summary>«⚠ Аллергия: Молоко, Орехи · без сливочного соуса».</summary>
    public static string PlaqueText(GuestAllergy value, string title, string locale)
    {
        var names = string.Join(", ", value.Codes.Select(c => NameOf(c, locale)));
        var parts = new[] { names, value.Note }.Where(p => p.Length > 0);
        return "⚠ " + title + ": " + string.Join(" · ", parts);
    }

    /// <summary>Строки чека, товар которых содержит аллерген гостя: id строки → совпавшие коды.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> LineMatches(TakingUi ui)
    {
        var codes = GuestAllergies.Normalize(ui.GuestAllergy)?.Codes ?? [];
        var found = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        if (codes.Count == 0) return found;
        var items = ui.Categories.SelectMany(c => c.Items).GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First());
        foreach (var line in ui.AllLines)
        {
            if (!items.TryGetValue(line.ItemId, out var item)) continue;
            var hit = Allergens.Normalize(item.Allergens).Intersect(codes).ToList();
            if (hit.Count > 0) found[line.LineId] = hit;
        }
        return found;
    }

    /// <summary>Пометка строки: «Содержит: Молоко».</summary>
    public static string MarkText(IReadOnlyList<string> codes, string contains, string locale) =>
        "⚠ " + contains + ": " + string.Join(", ", codes.Select(c => NameOf(c, locale)));
}
