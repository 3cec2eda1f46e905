/*
 * Holds the helper objects behind the order-taking screen's dialogs and layout: per-guest actions
 * that close a dialog and queue a follow-up task, a height cap for the top scroll area, a customer
 * dialog with find and card tabs, a number picker and a discount editor. Each helper keeps
 * references to the controls it fills, and its Paint method rebuilds their content from current
 * state whenever text or UI state changes. Results are handed back through fields (pay.after,
 * picked, removed) that are set before RequestClose, so the caller can read them once the dialog
 * has closed.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Garvora.Pos.Controller;
using Garvora.Pos.Money;
using Garvora.Pos.Taking;
using Garvora.Pos.App.Ui;
using Garvora.UI.Controls;
using Ux = Garvora.Pos.App.Ui.Ux;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    private sealed partial class GuestPick
    {
        internal void CloseThen(Func<Task> act)
        {
            // When unsent is set, the requested action is not stored and pay.FlashUnsent is queued
            // instead. The action is stored before the close is requested, and the close always
            // passes false.
            pay.after = unsent ? new Func<Task>(pay.FlashUnsent) : act;
            pay.dlg.RequestClose(false);
        }

        /// <summary>
        /// The ??= creates the delegate on the first call and keeps it in stepOne, so later calls
        /// pass the same delegate instance.
        /// </summary>
        internal void PrintPrecheck() => CloseThen(stepOne ??= PrintPrecheckTask);

        /// <summary>
        /// Prints the precheck for this one guest number on the order held by the pay dialog.
        /// </summary>
        internal Task PrintPrecheckTask() => pay.view._shell.Models.GuestPay.PrintPrecheckAsync(pay.order, guestNo);

        internal void Pay() => CloseThen(stepTwo ??= PayTask);

        /// <summary>
        /// Hands the order and this guest number to the view's guest payment flow.
        /// </summary>
        internal Task PayTask() => pay.view.GuestPayAsync(pay.order, guestNo);
    }

    /// <summary>
    /// Caps the top scroll area's height at a share of the space the left panel has above the bar.
    /// </summary>
    private sealed class TopScrollFit
    {
        public ScrollViewer topScroll;
        public DockPanel left;
        public OrderTakingView view;

        /// <summary>
        /// The cap is computed as floor((left height − bar height) × share) and is never lower than
        /// TopMinHeight. For example, with a left height of 800, a bar of 100 and a share of 0.5,
        /// the cap is floor(700 × 0.5) = 350.
        /// </summary>
        internal void Fit()
        {
            var available = left.Bounds.Height - view._bar.Bounds.Height;
            var height = view.Bounds.Height;
            // The short-screen share applies only when the view height is positive and below
            // ShortHeight. A height of 0, as before layout, gets the normal share.
            var share = height > 0 && height < ShortHeight ? TopMaxShareShort : TopMaxShare;
            topScroll.MaxHeight = Math.Max(TopMinHeight, Math.Floor(available * share));
        }

        /// <summary>
        /// Both inputs of Fit can change independently, so a size change of the left panel and a
        /// size change of the bar each trigger a recompute.
        /// </summary>
        internal void OnLeftSizeChanged(object? sender, SizeChangedEventArgs e) => Fit();

        internal void OnBarSizeChanged(object? sender, SizeChangedEventArgs e) => Fit();
    }

    private sealed class CustomerDialog
    {
        /// <summary>
        /// Set while an attach or detach is awaiting. A second request is ignored during that time,
        /// and Paint renders the action buttons disabled.
        /// </summary>
        public bool busy;
        public OrderTakingView view;
        public PosCustomerTexts st;
        public string term;
        public GarvoraDialog? dlg;
        public ContentControl dirHost;
        public TextBox search;
        public ContentControl hitsHost;
        public TextBox newPhone;
        public TextBox newName;
        public ContentControl attachHost;
        public ContentControl lockedHost;
        public StackPanel findPanel;
        public ContentControl tabsHost;
        public ContentControl bodyHost;

        /// <summary>
        /// Sets busy and repaints before the await, so the buttons appear disabled while the
        /// controller works. On error the dialog stays open, the error is flashed, and a repaint
        /// re-enables the buttons. On success the attached message is flashed and the dialog closes
        /// with true.
        /// </summary>
        internal async Task AttachAsync(PosTicketCustomer c)
        {
            if (busy) return;
            busy = true;
            Paint();
            var error = await view.Ctl.AttachCustomerAsync(c, view.OperatorSub, default);
            // Cleared before the error check, so both the failure path and the success path leave
            // the dialog usable again.
            busy = false;
            if (error != null)
            {
                view.Session.ShowFlash(error);
                Paint();
                return;
            }
            // A blank name falls back to the masked phone in the confirmation text.
            var name = string.IsNullOrWhiteSpace(c.Name) ? PosCustomer.Mask(c.Phone) : c.Name.Trim();
            view.Session.ShowFlash(st.Fill(st.Attached, term, new Dictionary<string, string> { ["name"] = name }));
            dlg?.RequestClose(true);
        }

        /// <summary>
        /// Unlike attaching, detaching never closes the dialog. The flash shows the error if there
        /// is one, otherwise the detached text. The view render is queued, then the dialog
        /// repaints.
        /// </summary>
        internal async Task DetachAsync()
        {
            if (busy) return;
            busy = true;
            Paint();
            var error = await view.Ctl.DetachCustomerAsync(default);
            busy = false;
            view.Session.ShowFlash(error ?? st.Detached);
            view.QueueRender();
            Paint();
        }

        /// <summary>
        /// Refills the directory banner, the hit list, the attach button and the locked banner in
        /// their hosts. It then returns findPanel, the same instance every time, so Paint's
        /// reference check does not reassign it.
        /// </summary>
        internal Control FindBody(PosCustomerUi u)
        {
            // The directory-off banner is hidden while sources are still loading.
            dirHost.Content = u.DirectoryOff && !u.LoadingSources
                ? Ux.Banner(st.DirectoryOff, BannerTone.Info, "pos-customer-directory-off")
                : null;
            var query = (search.Text ?? "").Trim();
            var hits = view.Ctl.CustomerCandidates(query);
            var list = Ux.Column(6);
            // While loading, a caption is shown, but any candidates returned are still listed
            // after it by the loop below.
            if (u.LoadingSources)
            {
                list.Children.Add(Ux.Caption(st.Loading));
            }
            else if (hits.Count == 0)
            {
                // With an empty query the hint asks for more input; with a non-empty query and no
                // hits it reports that nothing was found.
                var hint = query.Length == 0 ? st.TypeMore : st.NotFound;
                list.Children.Add(Ux.Group("pos-customer-hint", Ux.Caption(hint), hint));
            }
            foreach (var h in hits)
            {
                var digits = PosCustomer.Digits(h.Phone);
                // The last four phone digits go into the button id. For example, digits
                // "5551234567" give "4567". A phone with fewer digits uses all of them, so two
                // hits can end up with the same id.
                var last4 = digits.Length >= 4 ? digits.Substring(digits.Length - 4) : digits;
                var parts = new List<string> { PosCustomer.Mask(h.Phone) };
                var card = h.CardLast4;
                if (card != null && card.Length > 0)
                    parts.Add(st.Fill(st.CardMatch, term, new Dictionary<string, string> { ["last4"] = card }));
                if (h.Visits is int visits && visits > 0)
                    parts.Add(st.Fill(st.VisitsShort, term, new Dictionary<string, string> { ["n"] = visits.ToString(CultureInfo.InvariantCulture) }));
                if (h.Debt is double debt && debt > 0)
                    parts.Add(st.Fill(st.DebtBadge, term, new Dictionary<string, string> { ["sum"] = Ux.Price(debt, view._ui.Currency) }));
                // The label is the name, or NoName, followed by the masked phone and any card,
                // visits and debt badges, all joined with " · ". Clicking attaches only the hit's
                // phone and name.
                var hit = Ux.Button((string.IsNullOrWhiteSpace(h.Name) ? st.NoName : h.Name) + " · " + string.Join(" · ", parts),
                    Ux.Id("pos-customer-hit-" + last4),
                    () => { _ = AttachAsync(new PosTicketCustomer(h.Phone, h.Name)); },
                    ButtonKind.Normal, !busy && !view._ui.Submitting);
                hit.HorizontalContentAlignment = HorizontalAlignment.Left;
                list.Children.Add(hit);
            }
            hitsHost.Content = list;
            // Attaching a new customer is enabled only when nothing is busy or submitting and the
            // typed phone passes PhoneOk.
            var attach = Ux.Button(st.Attach, Ux.Id("pos-customer-attach-new"), AttachNew, ButtonKind.Primary,
                !busy && !view._ui.Submitting && PosCustomer.PhoneOk(newPhone.Text ?? ""));
            attach.HorizontalAlignment = HorizontalAlignment.Left;
            attachHost.Content = attach;
            lockedHost.Content = view._ui.Submitting ? Ux.Banner(st.Locked, BannerTone.Warning, null) : null;
            return findPanel;
        }

        internal void AttachNew()
        {
            // Passes the raw phone text, with empty used for null. The name text is passed as it
            // is and may be null.
            _ = AttachAsync(new PosTicketCustomer(newPhone.Text ?? "", newName.Text));
        }

        /// <summary>
        /// With no customer on the ticket, the card body is only a caption and has no detach
        /// button.
        /// </summary>
        internal Control CardBody(PosCustomerUi u)
        {
            var column = Ux.Column(6);
            var customer = view._ui.Customer;
            if (customer == null)
            {
                column.Children.Add(Ux.Caption(st.NoneOnTicket));
                return column;
            }
            var card = u.Card;
            var history = card?.History;
            // The name falls back from the ticket customer's name, to the loaded history's name,
            // to NoName.
            var name = string.IsNullOrWhiteSpace(customer.Name) ? history?.Name ?? st.NoName : customer.Name;
            column.Children.Add(Ux.Group("pos-customer-card-name", Ux.Title(name + " · " + PosCustomer.Mask(customer.Phone)), name));
            // While the card is missing or loading, only a caption follows the title, but the
            // detach button is still added below.
            if (card == null || card.Loading)
            {
                column.Children.Add(Ux.Caption(st.Loading));
            }
            else
            {
                // Returning customers get one line with visits, plus spent and last visit when
                // present. Customers with no recorded visits get the new-customer banner instead.
                if (history != null && history.Visits > 0)
                {
                    var line = st.Fill(st.Visits, term, new Dictionary<string, string> { ["n"] = history.Visits.ToString(CultureInfo.InvariantCulture) });
                    if (history.Spent > 0)
                        line += " · " + st.Fill(st.Spent, term, new Dictionary<string, string> { ["sum"] = Ux.Price(history.Spent, view._ui.Currency) });
                    var last = view.LastVisit(history.LastAt);
                    if (last != null)
                        line += " · " + st.Fill(st.LastVisit, term, new Dictionary<string, string> { ["date"] = last });
                    column.Children.Add(Ux.Group("pos-customer-visits", Ux.Text(line, "Garvora.Text.Body", null, false, true), line));
                }
                else
                {
                    column.Children.Add(Ux.Banner(st.Fill(st.NewCustomer, term, null), BannerTone.Info, "pos-customer-new"));
                }

                // A null Debt means unknown and shows an info banner. Zero or a negative value
                // shows the no-debt caption; only a positive value warns.
                if (card.Debt is double debt)
                {
                    if (debt > 0)
                        column.Children.Add(Ux.Banner(st.Fill(st.Debt, term, new Dictionary<string, string> { ["sum"] = Ux.Price(debt, view._ui.Currency) }),
                            BannerTone.Warning, "pos-customer-debt"));
                    else
                        column.Children.Add(Ux.Group("pos-customer-debt-none", Ux.Caption(st.DebtNone), st.DebtNone));
                }
                else
                {
                    column.Children.Add(Ux.Banner(st.DebtUnknown, BannerTone.Info, "pos-customer-debt-unknown"));
                }

                var memberships = card.Memberships;
                if (memberships != null && memberships.Count > 0)
                {
                    column.Children.Add(Ux.Section(st.Memberships));
                    foreach (var membership in memberships)
                    {
                        // Remaining visits take priority over balance. A balance is in minor units
                        // divided by 100, so 12550 shows as 125.5, in the membership's currency
                        // or, if that is empty, the ticket currency. With neither value present,
                        // left is empty.
                        var left = membership.VisitsRemaining is int visitsLeft
                            ? st.Fill(st.VisitsLeft, term, new Dictionary<string, string> { ["n"] = visitsLeft.ToString(CultureInfo.InvariantCulture) })
                            : membership.BalanceMinor is long minor
                                ? st.Fill(st.BalanceLeft, term, new Dictionary<string, string>
                                {
                                    ["sum"] = Ux.Price(minor / 100d, string.IsNullOrEmpty(membership.Currency) ? view._ui.Currency : membership.Currency)
                                })
                                : "";
                        // An empty left leaves just the plan name with no separator.
                        var text = membership.PlanName + (left.Length > 0 ? " · " + left : "");
                        column.Children.Add(Ux.Group("pos-customer-membership", Ux.Text(text, "Garvora.Text.Body", null, false, true), text));
                    }
                }
            }
            var detach = Ux.Button(st.Detach, Ux.Id("pos-customer-detach"), Detach, ButtonKind.Danger, !busy && !view._ui.Submitting);
            detach.HorizontalAlignment = HorizontalAlignment.Left;
            detach.Margin = new Thickness(0, 10, 0, 0);
            column.Children.Add(detach);
            return column;
        }

        internal void Detach()
        {
            _ = DetachAsync();
        }

        /// <summary>
        /// Does nothing when the customer UI is closed. The card tab is offered only while the
        /// ticket has a customer. If the tab state says "card" but no customer remains, the find
        /// body is shown instead.
        /// </summary>
        internal void Paint()
        {
            var u = view.Ctl.CustomerUi.Value;
            if (!u.Open) return;
            var tabs = new WrapPanel();
            var hasCustomer = view._ui.Customer != null;
            tabs.Children.Add(Ux.Chip(st.FindTab, u.Tab == "find", Ux.Id("pos-customer-tab-find"), ShowFindTab));
            if (hasCustomer)
                tabs.Children.Add(Ux.Chip(st.CardTab, u.Tab == "card", Ux.Id("pos-customer-tab-card"), ShowCardTab));
            tabsHost.Content = tabs;
            var body = u.Tab == "card" && hasCustomer ? CardBody(u) : FindBody(u);
            // Content is replaced only when the instance differs, so the shared findPanel is not
            // reassigned on every repaint.
            if (!ReferenceEquals(bodyHost.Content, body))
                bodyHost.Content = body;
        }

        internal void ShowFindTab() => view.Ctl.SetCustomerTab("find");

        internal void ShowCardTab() => view.Ctl.SetCustomerTab("card");

        /// <summary>
        /// Post queues Paint on the UI thread instead of running it inline in the notifier's call.
        /// </summary>
        internal void OnCustomerUiChanged(PosCustomerUi _) => Dispatcher.UIThread.Post(Paint);

        internal void OnTakingUiChanged(TakingUi _) => Dispatcher.UIThread.Post(Paint);

        /// <summary>
        /// Typing repaints at once, so the hit list and the attach button's enabled state follow
        /// each keystroke.
        /// </summary>
        internal void OnSearchChanged(object? sender, TextChangedEventArgs e) => Paint();

        internal void OnNewPhoneChanged(object? sender, TextChangedEventArgs e) => Paint();
    }

    private sealed class NumberPickDialog
    {
        /// <summary>
        /// Stays null unless Pick ran, which lets the caller tell a chosen number apart from a
        /// plain close.
        /// </summary>
        public int? picked;
        public GarvoraDialog? dlg;
        public TextBox input;
        public ContentControl invalid;
        public PosSaleTexts st;

        internal void Pick(int n)
        {
            picked = n;
            dlg?.RequestClose(true);
        }
    }

    private sealed class DiscountDialog
    {
        public string type;
        public TextBox value;
        public TextBox reasonInput;
        public PosSaleTexts st;
        public string sym;
        public ContentControl typeRow;
        public ContentControl presetRow;
        public TextBlock preview;
        public double baseSum;
        public string cur;
        public ContentControl overLimit;
        public RolePermissions perm;
        public ContentControl reasonRow;
        public GarvoraDialog? dlg;
        public bool removed;

        /// <summary>
        /// Returns null when type, value and reason do not form a rule. Paint then clears the
        /// preview, hides the limit banner and disables the primary button.
        /// </summary>
        internal PosCheckDiscountRule? Draft()
            => PosCheckDiscount.Draft(type, value.Text, reasonInput.Text, st.ReasonLabels);

        internal void Paint()
        {
            var typeChips = new WrapPanel();
            typeChips.Children.Add(Ux.Chip(st.DiscountPercent + " %", type == "pct", Ux.Id("pos-discount-type-pct"), PickPercent));
            typeChips.Children.Add(Ux.Chip(st.DiscountAmount + " " + sym, type == "amount", Ux.Id("pos-discount-type-amount"), PickAmount));
            typeRow.Content = typeChips;

            if (type == "pct")
            {
                var chips = new WrapPanel();
                foreach (var p in PosCheckDiscount.Presets)
                {
                    var label = p.ToString(CultureInfo.InvariantCulture);
                    // A preset chip is shown selected when the trimmed value text equals its
                    // invariant-culture label. Clicking it writes that label into the value box
                    // and repaints.
                    var chip = Ux.Chip(label + "%", (value.Text ?? "").Trim() == label, Ux.Id("pos-discount-preset-" + p),
                        () => { value.Text = label; Paint(); });
                    chip.Margin = new Thickness(0, 0, 6, 6);
                    chips.Children.Add(chip);
                }
                presetRow.Content = chips;
            }
            else
            {
                presetRow.Content = null;
            }

            var d = Draft();
            // The preview shows the amount that the draft takes off baseSum, prefixed with a minus
            // sign.
            preview.Text = d == null ? "" : "−" + Ux.Price(PosCheckDiscount.AmountOf(d, baseSum, cur), cur);
            // The warning appears only for a valid draft that NeedsApproval flags for this role's
            // permissions. The {max} placeholder is replaced with the role's maximum discount
            // percent.
            overLimit.Content = d != null && PosCheckDiscount.NeedsApproval(perm, d, baseSum)
                ? Ux.Banner(st.DiscountOverLimit.Replace("{max}", PosMenuPeriodLabel(perm.MaxDiscountPercent), StringComparison.Ordinal),
                    BannerTone.Warning, Ux.Id("pos-discount-over-limit"))
                : null;

            var reasonChips = new WrapPanel();
            foreach (var (code, _) in PosCheckDiscount.ReasonCodes)
            {
                // Each reason chip gets its own DiscountReasonChip holder carrying that chip's label.
                var reason = new DiscountReasonChip { dialog = this, label = st.ReasonLabel(code) };
                var chip = Ux.Chip(reason.label, (reasonInput.Text ?? "").Trim() == reason.label, Ux.Id("pos-discount-reason-" + code), reason.Pick);
                chip.Margin = new Thickness(0, 0, 6, 6);
                reasonChips.Children.Add(chip);
            }
            reasonRow.Content = reasonChips;
            // dlg is checked for null because Paint can run while it is unset. When it is set, the
            // primary button follows whether a valid draft exists.
            if (dlg != null)
            {
                dlg.IsPrimaryEnabled = d != null;
            }
        }

        internal void PickPercent()
        {
            type = "pct";
            Paint();
        }

        internal void PickAmount()
        {
            type = "amount";
            Paint();
        }

        /// <summary>
        /// Sets removed before closing with true, so the caller can tell removal apart from
        /// applying a discount after the same close result.
        /// </summary>
        internal void Remove()
        {
            removed = true;
            dlg?.RequestClose(true);
        }

        internal void OnValueChanged(object? sender, TextChangedEventArgs e) => Paint();

        internal void OnReasonChanged(object? sender, TextChangedEventArgs e) => Paint();
    }

    private sealed partial class DiscountReasonChip
    {
        public string label;
        public DiscountDialog dialog;
    }
}
