/*
 * Helper classes nested in the order-taking view, each holding the state its closures need. The
 * caller classes start a ticket for a picked caller and load each phone's caller identity,
 * redrawing the picker when either finishes. NetworkReturnSearch drives the network return dialog:
 * RunSearchAsync sets loading, error and result, RenderBody draws whatever they hold, and Pick
 * records the chosen receipt and mode before closing the dialog. ChoiceDraft and StickyChoicePick
 * build choice specs and handle taps; a tap handler returns true only when the caller should go on
 * and dispatch, and otherwise queues a render itself. GuestPay and GuestPick carry a guest's pay
 * steps and filter lines by guest number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Orders.Bill;
using Garvora.Orders.Taking;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Design.Look;
using Garvora.Pos.Design.Texts;
using Garvora.Pos.Money;
using Garvora.Pos.Money.NetworkReturn;
using Garvora.Pos.Taking;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    private sealed partial class CallerPicker
    {
        /// <summary>
        /// The pending flag stops re-entry. The picker is redrawn before and after the await, and
        /// it closes with true only when StartCallerTicketAsync reports success, so a failed start
        /// leaves it open and usable.
        /// </summary>
        public async Task StartTicketAsync(Garvora.Pos.Service.LastCaller.CallerCandidate c, Garvora.Pos.Service.LastCaller.CallerTicketMode mode, string name)
        {
            // A second tap while a start is in flight does nothing.
            if (this.pending)
                return;

            this.pending = true;
            // Redrawn with pending already set, so the picker shows the start as in flight while
            // it is awaited.
            this.host.Content = this.render();
            try
            {
                bool ok = await this.view.StartCallerTicketAsync(c, mode, name);
                // On false the dialog stays open for another try.
                if (ok)
                    this.dialog.RequestClose(true);
            }
            finally
            {
                // This runs on failure and on exception as well, so pending is always released.
                this.pending = false;
                // The alive check keeps a picker that has already gone from being drawn into
                // again.
                if (this.alive)
                    this.host.Content = this.render();
            }
        }
    }

    /// One caller ID lookup for a phone number.
    private sealed class CallerLookup
    {
        /// <summary>
        /// The same value is used for the request and as the key in the picker's identities.
        /// </summary>
        public string phone;

        public CallerPicker picker;

        /// <summary>
        /// The identity is fetched first, then stored and redrawn through the UI dispatcher,
        /// because identities and host belong to the picker's UI-side state.
        /// </summary>
        public async Task LookUpAsync()
        {
            Garvora.Pos.Service.LastCaller.CallerIdentity idt = await this.picker.view.LcClient.IdentityAsync(this.picker.loc, this.phone, this.picker.view.Session.Life);
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(delegate ()
            {
                // Indexer assignment, so a repeated lookup for the same phone replaces the earlier
                // identity instead of throwing.
                this.picker.identities[this.phone] = idt;
                if (this.picker.alive)
                    this.picker.host.Content = this.picker.render();
            }
            );
        }
    }

    /// <summary>
    /// The name the row shows; CallerRowStart adds the candidate and mode so Start can be bound as
    /// a plain action.
    /// </summary>
    private sealed class CallerRow
    {
        public string name;

        public CallerPicker picker;
    }

    private sealed class CallerRowStart
    {
        public Garvora.Pos.Service.LastCaller.CallerCandidate cand;

        public Garvora.Pos.Service.LastCaller.CallerTicketMode mode;

        public CallerRow row;

        public void Start()
        {
            // The task is not awaited, so Start returns as soon as the ticket start begins;
            // StartTicketAsync handles its own busy state and redraws.
            this.row.picker.StartTicketAsync(this.cand, this.mode, this.row.name);
        }
    }

    private sealed class NetworkReturnSearch
    {
        /// <summary>
        /// Pairs of location id (Item1) and display name (Item2), as LocationName and RenderWhere
        /// read them.
        /// </summary>
        public IReadOnlyList<ValueTuple<string, string>> locations;

        public PosNetworkReturnTexts t;

        public TextBox search;

        /// <summary>
        /// Null means all locations; otherwise it is a location id, passed as is to
        /// NetworkLookupAsync.
        /// </summary>
        public string @where;

        /// Where makes sense only over several points.
        public ContentControl whereHost;

        public Button find;

        /// Work in progress, and how it ended up.
        public bool loading;

        /// <summary>
        /// Cleared together with result at the start of every run; RenderBody checks loading first,
        /// then error, then result.
        /// </summary>
        public NetworkLookupError? error;

        public NetworkLookupResult result;

        /// The area a result fills.
        public ContentControl body;

        public PosReceiptsModel model;

        /// <summary>
        /// Stays null until Pick, so after the dialog closes a null says no receipt was chosen.
        /// </summary>
        public ValueTuple<NetworkMatch, RefundMode>? picked;

        public GarvoraDialog dlg;

        /// A search that has been overtaken stops deciding anything.
        public int seq;

        public OrderTakingView view;

        /// <summary>
        /// FirstOrDefault on a value tuple yields (null, null) when no id matches, so an unknown id
        /// and an empty name both fall back to UnknownLocation.
        /// </summary>
        public string LocationName(string id)
        {
            string b = this.locations.FirstOrDefault(delegate (ValueTuple<string, string> l)
            {
                return l.Item1 == id;
            }
            ).Item2;
            if (b == null || b.Length <= 0)
                return this.t.UnknownLocation;

            return b;
        }

        /// Run the search.
        public void Search()
        {
            // The task is discarded; its outcome reaches the screen through RenderBody.
            this.RunSearchAsync();
        }

        /// What the field currently says, trimmed.
        public string Query()
        {
            // Null text becomes empty, so callers can test Length without a null check.
            return (this.search.Text ?? "").Trim();
        }

        /// Rebuild the choice of point; there is none over a single point.
        public void RenderWhere()
        {
            // With zero or one location, whereHost keeps whatever it already holds.
            if (this.locations.Count < 2)
                return;

            // The all option is marked when where is null. Each option's action only sets where
            // and redraws the selector, so a new point takes effect on the next search rather than
            // re-running the current one.
            List<ValueTuple<string, bool, Action>> options = new List<ValueTuple<string, bool, Action>>() { new ValueTuple<string, bool, Action>(this.t.WhereAll, this.@where == null, delegate () { this.@where = null; this.RenderWhere(); }) };
            foreach (ValueTuple<string, string> l in this.locations)
            {
                string id = l.Item1;
                string name = l.Item2;
                // id is a per-iteration local, so each delegate captures its own location.
                options.Add(new ValueTuple<string, bool, Action>(name, this.@where == id, delegate () { this.@where = id; this.RenderWhere(); }));
            }

            this.whereHost.Content = Ux.Column(4.0, Ux.Caption(this.t.WhereLabel), Ux.Segmented("pos-network-return-where", this.t.WhereLabel, options));
        }

        /// Whatever the body holds reflects the current state.
        public void RenderBody()
        {
            // The same rule as OnSearchTextChanged: Find is enabled only when idle and the trimmed
            // query is non-empty.
            this.find.IsEnabled = !this.loading && this.Query().Length > 0;

            StackPanel stack = new StackPanel();
            stack.Children.Add(OrderTakingView.Spaced<TextBlock>(Ux.Caption(this.t.Intro), 8.0, 0.0));
            // Loading takes precedence over error, and error over result; with none of them set,
            // only the intro shows.
            if (this.loading)
            {
                stack.Children.Add(Ux.Group("pos-network-return-loading", Ux.Caption(this.t.Searching), null));
            }
            else if (this.error != null)
            {
                NetworkLookupError reason = this.error.GetValueOrDefault();
                StackPanel failure = Ux.Column(8.0, Ux.Caption(PosNetworkReturn.LookupErrorText(this.t, reason)));
                // Every error except BadQuery gets a retry button, which re-runs whatever the
                // field holds then.
                if (reason != NetworkLookupError.BadQuery)
                    failure.Children.Add(Ux.Button(this.t.Search, "pos-network-return-retry", delegate { this.RunSearchAsync(); }, ButtonKind.Normal, true));

                stack.Children.Add(Ux.Group("pos-network-return-error", failure, null));
            }
            else if (this.result != null)
            {
                NetworkLookupResult r = this.result;
                // Failed points are counted into the Partial text; for example, two failures fill
                // "count" with "2", formatted in invariant culture.
                if (r.Failed.Count > 0)
                    stack.Children.Add(Ux.Group("pos-network-return-partial", Ux.Caption(PosNetworkReturnTexts.Fill(this.t.Partial, "count", r.Failed.Count.ToString(CultureInfo.InvariantCulture))), null));

                if (r.Truncated)
                    stack.Children.Add(Ux.Caption(this.t.Truncated));

                // With zero matches the empty notice shows and the loop below adds nothing.
                if (r.Matches.Count == 0)
                    stack.Children.Add(Ux.Group("pos-network-return-empty", Ux.Caption(this.t.NothingFound), null));

                foreach (NetworkMatch m in r.Matches)
                    stack.Children.Add(OrderTakingView.Spaced<Control>(this.MatchRow(m), 8.0, 0.0));
            }

            ContentControl contentControl = this.body;
            ScrollViewer content = new ScrollViewer();
            content.Content = stack;
            // Capped at 460 so that a long result list scrolls instead of growing the dialog.
            content.MaxHeight = 460.0;
            content.VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;
            contentControl.Content = content;
        }

        /// One row: the receipt as the customer brought it, and the two ways back. What is offered says what is still open — <see cref="PosNetworkReturn.HasRemaining" /> — and a receipt already returned in full says that instead of inviting a second return.
        public Control MatchRow(NetworkMatch m)
        {
            Garvora.Pos.Money.Receipt r = m.Receipt;
            // A number of zero or less shows "—". For example, receipt 15 at "Center" with order
            // A7 fills ReceiptOf with 15 and Center and appends " · #A7".
            string header = PosNetworkReturnTexts.Fill(PosNetworkReturnTexts.Fill(this.t.ReceiptOf, "number", r.Number > 0 ? r.Number.ToString(CultureInfo.InvariantCulture) : "—"), "name", this.LocationName(m.LocationId)) + ((string.IsNullOrEmpty(r.OrderNumber) ? "" : " · #" + r.OrderNumber));
            // The receipt's own currency is used, falling back to the model's when the receipt has
            // none.
            StackPanel body = Ux.Column(2.0, Ux.Split(Ux.Text(header, "Garvora.Text.Body"), Ux.Text(BillMoney.Format(r.Total, r.Currency ?? this.model.Currency), "Garvora.Text.Body")));
            List<string> meta = new List<string>() { OrderTakingView.When(r.IssuedAt) };
            string cashier = r.Cashier.Name;
            if (cashier != null && cashier.Length > 0)
                meta.Add(cashier);

            bool hasRemaining = PosNetworkReturn.HasRemaining(m);
            // The refunded-so-far amount shows only while something is still open; a fully
            // refunded receipt shows FullyRefunded instead.
            if (m.Refunded > 0.0 && hasRemaining)
                meta.Add(PosNetworkReturnTexts.Fill(this.t.RefundedSoFar, "amount", BillMoney.Format(m.Refunded, r.Currency ?? this.model.Currency)));

            if (!hasRemaining)
                meta.Add(this.t.FullyRefunded);

            // Null and empty parts are dropped before joining with " · ", so a missing cashier
            // leaves no stray separator.
            body.Children.Add(Ux.Caption(string.Join(" · ", meta.Where(delegate (string s)
            {
                if (s != null)
                    return s.Length > 0;

                return false;
            }))));
            // At most the first six items are listed.
            foreach (ReceiptItem it in r.Items.Take(6))
                body.Children.Add(Ux.Caption("• " + it.Name + " × " + it.Qty.ToString("0.###", CultureInfo.InvariantCulture)));

            // Refund and Exchange are offered only while HasRemaining holds.
            if (hasRemaining)
                body.Children.Add(OrderTakingView.Spaced<StackPanel>(Ux.Row(Ux.Button(this.t.Refund, "pos-network-return-refund", delegate { this.Pick(m, RefundMode.Refund); }, ButtonKind.Normal, true), Ux.Button(this.t.Exchange, "pos-network-return-exchange", delegate { this.Pick(m, RefundMode.Exchange); }, ButtonKind.Normal, true)), 0.0, 6.0));

            return Ux.Group("pos-network-return-row", body, header);
        }

        /// Close with the chosen row and the chosen mode; picked says what the caller opens next.
        public void Pick(NetworkMatch m, RefundMode mode)
        {
            // Set before the close request, so it is already in place when the close is handled;
            // with no dialog, only picked is set.
            this.picked = new ValueTuple<NetworkMatch, RefundMode>(m, mode);
            this.dlg?.RequestClose(true);
        }

        /// Run the search the field currently holds, one going at a time — a fresh search overtakes a slow one and its answer is dropped.
        public async Task RunSearchAsync()
        {
            string query = this.Query();
            // An empty query returns without touching the state or the body.
            if (query.Length == 0)
                return;

            // Each run takes the next sequence number as its ticket; a later run's ticket makes
            // this one stale.
            int run = this.seq + 1;
            this.seq = run;
            this.loading = true;
            this.error = null;
            // The previous outcome is cleared so that RenderBody shows Searching while the lookup
            // runs.
            this.result = null;
            this.RenderBody();
            try
            {
                NetworkLookupResult res = await this.model.NetworkLookupAsync(query, this.@where);
                if (run == this.seq)
                    this.result = res;
            }
            catch (NetworkLookupFailure nlf)
            {
                if (run == this.seq)
                    this.error = nlf.Reason;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                this.view.Session.Log.Warn("network-return", "поиск чека в других точках", ex);
                if (run == this.seq)
                    this.error = NetworkLookupError.Unavailable;
            }

            // A stale run leaves loading and the body alone. For example, run 1 is slow and run 2
            // sets seq to 2; when run 1 returns, 1 ≠ 2 and it stops, and run 2 later clears
            // loading and renders.
            if (run != this.seq)
                return;

            this.loading = false;
            this.RenderBody();
        }

        /// Typing changes what Search would mean, so the button follows the field.
        public void OnSearchTextChanged(object a, TextChangedEventArgs b)
        {
            this.find.IsEnabled = !this.loading && this.Query().Length > 0;
        }

        /// Enter runs the search without trips to the button.
        public void OnSearchKeyDown(object a, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;

            // Marked handled so the Enter key is not processed any further.
            e.Handled = true;
            _ = this.RunSearchAsync();
        }
    }

    /// One choice control, built for the label and working state the caller resolved. tid is the choice's test id and the prefix of its parts'.
    private sealed class ChoiceDraft
    {
        public string tid;

        public PosChoiceTexts t;

        public PosCommandState c;

        public string tail;

        public OrderTakingView view;

        public PosChoiceHost host;

        /// <summary>
        /// The choice id is tid + "-choice" and the current item keeps tid itself. The more and
        /// list ids come from tail, and the sizes come from the view.
        /// </summary>
        public PosChoiceSpec Spec(string label, bool armed, IReadOnlyList<PosChoiceItem> items)
        {
            return new PosChoiceSpec(this.tid + "-choice", this.t.GroupName(this.c.Id), label, armed, items)
            {
                CurrentTestId = tid,
                MoreTestId = Ux.Id(this.tail + "-more"),
                ListTestId = Ux.Id(this.tail + "-list"),
                ArrowMinDip = this.view.ChoiceArrowDip,
                MinHeight = this.view.ChoiceTargetDip
            };
        }

        /// A tap on the quantity's primary: it goes on, disarms the pending quantity or arms the preset.
        public bool QtyPrimaryTap()
        {
            // A pending quantity becomes an invariant string; null means nothing is armed.
            string armed = ((this.view._qtyArm.Pending is int cur) ? cur.ToString(CultureInfo.InvariantCulture) : null);
            int? last = this.host.QtyLast;
            // PresetPrimary decides from the armed and last values and returns the next state
            // together with the action to take.
            ValueTuple<PosChoicePresetState, PosChoicePresetAction> vt = PosChoiceStyles.PresetPrimary(new PosChoicePresetState(armed, (last.HasValue ? last.GetValueOrDefault().ToString(CultureInfo.InvariantCulture) : null)));
            PosChoicePresetState state = vt.Item1;
            PosChoicePresetAction a = vt.Item2;
            // True hands the tap on to the caller's dispatch; every other path queues a render and
            // returns false.
            if (a == PosChoicePresetAction.Dispatch)
                return true;

            if (a == PosChoicePresetAction.Disarm)
                this.view._qtyArm.Disarm();
            else if (int.TryParse(state.Armed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var q))
                this.view._qtyArm.Arm(q, this.view._ui.Lines);

            this.view.QueueRender();
            return false;
        }

        /// Picking the unit's value arms it; «другое…» asks instead of arming.
        public void QtyPick(PosChoiceItem i)
        {
            if (i.Value == "other")
            {
                // The prompt runs without being awaited, and QtyLast is left unchanged.
                this.view.QtyOtherAsync(this.host);
                return;
            }

            // Every value other than "other" must parse as an integer, otherwise int.Parse throws.
            int q = int.Parse(i.Value, CultureInfo.InvariantCulture);
            this.view._qtyArm.Arm(q, this.view._ui.Lines);
            // Remembered as QtyLast, which the primary tap passes to PresetPrimary as the last
            // value.
            this.host.QtyLast = q;
            this.view.QueueRender();
        }

        /// The sticky primary tap: only a dispatch goes on, anything else just redraws.
        public bool PrimaryTap()
        {
            PosChoicePresetAction a = this.view.Ctl.StickyPrimaryTap();
            if (a != PosChoicePresetAction.Dispatch)
            {
                this.view.QueueRender();
                return false;
            }

            return true;
        }
    }

    /// One pick in the sticky choice: a known key arms it, «другое…» or an unknown key opens the variant picker.
    private sealed class StickyChoicePick
    {
        public IReadOnlyList<PosStickyChoice> choices;

        public ChoiceDraft owner;

        public void Pick(PosChoiceItem i)
        {
            if (i.Value != OrderTakingView.OtherKey)
            {
                // If no key matches, control falls through to the variant picker, the same as
                // «другое…».
                PosStickyChoice c = this.choices.FirstOrDefault(delegate (PosStickyChoice x)
                {
                    return x.Key == i.Value;
                }
                );
                if (c != null)
                {
                    // Arms a list holding just this one choice.
                    this.owner.view.Ctl.ArmSticky([c]);
                    this.owner.view.QueueRender();
                    return;
                }
            }

            // The variant picker is not awaited, so the render is queued at once.
            this.owner.view.StickyVariantAsync();
            this.owner.view.QueueRender();
        }
    }

    /// A service guest's pay: flashes when the pay was not sent.
    private sealed class GuestPay
    {
        public Func<Task> after;

        public OrderTakingView view;

        public GarvoraDialog dlg;

        public OrderSummary order;

        /// <summary>
        /// Returns a completed task so that it fits a Func&lt;Task&gt; step.
        /// </summary>
        public Task FlashUnsent()
        {
            this.view.Session.ShowFlash(PosAppStrings.ServiceGuestPayUnsent);
            return Task.CompletedTask;
        }
    }

    /// Picks one guest's lines.
    private sealed partial class GuestPick
    {
        public int guestNo;

        public bool unsent;

        public GuestPay pay;

        public Func<Task> stepOne;

        public Func<Task> stepTwo;

        public bool IsGuestLine(TicketLine l)
        {
            // A line with no guest number counts as guest 0, so it matches only when guestNo is 0.
            return l.GuestNo.GetValueOrDefault() == this.guestNo;
        }
    }
}
