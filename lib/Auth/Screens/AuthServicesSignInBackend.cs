using Garvora.Core.Support;

namespace Garvora.Auth.Screens;

/// <summary>Что экрану входа нужно от облака.</summary>
public interface ISignInBackend
{
    Task RequestCodeAsync(string email, CancellationToken ct);
    Task VerifyCodeAsync(string email, string code, CancellationToken ct);
    Task<DeviceCodeStart> StartDeviceAsync(string asWho, CancellationToken ct);
    /// <summary>null — код ещё не подтверждён.</summary>
    Task<DeviceSignIn?> PollDeviceAsync(DeviceCodeStart start, CancellationToken ct);
    /// <summary>Адрес страницы соцвхода; null — соцвход не настроен.</summary>
    string? SocialUrl(string state);
    Task ExchangeSocialAsync(string code, CancellationToken ct);
    /// <summary>Открывает адрес в браузере.</summary>
    void Open(string url);
}

/// <summary>Экран входа над службами входа приложения.</summary>
/// <param name="platform">Платформа клиента, сообщается облаку.</param>
/// <param name="openUrl">Чем открыть адрес в браузере; null — xdg-open.</param>
public sealed class AuthServicesSignInBackend(AuthServices auth, string platform, Action<string>? openUrl) : ISignInBackend
{
    public Task RequestCodeAsync(string email, CancellationToken ct) => auth.Gateway.RequestCodeAsync(email, platform, ct);

    public Task VerifyCodeAsync(string email, string code, CancellationToken ct) => auth.Gateway.VerifyCodeAsync(email, code, ct);

    public Task<DeviceCodeStart> StartDeviceAsync(string asWho, CancellationToken ct) => auth.Gateway.StartDeviceAsync(asWho, platform, ct);

    public Task<DeviceSignIn?> PollDeviceAsync(DeviceCodeStart start, CancellationToken ct) => auth.Gateway.PollDeviceAsync(start, ct);

    public string? SocialUrl(string state) => auth.Social is { } social && auth.Contour.Cloud is not null
        ? auth.Gateway.SocialUrl(social.Scheme + "://auth", state, platform)
        : null;

    public Task ExchangeSocialAsync(string code, CancellationToken ct) => auth.Gateway.ExchangeSocialAsync(code, ct);

    public void Open(string url)
    {
        if (openUrl is not null)
        {
            openUrl(url);
            return;
        }
        new Garvora.Auth.UI.SystemBrowser(auth.Log).Open(url);
    }
}
