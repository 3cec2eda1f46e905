/*
 * Calls the cloud's per-till station endpoints and mirrors their answers into an immutable
 * StationHubView that is swapped on each change. PosStationHub polls "hub" on a timer: the first
 * poll comes after 1 s, then every 15 s, or immediately and every 2 s while Watch(true) is on, and
 * overlapping refreshes are skipped. Apply turns the JSON into the view and tells StationCompanion
 * which device id is the till itself. Actions (new QR, confirm, decline, revoke, pairing the till
 * itself) post, apply the returned hub, and leave a notice or error code. PosStationTexts turns
 * those codes and view values into localized text.
 */
using System.Text.Json.Nodes;
using Garvora.Core.Staff;
using Garvora.Core.Support;

namespace Garvora.Pos.App.Session;

/// <summary>Вызовы станции этой кассы в облаке ({ApiBase}/station/{касса}/…).</summary>
public sealed class PosStationApi(StaffApi api, string device)
{
    public string Device => device;

    /// <summary>
    /// The device id is escaped so it stays one path segment: "till/1" becomes
    /// "station/till%2F1/…".
    /// </summary>
    private string Path(string path) => "station/" + Uri.EscapeDataString(device) + "/" + path;

    public Task<JsonNode?> GetAsync(string path, CancellationToken ct = default) => api.GetAsync(Path(path), ct);

    public Task<JsonNode?> PostAsync(string path, JsonObject body, CancellationToken ct = default) => api.PostAsync(Path(path), body, ct);
}

/// <summary>Станция телефонов: нет моста, неизвестно (ещё не спросили), выключена для точки, работает.</summary>
public enum StationMode
{
    /// <summary>
    /// The view's starting value; Apply never sets it, so it means no answer has arrived yet.
    /// </summary>
    Unknown,
    NoBridge,
    Off,
    On,
}

/// <summary>QR привязки: для какого приложения, что в нём.</summary>
public sealed record StationQr(string App, string Url);

/// <summary>Телефон отсканировал QR и ждёт подтверждения кассира по коду.</summary>
public sealed record StationPending(string PairId, string? Name, string App, string? ConfirmCode);

/// <summary>Привязанное устройство станции.</summary>
public sealed record StationDevice(string DeviceId, string? Name, string App, bool SignedIn, string? ActorId, bool Trusted,
    bool CloudConfirmed, long TrustUntil);

/// <summary>Прошла ли операция телефона (по её номеру): done, not_done, unknown.</summary>
public sealed record StationOutcome(string OpId, string State);

/// <summary>Что станция показывает сейчас.</summary>
public sealed record StationHubView
{
    public StationMode Mode { get; init; }
    public StationQr? Qr { get; init; }
    /// <summary>open, pending_confirmation или null (QR нет).</summary>
    public string? QrState { get; init; }
    /// <summary>
    /// Unix seconds, the same unit as Now.
    /// </summary>
    public long QrExpiresAt { get; init; }
    public long Now { get; init; }
    public IReadOnlyList<StationPending> Pending { get; init; } = [];
    public IReadOnlyList<StationDevice> Devices { get; init; } = [];
    public string? OwnDeviceId { get; init; }
    public IReadOnlyList<StationOutcome> Outcomes { get; init; } = [];
    public string? Error { get; init; }
    public string? Notice { get; init; }
    public bool Busy { get; init; }

    /// <summary>
    /// Seconds between the expiry and Now as stored at the last update, never negative: expiry 1000
    /// and now 940 give 60. It only moves when the view is replaced.
    /// </summary>
    public int QrSecondsLeft => (int)Math.Max(0, QrExpiresAt - Now);

    /// <summary>
    /// Builds a new list on every read.
    /// </summary>
    public IReadOnlyList<StationDevice> Trusted => Devices.Where(d => d.Trusted).ToList();
}

/// <summary>Итог входа сотрудника на станцию с этой кассы.</summary>
public sealed record StationSignIn(bool Ok, string? Code);

/// <summary>Сама касса как устройство станции: привязка и вход сотрудника по PIN (для денежного стола).</summary>
public sealed class StationCompanion(PosStationApi api, Func<StationHubView> view)
{
    /// <summary>Id кассы как устройства станции; null — не привязана.</summary>
    public string? Identity { get; private set; }

    /// <summary>Кто вошёл на станцию с этой кассы.</summary>
    public string? ActorId { get; private set; }

    /// <summary>
    /// Reads the hub's current view on each call, so it follows polling.
    /// </summary>
    public bool CanPair => view().Mode == StationMode.On;

    public event Action? Changed;

    internal void Paired(string? deviceId)
    {
        // The same id raises no event. Losing pairing (null) also forgets who signed in, because
        // the actor belongs to the device.
        if (Identity == deviceId) return;
        Identity = deviceId;
        if (deviceId is null) ActorId = null;
        Changed?.Invoke();
    }

    public async Task<StationSignIn> SignInAsync(string sub, string pin)
    {
        // Sign-in needs the till paired as a station device; otherwise the code is "not_paired".
        if (Identity is not { } device) return new StationSignIn(false, "not_paired");
        try
        {
            var answer = await api.PostAsync("companion/signin", new JsonObject { ["deviceId"] = device, ["sub"] = sub, ["pin"] = pin });
            // The cloud's actor id wins; without one, the requested sub is taken as the actor.
            ActorId = (string?)answer?["actorId"] ?? sub;
            Changed?.Invoke();
            return new StationSignIn(true, null);
        }
        catch (HttpRequestException e) when (e.StatusCode is { } status)
        {
            // A 403 means a wrong PIN; any other status becomes its number, for example
            // "http_500". An HttpRequestException without a status falls to the network case.
            return new StationSignIn(false, (int)status == 403 ? "bad_pin" : "http_" + (int)status);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return new StationSignIn(false, "network");
        }
    }

    public async Task SignOutAsync()
    {
        if (Identity is { } device && ActorId is not null)
        {
            // The cloud call is made only when someone is signed in, and its failure is ignored;
            // the local sign-out below always happens and raises Changed.
            try { await api.PostAsync("companion/signout", new JsonObject { ["deviceId"] = device }); }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
        }
        ActorId = null;
        Changed?.Invoke();
    }
}

/// <summary>
/// Станция телефонов кассы: QR привязки, подтверждение по коду, устройства и отзыв, проверка исхода операции.
/// Опрашивает облако всегда (для полосы над кассой) и чаще, пока открыт лист.
/// </summary>
public sealed class PosStationHub : IDisposable
{
    private static readonly TimeSpan Slow = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan Fast = TimeSpan.FromSeconds(2);

    private readonly PosStationApi _api;
    private readonly Func<bool> _bridgeKnown;
    private readonly ICoreLog _log;
    private readonly Timer _poll;
    private int _refreshing;

    public PosStationHub(PosStationApi api, Func<bool> bridgeKnown, ICoreLog log)
    {
        _api = api;
        _bridgeKnown = bridgeKnown;
        _log = log;
        Companion = new StationCompanion(api, () => View);
        // The returned task is discarded; RefreshAsync catches only network failures and timeouts
        // itself.
        _poll = new Timer(_ => _ = RefreshAsync(), null, TimeSpan.FromSeconds(1), Slow);
    }

    public StationHubView View { get; private set; } = new();

    public StationCompanion Companion { get; }

    public event Action<StationHubView>? Changed;

    private void Set(StationHubView view)
    {
        View = view;
        Changed?.Invoke(view);
    }

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>Лист открыт — опрос чаще.</summary>
    public void Watch(bool on)
    {
        // A zero due time triggers a refresh at once, so the view is fresh as the sheet opens or
        // closes.
        _poll.Change(TimeSpan.Zero, on ? Fast : Slow);
    }

    public async Task RefreshAsync()
    {
        // Only one refresh runs at a time; a tick during a slow request is dropped, not queued.
        if (Interlocked.Exchange(ref _refreshing, 1) == 1) return;
        try
        {
            if (!_bridgeKnown())
            {
                // Without a known bridge, only the mode and clock change; the QR, devices and
                // outcomes from earlier answers stay in the view.
                Set(View with { Mode = StationMode.NoBridge, Now = Now });
                return;
            }
            // A reply that is not a JSON object leaves the view unchanged.
            Apply(await _api.GetAsync("hub") as JsonObject);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            _log.Warn("station", "станция телефонов", e);
            // On a failed poll, the last mode, QR and devices stay on screen with a network error.
            Set(View with { Error = "network", Now = Now });
        }
        finally
        {
            // The flag is released in finally, so a failed refresh does not block later ones.
            _refreshing = 0;
        }
    }

    private void Apply(JsonObject? o)
    {
        if (o is null) return;
        var qr = o["qr"] as JsonObject;
        // The companion learns its device id before the view changes, so handlers of Changed see a
        // consistent CanPair and Identity.
        Companion.Paired((string?)o["self"]);
        // Missing fields default: app "waiter", empty ids and URL, false flags, 0 times. Any mode
        // other than "on" counts as Off, and the outcomes, error, notice and Busy are kept.
        Set(View with
        {
            Mode = (string?)o["mode"] == "on" ? StationMode.On : StationMode.Off,
            Qr = qr is null ? null : new StationQr((string?)qr["app"] ?? "waiter", (string?)qr["url"] ?? ""),
            QrState = (string?)qr?["state"],
            QrExpiresAt = (long?)qr?["expiresAt"] ?? 0,
            Now = Now,
            Pending = (o["pending"] as JsonArray ?? []).OfType<JsonObject>().Select(p => new StationPending(
                (string?)p["pairId"] ?? "", (string?)p["name"], (string?)p["app"] ?? "waiter", (string?)p["confirmCode"])).ToList(),
            Devices = (o["devices"] as JsonArray ?? []).OfType<JsonObject>().Select(d => new StationDevice(
                (string?)d["deviceId"] ?? "", (string?)d["name"], (string?)d["app"] ?? "waiter", (bool?)d["signedIn"] == true,
                (string?)d["actorId"], (bool?)d["trusted"] == true, (bool?)d["cloudConfirmed"] == true, (long?)d["trustUntil"] ?? 0)).ToList(),
            OwnDeviceId = (string?)o["self"],
        });
    }

    /// <summary>Действие над станцией: занято на время вызова, итог — заметка или ошибка, затем свежий вид.</summary>
    private async Task RunAsync(string path, JsonObject body, string notice)
    {
        // Clearing the notice and error first means the result reflects only this action.
        Set(View with { Busy = true, Error = null, Notice = null });
        try
        {
            Apply(await _api.PostAsync(path, body) as JsonObject);
            // The notice is set after Apply; NewQrAsync passes "", which Notice maps to no note.
            Set(View with { Busy = false, Notice = notice });
        }
        catch (HttpRequestException e) when (e.StatusCode is { } status)
        {
            // Conflict means the code did not match, NotFound a missing pairing or device, Gone an
            // expired one; others become "http_" plus the number.
            Set(View with { Busy = false, Error = status switch
            {
                System.Net.HttpStatusCode.Conflict => "code_mismatch",
                System.Net.HttpStatusCode.NotFound => "not_found",
                System.Net.HttpStatusCode.Gone => "expired",
                _ => "http_" + (int)status,
            } });
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Set(View with { Busy = false, Error = "network" });
        }
    }

    public Task NewQrAsync(string app) => RunAsync("qr", new JsonObject { ["app"] = app }, "");

    public Task ConfirmAsync(string pairId, string? code, string? name) =>
        RunAsync($"pending/{Uri.EscapeDataString(pairId)}/confirm", new JsonObject { ["code"] = code, ["name"] = name }, "paired");

    public Task DeclineAsync(string pairId) =>
        RunAsync($"pending/{Uri.EscapeDataString(pairId)}/decline", new JsonObject(), "declined");

    public Task RevokeAsync(string deviceId, string by) =>
        RunAsync($"devices/{Uri.EscapeDataString(deviceId)}/revoke", new JsonObject { ["by"] = by }, "revoked");

    /// <summary>Сама касса — устройство станции (для денежного стола).</summary>
    public Task PairSelfAsync(string name) => RunAsync("self", new JsonObject { ["name"] = name }, "paired");

    /// <summary>Прошла ли операция телефона: номер операции → итог в списке исходов.</summary>
    public async Task CheckOutcomeAsync(string opId, CancellationToken ct)
    {
        // A blank id after trimming is ignored without a call.
        opId = opId.Trim();
        if (opId.Length == 0) return;
        try
        {
            var o = await _api.PostAsync("outcome", new JsonObject { ["opId"] = opId }, ct);
            var outcome = new StationOutcome(opId, (string?)o?["state"] ?? "unknown");
            // The newest answer goes first and replaces any earlier line for the same operation; a
            // missing state reads as "unknown".
            Set(View with { Outcomes = [outcome, .. View.Outcomes.Where(x => x.OpId != opId)], Error = null });
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Set(View with { Error = "network" });
        }
    }

    public void Dispose() => _poll.Dispose();
}

/// <summary>Тексты станции телефонов на языке кассы.</summary>
public sealed class PosStationTexts(Func<string, string> get)
{
    /// <summary>
    /// Each text is looked up in the string table for the given locale at each read.
    /// </summary>
    public static PosStationTexts ForLocale(string locale) => new(k => Strings.PosAppStrings.Table.Get(k, locale));

    public string Title => get("StationTitle");
    public string Close => get("StationClose");
    public string OutcomeTitle => get("StationOutcomeTitle");
    public string OutcomeHint => get("StationOutcomeHint");
    public string OutcomeCheck => get("StationOutcomeCheck");
    public string QrScanned => get("StationQrScanned");
    public string QrPreparing => get("StationQrPreparing");
    public string ModeNoBridge => get("StationModeNoBridge");
    public string ModeOff => get("StationModeOff");
    public string ServiceNote => get("StationServiceNote");
    public string QrFor => get("StationQrFor");
    public string AppWaiter => get("StationAppWaiter");
    public string AppPos => get("StationAppPos");
    public string ScanHint => get("StationScanHint");
    public string NewQr => get("StationNewQr");
    public string UnnamedPhone => get("StationUnnamedPhone");
    public string Decline => get("StationDecline");
    public string Confirm => get("StationConfirm");
    public string PendingTitle => get("StationPendingTitle");
    public string CodeHint => get("StationCodeHint");
    public string NoDevices => get("StationNoDevices");
    public string ThisPos => get("StationThisPos");
    public string NobodySignedIn => get("StationNobodySignedIn");
    public string NotTrusted => get("StationNotTrusted");
    public string Revoke => get("StationRevoke");
    public string DevicesTitle => get("StationDevicesTitle");
    public string PairedSelf => get("StationPairedSelf");
    public string PairSelf => get("StationPairSelf");
    public string Check => get("StationCheck");
    public string BarPending => get("StationBarPending");
    public string Open => get("StationOpen");

    /// <summary>
    /// Minutes and zero-padded seconds: 125 becomes "2:05".
    /// </summary>
    public string ExpiresIn(int seconds) => get("StationExpiresIn").Replace("{time}", $"{seconds / 60}:{seconds % 60:00}");
    public string CodeOf(string code) => get("StationCodeOf").Replace("{code}", code);
    public string SignedInAs(string? actor) => get("StationSignedInAs").Replace("{name}", actor ?? "");
    public string Until(string time) => get("StationUntil").Replace("{time}", time);
    public string RevokeQuestion(string name) => get("StationRevokeQuestion").Replace("{name}", name);
    /// <summary>
    /// Invariant digits keep the count free of locale separators.
    /// </summary>
    public string Connected(int count) => get("StationConnected").Replace("{count}", count.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Any state other than done and not_done, including "unknown", gets the unknown line.
    /// </summary>
    public string OutcomeLine(StationOutcome o) => o.State switch
    {
        "done" => get("StationOutcomeDone"),
        "not_done" => get("StationOutcomeNotDone"),
        _ => get("StationOutcomeUnknown"),
    };

    /// <summary>Ошибка станции для людей.</summary>
    public string Reason(string code) => code switch
    {
        "network" => get("StationErrNetwork"),
        "code_mismatch" => get("StationErrCode"),
        "expired" => get("StationErrExpired"),
        "not_found" => get("StationErrNotFound"),
        "no_operator" => get("StationErrNoOperator"),
        _ => get("StationErrGeneric").Replace("{code}", code),
    };

    /// <summary>Заметка об успехе; пустая — без заметки.</summary>
    public string? Notice(string? code) => code switch
    {
        "paired" => get("StationNoticePaired"),
        "declined" => get("StationNoticeDeclined"),
        "revoked" => get("StationNoticeRevoked"),
        _ => null,
    };
}
