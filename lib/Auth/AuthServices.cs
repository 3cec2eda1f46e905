using Garvora.Auth.Social;
using Garvora.Auth.Storage;
using Garvora.Core.Platform;
using Garvora.Core.Support;

namespace Garvora.Auth;

/// <summary>Каталог кэша облачных данных; после <see cref="AuthServices.UsePerAccountCache"/> — свой у каждого аккаунта.</summary>
public sealed class AuthCache(string root, Func<string?> account)
{
    internal bool PerAccount { get; set; }

    public string Root => PerAccount && account() is { } key ? Path.Combine(root, key) : root;
}

/// <summary>
/// Службы входа приложения: сессии (токены, бренд), шлюз службы входа, адрес облака, HTTP, хранилище
/// бакетов и хранилище секретов, в котором лежит вход.
/// </summary>
public sealed partial class AuthServices
{
    public AuthServices(ISecretStore secrets, AuthContour contour, string cacheRoot, ICoreLog log, HttpClient? http = null)
    {
        Secrets = secrets;
        Contour = contour;
        Http = http ?? new HttpClient(new RefusedTokenHandler(() => Sessions)) { Timeout = TimeSpan.FromSeconds(30) };
        Gateway = new AuthGateway(Http, contour, log);
        Sessions = new SessionManager(secrets, Gateway, contour, Http, log);
        Gateway.Sessions = Sessions;
        Cache = new AuthCache(cacheRoot, () => Sessions.CacheAccountKey);
        Log = log;
    }

    public ISecretStore Secrets { get; }
    public AuthContour Contour { get; }
    public HttpClient Http { get; }
    public SessionManager Sessions { get; }
    public AuthGateway Gateway { get; }
    public AuthCache Cache { get; }
    public CloudStorage Storage => Sessions.Storage();

    internal ICoreLog Log { get; }

    /// <summary>Приложение, куда облако возвращает соцвход (схема адреса).</summary>
    internal SocialAppConfig? Social { get; init; }

    /// <summary>Кэш облачных данных раскладывается по аккаунтам: данные одного не видны другому.</summary>
    public void UsePerAccountCache() => Cache.PerAccount = true;
}

/// <summary>Облако ответило 401 на id-токен текущего входа: вход проверяется обновлением сразу, и отозванный ведёт в
/// <see cref="SessionManager.SessionDormant"/>, не дожидаясь срока токена.</summary>
internal sealed class RefusedTokenHandler(Func<SessionManager> sessions) : DelegatingHandler(new HttpClientHandler())
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var response = await base.SendAsync(request, ct);
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && request.Headers.Authorization?.Parameter is { } token)
        {
            await sessions().TokenRefusedAsync(token, ct);
        }
        return response;
    }
}
