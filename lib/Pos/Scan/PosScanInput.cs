using Garvora.Scan;

namespace Garvora.Pos.Scan;

/// <summary>Код, который касса ищет по скану: без пробелов по краям и без управляющих символов сканера
/// (префикс символики «]X9», разделители GS1 как есть не нужны для поиска товара).</summary>
public static class PosScanInput
{
    public static string CodeOf(ScanEvent e) => e is ScanEvent.MagStripe card ? card.CardNumber : Clean(e.Raw);

    /// <summary>Код, набранный руками.</summary>
    public static string CodeOfManual(string? typed) => Clean(typed ?? "");

    private static string Clean(string raw)
    {
        var s = raw.Trim();
        // Идентификатор символики AIM: «]» + буква + цифра перед данными.
        if (s.Length > 3 && s[0] == ']' && char.IsLetter(s[1]) && char.IsDigit(s[2])) s = s[3..];
        return new string(s.Where(c => !char.IsControl(c)).ToArray());
    }
}
