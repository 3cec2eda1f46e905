using Garvora.Core.Platform;

namespace Garvora.Platform.Linux;

/// <summary>Каталоги одного приложения по XDG: данные (переживают перезапуск) и кэш (можно стереть).</summary>
/// <param name="App">Имя приложения; хранилища секретов различаются по нему.</param>
public sealed record LinuxAppLayout(string App, AppDataLayout Data, string Cache);

/// <summary>Раскладка каталогов приложения по переменным XDG.</summary>
public static class LinuxAppPaths
{
    /// <summary>Общая папка всех приложений Garvora внутри XDG-каталогов.</summary>
    public const string Vendor = "garvora";

    public static LinuxAppLayout For(string app) => For(app, Environment.GetEnvironmentVariable);

    /// <summary>$XDG_DATA_HOME (по умолчанию ~/.local/share) и $XDG_CACHE_HOME (~/.cache); относительный
    /// путь в переменной XDG не действует, как велит спецификация.</summary>
    public static LinuxAppLayout For(string app, Func<string, string?> env)
    {
        var data = Path.Combine(DataHome(env), Vendor, app);
        var cache = Path.Combine(Xdg(env, "XDG_CACHE_HOME", ".cache"), Vendor, app);
        return new LinuxAppLayout(app, new AppDataLayout(data), cache);
    }

    /// <summary>$XDG_DATA_HOME или ~/.local/share.</summary>
    public static string DataHome(Func<string, string?> env) => Xdg(env, "XDG_DATA_HOME", Path.Combine(".local", "share"));

    private static string Xdg(Func<string, string?> env, string name, string fallback)
    {
        var v = env(name);
        if (!string.IsNullOrEmpty(v) && Path.IsPathRooted(v))
        {
            return v;
        }

        return Path.Combine(Home(env), fallback);
    }

    private static string Home(Func<string, string?> env)
        => env("HOME") is { Length: > 0 } home ? home : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
}
