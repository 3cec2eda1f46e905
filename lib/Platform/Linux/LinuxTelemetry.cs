using Garvora.Core.Config;
using Garvora.Core.Telemetry;

namespace Garvora.Platform.Linux;

/// <summary>Настройки отчётов об ошибках на Linux: очередь в каталоге данных, адрес приёма от бренда.</summary>
public static class LinuxTelemetry
{
    /// <summary>Адрес приёма отчётов, пока нет входа (облако-заменитель): полный URL.</summary>
    public const string UrlEnv = "GARVORA_TELEMETRY_URL";

    /// <summary>Очередь — <c>&lt;данные&gt;/telemetry/pending</c>. Адрес читается при каждой отправке:
    /// <see cref="UrlEnv"/>, иначе <c>{ApiBase}/telemetry</c> текущего бренда, иначе отправки нет.</summary>
    public static TelemetryOptions Options(LinuxAppLayout layout, string version, Func<BrandConfig?> brand)
        => Options(layout, version, brand, Environment.GetEnvironmentVariable);

    internal static TelemetryOptions Options(LinuxAppLayout layout, string version, Func<BrandConfig?> brand, Func<string, string?> env)
        => new(
            Path.Combine(layout.Data.Root, "telemetry", "pending"),
            () => Endpoint(env(UrlEnv), brand()),
            version,
            new Dictionary<string, string>
            {
                ["app"] = layout.App,
                ["os"] = Environment.OSVersion.VersionString,
                ["arch"] = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(),
                ["channel"] = LinuxInstall.Tag(LinuxInstall.Current(layout.App)),
            });

    internal static Uri? Endpoint(string? setting, BrandConfig? brand)
    {
        if (Uri.TryCreate(setting, UriKind.Absolute, out var fixedUri))
        {
            return fixedUri;
        }

        return brand is { ApiBase.Length: > 0 } && Uri.TryCreate(brand.ApiBase.TrimEnd('/') + "/telemetry", UriKind.Absolute, out var uri)
            ? uri
            : null;
    }
}
