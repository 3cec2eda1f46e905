using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Core.Models;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.UI.Controls;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Money.NetworkReturn;
using Garvora.Pos.OrderLifecycle;
using Garvora.Pos.Service.KitchenPause;
using Garvora.Pos.Service;
using Garvora.Pos.Service.LastCaller;
using Garvora.Pos.Taking;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    private async Task EqualSplitLoopAsync(PosEqualSplitPay pay, EqualSplitTexts t)
    {
        // The loop runs while a state exists and is not busy. A null or busy state ends it.
        while (pay.State.Value is { Busy: false } s)
        {
            bool lastShown = s.Last;
            string? action = null; // relayout | card
            bool closed = false;
            GarvoraDialog? dlg = null;

            StackPanel body = Ux.Column(6);
            Button minus = Ux.Button("−", Ux.Id("pos-equal-split-parts-minus"),
                () => { if (dlg != null) pay.SetParts(pay.Parts - 1, dlg, t); }, width: true);
            Button plus = Ux.Button("+", Ux.Id("pos-equal-split-parts-plus"),
                () => { if (dlg != null) pay.SetParts(pay.Parts + 1, dlg, t); }, width: true);
            TextBlock countText = Ux.Text("", "Garvora.Text.Body", null, true, true);
            UserControl countSlot = Ux.Group("pos-equal-split-parts", countText, t.Parts);
            countSlot.VerticalAlignment = VerticalAlignment.Center; // the ± row sizes
            countSlot.Margin = new Thickness(12, 0, 12, 0);          // don't peg "2" to an edge
            TextBlock shareText = Ux.Text("", "Garvora.Text.Body", null, true, true);
            TextBlock indexText = Ux.Caption("");
            TextBlock remainingText = Ux.Caption("");
            TextBlock errorText = Ux.Text("", "Garvora.Text.Body", null, true, true);
            UserControl error = Ux.Group("pos-equal-split-error", errorText);
            StackPanel errorSlot = Ux.Column(0);

            body.Children.Add(Ux.Section(t.Parts));
            body.Children.Add(Ux.Row(minus, countSlot, plus)); // ± fixed, centred between
            body.Children.Add(Ux.Section(t.PerPart));
            body.Children.Add(Ux.Group("pos-equal-split-share", shareText));
            body.Children.Add(Ux.Group("pos-equal-split-index", indexText));
            body.Children.Add(Ux.Group("pos-equal-split-remaining", remainingText));
            if (lastShown)
            {
                body.Children.Add(Ux.Group("pos-equal-split-last", Ux.Caption(t.LastPartHint)));
            }
            body.Children.Add(errorSlot);

            dlg = new GarvoraDialog {
                Title = t.Title,
                Content = body,
                PrimaryText = lastShown ? t.PayRest : t.Cash,
                PrimaryTestId = Ux.Id(lastShown ? "pos-equal-split-pay-rest" : "pos-equal-split-cash"),
                SecondaryTestId = Ux.Id("pos-equal-split-cancel"),
            }.TestId("pos-equal-split-dialog");
            // A card has no "next share": with one share left on the bill it
            // settles for the whole remainder, the same as the cash "last" button.
            if (!lastShown && s.CanCard)
            {
                Button cardAttempt = Ux.Button("💳 " + t.Card,
                    Ux.Id("pos-equal-split-card"),
                    () => { action = "card"; dlg.Close(true); });
                cardAttempt.Margin = new Thickness(0, 8, 0, 0);
                body.Children.Add(cardAttempt);
            }
            // Any change to the split state redraws the body in place.
            // (`Refresh` clears `errorSlot` to drop a settled rejection.)
            void OnChanged(EqualSplitUi state) => Refresh(state);
            void Refresh(EqualSplitUi state)
            {
                // A change that arrives after the dialog closed must not touch its controls.
                if (closed) return;
                // The current state wins over the one passed to the handler. The argument is only
                // a fallback for when the state has gone null.
                EqualSplitUi now = pay.State.Value ?? state;
                lastShown = now.Last;
                dlg.PrimaryText = now.Last ? t.PayRest : t.Cash;
                // `WidthPer` reserves space for the widest of every per-bucket
                // amount (see `BucketQuote.WidthPer`), so the share, the count
                // and the plus button hold still while the amount changes —
                // nothing jumps, and nothing is read off the screen twice.
                errorSlot.Children.Clear();
                // Without a fixed share only the primary text changes. The error slot stays empty.
                if (now.Fixed != null)
                {
                    indexText.SetValue(TextBlock.TextProperty, now.IndexLine(t));
                    shareText.SetValue(TextBlock.TextProperty, Minor(checked((long)now.Fixed)).Money(now.Currency, now.WidthPer));
                    // ± are disabled when the allowed range is a single value, at its ends, and
                    // while a parts change is in progress. For example, with min 2, max 6 and
                    // parts 2, only + is enabled.
                    minus.IsEnabled = now.MinParts < now.MaxParts
                        && pay.Parts > now.MinParts && !now.PartsBusy;
                    plus.IsEnabled = now.MinParts < now.MaxParts
                        && pay.Parts < now.MaxParts && !now.PartsBusy;
                    remainingText.SetValue(TextBlock.TextProperty, t.RemainingPrefix + ((decimal)Minor(now.Picked)).Money(now.Currency, now.WidthPer));
                    // With a single part the remainder equals the share, so the line is hidden.
                    remainingText.IsVisible = now.Parts > 1;
                    countText.SetValue(TextBlock.TextProperty, t.CountLabel(now.Parts));
                    if (now.Error != null)
                    {
                        errorText.SetValue(TextBlock.TextProperty, now.Error);
                        // The slot was cleared above, so the error group is present at most once
                        // and disappears once the error is gone.
                        errorSlot.Children.Add(error);
                    }
                }
            }
            // The first paint happens before subscribing, so the dialog opens with current values.
            Refresh(s);
            pay.State.Changed += OnChanged;
            bool confirmed;
            try { confirmed = await GarvoraDialogs.ShowAsync(this, dlg); }
            finally { closed = true; pay.State.Changed -= OnChanged; }
            // Detaches this pass's body from the closed dialog. Every pass builds its own
            // controls.
            dlg.Content = null;
            if (action == "relayout") continue;
            // Cancel dismisses the split and leaves the loop.
            if (!confirmed) { pay.Dismiss(); return; }

            EqualSplitUi? current = pay.State.Value;
            // The state went away or became busy during the dialog, so the loop returns without
            // dismissing.
            if (current is null || current.Busy) return;
            // The flag, not this dialog's own tap: the share may have grown while
            // the dialog was open, and the new last share belongs to the remainder.
            if (current.Last) { pay.Dismiss(); Pay(); return; }
            if (!await pay.EnsureQuotedAsync(t)) continue; // not quoted: show the split again
            if (pay.State.Value is { Last: true }) continue; // the quote turned out to be the last
            // Every confirmation other than the card button counts as cash.
            var attemptedAction = action == "card" ? "card" : "cash";
            // The split shows again: the next share after a paid one (up to the last, paid on the pay
            // sheet), the same share with the error after a failed one.
            await pay.ConfirmAsync(attemptedAction, t);
        }
    }

    /// <summary>
    /// Minor units to major with two decimals: 1250 → 12.5.
    /// </summary>
    private static double Minor(long minor) => minor / 100.0;

    /// <summary>The kitchen-pause slice: who talks to the service, taking a location
    /// in, and the master command that says the state on its face and asks the
    /// service for it once a minute.</summary>
    private Garvora.Pos.Service.KitchenPause.KitchenPauseClient KpClient =>
        _kpClient ??= Garvora.Pos.Service.KitchenPause.KitchenPauseClient.Of(Session.StaffApi);

    private Garvora.Pos.Service.KitchenPause.KitchenPauseTexts KpTexts =>
        Garvora.Pos.Service.KitchenPause.KitchenPauseTexts.ForLocale(Session.Locale);

    /// <summary>The location the register sells at — read where it is set, never
    /// remembered, so a query for the old one cannot drift in here.</summary>
    private string? KpLocation => _ui.Location?.Id ?? Session.CurrentLocation?.Id;

    /// <summary>The kitchen-pause command. A handler, not bindings: the command
    /// belongs to this view and draws itself in whatever language and whatever state
    /// the service reports, and every read of the label and the enabled state queries
    /// it — so the catalogue never names anything it does not own.</summary>
    private PosCommandHandler KitchenPauseCommands() => new(
        KpFacts, KpLabel, KpRun, KpHint);

    private PosCommandContext KpFacts(PosCommandContext c)
    {
        // The poll runs only for hall admins while online. MaybePollKitchenPause throttles it to
        // once a minute however often the commands are read.
        if (c.CanHallAdmin && c.Online) MaybePollKitchenPause();

        return c.With("kp.on", true);
    }

    /// <summary>What the button says, in whatever language and in whatever state the
    /// service last reported for this location.</summary>
    private string? KpLabel(string id)
    {
        if (id != "kitchenPause") return null;

        KitchenPauseTexts t = KpTexts;
        // Without a location there is no cached state, so the label falls back to the plain
        // command text.
        PauseState? saved = KpLocation is { } here ? KpClient.Last(here)?.Item1 : null;
        return KitchenPauseLogic.LookOf(saved, DateTimeOffset.UtcNow) switch
        {
            KitchenPauseLogic.Look.Paused => "⏸\uFE0F " + t.StatePaused + KpUntilTail(saved!),
            KitchenPauseLogic.Look.Busy => "⏸\uFE0F +" + saved!.ExtraPrepMinutes.ToString(CultureInfo.CurrentCulture) + "′" + KpUntilTail(saved),
            _ => "⏸\uFE0F " + t.Cmd,
        };
    }

    /// <summary>" · until 13:30" when the pause is scheduled to end, else nothing — on
    /// the button's own face and in the sheet's, so the two cannot disagree about it.</summary>
    private string KpUntilTail(PauseState s) =>
        s.UntilAt is { } u ? " · " + KitchenPauseTexts.Fill(KpTexts.Until, "t", Clock(u)) : "";

    /// <summary>
    /// The hint is always the offline text. When it is shown is decided by the catalogue's
    /// conditions.
    /// </summary>
    private string? KpHint(string id) => id != "kitchenPause" ? null : KpTexts.Offline;

    private bool KpRun(string id)
    {
        if (id != "kitchenPause") return false;

        // The ticket sheet is closed first so the two sheets are not open together.
        CloseTicketSheet();
        _ = OpenKitchenPauseAsync();
        return true;
    }

    /// <summary>Reads the service's state when the catalogue prices the master command
    /// and that state is a minute old — so the button says what the service has just
    /// answered, never what was last asked, and once a minute rather than once per
    /// frame. A failure is not drawn as an answer (the poll only ever reports a real
    /// read); it only repeats the attempt a minute later.</summary>
    private void MaybePollKitchenPause()
    {
        // Only one read runs at a time, because KpFacts runs on every read of the commands and
        // would otherwise stack up requests.
        if (_kpPolling) return;
        if (KpLocation is not { } loc) return;
        if (DateTimeOffset.UtcNow - _kpPolledAt < KitchenPausePoll) return;

        _kpPolling = true;
        // The timestamp is taken before the read, so a failed or cancelled read also waits a full
        // minute before the next try.
        _kpPolledAt = DateTimeOffset.UtcNow;
        _ = PollKitchenPauseAsync(loc);
    }

    private async Task PollKitchenPauseAsync(string loc)
    {
        try
        {
            PauseState? before = KpClient.Last(loc)?.Item1;
            // The screen is redrawn only when the read returns a state that differs from the
            // cached one taken just before it. A failed or unchanged read leaves the button as it
            // is.
            if (await KpClient.ReadAsync(loc, DateTimeOffset.UtcNow, Session.Life) is PauseOutcome.Done d && d.State != before)
            {
                QueueRender();
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or System.Net.Http.HttpRequestException or System.IO.IOException)
        {
            /* nothing changed on the screen — the poll repeats a minute from now */
        }
        finally
        {
            // The flag is cleared on every path, including exceptions the catch does not take, so
            // polling cannot stall for good.
            _kpPolling = false;
        }
    }

    /// <summary>The kitchen-pause sheet. Offline it only says what was last read; a
    /// failed read is shown as a warning with the last known state.</summary>
    private async Task OpenKitchenPauseAsync()
    {
        if (KpLocation is not { } loc) return;

        KitchenPauseTexts t = KpTexts;
        // When offline the sheet shows only what was last cached, without reading.
        if (!Session.Network.IsOnline())
        {
            (PauseState State, DateTimeOffset Read)? last = KpClient.Last(loc);
            await GarvoraDialogs.AlertAsync(this, t.Title, last is { State: { } cached }
                ? t.Offline + "\n" + KitchenPauseTexts.Fill(t.LastKnown, "state", KpStateText(cached))
                : t.Offline, "pos-kitchen-pause-offline");
            return;
        }

        string? note = null;
        BannerTone noteTone = BannerTone.Info;
        PauseOutcome? read;
        try { read = await KpClient.ReadAsync(loc, DateTimeOffset.UtcNow, Session.Life); }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or System.IO.IOException)
        {
            // A transport failure is turned into an unavailable outcome, so the sheet still opens
            // with a warning and the last known state.
            read = new PauseOutcome.Unavailable(ex.Message);
        }
        if (read is not PauseOutcome.Done)
        {
            (PauseState State, DateTimeOffset Read)? last = KpClient.Last(loc);
            note = last is { } l ? t.ReadFailed + "\n" + KitchenPauseTexts.Fill(t.LastKnown, "state", KpStateText(l.State)) : t.ReadFailed;
            noteTone = BannerTone.Warning;
        }
        // Redraws the command so its face follows the read just made.
        QueueRender();

        // Default extra prep minutes offered for the busy state.
        int busyExtra = KitchenPauseLogic.BusyExtraDefault;
        bool busy = false;
        TextBox reason = Ux.Input(Ux.Id("pos-kitchen-pause-reason"), t.ReasonPh, "", maxLength: 200);
        ContentControl host = new() { IsTabStop = false, Focusable = false };
        GarvoraDialog dialog = new GarvoraDialog { Title = t.Title, PrimaryText = t.Close, ShowSecondary = false, PrimaryTestId = Ux.Id("pos-kitchen-pause-close") };
        Control Render() =>
            KitchenPauseBody(t, KpClient.Last(loc)?.Item1, loc, (noteTone, note), busy, busyExtra, () => busy, v => busy = v, reason, result => { _ = KpResultAsync(t, loc, result); dialog.Close(); });
        host.Content = Render();
        dialog.Content = Scrolled(host, 520);
        await GarvoraDialogs.ShowAsync(this, dialog.TestId("pos-kitchen-pause-sheet"));
    }

    private string KpStateText(PauseState s) =>
        KitchenPauseLogic.LookOf(s, DateTimeOffset.UtcNow) switch
        {
            KitchenPauseLogic.Look.Paused => KpTexts.StatePaused + KpUntilTail(s),
            KitchenPauseLogic.Look.Busy => KitchenPauseTexts.Fill(KpTexts.StateBusy, "m", s.ExtraPrepMinutes.ToString(CultureInfo.CurrentCulture)) + KpUntilTail(s),
            _ => KpTexts.StateOpen,
        };

    // ── last caller ────────────────────────────────────────────

    private LastCallerClient LcClient => _lcClient ??= LastCallerClient.Of(Session.StaffApi, Session.Storage,
        Session.Auth.Sessions,
        (domain, orderId, ct) => Session.Monitor.OrdersRepository.FetchOrderDetailsAsync(domain, orderId, ct),
        (domain, orderId, ct) => Session.OrdersLive.FetchOrderPiiAsync(domain, orderId, ct));
    private LastCallerTexts LcTexts => LastCallerTexts.ForLocale(Session.Locale);
    private CallerLinks LcLinks => CallerLinks.Of(Ctl);

    /// <summary>The last-caller slice: the now-action (own conditions over the
    /// catalogue's neutral facts), its voice in whatever language and whatever
    /// state it holds, and the follow-through that writes the outcome back once
    /// its order has left the register.</summary>
    private PosCommandHandler LastCallerCommands() => new(LcFacts, LcLabel, LcRun, LcHint);

    /// <summary>
    /// Reading the command facts is also what drives the call's follow-through.
    /// </summary>
    private PosCommandContext LcFacts(PosCommandContext c)
    {
        // Every read of the commands also steps the linked call's follow-through.
        LcStepLink();
        string? loc = _ui.Location?.Id;

        return c.With("lc.on", true)
            .With("lc.location", loc is not null)
            // Re-lit (or cleared) by what OpenLastCallerAsync probed.
            .With("lc.noJournal", loc is not null && loc == _lcNoJournalLocation);
    }

    private string? LcLabel(string id)
    {
        if (id != "lastCaller") return null;

        return "📞 " + LcTexts.Cmd;
    }

    private string? LcHint(string id)
    {
        if (id != "lastCaller") return null;
        // The journal was gone when opened, or just found gone by the read.
        string? loc = _ui.Location?.Id;

        return loc is not null && loc == _lcNoJournalLocation ? LcTexts.NoJournal : LcTexts.Offline;
    }

    private bool LcRun(string id)
    {
        if (id != "lastCaller") return false;

        CloseTicketSheet();
        _ = OpenLastCallerAsync();
        return true;
    }

    /// <summary>Steps the follow-through: a link to another location or another
    /// order is dropped; once the linked order has left the register (no lines,
    /// nothing submitting) the call's outcome is written back.</summary>
    private void LcStepLink()
    {
        CallerLink? link = LcLinks.Current;
        if (link is null) return;
        string? loc = _ui.Location?.Id;
        // A ticket opened at another location never carries the call.
        if (loc is not null && loc != link.LocationId)
        {
            LcLinks.ClearIf(link);
            return;
        }
        // A different bill on the register: the call is no longer linked to it.
        if (_ui.TargetOrder is { } target && target.OrderId != link.OrderId)
        {
            LcLinks.ClearIf(link);
            return;
        }
        string? orderId = link.OrderId;
        // The outcome goes out only once the linked ticket is empty and not submitting.
        // `_lcOutcomeSending` keeps a second read of the commands from starting a second send
        // while one is in flight.
        if (orderId is null || _ui.Submitting || _ui.Lines.Count > 0 || _lcOutcomeSending) return;
        // The link is cleared before the send starts, so an outcome that fails to send is not
        // written and is never tried again for this call.
        LcLinks.ClearIf(link);
        _lcOutcomeSending = true;
        _ = SendCallOutcomeAsync(link.LocationId, link.CallId, orderId);
    }

    private async Task SendCallOutcomeAsync(string loc, string callId, string orderId)
    {
        try
        {
            var owner = await Session.Auth.Sessions.CurrentOwnerIdAsync(Session.Life);
            await LcClient.OutcomeAsync(owner, loc, callId, orderId, Session.Life);
        }
        catch (Exception ex) when (ex is OperationCanceledException or System.Net.Http.HttpRequestException or System.IO.IOException
                                       or Garvora.Core.Support.GarvoraCoreException)
        {
            /* offline or a mid-delete race: the outcome is not written */
        }
        finally
        {
            // Cleared on every path, so a later step can send again once this send has finished.
            _lcOutcomeSending = false;
        }
    }

    private async Task OpenLastCallerAsync()
    {
        if (_ui.Location?.Id is not { } loc) return;

        LastCallerTexts t = LcTexts;
        if (!Session.Network.IsOnline())
        {
            await GarvoraDialogs.AlertAsync(this, t.Title, t.Offline, "pos-caller-offline");
            return;
        }

        string owner;
        // Cancellation while resolving the owner opens no sheet.
        try { owner = await Session.Auth.Sessions.CurrentOwnerIdAsync(Session.Life); }
        catch (OperationCanceledException) { return; }

        IReadOnlyList<CallerCall> calls = Array.Empty<CallerCall>();
        string state = "loading";
        var identities = new Dictionary<string, CallerIdentity>(StringComparer.Ordinal);
        var asked = new HashSet<string>(StringComparer.Ordinal);
        // Order type is a register state: pickup/delivery choices only show here.
        IReadOnlyList<CallerTicketMode> modes = PosCaller.Modes(O.OrderType && _ui.View.ShowOrderTypeToggle, true);
        ContentControl host = new() { IsTabStop = false, Focusable = false };
        GarvoraDialog dialog = new GarvoraDialog
        {
            Title = t.Title,
            PrimaryText = t.Close,
            ShowSecondary = false,
            PrimaryTestId = Ux.Id("pos-caller-close"),
        };
        // Polls the journal while the sheet is open.
        var timer = new DispatcherTimer { Interval = LastCallerPoll };
        // This is cleared when the sheet closes, so refreshes still in flight neither resolve
        // identities nor redraw a closed sheet.
        bool alive = true;

        async Task StitchAbsenceAsync()
        {
            // A failed stitch is reported once per absence run.
            if (calls.Count == 0 || LcLinks.TakeAbsenceReport(owner) is not { } absence) return;
            await LcClient.ReportAsync(calls[0].Call, absence.StableAt, absence.BridgedIds, Session.Life).ConfigureAwait(false);
        }

        async Task RefreshAsync(bool first)
        {
            // A read is loud on the sheet's first refresh and while recovering from offline.
            // Routine timer reads stay quiet.
            bool loud = first || state == "offline";
            // The absence is stitched against the calls already shown, and again after the fresh
            // list arrives. The report is taken once, so only the first stitch that finds one
            // sends it.
            await StitchAbsenceAsync().ConfigureAwait(false);
            try
            {
                calls = await LcClient.RecentAsync(owner, loc, loud, Session.Life).ConfigureAwait(false);
                _lcNoJournalLocation = null;
                if (calls.Count > 0 && !calls[0].Call.Cancel && LcLinks.Current is null) // the register's earlier order outranks the newcomer's poll
                    LcLinks.NoteBoardOrder(loc, calls[0].Call.Received);
                await StitchAbsenceAsync().ConfigureAwait(false);
                // With no ticket modes on offer the sheet shows "deadline" whether or not a call
                // exists. Otherwise it shows "idle" for no call and "shown" for a call.
                state = calls.Count == 0
                    ? (modes.Count > 0 ? "idle" : "deadline")
                    : (modes.Count > 0 ? "shown" : "deadline");
            }
            catch (PosCallerFlood)
            {
                // Also when already shown: the failed refresh must never keep a
                // stale last call on the button while the service is gone.
                calls = Array.Empty<CallerCall>();
                state = "offline";
            }
            catch (PosCallerNoJournal)
            {
                calls = Array.Empty<CallerCall>();
                _lcNoJournalLocation = loc; // re-lights the caller command's hint
                state = "noJournal";
            }
            catch (Exception ex) when (ex is OperationCanceledException or System.Net.Http.HttpRequestException or System.IO.IOException)
            {
                // Routine offline: the shown calls are dropped only on a loud read.
                if (loud) { calls = Array.Empty<CallerCall>(); state = "offline"; }
            }
            if (!alive) return;
            await ResolveIdentityAsync().ConfigureAwait(false);
            // The refresh continues off the UI thread after ConfigureAwait(false), so the body and
            // the commands are repainted through the dispatcher. `alive` is checked again because
            // the sheet may have closed in the meantime.
            await Dispatcher.UIThread.InvokeAsync(() => { if (alive) { host.Content = Render(); Ctl.PaintCommands(); } });
        }

        async Task ResolveIdentityAsync()
        {
            // The shown call's caller is looked up by its number: bounded reads, each call probed once.
            if (calls.Count == 0 || calls[0].Candidate is null) return;
            // `asked` lets each request id be resolved at most once while the sheet is open,
            // however often the timer fires.
            if (!asked.Add(calls[0].Call.RequestId)) return;
            await LcClient.ResolveAsync(calls[0], identities, Session.Life).ConfigureAwait(false);
        }

        Control Render()
        {
            CallerCall? call = calls.Count > 0 ? calls[0] : null;
            string? name = call is not null && identities.TryGetValue(call.Call.RequestId, out CallerIdentity? known) ? known.Name : null;
            return LastCallerBody(t, state, call, name, modes,
                async m =>
                {
                    if (call?.Candidate is not { } candidate) // no ticket belongs to a call without a candidate
                    {
                        return;
                    }
                    if (await StartCallerTicketAsync(candidate, m, name))
                    {
                        dialog.Close();
                    }
                },
                () => { _ = RefreshAsync(first: false); });
        }

        timer.Tick += (_, _) => { _ = RefreshAsync(first: false); };
        host.Content = Render();
        dialog.Content = Scrolled(host, 520);
        // The first, loud refresh starts before the sheet is shown, so loading is visible at once.
        _ = RefreshAsync(first: true);
        timer.Start();
        try { await GarvoraDialogs.ShowAsync(this, dialog.TestId("pos-caller-sheet")); }
        finally
        {
            alive = false;
            // Stopping in `finally` ends the polling even when the dialog throws.
            timer.Stop();
        }
    }

    /// <summary>Starts a ticket for the caller in the chosen mode and links the
    /// call to it, so the follow-through is bound to this call's id.</summary>
    private async Task<bool> StartCallerTicketAsync(CallerCandidate c, CallerTicketMode mode, string? name)
    {
        LastCallerTexts t = LcTexts;
        // Starting a caller ticket replaces the current one, so a ticket with lines asks first.
        if (_ui.Lines.Count > 0)
        {
            var confirm = new GarvoraDialog
            {
                Title = t.ReplaceTitle,
                Content = GarvoraDialogs.Message(t.ReplaceConfirm),
                PrimaryText = t.ReplaceOk,
                SecondaryText = t.Close,
                PrimaryTestId = Ux.Id("pos-caller-replace-ok"),
                SecondaryTestId = Ux.Id("pos-caller-replace-cancel"),
            }.TestId("pos-caller-replace");
            if (!await GarvoraDialogs.ShowAsync(this, confirm)) return false;
        }
        string? loc = _ui.Location?.Id;
        if (loc is null) return false;
        // The address is fetched before the current ticket is replaced. If the fetch throws, the
        // register's ticket is left untouched.
        var address = mode == CallerTicketMode.Delivery
            ? await LcClient.LastDeliveryAsync(loc, c.Phone, Session.Life)
            : null;
        LcLinks.Clear(); // one buzzer at a time: an earlier adopted call loses its stepper
        _taking.NewTicket();
        if (mode == CallerTicketMode.Pickup) Ctl.SetOrderType("pickup");
        if (mode == CallerTicketMode.Delivery)
        {
            // The caller's last delivery address, if any, prefills the ticket.
            Ctl.StartDeliveryTicket(address?.Address, address?.Id);
        }
        string? denied = await Ctl.AttachCustomerAsync(new PosTicketCustomer(c.Phone, name), OperatorSub);
        if (denied is not null)
        {
            // Refused: say why and leave the call unlinked.
            Session.ShowFlash(denied);
            QueueRender();
            return false;
        }
        // The call is linked only after the customer was attached. A refused attach leaves no
        // follow-through that could write an outcome.
        LcLinks.Start(c.CallId, loc);
        if (mode == CallerTicketMode.Delivery)
        {
            // The delivery quote starts only once the ticket is set up and linked.
            _ = QuoteDeliveryIfDueAsync(false);
        }
        // The toast names the caller, or shows the masked phone when no name is known. A delivery
        // without a saved address gets its own toast.
        Session.ShowFlash(mode == CallerTicketMode.Delivery && address is null
            ? t.NoAddressToast
            : LastCallerTexts.Fill(t.StartedToast, "name", name ?? PosCustomer.Mask(c.Phone)));
        QueueRender();
        return true;
    }

    // ── network return ─────────────────────────────────────────

    /// <summary>Opens the search sheet, optionally seeded with the typed token,
    /// and hands the matched order to <see cref="ReceiptsView"/>'s network-refund mode.</summary>
    private async Task NetworkReturnAsync(string? query = null)
    {
        PosReceiptsModel model = _shell.Models.Receipts;
        PosNetworkReturnTexts t = model.NetworkTexts;
        IReadOnlyList<(string, string)> locations = model.NetworkLocations;
        // With no locations there is nothing to search, so no sheet is shown.
        if (locations.Count == 0) return; // nothing to search

        // The search sheet's state and rendering live in NetworkReturnSearch (.NetworkReturn).
        NetworkReturnSearch s = new() { locations = locations, t = t, model = model, view = this };
        TextBox search = s.search = Ux.Input(Ux.Id("pos-network-return-search"), t.SearchLabel, (query ?? "").Trim(), maxLength: 128);
        ContentControl whereHost = s.whereHost = new() { IsTabStop = false, Focusable = false };
        ContentControl body = s.body = new() { IsTabStop = false, Focusable = false };
        Button find = s.find = Ux.Button(t.Search, "pos-network-return-find", () => _ = s.RunSearchAsync(), kind: ButtonKind.Primary);
        // Search on Enter, find enabled while the field has anything.
        search.TextChanged += s.OnSearchTextChanged;
        search.KeyDown += s.OnSearchKeyDown;
        s.RenderWhere();
        s.RenderBody();
        // A seeded query starts searching right away, before the sheet appears.
        if (s.Query().Length > 0) _ = s.RunSearchAsync();

        GarvoraDialog dlg = s.dlg = new GarvoraDialog
        {
            Title = "🏬 " + t.Title,
            Content = Ux.Column(8, Ux.Split(search, find), whereHost, body),
            ShowSecondary = false,
            PrimaryText = t.Close,
            PrimaryTestId = "pos-network-return-close",
        };
        // `picked` is set only by choosing a match, which closes with true. Closing the sheet any
        // other way opens nothing.
        if (await GarvoraDialogs.ShowAsync(this, dlg.TestId("pos-network-return-modal")) && s.picked is { } p)
        {
            model.OpenNetworkRefund(p.Item1, p.Item2, model.NetworkTexts.CashierOf(p.Item1.LocationId));
            model.LoadAsync();
            _shell.Open(new ReceiptsView(_shell, model), "receipts", SheetPlacement.Right, 600);
        }
    }

    // ── small panels the sheets compose with ──────────────────────

    private static T Spaced<T>(T e, double bottom, double top = 0) where T : Control
    {
        e.Margin = new Thickness(0, top, 0, bottom);
        return e;
    }

    /// <summary>ISO timestamp → local dd.MM.yyyy HH:mm; empty when it does not parse.</summary>
    private static string When(string? iso) => !DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset t) ? "" : t.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
}
