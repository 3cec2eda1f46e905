using Garvora.Auth;
using Garvora.Core.Platform;
using Garvora.Sync.Autonomy;

namespace Garvora.Pos.Offline;

/// <summary>С чего начинать работу кассы.</summary>
public enum PosStart
{
    /// <summary>Вход в аккаунт действует — обычная работа.</summary>
    Cloud,
    /// <summary>Вход отозван, но станция этого аккаунта действует — работа по PIN станции.</summary>
    StationMode,
    /// <summary>Экран входа.</summary>
    SignIn,
}

/// <summary>Аккаунт (бренд и владелец), которому служит станция.</summary>
public sealed record PosStationAccount(string Brand, string OwnerId);

/// <summary>Что известно о станции без сети: годна ли, до какого времени пакет, чей аккаунт.</summary>
public sealed record PosStationProbe(bool Usable, long BundleExp, string? Brand, string? OwnerId);

/// <summary>Режим станции: когда вход в облако отозван, касса работает по PIN станции, пока её пакет действует.</summary>
public static class PosStationMode
{
    /// <summary>Имя записи станции в хранилище секретов.</summary>
    public const string StoreName = "pos-station";

    /// <summary>Есть ли на этой машине зарегистрированная и не отозванная станция.</summary>
    public static bool HasProvisionedStation(ISecretStore secrets)
    {
        var state = StationRecord.Parse(secrets.Read(StoreName));
        return state.DeviceId is not null && !state.Revoked;
    }

    /// <summary>Аккаунт, оставленный при отзыве входа; null — его нет.</summary>
    public static Task<PosStationAccount?> DormantAccountAsync(SessionManager sessions) =>
        Task.FromResult(sessions.RetainedIdentity is { } id ? new PosStationAccount(id.BrandDomain, id.OwnerId) : null);

    /// <summary>Аккаунт действующего входа; null без входа.</summary>
    public static async Task<PosStationAccount?> CurrentAccountAsync(SessionManager sessions)
    {
        var owner = await sessions.CurrentOwnerIdAsync().ConfigureAwait(false);
        return owner is null ? null : new PosStationAccount(sessions.Brand.Domain, owner);
    }

    public static PosStationProbe? Probe(PosStation? station)
    {
        if (station is null) return null;
        var r = station.Readiness();
        var (brand, owner) = station.Account;
        return new PosStationProbe(r.Provisioned && !r.DeviceRevoked && r.KeyPresent, r.BundleExp, brand, owner);
    }

    /// <summary>
    /// Вход действует — облако. Иначе станция годится, только если она того же аккаунта, что оставлен при
    /// отзыве, и её пакет ещё не истёк; во всех прочих случаях — экран входа.
    /// </summary>
    public static PosStart Decide(bool signedIn, PosStationAccount? dormant, PosStationProbe? probe, long nowSec)
    {
        if (signedIn) return PosStart.Cloud;
        if (dormant is null || probe is not { Usable: true } p) return PosStart.SignIn;
        if (p.BundleExp <= nowSec) return PosStart.SignIn;
        return string.Equals(p.Brand, dormant.Brand, StringComparison.OrdinalIgnoreCase) && p.OwnerId == dormant.OwnerId
            ? PosStart.StationMode : PosStart.SignIn;
    }
}
