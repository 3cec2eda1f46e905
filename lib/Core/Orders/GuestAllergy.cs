namespace Garvora.Core.Orders;

/// <summary>Аллергия гостя заказа: коды аллергенов и заметка.</summary>
public sealed record GuestAllergy(IReadOnlyList<string> Codes, string Note);

/// <summary>Аллергии гостя: известные коды, приведение к виду для заказа, сравнение.</summary>
public static class GuestAllergies
{
    /// <summary>Аллергены, которые отмечает касса (14 основных пищевых аллергенов), в порядке показа.</summary>
    public static IReadOnlyList<string> Codes => Pos.Catalog.Allergens.Known;

    /// <summary>Только известные коды, без повторов, в порядке <see cref="Codes"/>; заметка без пробелов по краям, не
    /// длиннее 120. Ни кодов, ни заметки — null.</summary>
    public static GuestAllergy? Normalize(GuestAllergy? value)
    {
        if (value is null) return null;
        var codes = Codes.Where(c => value.Codes.Contains(c, StringComparer.OrdinalIgnoreCase)).ToList();
        var note = (value.Note ?? "").Trim();
        if (note.Length > 120) note = note[..120];
        return codes.Count == 0 && note.Length == 0 ? null : new GuestAllergy(codes, note);
    }

    public static bool Same(GuestAllergy? a, GuestAllergy? b)
    {
        a = Normalize(a);
        b = Normalize(b);
        return a is null ? b is null : b is not null && a.Note == b.Note && a.Codes.SequenceEqual(b.Codes);
    }

    public static IReadOnlyList<string> Toggle(IReadOnlyList<string> codes, string code) =>
        codes.Contains(code) ? codes.Where(c => c != code).ToList() : [.. codes, code];
}
