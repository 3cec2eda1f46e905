using System.Security.Cryptography;
using System.Text;

namespace Garvora.Sync.Autonomy;

/// <summary>Человек по отношению к станции: вид ("staff") и id; <see cref="Key"/> — как его знает облако.</summary>
public sealed record Person(string Kind, string Id)
{
    public string Key => Kind + ":" + Id;
}

/// <summary>Кто может войти на станции: из пакета допуска.</summary>
public sealed record PosOperator(Person Person, string Name, bool Local, bool PinReady);

/// <summary>Готовность станции к работе без сети — для экрана настройки и сводки синхронизации.</summary>
public sealed record PosStationReadiness(
    bool Provisioned,
    bool DeviceRevoked,
    bool KeyPresent,
    bool KeyLost,
    string KeyLevel,
    long BundleVersion,
    long BundleExp,
    long BundleSyncUntil,
    int AutonomyDays,
    int People,
    IReadOnlyList<string> NeedsPin,
    IReadOnlyList<string> CanDelegate,
    IReadOnlyList<string> DelegationKeyMissing,
    string ClockUncertain);

/// <summary>Чем кончилась проверка PIN на станции.</summary>
public abstract record PosUnlockResult
{
    public sealed record Ok(PosOperator Operator) : PosUnlockResult;
    public sealed record Wrong(int Fails, long DelayedUntilSec, long LockedUntilSec) : PosUnlockResult;
    public sealed record Locked(long UntilSec) : PosUnlockResult;
    public sealed record Delayed(long UntilSec) : PosUnlockResult;
    public sealed record Refused(string Code) : PosUnlockResult;
}

/// <summary>Станция отказала действию; <see cref="Code"/> — код отказа.</summary>
public class PosStationException(string code) : Exception(code)
{
    public string Code { get; } = code;
}

/// <summary>Станция отказала по правилам допуска (отозвана, нет ключа…).</summary>
public sealed class StationRefusedException(string code) : Exception(code)
{
    public string Code { get; } = code;
}

/// <summary>
/// Станция кассы: регистрация установки в облаке, пакет допуска и вход сотрудника по PIN без сети.
/// PIN сверяется с хэшем из пакета; неверные попытки задерживают, а потом запирают вход.
/// </summary>
public sealed class PosStation
{
    /// <summary>После стольких неверных PIN подряд — пауза, после <see cref="LockAfter"/> — запрет.</summary>
    public const int DelayAfter = 3;
    public const int LockAfter = 5;
    public const long LockSeconds = 15 * 60;
    /// <summary>Часы ушли назад больше чем на столько — времени не верим.</summary>
    public const long ClockSlackSeconds = 5 * 60;

    private readonly IPosStationStore _store;
    private readonly PosKeyring _keyring;
    private readonly object _gate = new();
    private StationRecord _state;

    public PosStation(IPosStationStore store, PosKeyring keyring)
    {
        _store = store;
        _keyring = keyring;
        _state = StationRecord.Parse(store.Load());
    }

    /// <summary>Часы станции; подменяются в проверках.</summary>
    internal Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.UtcNow;

    public event Action? Changed;

    public bool Provisioned => _state.DeviceId is not null;

    public string? DeviceId => _state.DeviceId;

    /// <summary>Кто сейчас вошёл на станции по PIN; null — станция заперта.</summary>
    public PosOperator? Session { get; private set; }

    public PosKeyring Keyring => _keyring;

    /// <summary>Ключ устройства, если он есть и тот, что зарегистрирован.</summary>
    public IStationKey? DeviceKey()
    {
        var key = _keyring.Device();
        if (key is null) return null;
        return _state.KeyThumbprint is null || key.Jwk.Thumbprint() == _state.KeyThumbprint ? key : null;
    }

    public PosStationReadiness Readiness()
    {
        lock (_gate)
        {
            var key = _keyring.Device();
            var lost = Provisioned && (key is null || key.Jwk.Thumbprint() != _state.KeyThumbprint);
            var b = _state.Bundle;
            var people = b?.People ?? [];
            return new PosStationReadiness(Provisioned, _state.Revoked, key is not null && !lost, lost,
                key?.Level ?? "", b?.Version ?? 0, b?.Exp ?? 0, b?.SyncUntil ?? 0, b?.AutonomyDays ?? 0, people.Count,
                people.Where(p => p.PinHash is null).Select(p => p.Id).ToList(),
                people.Where(p => p.CanDelegate && p.DelegationKey).Select(p => p.Id).ToList(),
                people.Where(p => p.CanDelegate && !p.DelegationKey).Select(p => p.Id).ToList(),
                ClockStatus());
        }
    }

    public IReadOnlyList<PosOperator> Operators()
    {
        lock (_gate)
            return (_state.Bundle?.People ?? []).Select(OperatorOf).ToList();
    }

    private static PosOperator OperatorOf(StationPerson p) =>
        new(new Person(p.Kind, p.Id), p.Name, p.Local, p.PinHash is not null);

    /// <summary>Вход по PIN без сети.</summary>
    public PosUnlockResult Unlock(Person person, string pin)
    {
        PosUnlockResult result;
        lock (_gate)
        {
            result = Check(person, pin);
            _store.Save(_state.Serialize());
        }
        if (result is PosUnlockResult.Ok ok) Session = ok.Operator;
        Changed?.Invoke();
        return result;
    }

    private PosUnlockResult Check(Person person, string pin)
    {
        var now = Now().ToUnixTimeSeconds();
        if (!Provisioned) return new PosUnlockResult.Refused("not_provisioned");
        if (_state.Revoked) return new PosUnlockResult.Refused("revoked");
        if (DeviceKey() is null) return new PosUnlockResult.Refused("key_lost");
        if (pin.Length != 4 || !pin.All(char.IsAsciiDigit)) return new PosUnlockResult.Refused("pin_format");
        if (SeeClock(now).Length > 0) return new PosUnlockResult.Refused("clock_uncertain");
        if (_state.Bundle is not { } bundle) return new PosUnlockResult.Refused("not_provisioned");
        if (bundle.Exp <= now) return new PosUnlockResult.Refused("expired");
        var p = bundle.People.FirstOrDefault(x => x.Kind == person.Kind && x.Id == person.Id);
        if (p?.PinHash is null || p.PinSalt is null) return new PosUnlockResult.Refused("pin_not_set");
        var tries = _state.Attempts.TryGetValue(person.Key, out var a) ? a : _state.Attempts[person.Key] = new PinAttempts();
        if (tries.LockedUntilSec > now) return new PosUnlockResult.Locked(tries.LockedUntilSec);
        if (tries.DelayedUntilSec > now) return new PosUnlockResult.Delayed(tries.DelayedUntilSec);
        if (CryptographicOperations.FixedTimeEquals(PinHash(pin, p.PinSalt, p.PinIterations), Convert.FromBase64String(p.PinHash)))
        {
            _state.Attempts.Remove(person.Key);
            return new PosUnlockResult.Ok(OperatorOf(p));
        }
        tries.Fails++;
        if (tries.Fails >= LockAfter) tries.LockedUntilSec = now + LockSeconds;
        else if (tries.Fails >= DelayAfter) tries.DelayedUntilSec = now + 30L * (tries.Fails - DelayAfter + 1);
        return new PosUnlockResult.Wrong(tries.Fails, tries.DelayedUntilSec, tries.LockedUntilSec);
    }

    /// <summary>Хэш PIN, как его считает облако для пакета: PBKDF2-SHA256, соль из пакета.</summary>
    public static byte[] PinHash(string pin, string salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), Convert.FromBase64String(salt),
            Math.Max(iterations, 1), HashAlgorithmName.SHA256, 32);

    public void Lock()
    {
        if (Session is null) return;
        Session = null;
        Changed?.Invoke();
    }

    /// <summary>Пусто — часам верим; иначе причина недоверия.</summary>
    public string ClockStatus()
    {
        lock (_gate) return _state.ClockWarn;
    }

    /// <summary>Часы ушли назад против последнего виденного времени — запоминается до подтверждения.</summary>
    private string SeeClock(long now)
    {
        if (_state.ClockWarn.Length == 0 && _state.LastSeenSec - now > ClockSlackSeconds) _state.ClockWarn = "clock_back";
        if (_state.ClockWarn.Length == 0) _state.LastSeenSec = Math.Max(_state.LastSeenSec, now);
        return _state.ClockWarn;
    }

    /// <summary>Подтвердить время после перевода часов: только вошедший, кому облако дало право делегирования.</summary>
    public void ConfirmTime(string reason)
    {
        lock (_gate)
        {
            if (Session is not { } who) throw new PosStationException("locked");
            var p = _state.Bundle?.People.FirstOrDefault(x => x.Id == who.Person.Id);
            if (p is null || !p.CanDelegate) throw new PosStationException("delegation_not_granted");
            _state.ClockWarn = "";
            _state.LastSeenSec = Now().ToUnixTimeSeconds();
            _store.Save(_state.Serialize());
        }
        Changed?.Invoke();
    }

    /// <summary>Подпись ES256 ключом устройства (команды и доказательство владения ключом).</summary>
    public string Sign(string payload)
    {
        var key = DeviceKey() ?? throw new StationRefusedException("key_lost");
        return EcJwk.B64Url(key.SignEs256(Encoding.UTF8.GetBytes(payload)));
    }

    internal void Registered(string deviceId, string brand, string ownerId, string locationId, EcJwk key)
    {
        lock (_gate)
        {
            _state = new StationRecord
            {
                DeviceId = deviceId, Brand = brand, OwnerId = ownerId, LocationId = locationId,
                KeyThumbprint = key.Thumbprint(), LastSeenSec = Now().ToUnixTimeSeconds(),
            };
            _store.Save(_state.Serialize());
        }
        Session = null;
        Changed?.Invoke();
    }

    /// <summary>Ставит пакет, если он новее; отзыв устройства облаком запоминается.</summary>
    internal bool Install(StationBundle bundle, bool revoked)
    {
        bool installed;
        lock (_gate)
        {
            _state.Revoked = revoked;
            installed = !revoked && bundle.Version > (_state.Bundle?.Version ?? 0);
            if (installed) _state.Bundle = bundle;
            _store.Save(_state.Serialize());
        }
        if (revoked) Session = null;
        Changed?.Invoke();
        return installed;
    }

    /// <summary>Бренд и владелец, для которых станция зарегистрирована.</summary>
    public (string? Brand, string? OwnerId) Account
    {
        get { lock (_gate) return (_state.Brand, _state.OwnerId); }
    }
}
