namespace Garvora.Platform.Linux;

/// <summary>Строки файла <c>.desktop</c> по спецификации Desktop Entry.</summary>
internal static class DesktopEntry
{
    /// <summary>Строка Exec: каждый аргумент в кавычках, если в нём есть пробел или особый знак;
    /// «%» удваивается, как велит спецификация.</summary>
    public static string Exec(string program, IReadOnlyList<string>? args, string? fieldCode = null)
    {
        var parts = new List<string> { Quote(program) };
        parts.AddRange((args ?? []).Select(Quote));
        if (fieldCode is not null)
        {
            parts.Add(fieldCode);
        }

        return string.Join(' ', parts);
    }

    private static string Quote(string arg)
    {
        var escaped = arg.Replace("%", "%%");
        if (escaped.Length > 0 && !escaped.Any(c => char.IsWhiteSpace(c) || "\"'\\><~|&;$*?#()`".Contains(c)))
        {
            return escaped;
        }

        return "\"" + escaped.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("`", "\\`").Replace("$", "\\$") + "\"";
    }

    /// <summary>Пишет файл целиком через временный, чтобы читатель не увидел половину.</summary>
    public static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>$XDG_CONFIG_HOME или ~/.config.</summary>
    public static string ConfigHome(Func<string, string?> env)
        => env("XDG_CONFIG_HOME") is { Length: > 0 } v && Path.IsPathRooted(v)
            ? v
            : Path.Combine(env("HOME") is { Length: > 0 } home ? home : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
}
