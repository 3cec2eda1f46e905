using System.Text;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Garvora.Core.Models;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.UI.Controls;
using Garvora.Pos.Money;

namespace Garvora.Pos.App.Companions;

/// <summary>
/// The lead's money desk, as a pane **above** the cash tile (build-std-03
/// §5). It shows the same-branch `companion money` intents two ways
/// (personas.md §3e): the pending list with an **act-as-me** pad and
/// approve/reject buttons for a signed-in cashier, or a note to sign in
/// first. Approving an issue only **submits** a dispatch
/// (`money_dispatch_state`); the cash still leaves the drawer only on the
/// cashier's confirmation. Purely additive.
/// </summary>
public sealed class CompanionsMoney
{
    public static readonly TimeSpan Poll = TimeSpan.FromSeconds(3);

    readonly Control _anchor;
    readonly PosSession _session;
    readonly StationMoneyDesk _desk;
    readonly StationMoneyTexts _t;
    readonly ContentControl _lists = new() { IsTabStop = false, Focusable = false };
    readonly TextBlock _signedIn;
    readonly Button _signOut;
    readonly Control _signIn;
    readonly TextBlock _signInLabel;
    readonly TextBox _pin;
    readonly TextBox _lookup;
    readonly DispatcherTimer _tick = new() { Interval = Poll };

    public Control Root { get; }

    public CompanionsMoney(Control anchor, PosSession session)
    {
        _anchor = anchor;
        _session = session;
        _desk = new StationMoneyDesk(session.StationApi, session.Companions.Companion);
        _t = StationMoneyTexts.ForLocale(session.Locale);

        _signedIn = Ux.Caption("");
        _signInLabel = Ux.Caption("");
        _pin = new TextBox { MaxLength = 8, MinWidth = 140, PasswordChar = '•' };
        AutomationProperties.SetAutomationId(_pin, "pos-station-money-pin");
        _signOut = Ux.Button(_t.SignOut, "pos-station-money-signout", () => SignOutAsync(), ButtonKind.Quiet, enabled: true);
        _signIn = Ux.Group("pos-station-money-signin",
            Ux.Column(6,
                _signInLabel,
                Ux.Row(_pin, Spaced(Ux.Button(_t.SignIn, "pos-station-money-signin-go", () => SignInAsync(), ButtonKind.Primary,
                    enabled: true)))),
            _t.SignIn);
        _lookup = Ux.Input("pos-station-money-lookup-input", _t.LookupHint);

        Root = Ux.Group("pos-station-money", Ux.Column(8,
            Ux.Section(_t.Title),
            Ux.Caption(_t.Note),
            Ux.Split(_signedIn, _signOut),
            _signIn,
            _lists,
            Ux.Row(Ux.Wide(_lookup), Spaced(Ux.Button(_t.Lookup, "pos-station-money-lookup",
                    () => _desk.LookupAsync(_lookup.Text ?? ""))),
                Spaced(Ux.Button(_t.Refresh, "pos-station-money-refresh",
                    () => _desk.RefreshAsync())))), _t.Title);

        _tick.Tick += (_, _) => _desk.RefreshAsync();
    }

    /// <summary>Called when the money pane actually appears.</summary>
    public void Attach()
    {
        _desk.Changed += OnChanged;
        if (_session.Companions.Companion is { } c)
            c.Changed += OnCompanion;
        // Render the cached snapshot at once, then refresh rather than wait a full poll interval
        // for the first tick.
        Render(_desk.View);
        _desk.RefreshAsync();
        _tick.Start();
    }

    /// <summary>Stops polling and stops listening for changes.</summary>
    public void Detach()
    {
        _tick.Stop();
        _desk.Changed -= OnChanged;
        if (_session.Companions.Companion is { } c)
            c.Changed -= OnCompanion;
    }

    /// <summary>
    /// Hiding the pane does not stop the timer; only Detach does.
    /// </summary>
    public void SetMode(StationMode mode) => Root.IsVisible = mode == StationMode.On;

    /// <summary>The pinned cashier between sign-outs (personas.md §3e).</summary>
    (string? Id, string Name) Me()
    {
        var op = _session.Operator.Value.Operator;
        // The operator wins over the sign-in. A blank name falls back to the sub, so a shown name
        // is never empty while an id exists.
        if (op is not null) return (op.Sub, string.IsNullOrWhiteSpace(op.Name) ? op.Sub : op.Name);
        var signIn = _session.Me.Value;
        // With no sign-in the id is null and the name empty.
        return (signIn?.Sub, signIn is null ? "" : string.IsNullOrWhiteSpace(signIn.Name) ? signIn.Sub : signIn.Name);
    }

    /// <summary>A pinned cashier is shown by their name, never their own id;
    /// anyone else is shown by their sub because the feed carries no display name.</summary>
    string? Name(string? id)
    {
        if (id is null) return null;
        var (me, name) = Me();
        // Only the pinned cashier's id is swapped for a name; any other id is shown as is.
        return id == me ? name : id;
    }

    /// <summary>
    /// Desk changes may arrive off the UI thread; controls are only touched after posting to it.
    /// </summary>
    void OnChanged(StationMoneyView v) => Dispatcher.UIThread.Post(() => Render(v));
    /// <summary>
    /// A companion change can flip who is signed in without a new snapshot, so the cached view is
    /// rendered again.
    /// </summary>
    void OnCompanion() => Dispatcher.UIThread.Post(() => Render(_desk.View));

    void Render(StationMoneyView v)
    {
        var (me, name) = Me();
        // Three states: signed in shows the name, paired but signed out shows nothing because the
        // pad speaks instead, and unpaired asks to sign in first.
        _signedIn.Text = v.SignedIn ? _t.SignedInAs.Replace("{name}", Name(v.ActorId) ?? "")
            : v.Paired ? ""
            : _t.SignInFirst;
        _signOut.IsVisible = v.SignedIn;
        // The sign-in pad appears only when paired, not yet signed in, and a pinned cashier id
        // exists. SignInAsync returns early without that id, so the pad would be a dead end
        // otherwise.
        _signIn.IsVisible = v.Paired && !v.SignedIn && me is not null;
        _signInLabel.Text = _t.SignInAs.Replace("{name}", name);
        _lists.Content = BuildLists(v, _t, Name,
            id => _desk.ApproveAsync(id),
            id => RejectAsync(id),
            (i, outcome) => ReconcileAsync(i, outcome));
    }

    /// <summary>The pending/active/unknown/recent lists of one snapshot. Public
    /// and pure so a test pins the money-pane-above-cash-tile layout directly.</summary>
    public static Control BuildLists(StationMoneyView v, StationMoneyTexts t,
        Func<string, string?> name, Action<string> approve, Action<string> reject,
        Action<StationIntentView, string>? reconcile = null)
    {
        var col = new StackPanel();
        void Add(Control e)
        {
            // The first child keeps its top margin; every later one gets 8 on top, with its other
            // sides unchanged.
            if (col.Children.Count > 0) e.Margin = new Thickness(e.Margin.Left, 8, e.Margin.Right, e.Margin.Bottom);
            col.Children.Add(e);
        }

        // Fail closed, in plain words, and never a raw server string.
        if (v.Error is { } e)
            Add(Ux.Banner(t.Code(e), BannerTone.Error, "pos-station-money-error"));
        if (!v.ListSupported)
            Add(Ux.Group("pos-station-money-list-unsupported", Ux.Caption(t.ListUnsupported)));
        // The error and unsupported notes are added first, so they still show when the list is
        // empty.
        if (v.Intents.Count == 0)
        {
            Add(Ux.Group("pos-station-money-empty", Ux.Caption(t.Empty)));
            return col;
        }

        if (v.Awaiting.Count > 0)
        {
            var pend = new StackPanel();
            // The two hard gates (D-041-2, personas.md §3e) are named in
            // plain words right above the list they gate — a disabled
            // button with no reason is the dead end sim-materials-01 names.
            if (!v.SignedIn)
                pend.Children.Add(Ux.Caption(t.SignInFirst));
            else if (!v.CanApprove)
                pend.Children.Add(Ux.Caption(t.NoApproveRight));
            foreach (var i in v.Awaiting)
            {
                var actions = Ux.Row(
                    Ux.Button(t.Approve, "pos-station-money-approve-" + i.IntentId, () => approve(i.IntentId),
                        ButtonKind.Primary, v.SignedIn && v.CanApprove && !v.Busy),
                    Spaced(Ux.Button(t.Reject, "pos-station-money-reject-" + i.IntentId, () => reject(i.IntentId),
                        ButtonKind.Normal, v.SignedIn && v.CanApprove && !v.Busy)));
                pend.Children.Add(Ux.Group("pos-station-money-intent-" + i.IntentId,
                    Ux.Column(4, Ux.Text(t.Line(i, name), "Garvora.Text.Body", wrap: true), actions),
                    t.Line(i, name)));
            }
            Add(Ux.Group("pos-station-money-awaiting",
                Ux.Column(6, Ux.Section(t.AwaitingTitle), pend), t.AwaitingTitle));
        }

        if (v.Unknown.Count > 0)
        {
            // personas.md §3e: the reconcile pad (opaque evidence, in the
            // existing envelope) is the sanctioned way through `unknown` —
            // the
            // same rows for a signed-in cashier on another drawer and the lead
            // who dispatched, so nothing is stranded behind `no_staff_match`.
            var rows = new StackPanel();
            // The gate captions appear only if some row has buttons; journal-timeout rows offer
            // none.
            if (v.Unknown.Any(i => i.AwaitsCashierReconcile))
            {
                if (!v.SignedIn) rows.Children.Add(Ux.Caption(t.SignInFirst));
                else if (!v.CanApprove) rows.Children.Add(Ux.Caption(t.NoApproveRight));
            }
            foreach (var i in v.Unknown) rows.Children.Add(UnknownRow(i, v, t, name, reconcile));
            Add(Ux.Group("pos-station-money-unknown",
                Ux.Column(6, Ux.Section(t.UnknownTitle),
                    Ux.Banner(t.UnknownNote, BannerTone.Warning), rows), t.UnknownTitle));
        }

        if (v.Active.Count > 0)
        {
            var rows = new StackPanel();
            foreach (var i in v.Active)
                rows.Children.Add(Ux.Group("pos-station-money-intent-" + i.IntentId,
                    Ux.Caption(t.Line(i, name)), t.Line(i, name)));
            Add(Ux.Group("pos-station-money-active", Ux.Column(6, Ux.Section(t.ActiveTitle), rows), t.ActiveTitle));
        }

        if (v.Recent.Count > 0)
        {
            var rows = new StackPanel();
            // Only the first ten recent intents are shown.
            foreach (var i in v.Recent.Take(10))
                rows.Children.Add(Ux.Group("pos-station-money-intent-" + i.IntentId,
                    Ux.Caption(t.Line(i, name)), t.Line(i, name)));
            Add(Ux.Group("pos-station-money-recent", Ux.Column(6, Ux.Section(t.RecentTitle), rows), t.RecentTitle));
        }

        return col;
    }

    /// <summary>One `unknown` row (personas.md §3e). A money-journal timeout
    /// only names the journal; a cashier's own deferred outcome offers the
    /// ordinary loud issued/not-issued pad.</summary>
    static Control UnknownRow(StationIntentView i, StationMoneyView v, StationMoneyTexts t,
        Func<string, string?> name, Action<StationIntentView, string>? reconcile)
    {
        var line = t.Line(i, name);
        // A journal timeout gets no buttons, only a note naming the journal.
        if (!i.AwaitsCashierReconcile)
        {
            return Ux.Group("pos-station-money-intent-" + i.IntentId,
                Ux.Column(4, Ux.Text(line, "Garvora.Text.Body", wrap: true),
                    Ux.Caption(t.ReconcileJournal).TestId("pos-station-money-reconcile-journal-" + i.IntentId)),
                line);
        }
        // Without a reconcile callback, as in tests calling BuildLists, the buttons render
        // disabled.
        var ok = v.SignedIn && v.CanApprove && !v.Busy && reconcile is not null;
        var reason = t.CashierReason(i.CashierReason);
        // A known cashier reason is appended in parentheses; an unknown one leaves the plain note.
        var note = reason is null ? t.ReconcileCashierNote : t.ReconcileCashierNote + " (" + reason + ")";
        return Ux.Group("pos-station-money-intent-" + i.IntentId,
            Ux.Column(4,
                Ux.Text(line, "Garvora.Text.Body", wrap: true),
                Ux.Caption(note).TestId("pos-station-money-reconcile-note-" + i.IntentId),
                Ux.Row(
                    Ux.Button(t.Outcome(i, "issued"), onActivated: () => reconcile?.Invoke(i, "issued"),
                        kind: ButtonKind.Normal, enabled: ok)
                        .TestId("pos-station-money-reconcile-issued-" + i.IntentId),
                    Spaced(Ux.Button(t.Outcome(i, "not_issued"),
                            onActivated: () => reconcile?.Invoke(i, "not_issued"), kind: ButtonKind.Normal, enabled: ok)
                        .TestId("pos-station-money-reconcile-not-issued-" + i.IntentId)))), line);
    }

    async Task ReconcileAsync(StationIntentView i, string outcome)
    {
        // The same outcome word labels the confirm button and fills {outcome} in the question, so
        // the two always match.
        var word = _t.Outcome(i, outcome);
        var input = Ux.Input("pos-station-money-reconcile-evidence", _t.ReconcileEvidence);
        var hint = new ContentControl { IsTabStop = false, Focusable = false };
        GarvoraDialog? dlg = null;
        dlg = new GarvoraDialog
        {
            Title = _t.ReconcileTitle,
            Content = Ux.Column(8,
                GarvoraDialogs.Message(_t.ReconcileAsk.Replace("{outcome}", word)),
                Ux.Caption(_t.Line(i, Name)),
                Ux.Labeled(_t.ReconcileEvidence, input),
                hint),
            PrimaryText = word,
            IsDestructive = true,
            IsPrimaryEnabled = false,
            PrimaryTestId = "pos-station-money-reconcile-confirm",
            SecondaryTestId = "pos-station-money-reconcile-cancel",
        }.TestId("pos-station-money-reconcile-sheet");
        input.TextChanged += (_, _) =>
        {
            var text = (input.Text ?? "").Trim();
            // money.schema's bound byte cap — over it the server refuses
            // too; the hint mirrors that, no round trip needed.
            var tooLong = Encoding.UTF8.GetByteCount(text) > 600;
            // Confirm stays disabled until the trimmed evidence is non-empty and at most 600 UTF-8
            // bytes. The cap counts bytes, not characters: 300 two-byte characters such as "é"
            // already reach 600.
            dlg.IsPrimaryEnabled = text.Length > 0 && !tooLong;
            // The hint is cleared (null) as soon as the text fits again, so it never outlives the
            // condition it reports.
            hint.Content = tooLong ? Ux.Caption(_t.Code("money_evidence_too_long")) : null;
        };
        // A cancelled dialog sends nothing to the desk.
        if (!await GarvoraDialogs.ShowAsync(_anchor, dlg)) return;
        await _desk.ReconcileAsync(i.IntentId, outcome, input.Text);
    }

    async Task RejectAsync(string intentId)
    {
        // Rejecting needs an explicit irreversible-action confirmation; declining sends nothing.
        if (!await GarvoraDialogs.ConfirmIrreversibleAsync(_anchor, _t.Reject, _t.RejectQuestion,
            _t.Reject, "pos-station-money-reject-ask")) return;
        await _desk.RejectAsync(intentId);
    }

    async Task SignInAsync()
    {
        var (me, _) = Me();
        if (me is null || _session.Companions.Companion is not { } companion) return;
        var pin = _pin.Text ?? "";
        // The PIN box is cleared before the await, so the PIN is gone from the screen while the
        // call runs and stays gone whether sign-in succeeds or fails.
        _pin.Text = "";
        var result = await companion.SignInAsync(me, pin);
        // A successful sign-in passes null, which clears any earlier error banner.
        _desk.ShowError(result.Ok ? null : result.Code);
        // Refresh runs on failure too, so the view matches the server either way.
        await _desk.RefreshAsync();
    }

    async Task SignOutAsync()
    {
        if (_session.Companions.Companion is not { } companion) return;
        await companion.SignOutAsync();
        // Sign-out re-renders the cached view without a server refresh.
        Render(_desk.View);
    }

    static Control Spaced(Control e)
    {
        e.Margin = new Thickness(8, 0, 0, 0);
        return e;
    }
}
