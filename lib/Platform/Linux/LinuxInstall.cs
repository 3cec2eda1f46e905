namespace Garvora.Platform.Linux;

/// <summary>Как установлено приложение; от этого зависит, как оно обновляется.</summary>
public enum LinuxInstallChannel
{
    /// <summary>Запуск из сборки (под <c>dotnet</c>): не обновляется.</summary>
    Dev,
    /// <summary>Пакет Debian <c>garvora-&lt;app&gt;</c>: обновляет менеджер пакетов.</summary>
    Deb,
    /// <summary>AppImage: файл заменяется целиком.</summary>
    AppImage,
    /// <summary>Распакованный архив в каталоге пользователя: обновляется само.</summary>
    Tarball,
}

/// <summary>Определение канала установки текущего процесса.</summary>
public static class LinuxInstall
{
    public static LinuxInstallChannel Current(string app)
        => Detect(app, Environment.GetEnvironmentVariable, Environment.ProcessPath, File.Exists);

    internal static LinuxInstallChannel Detect(string app, Func<string, string?> env, string? processPath, Func<string, bool> exists)
    {
        if (env("APPIMAGE") is { Length: > 0 })
        {
            return LinuxInstallChannel.AppImage;
        }

        if (processPath is null || Path.GetFileNameWithoutExtension(processPath) == "dotnet")
        {
            return LinuxInstallChannel.Dev;
        }

        return exists($"/var/lib/dpkg/info/{PackageName(app)}.list")
            ? LinuxInstallChannel.Deb
            : LinuxInstallChannel.Tarball;
    }

    /// <summary>Имя пакета Debian приложения.</summary>
    public static string PackageName(string app) => LinuxAppPaths.Vendor + "-" + app;

    /// <summary>Метка канала для отчётов и адресов обновлений.</summary>
    public static string Tag(LinuxInstallChannel channel) => channel.ToString().ToLowerInvariant();
}
