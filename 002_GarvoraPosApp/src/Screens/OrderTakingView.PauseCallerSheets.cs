/*
 * Builds two dialogs for the order-taking view: one sets or lifts a kitchen pause for this
 * location, and one shows recent calls from the location's call journal. Each method keeps its
 * state in locals captured by nested functions. A local Body rebuilds the whole control tree into
 * a ContentControl host every time that state changes. The pause dialog sends one preset at a time
 * through KpClient and closes only when the server reports success. The caller dialog starts
 * reading once it is shown, polls every 20 seconds and looks up customers by phone in the
 * background, with each result handed back through Post; once the dialog closes, alive turns false
 * and the timer stops.
 */
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.UI.Controls;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Service.KitchenPause;
using Garvora.Pos.Service.LastCaller;
using Garvora.Pos.Taking;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    /// <summary>⏸ Pause. The acknowledgement is a sentence, not a switch: a live pause is shown before any control,
    /// and every label here is about the intake of new orders.</summary>
    private void OpenKitchenPauseAsync()
    {
        // Any modal already open is closed first, so this dialog never stacks on another one.
        Session?.CloseModal();
        KitchenPauseTexts t = ClientPauseLocale.Texts();
        ContentControl host = new();
        string? note = null;
        BannerTone noteTone = BannerTone.Info;
        string loc = Location;
        // The field comes from the password helper, but its mask character is then reset to '\0'
        // so the reason shows as typed.
        TextBox reason = Ux.Password(t.ReasonPlaceholder);
        reason.PasswordChar = default;
        // Starts at the default and changes only through the chips; it is read both for the Busy
        // button label and for the request body when Busy is sent.
        int busyExtra = KitchenPauseLogic.BusyExtraDefault;
        bool busy = false;
        // Filled in right after Show returns, and Send reads it only on success, which needs a
        // click on the dialog once it is shown.
        GarvoraDialog dialog = null!;
        // Sends one preset and turns the outcome into either a closed dialog or a note banner,
        // redrawing the body before and after the call.
        async Task Send(KitchenPauseLogic.Preset preset)
        {
            // Drops a second click while a request is in flight; Body also disables every button
            // while busy is true.
            if (busy) return;
            busy = true;
            note = t.Applying;
            noteTone = BannerTone.Info;
            // Redraws at once so the "applying" note appears and the buttons go disabled before
            // the await.
            host.Content = Body();
            PauseOutcome outcome;
            try
            {
                // The request body gets local time for its preset arithmetic, and the call gets
                // UTC separately.
                outcome = await KpClient.SetAsync(
                    KitchenPauseLogic.Body(loc, preset, DateTimeOffset.Now, busyExtra, reason.Text),
                    DateTimeOffset.UtcNow, Session!.Life);
            }
            catch (OperationCanceledException)
            {
                // A cancelled call leaves without redrawing; the finally block still clears busy.
                return;
            }
            catch (Exception e) when (e is HttpRequestException or IOException)
            {
                // Network and IO failures become an Unavailable outcome, so they reach the offline
                // message below; any other exception propagates.
                outcome = new PauseOutcome.Unavailable(e.Message);
            }
            finally
            {
                busy = false;
            }
            // Asks the main view to redraw, since the pause state it shows may have changed.
            QueueRender();
            if (outcome is PauseOutcome.Done)
            {
                // The flash text depends on the preset: Resume gets the resumed text, and every
                // other preset gets the applied text.
                Session!.ShowFlash(preset == KitchenPauseLogic.Preset.Resume ? t.Resumed : t.Applied);
                dialog.RequestClose(true);
                return;
            }
            // A 403 status or the code "forbidden" gives a warning that the user lacks the right;
            // any other rejection is an error that shows its code, for example code "invalid"
            // gives "SaveFailed (invalid)".
            if (outcome is PauseOutcome.Rejected rj)
            {
                (string Text, BannerTone Tone) = rj.Status == 403 || rj.Code == "forbidden"
                    ? (t.Forbidden, BannerTone.Warning)
                    : ($"{t.SaveFailed} ({rj.Code})", BannerTone.Error);
                note = Text;
                noteTone = Tone;
            }
            else
            {
                // No offline queue for an operator decision: say so plainly instead of faking success.
                note = $"{t.SaveFailed} — {t.Offline}";
                noteTone = BannerTone.Error;
            }
            // Redraws so the note appears and the buttons are enabled again now that busy is
            // false.
            host.Content = Body();
        }
        // Builds the dialog from the most recent pause state KpClient holds for this location,
        // judged against the current time.
        Control Body()
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            PauseState? current = KpClient.Last(loc)?.State;
            bool active = KitchenPauseLogic.Active(current, now);
            StackPanel panel = Ux.Column();
            TextBlock hint = Ux.Caption(t.Hint);
            hint.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(hint);
            // A note exists only after a Send, so the first render shows just the hint and the
            // state.
            if (note is not null) panel.Children.Add(Ux.Banner(note, noteTone, Ux.Id("pos-kitchen-pause-note")));
            // The acknowledgement is the reveal: a live pause shows what is in effect before any new control.
            panel.Children.Add(active
                ? Ux.Banner(KpStateText(current), BannerTone.Error, Ux.Id("pos-kitchen-pause-state"))
                : Ux.Group("pos-kitchen-pause-state", Ux.Muted(t.StateOpen), t.StateOpen));
            // Resume is offered only while a pause is in effect.
            if (active)
            {
                panel.Children.Add(Ux.Wide(Ux.Button($"▶ {t.Resume}", Ux.Id("pos-kitchen-pause-resume"),
                    () => _ = Send(KitchenPauseLogic.Preset.Resume), ButtonKind.Primary, !busy)));
            }
            (reason.Parent as Panel)?.Children.Remove(reason);
            // The same reason box is reused on every render so typed text survives; it was
            // detached from the old panel just above because a control can have only one parent.
            panel.Children.Add(Ux.Labeled(t.Reason, reason));
            panel.Children.Add(Ux.Caption(t.BusyExtra));
            WrapPanel chips = Ux.Wrap();
            foreach (int m in KitchenPauseLogic.BusyExtraOptions)
            {
                int captured = m;
                // A chip stores its minutes and redraws, so the selected chip moves and the Busy
                // label fills "n" with the new value, for example +15.
                chips.Children.Add(Ux.Chip($"+{m}′", busyExtra == m,
                    Ux.Id($"pos-kitchen-pause-busy-extra-{m}"),
                    () => { busyExtra = captured; host.Content = Body(); }));
            }
            panel.Children.Add(Ux.Group("pos-kitchen-pause-busy-extra", chips, t.BusyExtra));
            // Two columns hold the four presets in two rows.
            UniformGrid2 presets = new(2);
            presets.Add(Ux.Button(KitchenPauseTexts.Fill(t.BusyPlus, "n", busyExtra.ToString(CultureInfo.CurrentCulture)),
                Ux.Id("pos-kitchen-pause-busy"), () => _ = Send(KitchenPauseLogic.Preset.Busy), ButtonKind.Tonal, !busy));
            presets.Add(Ux.Button(t.P30, Ux.Id("pos-kitchen-pause-30"),
                () => _ = Send(KitchenPauseLogic.Preset.Thirty), ButtonKind.Danger, !busy));
            presets.Add(Ux.Button(t.P60, Ux.Id("pos-kitchen-pause-60"),
                () => _ = Send(KitchenPauseLogic.Preset.Sixty), ButtonKind.Danger, !busy));
            presets.Add(Ux.Button(t.EndOfDay, Ux.Id("pos-kitchen-pause-eod"),
                () => _ = Send(KitchenPauseLogic.Preset.EndOfDay), ButtonKind.Danger, !busy));
            panel.Children.Add(presets.Panel);
            return panel;
        }
        // The content is ready before Show, so the dialog never opens empty.
        host.Content = Body();
        (GarvoraDialog d, _) = GarvoraDialog.Show(null, DialogParent(),
            new GarvoraDialogOptions(t.Title, host, PrimaryLabel: "", SecondaryLabel: t.Close, Width: 560));
        // The primary label is empty and the secondary label is Close, which is the only way to
        // dismiss apart from a successful send.
        dialog = d;
    }

    /// <summary>Caller ID. A window onto the location's call journal, never a record kept here: each open is a fresh
    /// read, known customers are resolved by phone, and an order can be taken straight from a call.</summary>
    private void OpenLastCallerAsync()
    {
        Session?.CloseModal();
        LastCallerTexts t = PosCallerLocale.Texts();
        ContentControl host = new();
        // Phones already looked up; nothing removes them during this open, so each phone is looked
        // up at most once per open.
        HashSet<string> asked = [];
        string owner = Session!.Session.UserId;
        string loc = Location;
        // A key holding null means the lookup found no customer, and a missing key means the
        // lookup is still pending; rows use this difference to show "first call".
        Dictionary<string, CallerIdentity?> identities = new(StringComparer.Ordinal);
        // Takes one of "loading", "ready", "none" or "error" and chooses which branch Body draws.
        string state = "loading";
        // Turns false on close; every async continuation checks it before touching the dialog.
        bool alive = true;
        bool pending = false;
        GarvoraDialog dialog = null!;
        IReadOnlyList<CallerCall> calls = [];
        // Every mode this till supports.
        IReadOnlyList<CallerTicketMode> modes = PosCaller.TicketModesFor(Session!.Session);

        // Starts a background customer lookup for each phone not asked before, then hands each
        // result back through Post.
        void ResolveIdentities(IReadOnlyList<CallerCandidate> rows)
        {
            foreach (CallerCandidate c in rows)
            {
                // HashSet.Add returns false for a phone already present, which skips repeats.
                if (!asked.Add(c.Phone)) continue;
                string phone = c.Phone;
                _ = Task.Run(async () =>
                {
                    CallerIdentity? hit = await CustomersClient.ByPhoneAsync(owner, phone, Session!.Life).ConfigureAwait(false);
                    Post(() =>
                    {
                        // Results that arrive after the dialog closed are dropped.
                        if (!alive) return;
                        // A NEW map, not a mutation, so a reader mid-render can never see a half-filled one.
                        Dictionary<string, CallerIdentity?> next = new(identities, StringComparer.Ordinal);
                        next[phone] = hit;
                        identities = next;
                        // The redraw calls ResolveIdentities again, but every phone is already in
                        // asked, so no new lookups start.
                        host.Content = Body();
                    });
                });
            }
        }

        // Reads the live journal once; first marks the initial load, the only case where a failure
        // turns into the error state.
        async Task Refresh(bool first)
        {
            CallerLiveOutcome outcome = await LcClient.LiveAsync(owner, loc, Session!.Life);
            if (!alive) return;
            if (outcome is CallerLiveOutcome.Done d)
            {
                calls = d.Calls;
                state = "ready";
                // The journal answered again, so the view-wide "no journal" marker for this
                // location is cleared and the main view redrawn.
                if (_lcNoJournalLocation == loc) { _lcNoJournalLocation = null; QueueRender(); }
            }
            else if (outcome is CallerLiveOutcome.NoJournal)
            {
                // No journal on this location — not a failure to retry.
                state = "none";
                // Records on the view that this location has no journal, so the main view can
                // reflect it.
                _lcNoJournalLocation = loc;
                QueueRender();
            }
            else if (first) state = "error";
            // A failed REFRESH keeps the list on screen: a poll blanking the view because one GET failed is worse
            // than the desynced notice a failed TAKE raises.
            host.Content = Body();
        }

        // Draws the branch for the current state; in the ready state it also starts identity
        // lookups for the rows it shows.
        Control Body()
        {
            // One `now` per render, so every row on screen agrees about how long ago anything happened.
            DateTimeOffset now = DateTimeOffset.UtcNow;
            StackPanel panel = Ux.Column();
            // The intro text depends on whether this till offers delivery.
            TextBlock intro = Ux.Caption(modes.Contains(CallerTicketMode.Delivery) ? t.Intro : t.PcIntro);
            intro.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(intro);
            if (state == "loading")
                panel.Children.Add(Ux.Group("pos-caller-loading", Ux.Muted(t.Loading), t.Loading));
            else if (state == "error")
            {
                panel.Children.Add(Ux.Banner(t.LoadFailed, BannerTone.Error, Ux.Id("pos-caller-error")));
                // Retry goes back to loading and repeats a first read, so a second failure shows
                // the error again.
                panel.Children.Add(Ux.Button(t.Retry, Ux.Id("pos-caller-retry"), () =>
                {
                    state = "loading";
                    host.Content = Body();
                    _ = Refresh(first: true);
                }, ButtonKind.Tonal));
            }
            else if (state == "none")
                panel.Children.Add(Ux.Banner(t.NoJournal, BannerTone.Warning, Ux.Id("pos-caller-no-journal")));
            else
            {
                // Candidate rows are derived from the cached calls at this render's now, passing
                // 6.
                IReadOnlyList<CallerCandidate> rows = PosCaller.Candidates(calls, now, 6);
                if (rows.Count == 0)
                {
                    TextBlock empty = Ux.Muted(t.Empty);
                    empty.TextWrapping = TextWrapping.Wrap;
                    panel.Children.Add(Ux.Group("pos-caller-empty", empty, t.Empty));
                }
                else
                {
                    ResolveIdentities(rows);
                    StackPanel list = Ux.Column(6);
                    foreach (CallerCandidate c in rows)
                    {
                        // Example: a phone looked up with no match gives known true and id null,
                        // so the row reads as a first call.
                        identities.TryGetValue(c.Phone, out CallerIdentity? id);
                        bool known = identities.ContainsKey(c.Phone);
                        string? name = string.IsNullOrWhiteSpace(id?.Name) ? null : id!.Name;
                        int minutes = PosCaller.MinutesAgo(c.StartedAt, now);
                        List<string> meta = [];
                        // A live ring is announced by its light, not narrated as "0 minutes ago".
                        if (!c.Active) meta.Add(minutes < 1 ? t.JustNow : LastCallerTexts.Fill(t.MinutesAgo, "n", minutes.ToString(CultureInfo.CurrentCulture)));
                        if (c.Line is { } line) meta.Add(LastCallerTexts.Fill(t.Line, "line", line));
                        // A customer with zero orders gets neither the order count nor the
                        // first-call label.
                        if (id is not null && id.TotalOrders > 0) meta.Add(LastCallerTexts.Fill(t.OrdersCount, "n", id.TotalOrders.ToString(CultureInfo.CurrentCulture)));
                        else if (known && id is null) meta.Add(t.FirstCall);
                        if (c.ClaimedByName is { } taker) meta.Add(LastCallerTexts.Fill(t.TakenBy, "name", taker));
                        // Name over the digits; the digits stay reachable but never headline a person.
                        StackPanel meta2 = Ux.Column(0, Ux.Text(name ?? PosCustomer.Mask(c.Phone), "Garvora.Text.Body",
                            null, true, true));
                        if (name is not null)
                            meta2.Children.Add(Ux.Caption(PosCustomer.Mask(c.Phone)));
                        if (meta.Count > 0)
                            meta2.Children.Add(Ux.Caption(string.Join(" · ", meta)));
                        Control content = meta2;
                        // A live ring earns the "announcing now" banner; a call that already has an order earns
                        // the muted "ordered".
                        if (c.Active || c.Ordered)
                            content = Ux.Split(meta2,
                                Ux.Banner(c.Active ? t.Live : t.Ordered, c.Active ? BannerTone.Accent : BannerTone.Info,
                                    Ux.Id(c.Active ? "pos-caller-live" : "pos-caller-ordered")));
                        StackPanel actions = Ux.Column(4, content);
                        // A call that already led to an order gets no take buttons.
                        if (!c.Ordered)
                        {
                            // Every mode this till offers, one button each; the first is the primary one.
                            List<Control> wired = [];
                            for (int i = 0; i < modes.Count; i++)
                            {
                                CallerTicketMode mode = modes[i];
                                CallerCandidate cand = c;
                                (string label, string buttonId) = mode switch
                                {
                                    CallerTicketMode.Pickup => (t.ModePickup, "pos-caller-pickup"),
                                    CallerTicketMode.Delivery => (t.ModeDelivery, "pos-caller-delivery"),
                                    _ => (t.ModeAttach, "pos-caller-attach"),
                                };
                                // The caller's name, possibly null, goes to TakeLastCallerAsync
                                // with the chosen mode; the first mode's button is primary.
                                Button btn = Ux.Button(label, Ux.Id(buttonId),
                                    () => _ = TakeLastCallerAsync(cand, mode, name), i == 0 ? ButtonKind.Primary : ButtonKind.Tonal,
                                    !pending);
                                // Every button after the first gets a left margin to space the
                                // row.
                                if (i > 0) btn.Margin = new Thickness(6, 0, 0, 0);
                                wired.Add(btn);
                            }
                            actions.Children.Add(Ux.Row(wired.ToArray()));
                        }
                        // The group is labelled with the same name-or-masked-phone as the
                        // headline.
                        list.Children.Add(Ux.Group("pos-caller-row", actions, name ?? PosCustomer.Mask(c.Phone)));
                    }
                    panel.Children.Add(Ux.Group("pos-caller-list", list));
                }
            }
            return panel;
        }

        // The loading state is drawn before the dialog shows.
        host.Content = Body();
        // A light, READ-ONLY poll while the dialog is open.
        DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(20) };
        // Timer ticks refresh with first false, so a failed poll keeps the last list.
        timer.Tick += (_, _) => _ = Refresh(first: false);
        void Begin()
        {
            // `alive` is false once the dialog is gone, so a Begin still in flight has nothing left to poll.
            if (!alive) return;
            host.Content = Body();
            _ = Refresh(first: true);
            timer.Start();
        }
        void End()
        {
            // Clears alive before stopping the timer, so pending lookups and refreshes do nothing
            // after close.
            alive = false;
            timer.Stop();
        }

        (GarvoraDialog shown, _) = GarvoraDialog.Show(null, DialogParent(),
            new GarvoraDialogOptions(t.Title, host, PrimaryLabel: "", SecondaryLabel: t.Close, Width: 720));
        dialog = shown;
        // The first read and the timer start only when the dialog has actually appeared.
        shown.Shown += (_, _) => Begin();
        shown.Closed += (_, _) => End();
    }

}
