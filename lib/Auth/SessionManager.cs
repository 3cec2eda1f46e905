using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Auth.Storage;
using Garvora.Core.Config;
using Garvora.Core.Platform;
using Garvora.Core.Support;

namespace Garvora.Auth;

/// <summary>Кто был в аккаунте, когда облако отозвало вход (хранится, если касса просит его оставить).</summary>
public sealed record SessionIdentity(string BrandDomain, string OwnerId, string StaffId, string Email);

/// <summary>
/// Вход кассы в облако: токены в хранилище секретов, восстановление при старте, обновление id-токена до
/// истечения, бренд входа. Отказ облака в обновлении — вход отозван: токены стираются, поднимается
/// <see cref="SessionDormant"/>.
/// </summary>
public sealed partial class SessionManager
{
    internal const string BrandSecret = "auth.brand";
    internal const string IdentitySecret = "auth.identity";
    /// <summary>id-токен обновляется, когда до истечения остаётся меньше этого.</summary>
    internal static readonly TimeSpan RefreshAhead = TimeSpan.FromSeconds(60);

    private readonly ISecretStore _secrets;
    private readonly AuthGateway _gateway;
    private readonly AuthContour _contour;
    private readonly ICoreLog _log;
    private readonly SemaphoreSlim _refresh = new(1, 1);
    private readonly CloudStorage _storage;
    /// <summary>До первого входа: адресов нет.</summary>
    private static readonly BrandConfig NoBrand = new("", BrandCircuit.Garvora, "", "", "", "", "", "", "");

    private BrandConfig? _brand;
    private bool _brandLoaded;

    internal SessionManager(ISecretStore secrets, AuthGateway gateway, AuthContour contour, HttpClient http, ICoreLog log)
    {
        _secrets = secrets;
        _gateway = gateway;
        _contour = contour;
        _log = log;
        Tokens = new TokenStore(secrets);
        _storage = new CloudStorage(http, this);
    }

    public TokenStore Tokens { get; }

    /// <summary>Бренд текущего входа; до входа — пустой.</summary>
    public BrandConfig Brand
    {
        get
        {
            if (!_brandLoaded)
            {
                _brand = Read<BrandConfig>(BrandSecret);
                _brandLoaded = true;
            }
            return _brand ?? NoBrand;
        }
    }

    /// <summary>Контур бренда текущего входа.</summary>
    public BrandCircuit CurrentCircuit => Brand.Circuit;

    public string WsUrl => Brand.WsUrl;

    /// <summary>Живая лента облака: есть вход и бренд дал адрес ленты.</summary>
    public bool CloudWsEnabled => Tokens.Current is not null && WsUrl.Length > 0;

    /// <summary>Спрашивается при отзыве входа: true — запомнить, кто был в аккаунте.</summary>
    public Func<bool>? RetainIdentityOnRevoke { get; set; }

    /// <summary>Аккаунт, оставленный при отзыве входа.</summary>
    public SessionIdentity? RetainedIdentity { get; private set; }

    /// <summary>Облако отозвало вход посреди работы.</summary>
    public event Action? SessionDormant;

    /// <summary>Ключ кэшей и настроек аккаунта (бренд + владелец); null без входа.</summary>
    public string? CacheAccountKey => Tokens.Current is { } t
        ? Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Brand.Domain + "/" + t.OwnerId)))[..16]
        : null;

    /// <summary>Хранилище бакетов бренда от имени текущего входа.</summary>
    public CloudStorage Storage() => _storage;

    /// <summary>Поднимает сохранённый вход; просроченный id-токен обновляется сразу.</summary>
    public async Task RestoreAsync(CancellationToken ct = default)
    {
        Tokens.Load();
        _brand = Read<BrandConfig>(BrandSecret);
        _brandLoaded = true;
        RetainedIdentity = Read<SessionIdentity>(IdentitySecret);
        if (Tokens.Current is not { } t)
        {
            return;
        }
        _log.Info("auth", $"вход восстановлен: {t.Email}");
        await CurrentIdTokenAsync(ct);
    }

    public async Task<bool> IsSignedInAsync(CancellationToken ct = default)
    {
        await CurrentIdTokenAsync(ct);
        return Tokens.Current is not null;
    }

    /// <summary>Действующий id-токен (обновлённый при нужде); null без входа. Без сети отдаётся последний.</summary>
    public async Task<string?> CurrentIdTokenAsync(CancellationToken ct = default)
    {
        if (Tokens.Current is not { } current)
        {
            return null;
        }
        if (current.ExpiresAt - DateTimeOffset.UtcNow > RefreshAhead)
        {
            return current.IdToken;
        }

        await _refresh.WaitAsync(ct);
        try
        {
            // Пока ждали, токен мог обновить другой вызов.
            if (Tokens.Current is not { } t || t.ExpiresAt - DateTimeOffset.UtcNow > RefreshAhead)
            {
                return Tokens.Current?.IdToken;
            }
            try
            {
                var json = await _gateway.RefreshAsync(t.RefreshToken, ct);
                Tokens.Save(TokenSet.From(json, DateTimeOffset.UtcNow));
                return Tokens.Current!.IdToken;
            }
            catch (AuthException e) when (e.Error is AuthError.Network or AuthError.NotConfigured)
            {
                _log.Warn("auth", "обновить вход не удалось, облако недоступно", e);
                return t.IdToken;
            }
            catch (AuthException e)
            {
                Revoked(t, e);
                return null;
            }
        }
        finally
        {
            _refresh.Release();
        }
    }

    /// <summary>Облако не приняло этот id-токен (401): он обновляется сейчас; отказ в обновлении — вход отозван.</summary>
    internal async Task TokenRefusedAsync(string idToken, CancellationToken ct)
    {
        if (Tokens.Current is { } t && t.IdToken == idToken)
        {
            Tokens.Save(t with { ExpiresAt = DateTimeOffset.UtcNow });
            await CurrentIdTokenAsync(ct);
        }
    }

    public Task<string?> CurrentOwnerIdAsync(CancellationToken ct = default)
        => Task.FromResult(Tokens.Current?.OwnerId);

    /// <summary>Бренд входа; не сохранённый — спрашивается у облака.</summary>
    public async Task<BrandConfig> BrandAsync(CancellationToken ct = default)
    {
        if (Brand == NoBrand && Tokens.Current is not null)
        {
            SaveBrand(await _gateway.BrandAsync(ct));
        }
        return Brand;
    }

    /// <summary>Принимает токены от облака: бренд, токены и домен последнего входа сохраняются.</summary>
    internal async Task<TokenSet> AcceptAsync(JsonNode json, CancellationToken ct)
    {
        var tokens = TokenSet.From(json, DateTimeOffset.UtcNow);
        SaveBrand(await _gateway.BrandAsync(ct));
        Tokens.Save(tokens);
        RetainedIdentity = null;
        _secrets.Delete(IdentitySecret);
        if (Brand.Domain.Length > 0)
        {
            _contour.SaveLastBrandDomain(Brand.Domain);
        }
        _log.Info("auth", $"вход: {tokens.Email} ({tokens.Role})");
        return tokens;
    }

    /// <summary>Выход: вход и бренд стираются.</summary>
    internal void Forget()
    {
        Tokens.Clear();
        _brand = null;
        RetainedIdentity = null;
        _secrets.Delete(BrandSecret);
        _secrets.Delete(IdentitySecret);
    }

    private void Revoked(TokenSet t, Exception e)
    {
        if (RetainIdentityOnRevoke?.Invoke() == true)
        {
            RetainedIdentity = new SessionIdentity(Brand.Domain, t.OwnerId, t.StaffId, t.Email);
            _secrets.Write(IdentitySecret, JsonSerializer.Serialize(RetainedIdentity));
        }
        Tokens.Clear();
        _log.Warn("auth", "облако отозвало вход", e);
        SessionDormant?.Invoke();
    }

    private void SaveBrand(JsonNode json)
    {
        string S(string name) => (string?)json[name] ?? "";
        _brand = new BrandConfig(S("domain"), Enum.TryParse<BrandCircuit>(S("circuit"), true, out var circuit) ? circuit : BrandCircuit.Garvora,
            S("apiBase"), S("wsUrl"), S("storageBase"), S("dataBucket"), S("ordersBucket"), S("imagesBase"), S("adminWebBase"));
        _brandLoaded = true;
        _secrets.Write(BrandSecret, JsonSerializer.Serialize(_brand));
    }

    private T? Read<T>(string name) where T : class
    {
        try
        {
            return _secrets.Read(name) is { Length: > 0 } json ? JsonSerializer.Deserialize<T>(json) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
