using System.Text.RegularExpressions;

namespace Garvora.Auth.UI;

/// <summary>Текст ошибки для человека: отличает служебный текст (исключение, код, адрес, HTTP-статус) от понятной причины.</summary>
public static partial class UserErrorText
{
    /// <summary>
    /// true — текст служебный и место ему в сведениях для поддержки: имя исключения или .NET-типа, адрес,
    /// JSON, стек, HTTP-статус («bridge 503», «HTTP 500»), код вида snake_case / ECONNREFUSED / 0x80004005.
    /// </summary>
    public static bool LooksTechnical(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim();
        return t.Contains("Exception", StringComparison.Ordinal)
            || t.Contains("://", StringComparison.Ordinal)
            || t.Contains("System.", StringComparison.Ordinal)
            || t.Contains('\n') || t.StartsWith('{') || t.StartsWith('[')
            || Technical().IsMatch(t);
    }

    // HTTP-статус, код из одного слова (snake_case, ВЕРХНИЙ_РЕГИСТР, errno), шестнадцатеричный код.
    [GeneratedRegex(@"(^|\s)(HTTP\s*)?[1-5]\d\d$|^[a-z]+(_[a-z0-9]+)+$|^E[A-Z]{3,}$|^[A-Z]+(_[A-Z0-9]+)+$|0x[0-9A-Fa-f]{4,}|\bat \w+(\.\w+)+\(", RegexOptions.CultureInvariant)]
    private static partial Regex Technical();
}
