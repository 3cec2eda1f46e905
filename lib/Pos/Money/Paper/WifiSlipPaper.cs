/*
 * Builds a guest slip for a Wi‑Fi network. Valid checks the lengths, and QrText forms the WIFI:
 * join string with escaping. Of prints a centred bold title, a rule, the network name, the
 * password line and a centred QR of that string.
 */
using System.Text;
using Garvora.Pos.Print;

namespace Garvora.Pos.Money.Paper;

/// <summary>Листок Wi‑Fi для гостя: имя сети, пароль и QR для подключения телефоном.</summary>
public static class WifiSlipPaper
{
    /// <summary>Имя сети 1–32 знака; пароль пустой (открытая сеть) или 8–63 знака (WPA).</summary>
    public static bool Valid(string ssid, string password)
    {
        var s = ssid.Trim();
        // Length counts UTF-16 characters, not bytes. The password is not trimmed, so its spaces
        // count toward the 8–63.
        return s.Length is >= 1 and <= 32 && (password.Length == 0 || password.Length is >= 8 and <= 63);
    }

    /// <summary>Строка QR подключения: WIFI:T:WPA;S:сеть;P:пароль;; (\ ; , : " экранируются).</summary>
    public static string QrText(string ssid, string password) => password.Length == 0
        ? $"WIFI:T:nopass;S:{Escape(ssid.Trim())};;"
        : $"WIFI:T:WPA;S:{Escape(ssid.Trim())};P:{Escape(password)};;";

    /// <summary>
    /// For an open network, an empty line stands where the password would be.
    /// </summary>
    public static PrintDocument Of(string title, string ssidLabel, string passwordLabel, string ssid, string password) => new(null,
    [
        PrintLine.Of(title, "center", true),
        PrintLine.Rule,
        PrintLine.Of($"{ssidLabel}: {ssid.Trim()}"),
        PrintLine.Of(password.Length == 0 ? "" : $"{passwordLabel}: {password}"),
        new PrintLine { Type = "qr", Code = QrText(ssid, password), Align = "center" },
    ]);

    private static string Escape(string text)
    {
        var sb = new StringBuilder();
        foreach (var c in text)
        {
            // For example, the network a;b becomes a\;b, so its semicolon does not end the S:
            // field early.
            if (c is '\\' or ';' or ',' or ':' or '"') sb.Append('\\');
            sb.Append(c);
        }
        return sb.ToString();
    }
}
