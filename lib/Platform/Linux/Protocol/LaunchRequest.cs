namespace Garvora.Platform.Linux.Protocol;

/// <summary>Один запуск приложения: его аргументы, адреса схем среди них и признак автозапуска.</summary>
public sealed record LaunchRequest(IReadOnlyList<string> Args, IReadOnlyList<string> Uris, bool FromAutostart)
{
    /// <summary>Аргумент, с которым приложение запускает запись автозапуска.</summary>
    public const string AutostartArg = "--autostart";

    /// <summary>Разбирает аргументы: адресом считается аргумент вида <c>схема://…</c> одной из
    /// <paramref name="schemes"/> (без учёта регистра).</summary>
    public static LaunchRequest Parse(IReadOnlyList<string> args, IReadOnlyList<string> schemes)
    {
        var uris = args.Where(a => schemes.Any(s => a.StartsWith(s + "://", StringComparison.OrdinalIgnoreCase))).ToList();
        return new LaunchRequest(args.ToList(), uris, args.Contains(AutostartArg));
    }
}
