using Garvora.Auth.Social;
using Garvora.Core.Support;
using Garvora.Platform.Linux;
using Garvora.Platform.Linux.Secrets;

namespace Garvora.Auth.UI;

/// <summary>Сборка служб входа настольного приложения.</summary>
public static class GarvoraAuthApp
{
    /// <summary>Службы входа над хранилищем секретов приложения; адрес облака — из <see cref="AuthContour"/>.
    /// Второй элемент — способ хранения секретов (для журнала запуска).</summary>
    public static (AuthServices Auth, string Backend) Create(LinuxAppLayout layout, SocialAppConfig social, ICoreLog log)
    {
        var (secrets, backend) = LinuxSecrets.Open(layout, log);
        var contour = new AuthContour(layout.Data.Root, Environment.GetEnvironmentVariable);
        if (contour.Cloud is null)
        {
            log.Warn("auth", $"адрес облака не задан: {AuthContour.EnvVar} или {Path.Combine(layout.Data.Root, AuthContour.FileName)}");
        }
        return (new AuthServices(secrets, contour, layout.Cache, log) { Social = social }, backend);
    }
}
