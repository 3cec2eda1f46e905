using System.Text;
using Garvora.Scan.Hid;

namespace Garvora.Scan.Classify;

/// <summary>
/// Typed text back to the keys that typed it. A reader sends key positions, so with the Russian
/// layout on, a symbol's Latin letters arrive as the Cyrillic letters on the same keys; they are
/// read back as the US-layout characters of those keys.
/// </summary>
public static class VirtualKeyMap
{
    private const string Ru = "йцукенгшщзхъфывапролджэячсмитьбюёЙЦУКЕНГШЩЗХЪФЫВАПРОЛДЖЭЯЧСМИТЬБЮЁ";
    private const string Us = "qwertyuiop[]asdfghjkl;'zxcvbnm,.`QWERTYUIOP{}ASDFGHJKL:\"ZXCVBNM<>~";

    /// <summary>One key per character of <paramref name="text"/>; control characters (which
    /// come as key presses) are left out.</summary>
    public static IEnumerable<HidKey> FromText(string text)
    {
        foreach (var r in text.EnumerateRunes())
        {
            if (Rune.IsControl(r)) continue;
            var i = r.Value <= char.MaxValue ? Ru.IndexOf((char)r.Value) : -1;
            var key = i >= 0 ? Us[i].ToString() : r.ToString();
            yield return new HidKey(key, null, false, Rune.IsUpper(r), false);
        }
    }
}
