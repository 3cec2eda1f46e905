/*
 * Models handing the register over to a phone as a PhoneHandoffView record that is replaced
 * through Set, which stamps the current Unix time and raises Changed. OpenAsync optionally
 * refreshes the station hub, issues a QR through NewQrAsync and starts WatchAsync. Every two
 * seconds in the Showing phase, the watcher either marks the QR expired or picks up the phone's
 * pending pairing and fetches the cloud plan. ConfirmAsync then confirms the pairing and requests
 * a login, and DeclineAsync rejects it. DisposeAsync cancels the shared lifetime token, which
 * stops the watcher and any requests in flight.
 */
using System.Text.Json.Nodes;

namespace Garvora.Pos.App.Session;

/// <summary>Шаг передачи кассы на телефон.</summary>
public enum HandoffPhase
{
    /// <summary>Станции нет (нет моста) или она выключена.</summary>
    Unavailable,
    /// <summary>
    /// Issuing, Showing, Checking, Ready and Working follow one another from issuing a QR to
    /// confirming; Done, Declined, Error and Expired are end states that only NewQrAsync leaves, by
    /// building a fresh view.
    /// </summary>
    Issuing,
    Showing,
    Checking,
    Ready,
    Working,
    Done,
    Declined,
    Error,
    Expired,
}

/// <summary>Что облако предлагает сделать с телефоном: спросить кассира, как войти, вход вернуть, перезагрузить вход, только привязать.</summary>
public enum HandoffAction
{
    AskCashier,
    Apply,
    Reload,
    PairOnly,
}

/// <summary>Как войти на телефоне: устройством кассы, самим кассиром, никак (только привязка).</summary>
public enum HandoffChoice
{
    Device,
    Self,
    None,
}

/// <summary>Вход кодом устройства, который телефон запросил: код для людей.</summary>
public sealed record HandoffLogin(string UserCode);

/// <summary>Телефон отсканировал QR: привязка, его имя, код для сверки, запрошенный вход.</summary>
public sealed record HandoffPair(string PairId, string? Name, string? ConfirmCode, HandoffLogin? DeviceLogin);

public sealed record HandoffDecision(HandoffAction Action, string? Reason);

/// <summary>Какие входы можно предложить кассиру.</summary>
public sealed record HandoffCard(bool DeviceAllowed, bool SelfOk);

public sealed record HandoffPlan(HandoffDecision Decision, HandoffCard? Card);

/// <summary>
/// SignedIn is true only when the login reply carried signedIn set to true.
/// </summary>
public sealed record HandoffDone(bool SignedIn);

/// <summary>Что показывает лист передачи кассы на телефон.</summary>
public sealed record PhoneHandoffView
{
    public HandoffPhase Phase { get; init; } = HandoffPhase.Issuing;
    public StationMode Mode { get; init; }
    public string App { get; init; } = "pos";
    public string? QrText { get; init; }
    /// <summary>
    /// Unix seconds from the station's reply; 0 when the reply had none, and WatchAsync treats 0 as
    /// no expiry.
    /// </summary>
    public long QrExpiresAt { get; init; }
    /// <summary>
    /// Set overwrites this with the current Unix time on every update, so SecondsLeft is as of the
    /// last update.
    /// </summary>
    public long Now { get; init; }
    public HandoffPair? Pair { get; init; }
    public HandoffPlan? Plan { get; init; }
    public HandoffDone? Done { get; init; }
    public string? AdminCode { get; init; }
    public string? Error { get; init; }
    public bool Busy { get; init; }

    public bool QrHttps => QrText?.StartsWith("https://", StringComparison.OrdinalIgnoreCase) == true;
    /// <summary>
    /// Clamped at zero: with an expiry of 1000 and Now at 970 this gives 30, and with Now at 1010
    /// it gives 0.
    /// </summary>
    public int SecondsLeft => (int)Math.Max(0, QrExpiresAt - Now);
}

/// <summary>
/// Передача кассы на телефон: QR станции, телефон сканирует и показывает код, облако говорит, какой вход можно
/// вернуть на телефон, кассир сверяет код и выбирает; итог — привязанный телефон (и вход на нём).
/// </summary>
public sealed class PhoneHandoffModel : IAsyncDisposable
{
    private readonly PosStationApi _api;
    private readonly PosStationHub _hub;
    private readonly Func<string?> _operator;
    /// <summary>
    /// Every request and the watcher use this token, and DisposeAsync cancels it.
    /// </summary>
    private readonly CancellationTokenSource _life = new();

    public PhoneHandoffModel(PosStationApi api, PosStationHub hub, Func<string?> @operator)
    {
        _api = api;
        _hub = hub;
        _operator = @operator;
    }

    public PhoneHandoffView View { get; private set; } = new();

    public event Action<PhoneHandoffView>? Changed;

    private void Set(PhoneHandoffView view)
    {
        // Stamping Now here keeps the countdown moving even when the rest of the view is
        // unchanged.
        View = view with { Now = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
        Changed?.Invoke(View);
    }

    /// <summary>Открыть лист: (по желанию) освежить станцию, выпустить QR и ждать телефон.</summary>
    public async Task OpenAsync(string app, bool refreshLobby)
    {
        if (refreshLobby) await _hub.RefreshAsync();
        await NewQrAsync(app);
        // Started without awaiting; each OpenAsync call starts another watcher on the same
        // lifetime token.
        _ = WatchAsync(_life.Token);
    }

    public async Task NewQrAsync(string? app = null)
    {
        app ??= View.App;
        // A station that is not On yields Unavailable without calling the station API.
        if (_hub.View.Mode != StationMode.On)
        {
            Set(new PhoneHandoffView { Phase = HandoffPhase.Unavailable, Mode = _hub.View.Mode, App = app });
            return;
        }
        // A fresh view clears any earlier pair, plan, result or error before the request.
        Set(new PhoneHandoffView { Phase = HandoffPhase.Issuing, Mode = StationMode.On, App = app, Busy = true });
        try
        {
            var hub = await _api.PostAsync("qr", new JsonObject { ["app"] = app }, _life.Token) as JsonObject;
            var qr = hub?["qr"] as JsonObject;
            // A reply without a qr object is reported as not_found; a qr without expiresAt leaves
            // QrExpiresAt at 0.
            Set(View with
            {
                Phase = qr is null ? HandoffPhase.Error : HandoffPhase.Showing, Busy = false,
                QrText = (string?)qr?["url"], QrExpiresAt = (long?)qr?["expiresAt"] ?? 0,
                Error = qr is null ? "not_found" : null,
            });
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Set(View with { Phase = HandoffPhase.Error, Busy = false, Error = "network" });
        }
    }

    /// <summary>Пока QR на экране: телефон отсканировал — привязка и план облака; QR истёк — итог «истёк».</summary>
    private async Task WatchAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
                // Only the Showing phase is watched; in every other phase the loop just keeps
                // waiting until cancelled.
                if (View.Phase != HandoffPhase.Showing) continue;
                // A QrExpiresAt of 0 means no expiry was given, so such a QR is never marked
                // expired.
                if (View.SecondsLeft <= 0 && View.QrExpiresAt > 0) { Set(View with { Phase = HandoffPhase.Expired }); continue; }
                var hub = await _api.GetAsync("hub", ct) as JsonObject;
                // For any other state the same view is set again, so Now, and with it the
                // countdown, updates every two seconds.
                if ((string?)hub?["qr"]?["state"] != "pending_confirmation") { Set(View); continue; }
                // Takes the last pending entry for the app shown; when there is none, the tick
                // ends with no change.
                var p = (hub!["pending"] as JsonArray ?? []).OfType<JsonObject>().LastOrDefault(x => (string?)x["app"] == View.App);
                if (p is null) continue;
                // A missing pairId becomes an empty string; a userCode means the phone asked for a
                // device-code login.
                var pair = new HandoffPair((string?)p["pairId"] ?? "", (string?)p["name"], (string?)p["confirmCode"],
                    (string?)p["userCode"] is { } code ? new HandoffLogin(code) : null);
                Set(View with { Phase = HandoffPhase.Checking, Pair = pair });
                // The operator is read at call time, so the plan is requested for whoever is
                // signed in now.
                var plan = await _api.PostAsync("handoff/plan", new JsonObject { ["pairId"] = pair.PairId, ["operator"] = _operator() }, ct) as JsonObject;
                Set(View with { Phase = HandoffPhase.Ready, Plan = Plan(plan) });
            }
            catch (TaskCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of the lifetime token ends the watcher; any other cancellation
                // falls to the next catch.
                return;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                // A network failure while Checking ends in Error; in Showing the phase is kept and
                // only Error is set, so polling continues.
                Set(View with { Phase = View.Phase == HandoffPhase.Checking ? HandoffPhase.Error : View.Phase, Error = "network" });
            }
        }
    }

    private static HandoffPlan? Plan(JsonObject? o)
    {
        // Returns null when the reply or its decision object is missing.
        if (o?["decision"] is not JsonObject d) return null;
        // Unknown or missing action strings map to PairOnly.
        var action = (string?)d["action"] switch
        {
            "ask_cashier" => HandoffAction.AskCashier,
            "apply" => HandoffAction.Apply,
            "reload" => HandoffAction.Reload,
            _ => HandoffAction.PairOnly,
        };
        // Each card flag counts only when it is explicitly true; a missing card leaves Card null.
        var card = o["card"] as JsonObject;
        return new HandoffPlan(new HandoffDecision(action, (string?)d["reason"]),
            card is null ? null : new HandoffCard((bool?)card["deviceAllowed"] == true, (bool?)card["selfOk"] == true));
    }

    /// <summary>Кассир сверил код: привязать телефон и, по выбору или по плану, вернуть вход на нём.</summary>
    public async Task ConfirmAsync(HandoffChoice? choice = null)
    {
        // Runs only from Ready, with no request in flight and a known pair, so a second tap while
        // Working does nothing.
        if (View is not { Phase: HandoffPhase.Ready, Busy: false, Pair: { } pair }) return;
        Set(View with { Phase = HandoffPhase.Working, Busy = true });
        try
        {
            await _api.PostAsync($"pending/{Uri.EscapeDataString(pair.PairId)}/confirm",
                new JsonObject { ["code"] = pair.ConfirmCode, ["name"] = pair.Name }, _life.Token);
            // Without an explicit choice, an Apply or Reload plan logs in as Self and any other
            // plan, or no plan at all, as None; the choice is sent in lower case, so Device
            // becomes device.
            var login = choice ?? (View.Plan?.Decision.Action is HandoffAction.Apply or HandoffAction.Reload ? HandoffChoice.Self : HandoffChoice.None);
            var done = await _api.PostAsync("handoff/login", new JsonObject
            {
                ["pairId"] = pair.PairId, ["choice"] = login.ToString().ToLowerInvariant(), ["operator"] = _operator(),
            }, _life.Token) as JsonObject;
            await _hub.RefreshAsync();
            Set(View with
            {
                Phase = HandoffPhase.Done, Busy = false, Done = new HandoffDone((bool?)done?["signedIn"] == true),
                AdminCode = (string?)done?["adminCode"],
            });
        }
        catch (HttpRequestException e) when (e.StatusCode is { } status)
        {
            // A 409 from either call is shown as code_mismatch; other statuses become http_ plus
            // the number, so 500 gives http_500. Failures without a status fall to the next catch.
            Set(View with { Phase = HandoffPhase.Error, Busy = false, Error = status == System.Net.HttpStatusCode.Conflict ? "code_mismatch" : "http_" + (int)status });
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Set(View with { Phase = HandoffPhase.Error, Busy = false, Error = "network" });
        }
    }

    public async Task DeclineAsync()
    {
        // Declining is allowed while the plan is still being fetched as well as once it is Ready.
        if (View.Pair is not { } pair || View.Phase is not (HandoffPhase.Ready or HandoffPhase.Checking)) return;
        try
        {
            await _api.PostAsync($"pending/{Uri.EscapeDataString(pair.PairId)}/decline", new JsonObject(), _life.Token);
            Set(View with { Phase = HandoffPhase.Declined, Busy = false });
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Set(View with { Phase = HandoffPhase.Error, Busy = false, Error = "network" });
        }
    }

    public ValueTask DisposeAsync()
    {
        // Cancelling first stops the watcher and pending requests before the source is disposed.
        _life.Cancel();
        _life.Dispose();
        return ValueTask.CompletedTask;
    }
}

/// <summary>Передача кассы на телефон в сессии: модель, строка станции, адрес кода для администратора.</summary>
public static class PhoneHandoffSession
{
    /// <summary>
    /// The operator delegate reads the session on each call, so requests carry the current
    /// operator's Sub, or null when no operator is signed in.
    /// </summary>
    public static PhoneHandoffModel Model(PosSession session) =>
        new(session.StationApi, session.Companions, () => session.Operator.Value.Operator?.Sub);

    /// <summary>Какая касса и точка отдают себя на телефон.</summary>
    public static string StationLine(PosSession session, PhoneHandoffView v)
    {
        var place = session.CurrentLocation?.DisplayName;
        var register = session.RegisterName ?? session.DeviceId;
        // Uses the device id when the register has no name, and appends the location after " · "
        // only when its name is non-empty.
        return place is { Length: > 0 } ? register + " · " + place : register;
    }

    /// <summary>Страница кабинета, где администратор вводит код передачи.</summary>
    public static string AdminUrl(PosSession session, string code) =>
        session.Auth.Sessions.Brand.AdminWebBase.TrimEnd('/') + "/handoff?code=" + Uri.EscapeDataString(code);
}

/// <summary>Тексты передачи кассы на телефон на языке кассы.</summary>
public sealed class PhoneHandoffTexts(Func<string, string> get)
{
    /// <summary>
    /// Each property looks its key up in the string table for this locale on every read.
    /// </summary>
    public static PhoneHandoffTexts ForLocale(string locale) => new(k => Strings.PosAppStrings.Table.Get(k, locale));

    public string HandoffTitle => get("HandoffTitle");
    public string HandoffIntro => get("HandoffIntro");
    public string HandoffApp => get("HandoffApp");
    public string AppPos => get("HandoffAppPos");
    public string AppWaiter => get("HandoffAppWaiter");
    public string NewQr => get("HandoffNewQr");
    public string NoBridge => get("HandoffNoBridge");
    public string StationOff => get("HandoffStationOff");
    public string WaitingPhone => get("HandoffWaitingPhone");
    public string QrAppOnly => get("HandoffQrAppOnly");
    public string QrExpired => get("HandoffQrExpired");
    public string DoneWithLogin => get("HandoffDoneWithLogin");
    public string DonePaired => get("HandoffDonePaired");
    public string Declined => get("HandoffDeclined");
    public string CompareCode => get("HandoffCompareCode");
    public string Checking => get("HandoffChecking");
    public string AskAs => get("HandoffAskAs");
    public string AsDevice => get("HandoffAsDevice");
    public string AsSelf => get("HandoffAsSelf");
    public string AsNone => get("HandoffAsNone");
    public string ConfirmPhone => get("HandoffConfirmPhone");
    public string ConfirmPhoneAndLogin => get("HandoffConfirmPhoneAndLogin");
    public string Decline => get("HandoffDecline");
    public string AdminCodeAlt => get("HandoffAdminCodeAlt");

    /// <summary>
    /// Puts minutes and zero-padded seconds in place of {time}: 125 gives 2:05 and 59 gives 0:59.
    /// </summary>
    public string ExpiresIn(int seconds) => get("HandoffExpiresIn").Replace("{time}", $"{seconds / 60}:{seconds % 60:00}");
    /// <summary>
    /// Each of these replaces one placeholder in the localized text with the given value.
    /// </summary>
    public string Asks(string name) => get("HandoffAsks").Replace("{name}", name);
    public string LoginLine(string code) => get("HandoffLoginLine").Replace("{code}", code);
    public string AdminLine(string code) => get("HandoffAdminLine").Replace("{code}", code);
}
