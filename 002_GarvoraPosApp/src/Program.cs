/*
 * Entry point of the POS desktop client. It answers --version before anything else, then starts a
 * single-instance Linux shell that either hands the arguments to a running instance or lets this
 * process continue. When it continues, it can register the URL scheme handler and then runs
 * Avalonia with X11 options read from environment variables. PosRendering turns those variables
 * into a retained-framebuffer flag and an ordered list of rendering modes that always ends with
 * software.
 */
using Avalonia;
using Garvora.Auth.Social;
using Garvora.Core.Support;
using Garvora.Platform.Linux.Desktop;
using Garvora.Platform.Linux.Protocol;

namespace Garvora.Pos.App;

/// <summary>Авалоновский старт OS клиента: тонкий хост общей оболочки.</summary>
public static class Program
{
    /// <summary>Основной идентификатор: класс окна — по нему, не по имени образа.</summary>
    public const string App = "pos";

    /// <summary>Регистрирует обработчик схем для пользователя.</summary>
    public const string RegisterProtocolArg = "--register-protocol";

    /// <summary>Задает точку торговли при установке обработчика схем.</summary>
    public const string LocationArg = "--location";

    /// <summary>Схема соц-провайдеров POS.</summary>
    public static readonly SocialAppConfig Social = new(WindowClass: App, Scheme: "cenalypos");

    /// <summary>
    /// Schemes lists both the product scheme and the social-login scheme, so one registration
    /// covers both.
    /// </summary>
    public static readonly LinuxAppIdentity Identity = new(
        ProductId: "pos",
        WindowClass: App,
        Binary: "garvora-pos",
        DisplayName: "Garvora POS",
        Schemes: ["garvora-pos", Social.Scheme]);

    /// <summary>Версия в формате <c>major.minor.build</c> из сборки.</summary>
    public static string Version { get; } = ReadVersion();

    public static LinuxDesktopShell? Shell { get; set; }

    [STAThread]
    public static int Main(string[] args)
    {
        // Handled before the shell starts, so it works even while another instance is running.
        if (args.Contains("--version"))
        {
            Console.WriteLine(Version);
            return 0;
        }

        // A null shell means this process is not the first instance; exitCode zero means the
        // arguments were handed over, anything else means the first instance did not answer. The
        // last argument is false when --smoke is present.
        Shell = LinuxDesktopShell.Start(Identity, args, StderrLog.Instance, out var exitCode, !args.Contains("--smoke"));
        if (Shell is null)
        {
            Console.WriteLine(exitCode == 0 ? "garvora-pos: передано первому экземпляру" : "garvora-pos: первый экземпляр не ответил");
            return exitCode;
        }

        // The shell is disposed once the Avalonia lifetime returns.
        using (Shell)
        {
            if (args.Contains(RegisterProtocolArg))
            {
                RegisterProtocol();
            }

            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
    }

    /// <summary>
    /// Throws when the process path is unknown. Under the dotnet host the assembly path is passed
    /// as a launch argument, so the registered handler starts this app instead of bare dotnet.
    /// </summary>
    private static void RegisterProtocol()
    {
        var processPath = Environment.ProcessPath ?? throw new InvalidOperationException("нет пути процесса");
        IReadOnlyList<string>? launchArgs = null;
        if (Path.GetFileNameWithoutExtension(processPath) == "dotnet")
        {
            launchArgs = [typeof(Program).Assembly.Location];
        }

        var handler = LinuxProtocol.RegisterUser(
            Identity.Binary,
            Identity.DisplayName,
            processPath,
            Identity.Schemes,
            Environment.GetEnvironmentVariable,
            StderrLog.Instance,
            launchArgs);
        Console.WriteLine("garvora-pos: обработчик схем — " + handler);
    }

    public static Avalonia.AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<PosApp>()
            .UsePlatformDetect()
            .With(PosRendering.X11Options(Identity.Binary, Environment.GetEnvironmentVariable))
            .WithInterFont()
            .LogToTrace();

    /// <summary>
    /// Returns the value after the first occurrence of name; a name in last position has no value
    /// and yields null. Example: ["--location", "12"] with "--location" gives "12".
    /// </summary>
    public static string? ArgValue(IReadOnlyList<string> args, string name)
    {
        for (var i = 0; i + 1 < args.Count; i++)
        {
            if (args[i] == name)
            {
                return args[i + 1];
            }
        }

        return null;
    }

    /// <summary>
    /// Uses the build number as the third part; an assembly with no version gives 1.0.0.
    /// </summary>
    private static string ReadVersion()
    {
        var v = typeof(Program).Assembly.GetName().Version;
        return v is null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
    }
}

/// <summary>Режим X11-растеризации окна POS.</summary>
public static class PosRendering
{
    /// <summary><c>0/false/off/no</c> отключает retained-буфер; иначе он включен.</summary>
    public const string RetainedEnv = "GARVORA_POS_RETAINED_FB";

    /// <summary>Список режимов через <c>,</c>, <c>;</c> или пробел; без значения —
    /// <see cref="DefaultModes"/>.</summary>
    public const string ModesEnv = "GARVORA_POS_RENDERING";

    /// <summary>По умолчанию: GLX, затем программный режим.</summary>
    public static readonly IReadOnlyList<X11RenderingMode> DefaultModes =
        [X11RenderingMode.Glx, X11RenderingMode.Software];

    /// <summary>Общая сборка опций Avalonia X11: имя класса EWMH-окна и режим
    /// транспорта читаются одной функцией, без <b>Environment</b>.</summary>
    public static X11PlatformOptions X11Options(string wmClass, Func<string, string?> env) => new()
    {
        WmClass = wmClass,
        RenderingMode = Modes(env(ModesEnv)),
        UseRetainedFramebuffer = Retained(env(RetainedEnv)),
    };

    /// <summary>Истина, когда оператор не закрыл retained-буфер.</summary>
    public static bool Retained(string? value)
    {
        // Null, empty or any other text keeps the buffer on; only 0, false, off or no turn it off,
        // ignoring case and surrounding spaces.
        var v = value?.Trim().ToLowerInvariant();
        return v is not ("0" or "false" or "off" or "no");
    }

    /// <summary>Режимы транспорта POS X11-окна и порядок перебора; программный режим
    /// всегда последний.</summary>
    public static IReadOnlyList<X11RenderingMode> Modes(string? value)
    {
        // Empty or whitespace-only input returns the defaults.
        if (string.IsNullOrWhiteSpace(value))
        {
            return DefaultModes;
        }

        var list = new List<X11RenderingMode>();
        var any = false;
        foreach (var token in value.Split(
                     [',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Tokens that start with a digit or a minus are skipped, so numeric enum values are
            // never accepted.
            if (token.Length == 0 || char.IsDigit(token[0]) || token[0] == '-')
            {
                continue;
            }

            // Unknown names are skipped and do not count toward the any flag.
            if (!Enum.TryParse(token, ignoreCase: true, out X11RenderingMode mode) || !Enum.IsDefined(mode))
            {
                continue;
            }

            any = true;
            // Software ends parsing and later tokens are ignored; it is appended after the loop.
            // Example: "software,glx" gives [Software], and "glx glx" gives [Glx, Software].
            if (mode == X11RenderingMode.Software)
            {
                break;
            }

            if (!list.Contains(mode))
            {
                list.Add(mode);
            }
        }

        // Input with no valid mode name, such as "foo", falls back to the defaults.
        if (!any)
        {
            return DefaultModes;
        }

        list.Add(X11RenderingMode.Software);
        return list;
    }
}
