using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Text;

namespace Garvora.UI.Localization;

/// <summary>
/// One account's strings: the .resx resources embedded under <c>resourceBaseName</c> (neutral
/// resources in Russian, satellite assemblies for the other languages). Every read looks the
/// key up in the language in effect at that moment, so a language switch shows on the next read.
/// </summary>
public sealed class GarvoraStringTable
{
    private readonly ResourceManager _resources;

    public GarvoraStringTable(Assembly assembly, string resourceBaseName, string account)
    {
        _resources = new ResourceManager(resourceBaseName, assembly);
        Account = account;
    }

    /// <summary>The account name the table is registered under ("scan", "pos", …).</summary>
    public string Account { get; }

    public string this[string key] => Get(key);

    /// <summary>The text in the current language; a key with no text comes back as itself.</summary>
    public string Get(string key) => Get(key, GarvoraLanguage.Current);

    /// <summary>
    /// The text in the given language (a code such as "en" or "en-US"). A language the table
    /// does not carry reads the neutral resources.
    /// </summary>
    public string Get(string key, string language)
    {
        CultureInfo culture = CultureOf(language);
        return _resources.GetString(key, culture) ?? key;
    }

    /// <summary>
    /// Fills the named placeholders ({name}) of the key's text with the values, formatted in the
    /// current language's culture. A name the text doesn't hold leaves that value out; "{{" and
    /// "}}" stand for literal braces.
    /// </summary>
    public string Format(string key, params (string name, object? value)[] args)
    {
        string text = Get(key);
        CultureInfo culture = GarvoraLanguage.Culture;
        var sb = new StringBuilder(text.Length + 16);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if ((c == '{' || c == '}') && i + 1 < text.Length && text[i + 1] == c)
            {
                sb.Append(c);
                i++;
                continue;
            }
            int close = c == '{' ? text.IndexOf('}', i + 1) : -1;
            if (close < 0)
            {
                sb.Append(c);
                continue;
            }
            // {name} или {name:формат}
            string inner = text.Substring(i + 1, close - i - 1);
            int colon = inner.IndexOf(':');
            string name = colon < 0 ? inner : inner[..colon];
            string? format = colon < 0 ? null : inner[(colon + 1)..];
            int at = Array.FindIndex(args, a => a.name == name);
            if (at < 0)
            {
                sb.Append(text, i, close - i + 1);
            }
            else
            {
                object? value = args[at].value;
                sb.Append(value is IFormattable f ? f.ToString(format, culture) : value?.ToString());
            }
            i = close;
        }
        return sb.ToString();
    }

    private static CultureInfo CultureOf(string language)
    {
        GarvoraLanguageInfo? known = GarvoraLanguage.Of(language);
        return known is null ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo(known.Code);
    }
}
