using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Garvora.Core.Platform;

namespace Garvora.Sync.Autonomy;

/// <summary>Открытая половина ключа P-256 в виде JWK (RFC 7517): её облако хранит для устройства.</summary>
public sealed record EcJwk(
    [property: JsonPropertyName("kty")] string Kty,
    [property: JsonPropertyName("crv")] string Crv,
    [property: JsonPropertyName("x")] string X,
    [property: JsonPropertyName("y")] string Y)
{
    public static EcJwk Of(ECPoint q) => new("EC", "P-256", B64Url(q.X!), B64Url(q.Y!));

    /// <summary>Отпечаток ключа (RFC 7638): SHA-256 канонического JWK.</summary>
    public string Thumbprint() => B64Url(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
        $"{{\"crv\":\"{Crv}\",\"kty\":\"{Kty}\",\"x\":\"{X}\",\"y\":\"{Y}\"}}")));

    public static string B64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

/// <summary>Ключ устройства в хранилище ключей ОС: подписывает ES256, закрытая часть наружу не выходит.</summary>
public interface IStationKey
{
    EcJwk Jwk { get; }

    /// <summary>"tpm" — аппаратный, иначе программный.</summary>
    string Level { get; }

    byte[] SignEs256(byte[] data);
}

/// <summary>Хранилище ключей станции на платформе (по имени ключа).</summary>
public interface IStationKeyStore
{
    IStationKey? Open(string name);

    IStationKey Create(string name);

    void Delete(string name);
}

/// <summary>Связка ключей станции: ключ этой установки кассы в хранилище ключей ОС.</summary>
public sealed class PosKeyring(IStationKeyStore store, string installationId)
{
    public string KeyName => "pos-device-" + installationId;

    /// <summary>Ключ устройства или null, если его нет (не создавали или потерян).</summary>
    public IStationKey? Device() => store.Open(KeyName);

    /// <summary>Новый ключ устройства взамен прежнего (регистрация).</summary>
    public IStationKey CreateDevice() => store.Create(KeyName);
}

/// <summary>Где станция держит своё состояние (регистрацию, пакет, счётчики PIN).</summary>
public interface IPosStationStore
{
    string? Load();

    void Save(string json);
}

/// <summary>Состояние станции — одна запись в хранилище секретов платформы.</summary>
public sealed class SecretPosStationStore(ISecretStore secrets, string name) : IPosStationStore
{
    public string? Load() => secrets.Read(name);

    public void Save(string json) => secrets.Write(name, json);
}

/// <summary>Сохраняемое состояние станции.</summary>
internal sealed class StationRecord
{
    public string? DeviceId { get; set; }
    public string? Brand { get; set; }
    public string? OwnerId { get; set; }
    public string? LocationId { get; set; }
    public string? KeyThumbprint { get; set; }
    public bool Revoked { get; set; }
    public StationBundle? Bundle { get; set; }
    public Dictionary<string, PinAttempts> Attempts { get; set; } = new(StringComparer.Ordinal);
    public long LastSeenSec { get; set; }
    public string ClockWarn { get; set; } = "";

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static StationRecord Parse(string? json)
    {
        if (string.IsNullOrEmpty(json)) return new StationRecord();
        try { return JsonSerializer.Deserialize<StationRecord>(json, Json) ?? new StationRecord(); }
        catch (JsonException) { return new StationRecord(); }
    }

    public string Serialize() => JsonSerializer.Serialize(this, Json);
}

/// <summary>Пакет допуска от облака: кто может войти на этой кассе без сети и до какого времени.</summary>
public sealed class StationBundle
{
    public long Version { get; set; }
    /// <summary>До какого времени (unix, с) пакет действует.</summary>
    public long Exp { get; set; }
    /// <summary>До какого времени офлайн-команды принимаются облаком.</summary>
    public long SyncUntil { get; set; }
    public int AutonomyDays { get; set; }
    public List<StationPerson> People { get; set; } = new();
}

/// <summary>Человек в пакете: соль и хэш PIN (PBKDF2-SHA256), а не сам PIN.</summary>
public sealed class StationPerson
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "staff";
    public string Name { get; set; } = "";
    public string? PinSalt { get; set; }
    public string? PinHash { get; set; }
    public int PinIterations { get; set; }
    public bool Local { get; set; }
    public bool CanDelegate { get; set; }
    public bool DelegationKey { get; set; }
}

internal sealed class PinAttempts
{
    public int Fails { get; set; }
    public long DelayedUntilSec { get; set; }
    public long LockedUntilSec { get; set; }
}
