/*
 * Wraps an offline-capable `PosStation` for the cash register. It opens the station only when an
 * OS key store is available, exposes it as `Active` only while it is usable, and runs cloud
 * provisioning (registration, delegation, bundle refresh) through one guarded runner. It also
 * drives the operator PIN unlock screen and builds the readiness report. Screen state lives in the
 * immutable `PosAutonomyUi` record held by `Ui`; each screen action publishes a `with` copy
 * instead of mutating it. Station, cloud and unlock codes become display text through `ErrorText`,
 * `CloudError`, `Refusal` and `UnlockText`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Auth;
using Garvora.Core.Config;
using Garvora.Core.Support;
using Garvora.Device;
using Garvora.Pos.App.Strings;
using Garvora.Sync.Autonomy;

namespace Garvora.Pos.App.Session;

/// <summary>
/// Автономная станция и экран входа сотрудника в <b>кассе</b> —
/// сшивка <c>Garvora.Sync.Autonomy</c> в приложении. Статус идёт отдельным каналом.
/// </summary>
public sealed class PosAutonomy : IAsyncDisposable
{
    private readonly AuthServices _auth;
    private readonly ICoreLog _log;
    private readonly string _installationId;
    /// <summary>
    /// One client is shared by every cloud client that `Provisioner` builds, and it is disposed in
    /// `DisposeAsync`. When the 30 s timeout expires, `HttpClient` throws `TaskCanceledException`,
    /// an `OperationCanceledException`, so `RunAsync` reports it as a network error.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Single source of screen state; readers see a whole record swap, never a half-updated one.
    /// </summary>
    public StateCell<PosAutonomyUi> Ui { get; } = new(new PosAutonomyUi());

    /// <summary>
    /// Private so construction goes through `Create`; forwarding the station's `Changed` lets
    /// subscribers listen to this object alone.
    /// </summary>
    private PosAutonomy(AuthServices auth, PosStation? station, string installationId, ICoreLog log)
    {
        _auth = auth;
        _installationId = installationId;
        _log = log;
        Station = station;
        if (station != null) station.Changed += () => Changed?.Invoke();
    }

    /// <summary>The opened station. Null when no key store is available on this platform
    /// or the station could not be opened — the app then keeps no station at all.</summary>
    public PosStation? Station { get; }

    /// <summary>Raised when the station changes and after each provisioning action.</summary>
    public event Action? Changed;

    /// <summary>Picks the OS key store. Injectable; when it yields nothing the platform default is used.</summary>
    public static Func<IStationKeyStore?>? KeyStore { get; set; }

    /// <summary>
    /// Never fails because of the station: any exception while picking the key store or opening the
    /// station is logged and the instance is built with a null `Station`.
    /// </summary>
    public static PosAutonomy Create(AuthServices auth, string installationId, ICoreLog log)
    {
        PosStation? station = null;
        try
        {
            // Secrets go to the secret store; the device private key lives in the OS key store
            // (CNG on Windows). Without a key store the station is not opened — launch and
            // online work are never broken by autonomy.
            IStationKeyStore? keyStore = KeyStore?.Invoke()
                ?? (OperatingSystem.IsWindows() ? new CngStationKeys() : null);
            // An injected picker that is absent or returns null falls back to CNG on Windows; on
            // other platforms there is no key store, so no station is opened.
            if (keyStore != null)
                station = new PosStation(new SecretPosStationStore(auth.Secrets, "pos-station"),
                    new PosKeyring(keyStore, installationId));
        }
        catch (Exception ex)
        {
            log.Warn("autonomy", "станция кассы недоступна: " + ex.Message);
        }
        return new PosAutonomy(auth, station, installationId, log);
    }

    /// <summary>The station to use, or null: no station, not provisioned,
    /// no key, or THIS device revoked — a revoked device can neither unlock nor sign.</summary>
    public PosStation? Active
    {
        // Re-evaluated on every read; the `&&` chain short-circuits, so `DeviceKey` and
        // `Readiness` are queried only when the earlier checks pass.
        get
        {
            var s = Station;
            return s != null && s.Provisioned && s.DeviceKey() != null && !s.Readiness().DeviceRevoked
                ? s : null;
        }
    }

    /// <summary>
    /// The signer receives a delegate rather than a station, so each signing re-reads `Active` and
    /// sees provisioning or revocation that happened after the signer was created.
    /// </summary>
    public PosStationCommandSigner Signer() => new(() => Active);

    /// <summary>
    /// A fresh cloud client per action; API base, domain and token are read lazily from the current
    /// brand session when the request is made, not when the client is built.
    /// </summary>
    private PosStationProvisioner Provisioner(PosStation station)
    {
        // Token from the session store; when there is none the cloud answers not_signed_in.
        var cloud = new PosStationCloudClient(_http,
            () => new ValueTask<string?>(_auth.Sessions.Brand.ApiBase),
            () => _auth.Sessions.Brand.Domain,
            async () =>
            {
                // A failing token fetch becomes null, so the cloud answers `not_signed_in` and the
                // user sees the not-signed-in text instead of a generic exception.
                try { return await _auth.Sessions.CurrentIdTokenAsync().ConfigureAwait(false); }
                catch (Exception) { return null; }
            });
        return new PosStationProvisioner(cloud, station);
    }

    /// <summary>Owner sign-in → register this installation in the station's scope, then take the
    /// first bundle.</summary>
    public Task RegisterAsync(string locationId, string label) => RunAsync(async st =>
    {
        // An empty location returns without any cloud call; the text comes back through `RunAsync`
        // as the Message, not as an Error.
        if (string.IsNullOrEmpty(locationId)) return PosAppStrings.AutonomyNoLocation;
        var b = _auth.Sessions.Brand;
        // The `Yc` circuit registers under "garvora:yc"; every other circuit uses "garvora:aws".
        var scope = b.Circuit == BrandCircuit.Yc ? "garvora:yc" : "garvora:aws";
        var p = Provisioner(st);
        await p.RegisterAsync(scope, b.Domain, locationId, _installationId, label).ConfigureAwait(false);
        // The first bundle is pulled right after registration; if it did not install, the result
        // still reports success of the registration alone.
        var install = await p.RefreshBundleAsync().ConfigureAwait(false);
        return install.Installed
            ? PosAppStrings.AutonomyRegistered + " · " + PosAppStrings.AutonomyBundleDone(install.BundleVersion)
            : PosAppStrings.AutonomyRegistered;
    });

    /// <summary>The signed-in cashier authorizes delegated issuing for a person.</summary>
    public Task DelegationAsync(string sub) => RunAsync(async st =>
    {
        // With no signed-in subject there is nobody to delegate to, so it returns early without
        // contacting the cloud.
        if (string.IsNullOrEmpty(sub)) return PosAppStrings.AutonomyErrNotSignedIn;
        await Provisioner(st).RegisterDelegationAsync(new Person("staff", sub).Key).ConfigureAwait(false);
        return PosAppStrings.AutonomyDelegationDone;
    });

    /// <summary>
    /// A "rollback" code means the offered bundle is not newer and is reported as unchanged. Any
    /// other failure is thrown so `ErrorText` renders it: text containing a space passes through as
    /// is, a bare code goes through `Refusal`.
    /// </summary>
    public Task RefreshAsync() => RunAsync(async st =>
    {
        var install = await Provisioner(st).RefreshBundleAsync().ConfigureAwait(false);
        if (install.Installed) return PosAppStrings.AutonomyBundleDone(install.BundleVersion);
        if (install.Code == "rollback") return PosAppStrings.AutonomyBundleUnchanged;
        throw new PosStationException(PosAppStrings.AutonomyErrBundle(install.Code));
    });

    /// <summary>
    /// Runs one provisioning action at a time. A null station only sets the unavailable error, and
    /// a call while `Busy` is a no-op; neither early return raises `Changed`.
    /// </summary>
    private async Task RunAsync(Func<PosStation, Task<string>> work)
    {
        var station = Station;
        if (station == null) { Ui.Value = Ui.Value with { Error = PosAppStrings.AutonomyErrUnavailable, Message = null }; return; }
        if (Ui.Value.Busy) return;
        // `Busy` is set and old Error/Message cleared before the work starts, so the screen never
        // shows a stale result next to the spinner.
        Ui.Value = Ui.Value with { Busy = true, Error = null, Message = null };
        try
        {
            // The work runs on a pool thread, so the caller's thread is not blocked by the network
            // calls.
            var message = await Task.Run(() => work(station)).ConfigureAwait(false);
            Ui.Value = Ui.Value with { Busy = false, Message = message };
        }
        catch (OperationCanceledException ex)
        {
            _log.Warn("autonomy", "подготовка кассы: " + ex.Message);
            Ui.Value = Ui.Value with { Busy = false, Error = PosAppStrings.AutonomyErrNetwork };
        }
        catch (Exception ex)
        {
            _log.Warn("autonomy", "подготовка кассы: " + ex.Message);
            Ui.Value = Ui.Value with { Busy = false, Error = ErrorText(ex) };
        }
        // Raised after both success and failure, so listeners refresh readiness once the result is
        // in `Ui`.
        Changed?.Invoke();
    }

    // ===================================================================
    // Screen actions.
    // ===================================================================

    public static string ErrorText(Exception e) => e switch
    {
        StationCloudException c => CloudError(c.Status, c.Code),
        // text with spaces is already readable; bare codes map through the refusal table
        PosStationException p => p.Code.Contains(' ') ? p.Code : Refusal(p.Code),
        StationRefusedException r => Refusal(r.Code),
        IOException or HttpRequestException => PosAppStrings.AutonomyErrNetwork,
        _ => PosAppStrings.AutonomyErrGeneric(e.Message.Length > 60 ? e.Message[..60] : e.Message),
    };

    /// <summary>Cloud error codes of the provisioning surface. Raw codes are kept for the
    /// not-localized ones.</summary>
    public static string CloudError(int status, string code) => code switch
    {
        "autonomy_disabled" => PosAppStrings.AutonomyErrAutonomyDisabled,
        "station_provision_required" or "provision_right_required" => PosAppStrings.AutonomyErrProvisionRequired,
        "delegation_right_required" => PosAppStrings.AutonomyErrDelegationRight,
        "autonomy_unavailable" or "signing_key_retired" => PosAppStrings.AutonomyErrUnavailable,
        "not_signed_in" or "no_api_base" => PosAppStrings.AutonomyErrNotSignedIn,
        "challenge_expired" or "bad_challenge" or "challenge_used" or "pop_stale" =>
            PosAppStrings.AutonomyErrChallenge,
        "key_in_use" => PosAppStrings.AutonomyErrKeyInUse,
        "device_not_registered" => PosAppStrings.AutonomyErrNotProvisioned,
        _ => status == 503 ? PosAppStrings.AutonomyErrUnavailable
           : status == 401 ? PosAppStrings.AutonomyErrNotSignedIn
           : PosAppStrings.AutonomyErrGeneric(code),
    };

    /// <summary>
    /// Maps station refusal codes to text; it is shared by `ErrorText`, `UnlockText` and
    /// `ConfirmTime`. An unknown code is shown inside the generic refused text rather than dropped.
    /// </summary>
    public static string Refusal(string code) => code switch
    {
        "pin_not_set" or "pin_generation" => PosAppStrings.AutonomyRefusedPinNotSet,
        "revoked" => PosAppStrings.AutonomyRefusedRevoked,
        "expired" or "sync_window_closed" or "created_after_exp" => PosAppStrings.AutonomyRefusedExpired,
        "not_yet_valid" => PosAppStrings.AutonomyRefusedNotYet,
        "key_lost" => PosAppStrings.AutonomyKeyLost,
        "not_provisioned" => PosAppStrings.AutonomyErrNotProvisioned,
        "pin_format" => PosAppStrings.AutonomyRefusedPinFormat,
        "delegation_key_missing" or "bad_delegation_signature" => PosAppStrings.AutonomyErrDelegationKeyMissing,
        "delegation_not_granted" => PosAppStrings.AutonomyErrDelegationNotGranted,
        "device_not_allowed" => PosAppStrings.AutonomyErrDeviceNotAllowed,
        "locked" => PosAppStrings.AutonomyErrLocked,
        "clock_uncertain" => PosAppStrings.AutonomyErrClockUncertain,
        _ => PosAppStrings.AutonomyErrRefused(code),
    };

    /// <summary>
    /// Choosing an operator starts a fresh PIN entry and clears all earlier feedback.
    /// </summary>
    public void Pick(PosOperator op) =>
        Ui.Value = Ui.Value with { Picked = op, Pin = "", PinError = null, Message = null, Error = null };

    public void Digit(char d)
    {
        var v = Ui.Value;
        // Input is ignored without a picked operator, once four digits are typed, or for anything
        // that is not '0'–'9' (`IsAsciiDigit` rejects other Unicode digits).
        if (v.Picked == null || v.Pin.Length >= 4 || !char.IsAsciiDigit(d)) return;
        Ui.Value = v with { Pin = v.Pin + d, PinError = null };
    }

    public void Backspace()
    {
        var v = Ui.Value;
        // Removes the last digit; an empty PIN stays empty.
        if (v.Pin.Length > 0) Ui.Value = v with { Pin = v.Pin[..^1], PinError = null };
    }

    /// <summary>Runs on Enter / the unlock button — synchronous local check (no network); true when the PIN opened
    /// the station.</summary>
    public bool Submit()
    {
        var v = Ui.Value;
        var station = Station;
        // Unlock is attempted only with a station, an operator and exactly four digits; otherwise
        // nothing changes and false is returned.
        if (station == null || v.Picked == null || v.Pin.Length != 4) return false;
        var res = station.Unlock(v.Picked.Person, v.Pin);
        // Success clears the picked operator so the screen leaves PIN entry. Failure keeps the
        // operator but empties the PIN and sets `PinError` from `UnlockText` at the current UTC
        // second.
        Ui.Value = res is PosUnlockResult.Ok
            ? v with { Picked = null, Pin = "", PinError = null, Message = null }
            : v with { Pin = "", PinError = UnlockText(res, DateTimeOffset.UtcNow.ToUnixTimeSeconds()) };
        return res is PosUnlockResult.Ok;
    }

    /// <summary>Lockout/delay wording carries the time (HH:mm) — pure function.</summary>
    public static string UnlockText(PosUnlockResult res, long nowSec) => res switch
    {
        PosUnlockResult.Wrong w when w.LockedUntilSec > nowSec =>
            PosAppStrings.AutonomyWrongPin + " · " + PosAppStrings.AutonomyLockedUntil(Time(w.LockedUntilSec)),
        PosUnlockResult.Wrong w when w.DelayedUntilSec > nowSec =>
            PosAppStrings.AutonomyWrongPin + " · " + PosAppStrings.AutonomyWaitSeconds(w.DelayedUntilSec - nowSec),
        PosUnlockResult.Wrong => PosAppStrings.AutonomyWrongPin,
        PosUnlockResult.Locked l => PosAppStrings.AutonomyLockedUntil(Time(l.UntilSec)),
        PosUnlockResult.Delayed d => PosAppStrings.AutonomyWaitSeconds(Math.Max(1, d.UntilSec - nowSec)),
        PosUnlockResult.Refused f => Refusal(f.Code),
        _ => "",
    };

    /// <summary>
    /// Local-time HH:mm for lockout wording in `UnlockText`. Delay wording uses seconds instead:
    /// with now=1000, `Wrong` with `DelayedUntilSec`=1030 reads wrong PIN · 30 s, while `Delayed`
    /// with `UntilSec`=1000 shows Max(1, 0)=1 s, never zero.
    /// </summary>
    private static string Time(long sec) =>
        DateTimeOffset.FromUnixTimeSeconds(sec).ToLocalTime().ToString("HH:mm",
            System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Short date in the user's current culture, used for bundle expiry lines in `Readiness`.
    /// </summary>
    private static string Date(long sec) =>
        DateTimeOffset.FromUnixTimeSeconds(sec).ToLocalTime().ToString("d",
            System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Does nothing when no station was opened.
    /// </summary>
    public void Lock() => Station?.Lock();

    /// <summary>Trusted-time confirmation after a clock change. Denial: the station stays locked.</summary>
    public void ConfirmTime()
    {
        var station = Station;
        if (station == null) return;
        try
        {
            // Unlike the provisioning actions, this runs synchronously and does not raise
            // `Changed`.
            station.ConfirmTime("admin_check");
            Ui.Value = Ui.Value with { Message = PosAppStrings.AutonomyClockConfirmed, Error = null };
        }
        catch (PosStationException e)
        {
            // A refusal that needs an administrator (`delegation_not_granted`, `locked`) gets the
            // dedicated wording; other codes go through `Refusal`, and exceptions of other types
            // reach the caller.
            Ui.Value = Ui.Value with
            {
                Error = e.Code is "delegation_not_granted" or "locked"
                ? PosAppStrings.AutonomyClockNeedAdmin : Refusal(e.Code),
            };
        }
    }

    /// <summary>Operational readiness — local store, no network.</summary>
    public IReadOnlyList<AutonomyLine> Readiness()
    {
        // Built from local state only. Without a station the report is the single Bad
        // "unavailable" line.
        var lines = new List<AutonomyLine>();
        var station = Station;
        if (station == null) { lines.Add(new AutonomyLine(PosAppStrings.AutonomyErrUnavailable, AutonomyTone.Bad)); return lines; }
        var r = station.Readiness();
        // The station returns ids; the cashier sees the human name from the operators —
        // a missing/empty name falls back to the id, never to nothing.
        var names = station.Operators().ToDictionary(x => x.Person.Id,
            x => x.Name.Length > 0 ? x.Name : x.Person.Id, StringComparer.Ordinal);
        // Ids with no operator entry are shown as the raw id.
        string Who(IReadOnlyList<string> ids) => string.Join(", ", ids.Select(i => names.GetValueOrDefault(i, i)));
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Revocation is reported in addition to the key line, not instead of it.
        if (r.DeviceRevoked) lines.Add(new AutonomyLine(PosAppStrings.AutonomyDeviceRevoked, AutonomyTone.Bad));
        // The key line is lost (Bad); present on "tpm" (Ok); present at any other level, labelled
        // as Windows software (Info); or missing (Warn).
        if (r.KeyLost) lines.Add(new AutonomyLine(PosAppStrings.AutonomyKeyLost, AutonomyTone.Bad));
        else if (r.KeyPresent) lines.Add(new AutonomyLine(
            PosAppStrings.AutonomyKeyLevel(r.KeyLevel == "tpm" ? PosAppStrings.WinAutonomyLevelTpm : PosAppStrings.WinAutonomyLevelSoftwareWindows),
            r.KeyLevel == "tpm" ? AutonomyTone.Ok : AutonomyTone.Info));
        else lines.Add(new AutonomyLine(PosAppStrings.AutonomyKeyMissing, AutonomyTone.Warn));
        lines.Add(r.Provisioned
            ? new AutonomyLine(PosAppStrings.AutonomyProvisionedYes, AutonomyTone.Ok)
            : new AutonomyLine(PosAppStrings.AutonomyProvisionedNo, AutonomyTone.Warn));
        // A version ≤ 0 means no bundle. A positive expiry at or before now is Bad, e.g. version 3
        // with `BundleExp` one second in the past. Everything else is shown as valid until the
        // expiry date.
        if (r.BundleVersion <= 0) lines.Add(new AutonomyLine(PosAppStrings.AutonomyBundleNone, AutonomyTone.Warn));
        else if (r.BundleExp > 0 && r.BundleExp <= now)
            lines.Add(new AutonomyLine(PosAppStrings.AutonomyBundleExpired(Date(r.BundleExp)), AutonomyTone.Bad));
        else lines.Add(new AutonomyLine(PosAppStrings.AutonomyBundleUntil(r.BundleVersion, Date(r.BundleExp)), AutonomyTone.Ok));
        if (r.AutonomyDays > 0) lines.Add(new AutonomyLine(PosAppStrings.AutonomyAutonomyDays(r.AutonomyDays), AutonomyTone.Info));
        // People and PIN readiness only mean something once a bundle has been installed.
        if (r.BundleVersion > 0)
        {
            lines.Add(new AutonomyLine(PosAppStrings.AutonomyPeopleCount(r.People), AutonomyTone.Info));
            lines.Add(r.NeedsPin.Count == 0
                ? new AutonomyLine(PosAppStrings.AutonomyAllPinsReady, AutonomyTone.Ok)
                : new AutonomyLine(PosAppStrings.AutonomyNeedsPin(Who(r.NeedsPin)), AutonomyTone.Warn));
        }
        if (r.CanDelegate.Count > 0)
            lines.Add(new AutonomyLine(PosAppStrings.AutonomyCanDelegate(Who(r.CanDelegate)), AutonomyTone.Ok));
        if (r.DelegationKeyMissing.Count > 0)
            lines.Add(new AutonomyLine(PosAppStrings.AutonomyDelegationMissing(Who(r.DelegationKeyMissing)), AutonomyTone.Warn));
        // A non-empty status string means the station distrusts the clock; it is shown verbatim
        // inside the warning.
        var warn = station.ClockStatus();
        if (warn.Length > 0) lines.Add(new AutonomyLine(PosAppStrings.AutonomyClockDistrust(warn), AutonomyTone.Bad));
        return lines;
    }

    /// <summary>
    /// Only the owned `HttpClient` is released here.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _http.Dispose();
        return ValueTask.CompletedTask;
    }
}
