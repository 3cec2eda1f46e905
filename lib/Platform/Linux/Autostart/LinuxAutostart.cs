/*
 * Builds and manages the per-user autostart desktop entry. For works out the command once: the
 * AppImage file if $APPIMAGE is set, otherwise the process path, plus the entry assembly when
 * running under dotnet, and always the autostart argument last. Enable, Disable and IsEnabled then
 * only write, delete or read that one fixed file.
 */
using System.Text;
using Garvora.Platform.Linux.Protocol;

namespace Garvora.Platform.Linux.Autostart;

/// <summary>Запись автозапуска пользователя: <c>$XDG_CONFIG_HOME/autostart/&lt;binary&gt;.desktop</c>,
/// запускает приложение с <see cref="LaunchRequest.AutostartArg"/>.</summary>
public sealed class LinuxAutostart
{
    private readonly string _path;
    private readonly string _displayName;
    private readonly string _exec;

    private LinuxAutostart(string path, string displayName, string exec)
    {
        _path = path;
        _displayName = displayName;
        _exec = exec;
    }

    /// <summary>Запись для текущего процесса; под <c>dotnet</c> в Exec идёт и путь сборки приложения, у AppImage — сам
    /// файл образа (<c>$APPIMAGE</c>): процесс идёт из временной точки монтирования, её не будет при следующем входе.</summary>
    public static LinuxAutostart For(string app, string binary, string displayName)
        => For(app, binary, displayName, Environment.GetEnvironmentVariable, Environment.ProcessPath);

    internal static LinuxAutostart For(string app, string binary, string displayName, Func<string, string?> env, string? processPath)
    {
        // An empty $APPIMAGE counts as unset; the binary name is the last fallback when the
        // process path is unknown.
        var program = env("APPIMAGE") is { Length: > 0 } image ? image : processPath ?? binary;
        List<string> args = [];
        // Under dotnet the host alone can't start the app, so the assembly path goes before the
        // autostart argument, e.g. dotnet app.dll --autostart, each part quoted when needed.
        if (Path.GetFileNameWithoutExtension(program) == "dotnet" && System.Reflection.Assembly.GetEntryAssembly()?.Location is { Length: > 0 } dll)
        {
            args.Add(dll);
        }

        args.Add(LaunchRequest.AutostartArg);
        var path = Path.Combine(DesktopEntry.ConfigHome(env), "autostart", binary + ".desktop");
        return new LinuxAutostart(path, displayName, DesktopEntry.Exec(program, args));
    }

    /// <summary>Запись есть и не выключена (<c>Hidden=true</c> или <c>X-GNOME-Autostart-enabled=false</c>).</summary>
    public bool IsEnabled
    {
        get
        {
            if (!File.Exists(_path))
            {
                return false;
            }

            // Spaces are stripped so that "Hidden = true" counts the same as "Hidden=true"; a
            // missing file means disabled.
            var lines = File.ReadAllLines(_path).Select(l => l.Replace(" ", "")).ToList();
            return !lines.Contains("Hidden=true") && !lines.Contains("X-GNOME-Autostart-enabled=false");
        }
    }

    public void Enable()
    {
        // Overwrites any existing entry, including one the user hid, so IsEnabled reads true
        // afterwards.
        var text = new StringBuilder()
            .AppendLine("[Desktop Entry]")
            .AppendLine("Type=Application")
            .AppendLine("Name=" + _displayName)
            .AppendLine("Exec=" + _exec)
            .AppendLine("Terminal=false")
            .AppendLine("X-GNOME-Autostart-enabled=true")
            .ToString();
        DesktopEntry.Write(_path, text);
    }

    public void Disable()
    {
        // Disabling deletes the entry instead of writing Hidden=true; a missing file is left as
        // is.
        if (File.Exists(_path))
        {
            File.Delete(_path);
        }
    }
}
