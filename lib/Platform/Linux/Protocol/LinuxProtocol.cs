using System.Text;
using Garvora.Core.Support;

namespace Garvora.Platform.Linux.Protocol;

/// <summary>Обработчик схем адресов для пользователя: запись <c>.desktop</c> в
/// <c>$XDG_DATA_HOME/applications</c> с типами <c>x-scheme-handler/…</c> и выбор её по умолчанию в
/// <c>$XDG_CONFIG_HOME/mimeapps.list</c>.</summary>
public static class LinuxProtocol
{
    /// <summary>Регистрирует <paramref name="schemes"/> за приложением; возвращает имя записи
    /// (<c>&lt;binary&gt;.desktop</c>). <paramref name="launchArgs"/> идут в Exec перед адресом
    /// (под <c>dotnet</c> — путь сборки).</summary>
    public static string RegisterUser(
        string binary, string displayName, string processPath, IReadOnlyList<string> schemes,
        Func<string, string?> env, ICoreLog log, IReadOnlyList<string>? launchArgs = null)
    {
        var id = binary + ".desktop";
        var mimeTypes = schemes.Select(s => "x-scheme-handler/" + s).ToList();
        var entry = new StringBuilder()
            .AppendLine("[Desktop Entry]")
            .AppendLine("Type=Application")
            .AppendLine("Name=" + displayName)
            .AppendLine("Exec=" + DesktopEntry.Exec(processPath, launchArgs, "%u"))
            .AppendLine("Terminal=false")
            .AppendLine("NoDisplay=true")
            .AppendLine("MimeType=" + string.Join(';', mimeTypes) + ";")
            .ToString();
        var entryPath = Path.Combine(LinuxAppPaths.DataHome(env), "applications", id);
        DesktopEntry.Write(entryPath, entry);

        var listPath = Path.Combine(DesktopEntry.ConfigHome(env), "mimeapps.list");
        var lines = File.Exists(listPath) ? File.ReadAllLines(listPath).ToList() : [];
        SetDefaults(lines, mimeTypes, id);
        DesktopEntry.Write(listPath, string.Join('\n', lines) + "\n");

        log.Info("protocol", $"схемы {string.Join(", ", schemes)} → {entryPath}");
        return id;
    }

    /// <summary>Ставит <c>тип=id</c> в раздел [Default Applications], заменяя прежние значения этих
    /// типов и не трогая прочие строки.</summary>
    private static void SetDefaults(List<string> lines, IReadOnlyList<string> mimeTypes, string id)
    {
        const string Section = "[Default Applications]";
        var start = lines.FindIndex(l => l.Trim() == Section);
        if (start < 0)
        {
            lines.Add(Section);
            start = lines.Count - 1;
        }

        var end = start + 1;
        while (end < lines.Count && !lines[end].TrimStart().StartsWith('['))
        {
            end++;
        }

        for (var i = end - 1; i > start; i--)
        {
            var key = lines[i].Split('=', 2)[0].Trim();
            if (mimeTypes.Contains(key))
            {
                lines.RemoveAt(i);
                end--;
            }
        }

        lines.InsertRange(end, mimeTypes.Select(m => m + "=" + id));
    }
}
