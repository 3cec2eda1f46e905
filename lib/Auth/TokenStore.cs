using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Platform;

namespace Garvora.Auth;

/// <summary>Токены одного входа и кто вошёл.</summary>
public sealed record TokenSet(
    string IdToken,
    string RefreshToken,
    DateTimeOffset ExpiresAt,
    string OwnerId,
    string StaffId,
    string Email,
    string Name,
    string Role)
{
    internal static TokenSet From(JsonNode json, DateTimeOffset now) => new(
        (string)json["idToken"]!,
        (string)json["refreshToken"]!,
        now.AddSeconds((int?)json["expiresIn"] ?? 0),
        (string?)json["ownerId"] ?? "",
        (string?)json["staffId"] ?? "",
        (string?)json["email"] ?? "",
        (string?)json["name"] ?? "",
        (string?)json["role"] ?? "");
}

/// <summary>Токены входа в хранилище секретов: переживают перезапуск, стираются при выходе.</summary>
public sealed class TokenStore(ISecretStore secrets)
{
    internal const string Name = "auth.tokens";

    private TokenSet? _current;
    private bool _loaded;

    /// <summary>Действующий вход; null — не вошли. До первого чтения берётся из хранилища (так выход до
    /// восстановления, <c>--sign-out</c>, отзывает сохранённый вход в облаке).</summary>
    public TokenSet? Current
    {
        get
        {
            if (!_loaded)
            {
                Load();
            }
            return _current;
        }
        private set
        {
            _current = value;
            _loaded = true;
        }
    }

    internal void Load()
    {
        try
        {
            Current = secrets.Read(Name) is { Length: > 0 } json ? JsonSerializer.Deserialize<TokenSet>(json) : null;
        }
        catch (JsonException)
        {
            // Испорченная запись — как её отсутствие: касса попросит войти заново.
            Current = null;
        }
    }

    internal void Save(TokenSet tokens)
    {
        secrets.Write(Name, JsonSerializer.Serialize(tokens));
        Current = tokens;
    }

    internal void Clear()
    {
        secrets.Delete(Name);
        Current = null;
    }
}
