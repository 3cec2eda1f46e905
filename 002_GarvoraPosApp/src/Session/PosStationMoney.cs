/*
 * Keeps the cashier's view of cash requests made by phones at the same station, loads them from
 * the station API, and turns them into texts for the desk. StationMoneyDesk holds the current
 * StationMoneyView and replaces it whole on every change, raising Changed with the new value. Each
 * replacement re-reads from the companion who is signed in. Approve, reject and reconcile share
 * one path: it adds the signed-in actor, posts the action, maps HTTP failures to error codes and
 * then reloads the list. StationMoneyTexts builds table keys from kinds, states and codes to
 * produce the localized strings.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Garvora.Pos.App.Session;

/// <summary>Денежная просьба с телефона (выдать или сдать наличные) и где она сейчас.</summary>
public sealed record StationIntentView(string IntentId, string Kind, decimal Amount, string? Currency, string? By, string State,
    DateTimeOffset? At, string? Reconcile, string? CashierReason)
{
    /// <summary>Исход неизвестен и решать его кассиру (а не журналу станции).</summary>
    public bool AwaitsCashierReconcile => State == "unknown" && Reconcile == "cashier";
}

/// <summary>Денежный стол станции: кто вошёл с кассы, просьбы по группам, права, ошибка.</summary>
public sealed record StationMoneyView
{
    /// <summary>
    /// Paired and SignedIn are not read from the server. Who recomputes them from the companion on
    /// every Set, so they follow pairing and sign-in changes at the next update.
    /// </summary>
    public bool Paired { get; init; }
    public bool SignedIn { get; init; }
    public string? ActorId { get; init; }
    public bool CanApprove { get; init; }
    /// <summary>
    /// Starts true and stays true unless the server replies with list set explicitly to false. A
    /// missing field counts as supported.
    /// </summary>
    public bool ListSupported { get; init; } = true;
    public IReadOnlyList<StationIntentView> Intents { get; init; } = [];
    /// <summary>
    /// Holds an error code, not text; StationMoneyTexts.Code turns it into a message. A refresh
    /// does not clear it. Only a successful lookup or the start of an action resets it to null.
    /// </summary>
    public string? Error { get; init; }
    public bool Busy { get; init; }

    /// <summary>
    /// The four groups split Intents by State. An intent whose state matches none of the listed
    /// values appears in no group.
    /// </summary>
    public IReadOnlyList<StationIntentView> Awaiting => Intents.Where(i => i.State == "awaiting_approval").ToList();
    public IReadOnlyList<StationIntentView> Unknown => Intents.Where(i => i.State == "unknown").ToList();
    public IReadOnlyList<StationIntentView> Active => Intents.Where(i => i.State is "approved" or "dispatched").ToList();
    /// <summary>
    /// Newest first. Intents whose time could not be parsed have a null At and sort after all dated
    /// ones.
    /// </summary>
    public IReadOnlyList<StationIntentView> Recent => Intents.Where(i => i.State is "done" or "not_issued" or "rejected" or "cancelled")
        .OrderByDescending(i => i.At).ToList();
}

/// <summary>
/// Денежный стол старшего: просьбы телефонов о наличных той же станции; одобрить (это лишь отправляет выдачу —
/// деньги уходят из ящика по подтверждению кассира), отклонить, решить исход неизвестной выдачи с объяснением.
/// Действует от имени сотрудника, вошедшего на станцию с этой кассы.
/// </summary>
public sealed class StationMoneyDesk(PosStationApi api, StationCompanion? companion)
{
    /// <summary>
    /// Never mutated in place. Every change builds a new record with `with` and passes through Set.
    /// </summary>
    public StationMoneyView View { get; private set; } = new();

    public event Action<StationMoneyView>? Changed;

    private void Set(StationMoneyView view)
    {
        View = view;
        // Handlers receive the same instance View now holds, so reading View inside a handler
        // already sees the new state.
        Changed?.Invoke(view);
    }

    /// <summary>
    /// Overlays the identity fields on a view. Callers wrap the current View in it before applying
    /// their own changes.
    /// </summary>
    private StationMoneyView Who(StationMoneyView v) => v with
    {
        Paired = companion?.Identity is not null,
        SignedIn = companion?.ActorId is not null,
        ActorId = companion?.ActorId,
    };

    public void ShowError(string? code) => Set(Who(View) with { Error = code });

    public async Task RefreshAsync()
    {
        try
        {
            // When someone is signed in, the list is requested for that actor: actor "a b" gives
            // money?actor=a%20b. Otherwise the request is plain money. A reply that is not a JSON
            // object leaves o null, which gives an empty list, CanApprove false and ListSupported
            // true.
            var o = await api.GetAsync("money" + (companion?.ActorId is { } a ? "?actor=" + Uri.EscapeDataString(a) : "")) as JsonObject;
            Set(Who(View) with
            {
                ListSupported = (bool?)o?["list"] != false,
                CanApprove = (bool?)o?["canApprove"] == true,
                Intents = (o?["intents"] as JsonArray ?? []).OfType<JsonObject>().Select(Parse).ToList(),
            });
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // Only these two exception types are caught. The previous intents stay on screen and
            // only the error changes.
            Set(Who(View) with { Error = "network" });
        }
    }

    /// <summary>Найти просьбу по номеру (даже если её нет в списке).</summary>
    public async Task LookupAsync(string intentId)
    {
        intentId = intentId.Trim();
        // A blank or whitespace-only id does nothing, not even clearing a previous error.
        if (intentId.Length == 0) return;
        try
        {
            var found = Parse((await api.GetAsync("money/" + Uri.EscapeDataString(intentId)) as JsonObject)!);
            // The found intent goes first and any older copy with the same id is dropped. A lookup
            // therefore both adds an intent missing from the list and updates one already in it.
            Set(Who(View) with { Error = null, Intents = [found, .. View.Intents.Where(i => i.IntentId != found.IntentId)] });
        }
        catch (HttpRequestException e) when (e.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            // The 404 filter sits before the general network case because the first matching catch
            // wins.
            Set(Who(View) with { Error = "money_not_found" });
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Set(Who(View) with { Error = "network" });
        }
    }

    public Task ApproveAsync(string intentId) => ActAsync(intentId, "approve", new JsonObject());

    public Task RejectAsync(string intentId) => ActAsync(intentId, "reject", new JsonObject());

    /// <summary>
    /// Evidence is trimmed. A null evidence stays null and is sent as JSON null.
    /// </summary>
    public Task ReconcileAsync(string intentId, string outcome, string? evidence) =>
        ActAsync(intentId, "reconcile", new JsonObject { ["outcome"] = outcome, ["evidence"] = evidence?.Trim() });

    private async Task ActAsync(string intentId, string action, JsonObject body)
    {
        // Without a signed-in actor nothing is posted; the desk only shows money_sign_in.
        if (companion?.ActorId is not { } actor) { Set(Who(View) with { Error = "money_sign_in" }); return; }
        body["actor"] = actor;
        // Busy is set and the old error cleared before the request, so the UI can block repeat
        // taps while it runs.
        Set(Who(View) with { Busy = true, Error = null });
        try
        {
            await api.PostAsync($"money/{Uri.EscapeDataString(intentId)}/{action}", body);
            Set(View with { Busy = false });
        }
        catch (HttpRequestException e) when (e.StatusCode is { } status)
        {
            // Known statuses map to desk codes. Any other status becomes http_ plus its number, so
            // 500 gives http_500, which Code shows through the generic text.
            Set(View with { Busy = false, Error = status switch
            {
                System.Net.HttpStatusCode.Forbidden => "money_no_right",
                System.Net.HttpStatusCode.Conflict => "money_state_changed",
                System.Net.HttpStatusCode.BadRequest => "money_evidence_too_long",
                _ => "http_" + (int)status,
            } });
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // Failures without a status code, and cancellations, count as network errors.
            Set(View with { Busy = false, Error = "network" });
        }
        // Reloads after both success and failure so that states changed on the server appear. The
        // error set above survives because RefreshAsync does not clear it.
        await RefreshAsync();
    }

    /// <summary>
    /// Missing fields get defaults: an empty id, kind issue, state awaiting_approval. The amount is
    /// parsed with invariant culture and number style, so 1,234.50 becomes 1234.50 and an
    /// unreadable amount becomes 0. An unreadable time becomes null.
    /// </summary>
    private static StationIntentView Parse(JsonObject o) => new(
        (string?)o["intentId"] ?? "", (string?)o["kind"] ?? "issue",
        decimal.TryParse(o["amount"]?.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) ? amount : 0,
        (string?)o["currency"], (string?)o["by"], (string?)o["state"] ?? "awaiting_approval",
        DateTimeOffset.TryParse((string?)o["at"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) ? at : null,
        (string?)o["reconcile"], (string?)o["cashierReason"]);
}

/// <summary>Тексты денежного стола на языке кассы.</summary>
public sealed class StationMoneyTexts(Func<string, string> get)
{
    /// <summary>
    /// Every property reads the table when accessed, so each text is looked up anew in the given
    /// locale.
    /// </summary>
    public static StationMoneyTexts ForLocale(string locale) => new(k => Strings.PosAppStrings.Table.Get(k, locale));

    public string Title => get("MoneyDeskTitle");
    public string Note => get("MoneyDeskNote");
    public string SignIn => get("MoneyDeskSignIn");
    public string SignOut => get("MoneyDeskSignOut");
    public string SignInAs => get("MoneyDeskSignInAs");
    public string SignedInAs => get("MoneyDeskSignedInAs");
    public string SignInFirst => get("MoneyDeskSignInFirst");
    public string LookupHint => get("MoneyDeskLookupHint");
    public string Lookup => get("MoneyDeskLookup");
    public string Refresh => get("MoneyDeskRefresh");
    public string ListUnsupported => get("MoneyDeskListUnsupported");
    public string Empty => get("MoneyDeskEmpty");
    public string NoApproveRight => get("MoneyDeskNoApproveRight");
    public string Approve => get("MoneyDeskApprove");
    public string Reject => get("MoneyDeskReject");
    public string RejectQuestion => get("MoneyDeskRejectQuestion");
    public string AwaitingTitle => get("MoneyDeskAwaiting");
    public string UnknownTitle => get("MoneyDeskUnknown");
    public string UnknownNote => get("MoneyDeskUnknownNote");
    public string ActiveTitle => get("MoneyDeskActive");
    public string RecentTitle => get("MoneyDeskRecent");
    public string ReconcileJournal => get("MoneyDeskReconcileJournal");
    public string ReconcileCashierNote => get("MoneyDeskReconcileCashier");
    public string ReconcileEvidence => get("MoneyDeskReconcileEvidence");
    public string ReconcileTitle => get("MoneyDeskReconcileTitle");
    public string ReconcileAsk => get("MoneyDeskReconcileAsk");

    /// <summary>Ошибка стола для людей; неизвестный код — общим текстом с кодом.</summary>
    public string Code(string code) => code switch
    {
        "network" or "money_not_found" or "money_sign_in" or "money_no_right" or "money_state_changed" or "money_evidence_too_long"
            or "bad_pin" or "not_paired" => get("MoneyDeskErr_" + code),
        _ => get("MoneyDeskErrGeneric").Replace("{code}", code),
    };

    /// <summary>Строка просьбы: что, сколько, кто, в каком состоянии.</summary>
    public string Line(StationIntentView i, Func<string, string?> name) =>
        get(i.Kind == "collect" ? "MoneyDeskLineCollect" : "MoneyDeskLineIssue")
            .Replace("{amount}", i.Amount.ToString("N2", CultureInfo.CurrentCulture) + (i.Currency is { } c ? " " + c : ""))
            .Replace("{who}", (i.By is { } by ? name(by) : null) ?? "—")
        + " · " + get("MoneyDeskState_" + i.State);

    /// <summary>Почему исход решает кассир; null — причины нет.</summary>
    public string? CashierReason(string? code) => code is { Length: > 0 } ? get("MoneyDeskReason_" + code) : null;

    /// <summary>Кнопка исхода: «выдано» / «не выдано» (для сдачи — «принято» / «не принято»).</summary>
    public string Outcome(StationIntentView i, string outcome) =>
        get((i.Kind == "collect" ? "MoneyDeskOutcomeCollect_" : "MoneyDeskOutcomeIssue_") + outcome);
}
