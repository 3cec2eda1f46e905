/*
 * Small state holders that back the order-taking screen's dialogs and ticket-line buttons. Each
 * nested class keeps the controls and current picks of one dialog or row, and its methods are
 * handed to buttons, chips and text-change events as callbacks. Most dialog holders share one
 * loop: Fill rebuilds the pickers from the current fields, and each option's action writes a field
 * and then calls Fill again, so the highlighted option follows the pick. Actual work is passed on
 * to the view's Ctl controller, its session, or the shell models.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Garvora.Core.Models;
using Garvora.Orders.Taking;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Design.Model;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Advance;
using Garvora.Pos.Money.Comp;
using Garvora.Pos.Money.GiftCardLoad;
using Garvora.Pos.Service.AdScreen;
using Garvora.Pos.Service.FeatureCommands;
using Garvora.Pos.Taking;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    /// <summary>Today's kitchen print; a flash tells when no ticket came out.</summary>
    private sealed partial class TodayPrint
    {
        internal async Task PrintAsync()
        {
            // The flash shows in two cases: when the session has no kitchen printer, made stays
            // null, and when the print call returns null or 0. Any positive result stays silent.
            int? made = view.Session.KitchenPrint is null
                ? null : await view.Session.KitchenPrint.PrintAskedAsync(orderId, view.Session.Life);
            if (made is null or 0) view.Session.ShowFlash(t.NoChangesToPrint);
        }
    }

    /// <summary>Scope, duration and reason of an advert screen pause.</summary>
    private sealed class AdPauseChoice
    {
        /// <summary>
        /// Set when the pause was started from one particular monitor; together with monitors, it
        /// decides whether the scope picker is offered.
        /// </summary>
        internal AdMonitorView? monitor;
        internal int monitors;
        internal ContentControl scope = null!;
        internal AdScreenTexts t = null!;
        /// <summary>
        /// True means the pause covers every screen, false only the one monitor.
        /// </summary>
        internal bool all;
        internal ContentControl dur = null!;
        internal AdDuration duration;
        internal ContentControl why = null!;
        internal string? reason;

        internal void Fill()
        {
            // The scope picker is built only for a known monitor when more than one monitor
            // exists. Otherwise scope keeps its earlier content and all keeps its current value.
            if (monitor is not null && monitors > 1)
                scope.Content = Ux.Segmented(Ux.Id("pos-ad-screen-pause-scope"), t.Scope, [
                    (t.ScopeScreen, !all, () => { all = false; Fill(); }),
                    (t.ScopeAll, all, () => { all = true; Fill(); }),
                ]);
            // The duration picker's callback stores the new duration and then refills, so the new
            // choice shows as selected.
            dur.Content = DurationPicker(t, duration, d => { duration = d; Fill(); }, "pos-ad-screen-pause-duration");
            // Tapping the reason that is already selected clears it back to null, so a pause may
            // end up with no reason.
            why.Content = Ux.Segmented(Ux.Id("pos-ad-screen-pause-reason"), t.Reason, [
                (t.ReasonInspection, reason == "inspection", () => { reason = reason == "inspection" ? null : "inspection"; Fill(); }),
                (t.ReasonOther, reason == "other", () => { reason = reason == "other" ? null : "other"; Fill(); }),
            ]);
        }
    }

    /// <summary>Item search, screen, duration and reason for hiding an item on the advert screens.</summary>
    private sealed class AdExcludeChoice
    {
        internal StackPanel results = null!;
        internal TextBox input = null!;
        internal OrderTakingView view = null!;
        internal AdScreenTexts t = null!;
        /// <summary>
        /// Stays null until a result chip is tapped.
        /// </summary>
        internal string? itemId;
        internal AdScreenState state = null!;
        internal ContentControl where = null!;
        /// <summary>
        /// Null stands for all screens; otherwise it holds the Id of one monitor.
        /// </summary>
        internal string? monitorId;
        internal ContentControl dur = null!;
        internal AdDuration duration;
        internal ContentControl why = null!;
        internal string? reason;

        internal void Search()
        {
            // The list is rebuilt from scratch on every call, so an empty or whitespace-only query
            // leaves it empty.
            results.Children.Clear();
            var query = (input.Text ?? "").Trim();
            if (query.Length == 0)
                return;
            // At most 12 hits come back from the view's category data.
            var hits = PosPcCommands.PriceLookup(view._ui.Categories, query, 12);
            if (hits.Items.Count == 0)
            {
                results.Children.Add(Ux.Group("pos-ad-screen-exclude-empty", Ux.Muted(t.SearchEmpty), null));
                return;
            }
            // The chip for the picked item is highlighted. Tapping a chip stores its Id and reruns
            // Search with the unchanged query, which redraws the same list with the highlight
            // moved.
            foreach (var it in hits.Items)
                results.Children.Add(Ux.Chip(it.Name, it.Id == itemId, Ux.Id("pos-ad-screen-exclude-item-" + it.Id),
                    () => { itemId = it.Id; Search(); }));
        }

        internal void Fill()
        {
            // A scope picker appears only with more than one monitor. Its first option, all, maps
            // to a null monitorId and is followed by one option per monitor, so monitors A and B
            // give three options.
            if (state.Monitors.Count > 1)
                where.Content = Ux.Segmented(Ux.Id("pos-ad-screen-exclude-scope"), t.Scope, [
                    (t.ScopeAll, monitorId == null, new Action(() => { monitorId = null; Fill(); })),
                    .. state.Monitors.Select(m => (m.Name, monitorId == m.Id, new Action(() => { monitorId = m.Id; Fill(); }))),
                ]);
            dur.Content = DurationPicker(t, duration, d => { duration = d; Fill(); }, "pos-ad-screen-exclude-duration");
            // Unlike the pause dialog, tapping a reason always sets it and never clears it, so
            // once chosen a reason can only be switched.
            why.Content = Ux.Segmented(Ux.Id("pos-ad-screen-exclude-reason"), t.Reason, [
                (t.ReasonSoldOut, reason == "sold_out", () => { reason = "sold_out"; Fill(); }),
                (t.ReasonInspection, reason == "inspection", () => { reason = "inspection"; Fill(); }),
                (t.ReasonOther, reason == "other", () => { reason = "other"; Fill(); }),
            ]);
        }

        /// <summary>
        /// Every text change reruns the search, so results follow each keystroke.
        /// </summary>
        internal void OnInputChanged(object? sender, TextChangedEventArgs e) => Search();

        internal void FocusInput() => input.Focus();
    }

    /// <summary>Per-guest payment dialog; the chosen action runs after it closes.</summary>
    private sealed class GuestPaySplit
    {
        /// <summary>
        /// Null until a row's Choose stores the action to run once the dialog has closed.
        /// </summary>
        internal Func<Task>? after;
        internal OrderTakingView view = null!;
        internal GarvoraDialog dlg = null!;
        internal OrderSummary order = null!;

        /// <summary>
        /// Returns a completed task so it can stand in for any row action of type Func&lt;Task&gt;.
        /// </summary>
        internal Task ShowUnsent()
        {
            view.Session.ShowFlash(PosAppStrings.ServiceGuestPayUnsent);
            return Task.CompletedTask;
        }
    }

    /// <summary>One guest's row in the per-guest payment dialog.</summary>
    private sealed class GuestPayRow
    {
        internal int no;
        internal bool unsent;
        internal GuestPaySplit owner = null!;

        /// <summary>
        /// A line with no guest number counts as guest 0, so a row whose no is 0 gathers the
        /// unassigned lines.
        /// </summary>
        internal bool IsGuest(TicketLine l) => l.GuestNo.GetValueOrDefault() == no;

        internal void Choose(Func<Task> act)
        {
            // For a row flagged unsent, the requested action is swapped for the unsent flash. The
            // dialog is closed in both cases.
            owner.after = unsent ? owner.ShowUnsent : act;
            owner.dlg.RequestClose(false);
        }

        /// <summary>
        /// The precheck call is wrapped in a lambda, so nothing prints until the stored action is
        /// invoked.
        /// </summary>
        internal void PrintPrecheck() => Choose(() => owner.view._shell.Models.GuestPay.PrintPrecheckAsync(owner.order, no));

        internal void Pay() => Choose(() => owner.view.GuestPayAsync(owner.order, no));
    }

    /// <summary>Kitchen message text with its length counter.</summary>
    private sealed class KitchenMessage
    {
        internal TextBox text = null!;
        internal TextBlock counter = null!;
        internal PosKitchenMsgTexts st = null!;
        internal GarvoraDialog dlg = null!;

        internal void UpdateCounter()
        {
            // The length is counted after PosKitchenMsgs.Normalize, so the counter and the
            // primary-button check both use the normalized text.
            int n = PosKitchenMsgs.Normalize(text.Text ?? "").Length;
            // Fills the {n} and {max} placeholders, with max fixed at 280: a normalized length of
            // 12 shows 12 against 280.
            counter.Text = st.TextCounter
                .Replace("{n}", n.ToString(CultureInfo.CurrentCulture))
                .Replace("{max}", 280.ToString(CultureInfo.CurrentCulture));
            // The primary button stays off while the normalized text is empty.
            dlg.IsPrimaryEnabled = n > 0;
        }

        internal void OnTextChanged(object? sender, TextChangedEventArgs e) => UpdateCounter();

        /// <summary>
        /// Focus waits for the attached event, when the text box is part of the visual tree.
        /// </summary>
        internal void OnAttached(object? sender, RoutedEventArgs e) => text.Focus();

        internal void UsePreset(string preset)
        {
            text.Text = preset;
            // Puts the caret after the preset so that typing continues at its end.
            text.CaretIndex = preset.Length;
        }
    }

    /// <summary>The buttons on one ticket line.</summary>
    private sealed class LineActions
    {
        internal OrderTakingView view = null!;
        internal TicketLine line = null!;

        internal void CycleGuest() => view.Ctl.CycleLineGuest(line.LineId);

        internal void CycleCourse() => view.Ctl.CycleLineCourse(line.LineId);

        internal void Select()
        {
            // Selection lives on the view, and the whole ticket is re-rendered to show it.
            view._selectedLineId = line.LineId;
            view.RenderTicket();
        }

        /// <summary>
        /// Quantity changes go through the controller as a delta of -1 or +1 on this line's Id.
        /// </summary>
        internal void Decrease() => view.Ctl.ChangeLineQty(line.LineId, -1);

        internal void Increase() => view.Ctl.ChangeLineQty(line.LineId, 1);

        /// <summary>
        /// Removal goes through the view's RemoveWithUndo rather than straight to the controller.
        /// </summary>
        internal void Remove() => view.RemoveWithUndo(line.LineId);
    }

    private sealed class GuestSelect
    {
        internal int g;
        internal OrderTakingView view = null!;

        internal void Select() => view.Ctl.SelectGuest(g);
    }

    private sealed class TipPercent
    {
        internal int p;
        internal OrderTakingView view = null!;

        /// <summary>
        /// The new tip comes from PosTicketBlocks.TogglePercent, given the ticket's current tip and
        /// this button's percent, and is then set on the ticket.
        /// </summary>
        internal void Toggle() => view.Ctl.SetTicketTip(PosTicketBlocks.TogglePercent(view._ui.TicketTip, p));
    }

    /// <summary>Cash or card for an advance payment; the card note shows only for card.</summary>
    private sealed class AdvanceMethod
    {
        internal ContentControl chips = null!;
        internal PosAdvanceTexts t = null!;
        /// <summary>
        /// Starts empty, so no chip is highlighted and the card note stays hidden until cash or
        /// card is picked.
        /// </summary>
        internal string method = "";
        internal TextBlock cardNote = null!;

        internal void Fill()
        {
            chips.Content = Ux.Segmented(Ux.Id("pos-advance-method"), t.Method, [
                (t.Cash, method == "cash", () => { method = "cash"; Fill(); }),
                (t.Card, method == "card", () => { method = "card"; Fill(); }),
            ]);
            // The card note shows only while card is the chosen method.
            cardNote.IsVisible = method == "card";
        }
    }

    private sealed class CellMatch
    {
        internal PosCommandState c = null!;

        /// <summary>
        /// A pad cell matches when its Id equals the command state's Id.
        /// </summary>
        internal bool Matches(PosPadCell x) => x.Id == c.Id;
    }

    /// <summary>QR payment dialog state.</summary>
    private sealed partial class QrPay
    {
        internal OrderTakingView view = null!;
        internal bool takeRestPicked;
        internal GarvoraDialog? dlg;
        internal TextBlock errorText = null!;
        internal UserControl error = null!;
        internal bool open;
        internal QrPayTexts t = null!;

        internal void TakeRest()
        {
            // The flag is set before closing, so it can be read once the dialog has closed.
            takeRestPicked = true;
            dlg?.RequestClose(false);
        }

        internal void ShowError(string text)
        {
            errorText.Text = text;
            error.IsVisible = true;
        }

        /// <summary>
        /// Clears open and returns the assigned value, false.
        /// </summary>
        internal bool MarkClosed(Task<bool> closed) => open = false;
    }

    private sealed class QrLink
    {
        internal QrPayLink link = null!;
        internal QrPay owner = null!;

        internal void Copy() => owner.view.CopyLinkAsync(link.Url, owner.t);
    }

    /// <summary>Staff meal dialog: who eats, the day's usage against the policy, and the note.</summary>
    private sealed class StaffMealChoice
    {
        internal string? meSub;
        internal IReadOnlyList<EmployeeEntry> staff = null!;
        internal string? meName;
        internal IReadOnlyList<StaffMealEntry> day = null!;
        internal string kind = "";
        internal string? pickedSub;
        internal StaffMealPolicy policy = null!;
        internal double subtotal;
        internal string? pickedName;
        internal TextBox note = null!;
        internal ContentControl kindHost = null!;
        internal PosCompTexts t = null!;
        internal ContentControl meHost = null!;
        internal TextBox search = null!;
        internal ContentControl staffListHost = null!;
        internal Control? staffBlock;
        internal ContentControl staffHost = null!;
        internal string cur = "";
        internal bool manager;
        internal ContentControl usageHost = null!;
        internal ContentControl errorHost = null!;
        internal bool showErrors;
        internal GarvoraDialog? dlg;
        internal OrderTakingView view = null!;

        internal bool IsMe(EmployeeEntry e) => e.Sub == meSub;

        /// <summary>
        /// Looks in the staff list first. If the sub is not there but is the current user's, meName
        /// is used, and otherwise the result is null.
        /// </summary>
        internal string? NameOf(string sub)
            => staff.FirstOrDefault(e => e.Sub == sub)?.Name ?? (sub == meSub ? meName : null);

        internal StaffMealDraft Draft()
        {
            // Only a staff meal takes the picked person into account; for a guest meal the usage
            // is computed with a null sub.
            var usage = PosStaffMeal.Usage(day, kind == "staff" ? pickedSub : null);
            // Over-limit holds only for a staff meal with someone picked and at least one policy
            // breach for that person's day usage plus this subtotal.
            bool over = kind == "staff" && pickedSub != null && PosStaffMeal.Breaches(policy, usage, subtotal).Count > 0;
            // Sub and name are passed on only for a staff meal, so a guest draft carries nulls
            // even if someone was picked earlier.
            return new StaffMealDraft(kind, kind == "staff" ? pickedSub : null, kind == "staff" ? pickedName : null, note.Text, over);
        }

        internal void Fill()
        {
            kindHost.Content = Ux.Segmented(Ux.Id("pos-staff-meal-kind"), t.KindAria, [
                (t.KindStaff, kind == "staff", () => { kind = "staff"; Fill(); }),
                (t.KindGuest, kind == "guest", () => { kind = "guest"; Fill(); }),
            ]);
            if (kind == "staff")
            {
                var me = new WrapPanel();
                // The "me" button is added only when the current user's sub is known.
                if (!string.IsNullOrWhiteSpace(meSub))
                {
                    var mine = Ux.Button("🙋 " + t.StaffMe, Ux.Id("pos-staff-meal-me"),
                        () => { pickedSub = meSub; pickedName = meName; Fill(); }, ButtonKind.Normal, true);
                    mine.Margin = new Thickness(0, 0, 6, 6);
                    me.Children.Add(mine);
                }
                meHost.Content = me;

                var chips = new WrapPanel();
                var found = PosStaffMeal.Search(staff, search.Text);
                // At most 60 chips are drawn, even when the search finds more people.
                foreach (var e in found.Take(60))
                {
                    var sub = e.Sub;
                    // A blank name falls back to the sub, both on the chip and as the picked name.
                    var name = string.IsNullOrWhiteSpace(e.Name) ? sub : e.Name;
                    var chip = Ux.Chip(name, sub == pickedSub, Ux.Id("pos-staff-meal-staff-" + sub),
                        () => { pickedSub = sub; pickedName = name; Fill(); });
                    chip.Margin = new Thickness(0, 0, 6, 6);
                    chips.Children.Add(chip);
                }
                // found.Count counts every match, not just the 60 drawn. A scroller capped at 200
                // high holds the chips, and the no-staff caption shows only when nothing matched.
                Control list = found.Count != 0
                    ? new ScrollViewer
                    {
                        Content = chips,
                        MaxHeight = 200,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    }
                    : Ux.Caption(t.StaffNone);
                staffListHost.Content = Ux.Group("pos-staff-meal-staff-list", list, null);
                // Built on the first staff fill and reused later, so the search box and the hosts
                // are not placed into a new column on every fill.
                staffBlock ??= Ux.Labeled(t.StaffLabel, Ux.Column(6, meHost, search, staffListHost));
                staffHost.Content = staffBlock;
            }
            else
                staffHost.Content = null;

            var draft = Draft();
            var usage = Ux.Column(4);
            if (kind == "staff" && pickedSub != null)
            {
                var u = PosStaffMeal.Usage(day, pickedSub);
                // Fills name, n and sum in turn: a picked person with 2 meals today gets their
                // name, 2 and the priced total.
                usage.Children.Add(Ux.Caption(PosCompTexts.Fill(PosCompTexts.Fill(PosCompTexts.Fill(
                    t.UsageToday, "name", pickedName ?? ""),
                    "n", u.Count.ToString(CultureInfo.CurrentCulture)),
                    "sum", Ux.Price(u.Amount, cur))));
            }
            // Each daily limit is listed only when it is above zero, and the "none" line appears
            // only when the policy is not set.
            if (policy.PerDayCount > 0)
                usage.Children.Add(Ux.Caption(PosCompTexts.Fill(t.NormCount, "limit", policy.PerDayCount.ToString(CultureInfo.CurrentCulture))));
            if (policy.PerDayAmount > 0)
                usage.Children.Add(Ux.Caption(PosCompTexts.Fill(t.NormAmount, "limit", Ux.Price(policy.PerDayAmount, cur))));
            if (!policy.IsSet)
                usage.Children.Add(Ux.Caption(t.NormTitle + ": " + t.NormNone));

            var block = Ux.Column(4, Ux.Group("pos-staff-meal-usage", usage, null));
            // The manager flag chooses which of the two over-limit texts the warning banner shows.
            if (draft.OverLimit)
                block.Children.Add(Ux.Banner(manager ? t.OverLimit : t.OverLimitManager, BannerTone.Warning, Ux.Id("pos-staff-meal-over-limit")));
            usageHost.Content = block;

            var problem = PosStaffMeal.Problem(draft);
            // Errors stay hidden until showErrors is set. A missing person shows the pick-staff
            // text, and any other problem shows the note-required text.
            errorHost.Content = showErrors && problem != StaffMealProblem.None
                ? Toned(Ux.Caption(problem == StaffMealProblem.NoStaff ? t.PickStaff : t.NoteRequired), "Pos.DangerText")
                : null;
            ToolTip.SetTip(note, kind == "guest" ? t.NotePlaceholderGuest : t.NotePlaceholderStaff);
            if (dlg is not null)
                dlg.IsPrimaryEnabled = !view._ui.Submitting;
        }

        internal void OnSearchChanged(object? sender, TextChangedEventArgs e) => Fill();

        internal void OnNoteChanged(object? sender, TextChangedEventArgs e)
        {
            // Note edits refill only once errors are showing, so a note-required message updates
            // as the user types.
            if (showErrors)
                Fill();
        }

        internal StaffMealPolicy CurrentPolicy() => policy;

        internal void SetPolicy(StaffMealPolicy p)
        {
            // A new policy refills the dialog, so limits, usage and the over-limit banner follow
            // it.
            policy = p;
            Fill();
        }
    }

    /// <summary>Gift card number check; the button stays off while a check runs or the number is empty.</summary>
    private sealed partial class GiftCardCheck
    {
        internal TextBox number = null!;
        internal bool checking;
        internal ContentControl result = null!;
        internal PosGiftCardLoadTexts tl = null!;
        internal Button check = null!;
        internal OrderTakingView view = null!;
        internal LocationInfo location = null!;
        internal PosFeatureCommandsTexts t = null!;
        internal string cur = "";

        /// <summary>
        /// Starts the check without awaiting it; the task is discarded.
        /// </summary>
        internal void Check() => _ = CheckAsync();

        internal void OnNumberChanged(object? sender, TextChangedEventArgs e)
        {
            // Enabled only when no check is running and the number is not blank.
            check.IsEnabled = !checking && !string.IsNullOrWhiteSpace(number.Text);
            // Any earlier result is cleared, so it does not stay shown next to a changed number.
            result.Content = null;
        }
    }
}
