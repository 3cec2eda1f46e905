/*
 * Provides two dialogs on the order-taking screen: one assigns an employee to a single ticket line
 * or to all active lines, or clears that assignment, and the other sells a membership plan to a
 * guest. Each dialog keeps its state in local variables captured by closures, and rebuilds its
 * content with a local render function whenever that state or a text box changes. The staff dialog
 * opens first and loads the employee list afterwards. Applying a choice goes through
 * Ctl.ApplyLineStaffAsync, then updates _lsNames and the ticket. The membership dialog checks its
 * inputs in the confirm callback, adds a payment line, calls Ctl.SellMembershipAsync, and turns
 * the result into a flash message.
 */
namespace Garvora.Pos.App.Screens;

using static Garvora.Pos.App.Ui.Ux;

using System.Globalization;
using Avalonia.Controls;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Controller;
using Garvora.Pos.Money.Membership;
using Garvora.Pos.Taking.LineStaff;
using Garvora.Core.Models;
using Garvora.UI.Controls;
using Garvora.Orders.Taking;

/// <summary>
/// Take-orders list/table + ticket line panel — order taking and line actions.
/// </summary>
public sealed partial class OrderTakingView : UserControl
{
    /// <summary>
    /// A null lineId opens the dialog scoped to all lines. A non-null lineId is also kept as
    /// origin, so the user can switch back to that line later.
    /// </summary>
    private async Task OpenLineStaffAsync(string lineId)
    {
        var t = PosLineStaffTexts.Bg;
        string providerWord = Pl(Ctl.Catalog.Kernel.ProviderNoun);
        var host = new ContentControl();
        // The scope holds either a line id or the literal "all". Body resets it to "all" when the
        // scoped line is no longer among the active lines.
        string scope = lineId ?? "all";
        // The busy flag blocks a second apply while one is running, and it disables every action
        // button in Body.
        bool busy = false;
        // Only the value true blocks actions. ApplyAsync also sets it to true when the server
        // reports that payments exist.
        bool? paid = Ctl.HasPayments;
        GarvoraDialog dialog = null;
        string origin = lineId;
        // A null value means the list is still loading, and Body shows the loading text. A failed
        // load becomes an empty array.
        IReadOnlyList<EmployeeEntry> employees = null;
        // The search box is created once, outside Body, so its text, focus and caret survive every
        // re-render.
        var search = new TextBox();
        var location = Session.Location.Value;

        IReadOnlyList<TicketLine> Lines() => Ctl.LineStaffLines();

        LineStaffRole RoleOf(TicketLine l) => PosLineStaff.Role(l, Ctl.LineItemType(l));

        string RoleLbl(LineStaffRole r) => r == LineStaffRole.Provider
            ? PosLineStaffTexts.Fill(t.RoleProvider, "who", providerWord)
            : t.RoleSeller;

        // The whole dialog content is rebuilt on each call. Every state change calls this so the
        // view matches scope, busy, paid and employees.
        void Render() => host.Content = Body();

        async Task ApplyAsync(string sub, string name)
        {
            // Targets are recomputed from the current lines when the action runs, not taken from
            // the list last rendered.
            var targets = PosLineStaff.Targets(Lines(), scope, PosLineStaff.IsActive);
            // Returns silently while a request is running, when payments block changes, or when no
            // active line is in scope.
            if (busy || paid == true || targets.Count == 0)
            {
                return;
            }

            // Busy is set and rendered before the await, so all buttons are disabled while the
            // request is in flight.
            busy = true;
            Render();

            try
            {
                var r = await Ctl.ApplyLineStaffAsync(targets, sub, Session.Life);
                if (r == LineStaffApplyResult.PaymentsExist)
                {
                    // The dialog stays open. The finally block re-renders it, now showing the paid
                    // warning with every control disabled.
                    paid = true;
                    return;
                }
                if (r == LineStaffApplyResult.Failed)
                {
                    // Сървърът мълчи → магазинът НЕ сменя визията си.
                    Session.ShowFlash(PosAppStrings.PosFlashActionFailed);
                    return;
                }

                // Pick-списъкът е от събитието „Служители“, което не се
                // изпраща отново — имената на новия подопечен се знаят тук.
                if (sub != null && !string.IsNullOrEmpty(name)
                    && !_lsNames.ContainsKey(sub))
                {
                    // Builds a new dictionary that copies _lsNames with the ordinal comparer,
                    // rather than changing the existing one. This happens only when assigning a
                    // non-null sub with a non-empty name that is not yet known.
                    _lsNames = new Dictionary<string, string>(_lsNames, StringComparer.Ordinal)
                    {
                        [sub] = name,
                    };
                    RenderTicket();
                }

                // The flash shows the assigned name and the item count when sub is set, or the
                // cleared count for the Clear action, which passes sub as null.
                Session.ShowFlash(sub != null
                    ? FillPair(t.Assigned, "name", name ?? "", "n", Items(targets.Count))
                    : PosLineStaffTexts.Fill(t.Cleared, "n", Items(targets.Count)));
                // Closes only after a successful apply. On a failure or when payments block the
                // change, the dialog stays open.
                dialog.RequestClose(true);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Runs on every path, including the early returns and cancellation, so busy never
                // stays stuck at true.
                busy = false;
                Render();
            }
        }

        Control Body()
        {
            var lines = Lines();
            var active = lines.Where(PosLineStaff.IsActive).ToList();
            // scopeLine is null both for "all" and for a line id that is no longer active. The
            // next check folds the second case into "all".
            TicketLine scopeLine = scope == "all"
                ? null
                : active.FirstOrDefault(l => l.LineId == scope);
            if (scopeLine == null && scope != "all")
            {
                scope = "all";
            }

            var targets = PosLineStaff.Targets(lines, scope, PosLineStaff.IsActive);
            // The summary supplies the provider and seller counts, the total count, and the set of
            // subs already assigned among the targets.
            var summary = PosLineStaff.Summary(lines, targets, RoleOf);

            var root = Column(10);
            root.Children.Add(Group(Id("pos-line-staff-subtitle"),
                Text(scopeLine != null
                    ? $"{scopeLine.Name} · {RoleLbl(RoleOf(scopeLine))}"
                    : $"{t.ScopeAll} · {Items(summary.Count)}",
                    "Garvora.Text.Body", null, true, true),
                null));
            root.Children.Add(Muted(t.Intro));
            if (paid == true)
            {
                root.Children.Add(Banner(t.BlockedPaid, BannerTone.Warning,
                                         Id("pos-line-staff-paid")));
            }

            // Scope chips appear only with two or more active lines. The single-line chip appears
            // only while the origin line is still active.
            if (active.Count > 1)
            {
                var chips = new List<Control>();
                if (origin != null && active.Any(l => l.LineId == origin))
                {
                    chips.Add(Chip(t.ScopeLine, scopeLine != null,
                                   Id("pos-line-staff-scope-line"),
                                   () => { scope = origin; Render(); }));
                }
                chips.Add(Chip(t.ScopeAll, scopeLine == null,
                               Id("pos-line-staff-scope-all"),
                               () => { scope = "all"; Render(); }));
                root.Children.Add(Group(Id("pos-line-staff-scope"),
                    Wrap(chips.ToArray()), t.ScopeAria));
            }

            // Maps each non-empty sub to the name of its first entry, falling back to the sub
            // itself when that name is null. For example, entries ("a","X") and ("a","Y") give a →
            // X.
            var names = (employees ?? [])
                .Where(e => !string.IsNullOrEmpty(e.Sub))
                .GroupBy(e => e.Sub)
                .ToDictionary(g => g.Key, g => g.First().Name ?? g.Key);
            // Holds a value only when exactly one sub is assigned across the targets. With none,
            // or with mixed subs, it is null and no list item is highlighted.
            var assigned = summary.Assigned.Count == 1
                ? summary.Assigned.First()
                : null;
            var parts = new List<string>();
            if (summary.Providers > 0)
            {
                parts.Add($"{PosLineStaffTexts.Fill(t.TargetsProviders, "n", Items(summary.Providers))} → {RoleLbl(LineStaffRole.Provider)}");
            }
            if (summary.Sellers > 0)
            {
                parts.Add($"{PosLineStaffTexts.Fill(t.TargetsSellers, "n", Items(summary.Sellers))} → {t.RoleSeller}");
            }
            var targetsText = string.Join("   ", parts);
            root.Children.Add(Group(Id("pos-line-staff-targets"),
                Caption(targetsText), targetsText));

            // The caption shows one name (falling back to the raw sub), a mixed caption when
            // several subs are assigned, or a none caption.
            string current = assigned != null
                ? PosLineStaffTexts.Fill(t.CurrentOne,
                    "name", names.GetValueOrDefault(assigned) ?? assigned)
                : summary.Assigned.Count > 1 ? t.CurrentMixed : t.CurrentNone;
            root.Children.Add(Group(Id("pos-line-staff-current"),
                Caption(current), current));

            bool enabled = !busy && paid != true;

            // Търсачката е една за целия диалог — Render да НЕ я унищожава.
            if (search.Parent is Panel sp)
            {
                sp.Children.Remove(search);
            }
            var tools = new DockPanel { LastChildFill = true };
            var strip = Row();
            // The active operator takes precedence over the signed-in user. If neither has a sub,
            // the Me button is not shown.
            var meSub = Session.Operator.Value.Operator?.Sub
                ?? Session.Me.Value?.Sub;
            if (!string.IsNullOrEmpty(meSub))
            {
                // The name is taken from the operator first, then from the loaded employee names,
                // then from the signed-in user.
                var meName = Session.Operator.Value.Operator?.Name
                    ?? names.GetValueOrDefault(meSub)
                    ?? Session.Me.Value?.Name;
                var meBtn = Ux.Button(t.Me,
                    Id("pos-line-staff-me"),
                    () => _ = ApplyAsync(meSub, meName),
                    ButtonKind.Normal,
                    enabled);
                meBtn.Margin = new Avalonia.Thickness(8, 0, 0, 0);
                strip.Children.Add(meBtn);
            }
            // Clear is offered only when at least one target already has an assignee.
            if (summary.Assigned.Count > 0)
            {
                var clearBtn = Ux.Button(t.Clear,
                    Id("pos-line-staff-clear"),
                    () => _ = ApplyAsync(null, null),
                    ButtonKind.Normal,
                    enabled);
                clearBtn.Margin = new Avalonia.Thickness(8, 0, 0, 0);
                strip.Children.Add(clearBtn);
            }
            // The button strip docks to the right. The search box is added last, so with
            // LastChildFill it takes the remaining width.
            DockPanel.SetDock(strip, Dock.Right);
            tools.Children.Add(strip);
            tools.Children.Add(search);
            root.Children.Add(tools);

            var lstPanel = Column(2);
            if (employees == null)
            {
                lstPanel.Children.Add(Muted(t.Loading));
            }
            else
            {
                // Candidates come from the employees for this location, with the current assignees
                // passed along with their known names, which can be null. The result is then
                // narrowed by the search text.
                var shown = PosLineStaff.Filter(
                    PosLineStaff.Candidates(employees, location.Id,
                        CultureInfo.CurrentCulture,
                        summary.Assigned.Select(s => (s, names.GetValueOrDefault(s)))),
                    search.Text);
                if (shown.Count == 0)
                {
                    lstPanel.Children.Add(Muted(t.None));
                }
                foreach (var c in shown)
                {
                    var inner = c.Name + (c.Master ? $"   · {t.MasterTag}" : "");
                    // Each pick applies the candidate's sub and name. It is highlighted only when
                    // it is the single current assignee.
                    var listBtn = ListItem(inner,
                        Id("pos-line-staff-pick-" + c.Sub),
                        () => _ = ApplyAsync(c.Sub, c.Name),
                        assigned == c.Sub);
                    listBtn.IsEnabled = enabled;
                    lstPanel.Children.Add(listBtn);
                }
            }
            root.Children.Add(Group(Id("pos-line-staff-list"), lstPanel, t.Title));

            return root;
        }

        // Typing rebuilds the list, then restores focus and moves the caret to the end, so input
        // carries on across re-renders.
        search.TextChanged += (_, _) =>
        {
            Render();
            search.Focus();
            search.CaretIndex = (search.Text ?? "").Length;
        };

        // The dialog is opened without awaiting it. Its callback stores the dialog for ApplyAsync,
        // and the content is the shared host that Render fills.
        _ = OpenDialogAsync(
            t.Title,
            d =>
            {
                dialog = d;
                Render();
            },
            t.Clear,
            _ => host);
        // The list is loaded once the dialog is open; a failed load shows the empty list, not the loading text.
        try { employees = await Session.Staff.EmployeesAsync(Session.Life); }
        catch (Exception ex) when (ex is not OperationCanceledException) { employees = Array.Empty<EmployeeEntry>(); }
        // Replaces the loading text with the loaded list, or with the empty one if loading failed.
        Render();
    }

    private void OpenMembershipSale()
    {
        // With no day loaded, the method returns without any message.
        if (Ctl.Day == null)
        {
            return;
        }
        if (!Session.Membership.IsOpen)
        {
            Session.ShowFlash(PosMembershipSaleTexts.Bg.FlashSoldClosed);
            return;
        }

        var currency = CurrencyInfo();
        // The tender is one of "cash", "card" or "split". It drives both the chip selection and
        // ParseTender.
        string tender = "cash";
        var splitCash = new TextBox();
        var plansHost = new ContentControl();
        var plans = Session.Membership.Plans;
        var t = PosMembershipSaleTexts.Bg;
        // The first plan is the initial selection, so the plan list must have at least one entry
        // here.
        var plan = plans[0];
        var price = new TextBox();
        var tenderHost = new ContentControl();
        var discount = Caption("");
        var splitRest = Caption("");
        var splitError = Caption(t.SplitError, danger: true);
        var splitBox = Column(2,
            Ux.Label(t.SplitCash),
            splitRest,
            splitError,
            splitCash);
        var guestError = Caption(t.GuestError, danger: true);
        // Guest and split errors stay hidden until the first confirm attempt sets this flag.
        bool tried = false;
        var name = new TextBox();
        var phone = new TextBox();
        // Stays null until the dialog callback runs. Until then, Refresh skips the primary button
        // updates.
        GarvoraDialog dlg = null;

        string Money(double v) => Ux.Price(v, currency.Item3);

        // Split carries the entered cash in minor units, with unparseable text counting as 0. Any
        // tender other than split or card is treated as cash.
        MembershipSaleTender ParseTender()
        {
            if (tender == "split")
            {
                return MembershipSaleTender.Split(PosMembershipSale.ParseMinor(splitCash.Text ?? "") ?? 0);
            }
            return tender == "card"
                ? MembershipSaleTender.Card
                : MembershipSaleTender.Cash;
        }

        // The chip shows the name, an optional meta line and the list price. Clicking it selects
        // that plan and refreshes the content.
        Control PlanRow(MembershipPlan p)
        {
            string meta = PosMembershipSale.PlanMeta(t, p, v => Money(v));
            return Chip(p.Name + (meta.Length > 0 ? "\n" + meta : "")
                        + "\n" + Money(PosMembershipSale.Major(p.PriceMinor)),
                p.Id == plan.Id,
                Id("pos-membership-plan-" + p.Id),
                () => { plan = p; Refresh(); });
        }

        void Refresh()
        {
            // Both chip rows are rebuilt on each refresh, so the selected state follows plan and
            // tender.
            plansHost.Content = Wrap(plans.Select(PlanRow).ToArray());

            // ── Paying a membership card with a card is the expensive commission. Cash
            // is preferred over Card. Combined (Split) reduces direct card paying and authorizations.
            tenderHost.Content = Wrap(new Control[]
            {
                Chip("💵 " + t.PayCash, tender == "cash", "pos-membership-sale-cash",
                     () => { tender = "cash"; Refresh(); }),
                Chip("💳 " + t.PayCard, tender == "card", "pos-membership-sale-card",
                     () => { tender = "card"; Refresh(); }),
                Chip(t.PaySplit, tender == "split", "pos-membership-sale-split",
                     () => { tender = "split"; Refresh(); }),
            });

            long? priceMinor = PosMembershipSale.ParseMinor(price.Text);
            // Only a parsed price above zero counts as valid. Empty, unparseable, zero or negative
            // text disables the primary button.
            bool valid = priceMinor is > 0;
            double pct = valid
                ? PosMembershipSale.DiscountPercent(plan.PriceMinor, priceMinor.Value)
                : 0;
            // The discount note appears only when the computed percent is positive. It fills the
            // percent and the plan's list price into the template.
            discount.Text = pct > 0
                ? t.DiscountNote
                    .Replace("{pct}", PosMembershipSale.PercentLabel(pct), StringComparison.Ordinal)
                    .Replace("{amount}", Money(PosMembershipSale.Major(plan.PriceMinor)), StringComparison.Ordinal)
                : "";
            discount.IsVisible = pct > 0;

            // Split card part calculation: the cash entered or split result.
            var split = valid
                ? PosMembershipSale.Split(ParseTender(), priceMinor.Value)
                : null;
            splitBox.IsVisible = tender == "split";
            splitRest.Text = split != null && tender == "split"
                ? t.SplitCardRest.Replace("{amount}", Money(PosMembershipSale.Major(split.CardMinor)), StringComparison.Ordinal)
                : "";
            splitRest.IsVisible = (splitRest.Text ?? "").Length > 0;

            // Required invoice information: name and phone.
            guestError.IsVisible = tried
                && !PosMembershipSale.GuestOk(name.Text, PosMembershipSale.PhoneE164(phone.Text));
            splitError.IsVisible = tried && valid && split == null;

            if (dlg != null)
            {
                // The confirm button follows price validity, and its label shows the entered
                // amount or a dash.
                dlg.IsPrimaryEnabled = valid;
                dlg.PrimaryText = t.Confirm.Replace("{amount}",
                    valid ? Money(PosMembershipSale.Major(priceMinor.Value)) : "—",
                    StringComparison.Ordinal);
            }
        }

        // Every input change re-runs Refresh, which updates captions, errors and the button state.
        price.TextChanged += (_, _) => Refresh();
        splitCash.TextChanged += (_, _) => Refresh();
        name.TextChanged += (_, _) => Refresh();
        phone.TextChanged += (_, _) => Refresh();

        // ── Guest form — „Имена“, „Телещ. №“ и цена.
        var root = Column(10,
            Muted(t.Intro),
            Ux.Label(t.Plan),
            plansHost,
            Ux.Label(t.GuestName),
            name,
            Ux.Label(t.GuestPhone),
            phone,
            Ux.Label(t.GuestPrice),
            price,
            discount,
            Caption(t.DevOnly),
            Ux.Label(t.PayTitle),
            tenderHost,
            splitBox,
            guestError);

        // The first refresh fills the plan and tender chips before the dialog exists. The callback
        // refreshes again once dlg is set.
        Refresh();

        _ = OpenDialogAsync(
            t.Title,
            d =>
            {
                dlg = d;
                Refresh();
            },
            t.Confirm,
            _ => root,
            () =>
            {
                // Confirm marks tried, then checks phone, name and price. On failure it refreshes
                // to show the errors and returns no sale with true.
                string plain = PosMembershipSale.PhoneE164(phone.Text);
                string nameV = (name.Text ?? "").Trim();
                long? priceMinor = PosMembershipSale.ParseMinor(price.Text);
                tried = true;
                if (plain == null || nameV.Length == 0 || priceMinor == null)
                {
                    Refresh();
                    return (null, true);
                }
                MembershipSaleTender saleTender = ParseTender();
                if (PosMembershipSale.Split(
                        saleTender,
                        priceMinor.Value) == null)
                {
                    Refresh();
                    return (null, true);
                }

                // Re-reads the plan from the session. If it was removed, or its price, payment
                // mode or validity changed since it was chosen, the sale stops with a busy flash.
                var current = Session.Membership.Plans
                    .FirstOrDefault(p => p.Id == plan.Id);
                if (current == null ||
                    current.PriceMinor != plan.PriceMinor ||
                    current.PaymentMode != plan.PaymentMode ||
                    current.ValidityDays != plan.ValidityDays)
                {
                    Session.ShowFlash(
                        PosMembershipSaleTexts.Bg.FlashBusy);
                    return (null, false);
                }

                // The sale carries the normalised phone, the trimmed name and the entered price,
                // not the plan's list price.
                return (new MembershipSale
                    {
                        PlanId = plan.Id,
                        Phone = plain,
                        GuestName = nameV,
                        PriceMinor = priceMinor.Value,
                        Tender = saleTender,
                    }, false);
            },
            async sale =>
            {
                // Payment line — cash / card / half and half.
                await AddPaymentLineAsync(sale.Tender, false);
                // The payment line is added before the sale request, using the same tender the
                // confirm step checked.
                return await Ctl.SellMembershipAsync(sale, Session.Life, Session.Token);
            },
            r =>
            {
                // On success the flash shows the server's description, and the ticket is
                // re-rendered.
                if (r.Ok)
                {
                    Session.ShowFlash(
                        PosMembershipSaleTexts
                            .FlashSoldTemplate(r.Description));
                    RenderTicket();
                    return;
                }

                // Each known error maps to its own message, and any other value shows the generic
                // failure message.
                Session.ShowFlash(r.Error switch
                {
                    MembershipSaleError.Unavailable =>
                        PosMembershipSaleTexts.Bg
                            .FlashUnavailable,
                    MembershipSaleError.Busy =>
                        PosMembershipSaleTexts.Bg
                            .FlashBusy,
                    MembershipSaleError.Invalid =>
                        PosMembershipSaleTexts.Bg
                            .FlashInvalid,
                    MembershipSaleError.Rejected =>
                        PosMembershipSaleTexts.Bg
                            .FlashRejected,
                    MembershipSaleError.Amount =>
                        PosMembershipSaleTexts.Bg
                            .FlashAmount,
                    _ => PosMembershipSaleTexts.Bg
                        .FlashFailed,
                });
            },
            t.Cancel);
    }
}
