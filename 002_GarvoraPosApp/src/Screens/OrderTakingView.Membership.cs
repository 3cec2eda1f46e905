/*
 * Wires several menu commands into the order-taking screen and runs the dialogs behind them:
 * calling a manager, selling a membership, returning across the store network, calling out ready
 * orders, handing over parcels, and deciding whether the pay link is visible. Each command is a
 * PosCommandHandler made of three or four delegates keyed by a command id: one adds flags to the
 * command context, one gives the menu label, one runs the command, and an optional one gives a
 * hint. The membership sale shares a lazily built PosMembershipSaleModel, which can ask for a
 * retry through a dialog and raises Done when a membership is issued. The order-ready dialog keeps
 * its board, error and in-flight call in locals that one render closure reads after every change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Core.Models;
using Garvora.Core.Network;
using Garvora.Core.Support;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.ManagerAssist;
using Garvora.Pos.Money.Layaway;
using Garvora.Pos.Money.Membership;
using Garvora.Pos.Money.PayLink;
using Garvora.Pos.OrderLifecycle;
using Garvora.Pos.Service.OrderReady;
using Garvora.Pos.Service.Parcels;
using Garvora.Pos.Taking.LineStaff;
using Garvora.UI.Controls;
using Garvora.UI.Theme;
using PosCatalogText = Garvora.Pos.App.Strings.PosCatalogText;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView :
    UserControl
{
    void SetLineStaffRoster(
        string locationId,
        IReadOnlyList<EmployeeEntry> employees)
    {
        // Maps each non-empty Sub to the name of its first entry, falling back to the Sub itself
        // when that name is null; entries without a Sub are dropped. For example, two entries with
        // Sub "a1" named "Ann" and "Bo" give "a1" → "Ann".
        _lsNames = employees
            .Where(e => !string.IsNullOrEmpty(e.Sub))
            .GroupBy(e => e.Sub!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Name ?? g.Key,
                StringComparer.Ordinal);
        // Only the number of candidates is kept, counted by PosLineStaff.Candidates for this
        // location under the current culture.
        _lsPerformers = PosLineStaff.Candidates(
            employees,
            locationId,
            System.Globalization.CultureInfo.CurrentCulture).Count;
        // Records which location the roster belongs to before the ticket is redrawn with the new
        // names and count.
        _lsRosterFor = locationId;
        RenderTicket();
    }

    /// <summary>
    /// Built again on every access from the session locale, so a locale change shows up on the next
    /// read.
    /// </summary>
    ManagerAssistTexts AssistTexts
    {
        get
        {
            return ManagerAssistTexts.ForLocale(Session.Locale);
        }
    }

    /// <summary>
    /// Looked up in AssistClients by the session, with a factory that routes the client's GET and
    /// POST calls through the session's staff API and its online check through the session network.
    /// </summary>
    ManagerAssistClient Assist
    {
        get
        {
            return AssistClients.GetValue(
                Session,
                s => new ManagerAssistClient(
                    new AssistPorts(
                        (path, ct) => s.StaffApi.GetAsync(
                            path, ct),
                        (path, body, ct) => s.StaffApi.PostAsync(
                            path, body, ct)),
                    () => s.Network.IsOnline()));
        }
    }

    /// <summary>
    /// The context always marks assist as ready and marks it cooling while a call is in flight or
    /// the cooldown runs, so the menu can show the button as unavailable during that time.
    /// </summary>
    PosCommandHandler ManagerAssistCommandsHandler()
    {
        return new PosCommandHandler(
            context => context.With(
                "assist.ready",
                true).With(
                "assist.cooling",
                Assist.Busy || Assist.CoolingDown),
            id =>
            {
                if (id != "managerAssist")
                    return null;
                var t = AssistTexts;
                // During the cooldown the label becomes the cooldown hint instead of the normal
                // action text.
                return "🙋 " + (Assist.CoolingDown
                    ? t.CooldownHint : t.Assist);
            },
            id =>
            {
                if (id != "managerAssist")
                    return false;
                CloseTicketSheet();
                // Started without awaiting: the menu handler returns at once and CallManagerAsync
                // reports its own outcome through flashes.
                CallManagerAsync();
                return true;
            });
    }

    /// <summary>
    /// Sends one manager call for the screen's location, or the session's when the screen has none,
    /// and turns the outcome into a flash message. It does nothing when neither location is known.
    /// </summary>
    async Task CallManagerAsync()
    {
        var loc = _ui.Location ?? Session.CurrentLocation;
        if (loc is null)
            return;
        var t = AssistTexts;
        // Prefers the operator's name when it is non-empty and otherwise uses the signed-in user's
        // name, which may itself be null.
        var caller = Session.Operator.Value.Operator?.Name is { Length: > 0 }
            ? Session.Operator.Value.Operator!.Name
            : Session.Me.Value?.Name;
        // Rendering before the await lets the command label pick up the busy state while the call
        // is out.
        QueueRender();
        var outcome = await Assist.CallAsync(
            loc.Id,
            loc.DisplayName,
            caller,
            t.Message,
            Session.Life);
        switch (outcome.Kind)
        {
            case AssistOutcomeKind.Sent:
                // The sent message has its "n" placeholder filled with how many people were
                // called, formatted for the current culture.
                Session.ShowFlash(ManagerAssistTexts.Fill(
                    t.Sent,
                    "n",
                    outcome.Called.ToString(
                        System.Globalization.CultureInfo.CurrentCulture)));
                // A one-shot timer re-renders once the cooldown is over, so the label returns from
                // the cooldown hint without any other screen change. The extra 200 ms puts the
                // tick after the cooldown has elapsed.
                var timer = new DispatcherTimer
                {
                    Interval = ManagerAssistLogic.Cooldown
                        + TimeSpan.FromMilliseconds(200)
                };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    QueueRender();
                };
                timer.Start();
                break;
            case AssistOutcomeKind.Nobody:
                Session.ShowFlash(t.Nobody);
                break;
            // Both kinds of cooldown give the operator the same hint.
            case AssistOutcomeKind.Cooldown:
            case AssistOutcomeKind.SendCooldown:
                Session.ShowFlash(t.CooldownHint);
                break;
            case AssistOutcomeKind.OfflineNow:
                Session.ShowFlash(t.Offline);
                break;
            // Any other outcome is logged with its code and shown as a generic failure.
            default:
                Session.Log.Warn(
                    "manager-assist",
                    "зов не ушёл: " + outcome.Code);
                Session.ShowFlash(t.Failed);
                break;
        }

        // A final render reflects the client's state after the call, whatever the outcome.
        QueueRender();
    }

    // ---- абонементы ---------------------------------------------------

    PosMembershipSaleModel Mbs
    {
        get
        {
            // Built once and kept in _mbs. The retry question is answered by a dialog, and Done is
            // posted to the UI thread before the issued dialog opens, because that dialog touches
            // controls.
            if (_mbs != null)
                return _mbs;
            var m = _shell.Models;
            _mbs = new PosMembershipSaleModel(
                Session,
                m.Shift,
                m.Card,
                m.Operator);
            _mbs.AskRetry = AskMembershipRetryAsync;
            _mbs.Done += done => Dispatcher.UIThread.Post(() =>
                ShowMembershipIssuedAsync(done));
            return _mbs;
        }
    }

    /// <summary>
    /// The context is passed through unchanged; this handler only supplies the label and runs the
    /// sale.
    /// </summary>
    PosCommandHandler MembershipCommands()
    {
        return new PosCommandHandler(
            context => context,
            id =>
            {
                if (id != "membershipSale")
                    return null;
                var t = PosMembershipSaleTexts.ForLocale(Session.Locale);
                return "🎫 " + t.MenuAction;
            },
            id =>
            {
                if (id != "membershipSale")
                    return false;
                CloseTicketSheet();
                // Not awaited; OpenMembershipSaleAsync catches and reports its own errors.
                OpenMembershipSaleAsync();
                return true;
            });
    }

    /// <summary>
    /// Refuses a second sale window while one is open or the model is busy. The flag is cleared in
    /// finally, so a failure does not block the next sale. Failures other than cancellation are
    /// logged and shown as a sale error flash.
    /// </summary>
    async Task OpenMembershipSaleAsync()
    {
        if (_mbsOpen || Mbs.Busy)
            return;
        _mbsOpen = true;
        try
        {
            await RunMembershipSaleAsync();
        }
        catch (Exception e) when (e
            is not OperationCanceledException)
        {
            Session.Log.Error("membership",
                "окно продажи абонемента", e);
            Session.ShowFlash(
                PosAppStrings.StoredValueGcSaleError);
        }
        finally
        {
            _mbsOpen = false;
        }
    }

    /// <summary>
    /// Runs one membership sale: it prepares the model, loads the plans, and then shows the sale
    /// dialog again until the sale succeeds or the operator cancels.
    /// </summary>
    async Task RunMembershipSaleAsync()
    {
        var t = Mbs.T;
        var prepared = await Mbs.PrepareAsync();
        // PrepareAsync returns null when a sale cannot start, and then no dialog is shown;
        // otherwise it yields the location and currency used for the rest of the sale.
        if (prepared is null) return;
        var (loc, cur, _) = prepared.Value;
        Mbs.Reset();
        Session.ShowFlash(t.Loading);

        var loadError = false;
        IReadOnlyList<MembershipPlan> plans;
        try
        {
            // A load failure is logged and treated as an empty list with loadError set, so the
            // operator sees a load error rather than "no plans".
            plans = await Mbs.LoadPlansAsync(loc);
        }
        catch (Exception e) when (e
            is not OperationCanceledException)
        {
            Session.Log.Warn("membership",
                "планы абонементов", e);
            plans = Array.Empty<MembershipPlan>();
            loadError = true;
        }

        if (plans.Count == 0)
        {
            var next = Ux.Column(
                6,
                Ux.Text(
                    loadError
                        ? t.PlansLoadError
                        : t.NoPlans,
                    "Garvora.Text.Body",
                    bold: true));
            // The hint on how to add plans only applies when loading worked and there really are
            // none.
            if (!loadError)
            {
                var hint = Ux.Caption(t.NoPlansHint);
                hint.TextWrapping = TextWrapping.Wrap;
                next.Children.Add(hint);
            }

            await GarvoraDialogs.ShowAsync(this,
                new GarvoraDialog
                {
                    Title = t.Title,
                    Content = Ux.Group(
                        "pos-membership-no-plans",
                        next,
                        t.NoPlans),
                    PrimaryText = t.Cancel,
                    PrimaryTestId = Ux.Id(
                        "pos-membership-sale-cancel")
                }.TestId(
                    "pos-membership-sale-dialog"));
            return;
        }

        // The first plan is preselected and its price fills the price field with two decimals in
        // the invariant culture, so the separator is always a dot.
        var plan = plans[0];
        var price = Ux.Input(
            Ux.Id("pos-membership-sale-price"),
            t.PriceLabel,
            PosMembershipSale.Major(
                    plan.PriceMinor)
                .ToString(
                    "0.00",
                    System.Globalization
                        .CultureInfo.InvariantCulture),
            false, true, 16);
        var name = Ux.Input(
            Ux.Id("pos-membership-sale-name"),
            t.NamePlaceholder,
            maxLength: 120);
        var phone = Ux.Input(
            Ux.Id("pos-membership-sale-phone"),
            t.PhonePlaceholder,
            maxLength: 20);
        var splitCash = Ux.Input(
            Ux.Id("pos-membership-sale-split-cash"),
            t.SplitCashLabel,
            "", false, true, 16);
        // The tender starts as cash. tried stays false until the first confirm, and until then
        // Layout shows no validation errors.
        var tender = "cash";
        var tried = false;

        var plansHost = new ContentControl
        {
            IsTabStop = false,
            Focusable = false
        };
        var tenderHost = new ContentControl
        {
            IsTabStop = false,
            Focusable = false
        };
        var discount = Ux.Caption("");
        discount.TextWrapping = TextWrapping.Wrap;
        var splitBox = Ux.Labeled(
            t.SplitCashLabel,
            splitCash);
        var splitRest = Ux.Caption("");
        var guestError = Toned(
            Ux.Caption(t.GuestRequired),
            "Pos.DangerText");
        var splitError = Toned(
            Ux.Caption(t.SplitInvalid),
            "Pos.DangerText");
        var liability = Ux.Banner(
            t.LiabilityHint,
            BannerTone.Warning);

        // Layout writes to dlg, so Layout is first called only after dlg is assigned.
        GarvoraDialog? dlg = null;

        // Both parsers return the amount in minor units, or null when ParseMinor rejects the text.
        long? Major()
        {
            return PosMembershipSale.ParseMinor(
                price.Text);
        }

        long? Guest()
        {
            return PosMembershipSale.ParseMinor(
                splitCash.Text);
        }

        // Builds a card per plan with its price, validity, and either unlimited visits or a visit
        // count (0 when Visits is null), adding the description when it is not blank.
        void ShowPlans()
        {
            var shown = new List<MembershipPlan>();
            var cards = new StackPanel
            {
                Spacing = 6
            };
            foreach (var p in plans)
            {
                var card = new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        Ux.Text(
                            p.Name,
                            "Garvora.Text.Body",
                            bold: true),
                        Caption(
                            Ux.Price(
                                PosMembershipSale
                                    .Major(
                                        p.PriceMinor),
                                cur)),
                        Caption(t.Validity(
                            p.ValidityMonths)),
                        p.UnlimitedVisits
                            ? Caption(t.Unlimited)
                            : Caption(t.Visits(
                                p.Visits ?? 0))
                    }
                };
                if (!string.IsNullOrWhiteSpace(
                    p.Description))
                    card.Children.Add(
                        Caption(
                            p.Description!)
                            .WithWrap());
                shown.Add(p);
                cards.Children.Add(
                    Ux.Card(card));
            }

            // Choosing a plan writes into the captured plan, which Layout and the draft read, and
            // puts its price into the price field.
            plansHost.Content = Ux.Radios(shown,
                p => p.Name,
                plan.Id,
                group_ =>
                {
                    plan = group_;
                    price.Text = PosMembershipSale.Major(plan.PriceMinor)
                        .ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                },
                cards,
                idKey: "membership-sale-plan");
        }

        // Picking a pill stores the tender, rebuilds the pills so the new choice shows as
        // selected, and re-runs Layout because the split fields and checks depend on the tender.
        void ShowTender()
        {
            tenderHost.Content = Ux.Pills<string>(
                new[]
                {
                    "cash",
                    "card",
                    "split"
                },
                value =>
                {
                    tender = value;
                    ShowTender();
                    Layout();
                },
                 key => key switch
                {
                    "cash"
                        => t.Cash,
                    "card"
                        => t.Card,
                    _ => t.Split
                },
                tender,
                idKey: "membership-sale-tender",
                group: Ux.Id("pos-membership-sale-tender"));
        }

        // Recomputes every derived label, error and the confirm button from the current fields. It
        // runs on each text edit, tender change and confirm attempt.
        void Layout()
        {
            var check = tried;
            var major = Major();
            long? split = null;
            string discText = "";
            if (major is { } m)
            {
                // A positive amount below the plan price shows the difference as a discount, and
                // zero shows the free-gift note. For example, a plan priced 150000 with 120000
                // entered shows a discount of Major(30000); an amount above the price shows
                // nothing.
                if (m > 0 && plan.PriceMinor > m)
                    discText = t.PriceDiscount(
                        Ux.Price(
                            PosMembershipSale
                                .Major(
                                    plan.PriceMinor -
                                    m),
                            cur));
                else if (m == 0)
                    discText = t.FreeGift;
            }

            discount.Text = discText;
            // Only the split tender has a cash part; with cash or card, split stays null.
            if (tender == "split")
            {
                var g = Guest();
                if (g == null && check)
                    split = null;
                else
                {
                    split = g;
                }
            }
            else
            {
                split = null;
            }

            var phoneTrimmed =
                phone.Text ?? "";
            var nameTrimmed =
                name.Text ?? "";
            // The sale is ready only with a positive amount and a guest accepted by GuestOk. The
            // name and phone texts are passed as they are, with null turned into empty.
            var ready = major is { } l && l > 0
                && PosMembershipSale.GuestOk(
                    nameTrimmed,
                    phoneTrimmed);
            // The layout of the price over cash and card: cash and card take it whole, a split
            // needs its cash part.
            var laid = PosMembershipSale.Split(
                tender,
                major ?? 0,
                split,
                out long rest);
            // The rest line is shown only when a cash part is known.
            splitRest.Text = split != null
                ? t.SplitRest(
                    Ux.Price(
                        PosMembershipSale
                            .Major(rest),
                        cur))
                : "";
            // After a confirm attempt, a missing or zero amount disables the confirm button.
            // Otherwise it needs readiness and, for a positive amount, a layout that Split could
            // produce.
            if (check && major is null or 0)
                dlg!.PrimaryEnabled = false;
            else
                dlg!.PrimaryEnabled = ready
                    && !(major > 0 && laid ==
                        null);
            // The guest error needs a confirm attempt and some name or phone text, and it appears
            // only when the phone cannot be normalized by PhoneE164.
            guestError.IsVisible = check && (
                !string.IsNullOrWhiteSpace(
                    name.Text)
                || !string.IsNullOrWhiteSpace(
                    phone.Text))
                && PosMembershipSale
                    .PhoneE164(phone.Text) == null;
            splitBox.IsVisible =
                tender == "split";
            // After a confirm attempt with the split tender, a missing or zero amount or a missing
            // cash part shows the split error.
            splitError.IsVisible = check
                && tender == "split" && (
                major is null
                || major == 0
                || split == null);
        }

        // Every edit re-runs Layout, so the button state and errors follow what is typed.
        price.TextChanged += (_, _) => Layout();
        splitCash.TextChanged += (_, _) => Layout();
        name.TextChanged += (_, _) => Layout();
        phone.TextChanged += (_, _) => Layout();

        var body = Ux.Column(
            8,
            Ux.Section(t.PlanLabel),
            plansHost,
            Ux.Labeled(t.PriceLabel, price),
            discount,
            Ux.Section(t.GuestLabel),
            name,
            phone,
            guestError,
            Ux.Section(t.TenderLabel),
            Ux.Group(
                "pos-membership-sale-tender",
                tenderHost,
                t.TenderLabel),
            splitBox,
            splitRest,
            splitError,
            liability);

        dlg = new GarvoraDialog
        {
            Title = t.Title,
            Content = body,
            PrimaryText = t.Sell,
            SecondaryText = t.Cancel,
            PrimaryTestId = Ux.Id(
                "pos-membership-sale-confirm"),
            SecondaryTestId = Ux.Id(
                "pos-membership-sale-cancel")
        }.TestId(
            "pos-membership-sale-dialog");
        // Initial fill of the plan and tender hosts and of the derived labels, done before the
        // dialog first opens.
        ShowPlans();
        ShowTender();
        Layout();
        while (true)
        {
            // The body is attached just before each showing and detached after it, so the same
            // controls are reused when the dialog is shown again.
            dlg.Content = body;
            var confirmed = await GarvoraDialogs.ShowAsync(
                this,
                dlg);
            dlg.Content = null;
            if (!confirmed)
                return;
            // From here on, Layout shows validation errors.
            tried = true;
            // Recomputed from the fields instead of reusing Layout's values. An unparsable price
            // counts as 0, which the check below rejects.
            var major = PosMembershipSale
                .ParseMinor(price.Text) ?? 0;
            var phoneE164 = PosMembershipSale
                .PhoneE164(phone.Text);
            var split = PosMembershipSale
                .Split(
                    tender,
                    major,
                    Guest(),
                    out _);
            // Runs again so that the errors for this attempt show when the dialog reopens.
            Layout();
            // Any failed check goes back to the top of the loop and reopens the dialog with the
            // operator's input kept.
            if (major <= 0
                || split == null
                || !PosMembershipSale.GuestOk(
                    name.Text,
                    phoneE164))
                continue;
            // The draft carries the entered amount next to the plan's list price. The name is
            // trimmed and cut to 120 characters, or null when blank, and the phone is in E.164
            // form.
            var draft = new MembershipSaleDraft(
                plan.Id,
                plan.Name,
                major,
                plan.PriceMinor,
                string.IsNullOrWhiteSpace(
                        name.Text)
                    ? null
                    : name.Text.Trim()
                        [..Math.Min(120,
                            name.Text.Trim().Length)],
                phoneE164,
                tender,
                Guest());
            // Only a successful sale ends the loop; when SellAsync returns false the dialog opens
            // again with the same input.
            if (await Mbs.SellAsync(
                loc,
                cur,
                draft))
                break;
        }
    }

    // ---- продажа абонемента: облачная касса/карта всё равно упали ---

    Task<bool> AskMembershipRetryAsync()
    {
        // Answers the model's AskRetry on the UI thread with a Retry/Close dialog. The returned
        // task is the dialog's confirm result, so Retry gives true and Close gives false.
        var t = StoredValueRetryTexts.ForLocale(
            Session.Locale);
        var msg = Ux.Caption(t.MembershipMessage);
        msg.TextWrapping = TextWrapping.Wrap;
        return Dispatcher.UIThread.InvokeAsync<bool>(
            () => GarvoraDialogs.ShowAsync(
                this,
                new GarvoraDialog
                {
                    Title = t.Title,
                    Content = Ux.Group(
                        "pos-membership-retry",
                        msg,
                        t.Title),
                    PrimaryText = t.Retry,
                    SecondaryText = t.Close,
                    PrimaryTestId = Ux.Id(
                        "pos-membership-retry-issue"),
                    SecondaryTestId = Ux.Id(
                        "pos-membership-retry-close")
                }.TestId(
                    "pos-membership-retry-dialog")));
    }

    // ---- выдан абонемент: гость называет код ---------------------

    Task ShowMembershipIssuedAsync(
        MembershipSaleDone done)
    {
        // Shows what was issued: the plan, the customer if named, the amount in the current
        // location's currency (empty when no location is set), and the code.
        var t = PosMembershipSaleTexts
            .ForLocale(Session.Locale);
        var cur = Session.CurrentLocation is { } l
            ? Session.CurrencyOf(l.Id)
            : "";
        var panel = Ux.Column(
            6,
            Ux.Caption(t.Issued),
            Ux.Text(
                done.PlanName,
                "Garvora.Text.Body",
                bold: true));
        if (!string.IsNullOrWhiteSpace(
            done.CustomerName))
            panel.Children.Add(
                Ux.Caption(
                    done.CustomerName!));
        panel.Children.Add(
            Ux.Text(
                Ux.Price(
                    PosMembershipSale.Major(
                        done.AmountMinor),
                    cur),
                "Garvora.Text.Body"));
        if (!string.IsNullOrEmpty(
                done.Code)
            || !string.IsNullOrEmpty(
                done.Last4))
        {
            // A full code is shown as is; without one, only the last four characters are shown
            // after a two-dot mask.
            var code = !string.IsNullOrEmpty(
                    done.Code)
                ? done.Code!
                : "••" + done.Last4;
            panel.Children.Add(
                Ux.Caption(t.CodeLabel));
            panel.Children.Add(
                Ux.Group(
                    "pos-membership-code",
                    Ux.Text(
                        code,
                        "Garvora.Text.Title",
                        bold: true),
                    t.CodeLabel));
        }

        // The warning about showing the code only once applies only when the full code is present.
        if (!string.IsNullOrEmpty(done.Code))
            panel.Children.Add(
                Ux.Banner(
                    t.CodeOnceWarning,
                    BannerTone.Warning));
        return GarvoraDialogs.ShowAsync(
            this,
                new GarvoraDialog
                {
                    Title = t.Title,
                    Content = Ux.Group(
                        "pos-membership-issued",
                        panel,
                        t.Issued),
                    PrimaryText = t.Done,
                    PrimaryTestId = Ux.Id(
                        "pos-membership-issued-done")
                }.TestId(
                    "pos-membership-issued-dialog"));
    }

    /// <summary>
    /// The context marks network return as available when a location is known and the receipts
    /// model lists network locations, and copies whether the policy enables it.
    /// </summary>
    PosCommandHandler NetworkReturnCommands()
    {
        return new PosCommandHandler(
            context => context.With(
                "netret.available",
                (_ui.Location ?? Session.CurrentLocation) != null
                    && _shell.Models.Receipts
                        .NetworkLocations.Count > 0).With(
                "netret.enabled",
                _shell.Models.Receipts.NetworkPolicy.Enabled),
            id =>
            {
                if (id != "returnNetwork")
                    return null;
                return "🏬 " +
                    _shell.Models.Receipts
                        .NetworkTexts.Command;
            },
            id =>
            {
                if (id != "returnNetwork")
                    return false;
                CloseTicketSheet();
                // Started without awaiting, with no receipt preselected.
                NetworkReturnAsync(null);
                return true;
            },
            id =>
            {
                // A hint is given only while the policy is disabled; when the command is enabled
                // there is none.
                if (id != "returnNetwork"
                    || _shell.Models.Receipts
                        .NetworkPolicy.Enabled)
                    return null;
                return _shell.Models.Receipts
                    .NetworkTexts.CommandOff;
            });
    }

    /// <summary>
    /// Built again on every access from the session locale.
    /// </summary>
    PosOrderReadyTexts OrTexts
    {
        get
        {
            return PosOrderReadyTexts
                .ForLocale(Session.Locale);
        }
    }

    /// <summary>
    /// The order-ready command is always on, and its hint is always returned for its id.
    /// </summary>
    PosCommandHandler OrderReadyCommands()
    {
        return new PosCommandHandler(
            context => context.With(
                "orderReady.on",
                true),
            id =>
            {
                if (id != "orderReadyCall")
                    return null;
                return "📣 " + OrTexts.Cmd;
            },
            id =>
            {
                if (id != "orderReadyCall")
                    return false;
                CloseTicketSheet();
                OpenOrderReadyAsync();
                return true;
            },
            id =>
            {
                if (id != "orderReadyCall")
                    return null;
                return OrTexts.CmdHint;
            });
    }

    /// <summary>
    /// Sends one queue call as a cloud frame. It returns false when there is no frame for the
    /// domain and number, no sender, no network, or when the send throws one of the listed
    /// exceptions.
    /// </summary>
    async Task<bool> SendQueueCallAsync(
        string domain,
        string number)
    {
        var frame = PosOrderReady.CallFrame(
            domain,
            number);
        if (frame is null
            || Session.SendCloudFrame is not
                { } send)
            return false;
        if (!Session.Network.IsOnline())
            return false;
        try
        {
            // The frame text is parsed into a JSON object for the sender and sent under the
            // session's lifetime token.
            return await send(
                System.Text.Json.Nodes.JsonNode.Parse(frame)!.AsObject(),
                Session.Life);
        }
        catch (Exception e) when (e
            is OperationCanceledException
            or System.IO.IOException
            or HttpRequestException
            or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds the queue board from recent ready orders and the stored order state. It returns null
    /// when offline, when the monitor cannot read, or on the listed auth, access, transient, cancel
    /// or HTTP errors, and the dialog shows null as "board unavailable".
    /// </summary>
    async Task<PosQueueBoard?> ReadQueueBoardAsync(
        string locationId)
    {
        if (!Session.Network.IsOnline()
            || Session.Monitor.ReadAsync is not
                { } read)
            return null;
        try
        {
            var orders = await Session.Orders
                .LoadReadyAsync(
                    locationId,
                    PosOrderReady.BoardRecent,
                    Session.Life)
                .ConfigureAwait(true);
            // ConfigureAwait(true) keeps the continuation on the UI context, which the dialog's
            // later render needs.
            var state = await read(
                StoreFiles.OrderStateFolder,
                Session.Life).ConfigureAwait(true);
            // The board is built with a limit of 10.
            return PosOrderReady.BoardFrom(
                orders,
                state,
                10);
        }
        catch (Exception e) when (e
            is AuthenticationRequiredException
            or AccessDeniedException
            or TransientException
            or OperationCanceledException
            or HttpRequestException)
        {
            return null;
        }
    }

    /// <summary>
    /// Opens the order-ready dialog: a number field and a board of ready and preparing orders. The
    /// locals below are shared by Rendered, Call and the event handlers.
    /// </summary>
    async Task OpenOrderReadyAsync()
    {
        var location = _ui.Location
            ?? Session.CurrentLocation;
        if (location is null)
            return;
        var t = OrTexts;
        // The store's order folder serves as the domain that calls must match.
        var domain = Session.Monitor
            .OrderFolder(location.Id);
        PosQueueBoard? board = null;
        var boardLoading = true;
        string? error = null;
        // errorFor is the error last applied to the input's visual state. It starts as "" so that
        // the first render, with error null, sets the state.
        string errorFor = "";
        // pending holds the completion callback of the call in flight; while it is set, rows are
        // disabled and Enter does nothing.
        Action<PosCallScheduledEventArgs>?
            pending = null;
        // The field is prefilled with the targeted order's number when it is positive, using the
        // invariant culture.
        var number = Ux.Input(
            Ux.Id("pos-order-ready-number"),
            t.NumberLabel,
            (_ui.TargetOrder?.OrderNumber ?? 0) > 0
                ? _ui.TargetOrder!.OrderNumber
                    .ToString(
                        System.Globalization
                            .CultureInfo.InvariantCulture)
                : "",
            maxLength: 14);
        var host = new ContentControl
        {
            IsTabStop = false,
            Focusable = false
        };
        var dialog = new GarvoraDialog
        {
            Title = t.Title,
            PrimaryText = t.Close,
            ShowSecondary = false,
            PrimaryTestId = Ux.Id(
                "pos-order-ready-close")
        };

        // Rebuilds the board view from the shared state and updates the input's danger state only
        // when the error differs from the one last applied.
        void Rendered()
        {
            var command = PosOrderReady.ParseCommand(
                number.Text);
            if (error != errorFor)
            {
                errorFor = error;
                number.SetValue(
                    PosInput.StateProperty,
                    error is null
                        ? PosInputState.None
                        : PosInputState.Danger);
            }

            var children =
                new List<Avalonia.Controls.Control>();
            if (error is not null)
                children.Add(PosCatalogText.Text(
                    error,
                    "Garvora.Text.Danger"));

            if (command is { } c)
                PosOrderReady.Announce(
                    c.Domain,
                    c.Number,
                    PosOrderReady.SpeakText(
                        t,
                        Session.Locale,
                        c.Number),
                    PosOrderReady.LedText(
                        t,
                        c.Number),
                    Session.Voice,
                    t.Diagnostics,
                    Session.Voices,
                    Session.SayVoice(
                        Session.Locale),
                    Session.Display?.Show(
                        Session.Properties.Values
                            .ToList()
                            .SingleOrDefault(
                                p => p.Id == c.Domain)
                            ?.DisplayName));
            // The board area shows exactly one of four things: loading, unavailable, empty, or the
            // ready list.
            if (boardLoading)
                children.Add(PosCatalogText.Text(
                    t.BoardLoading,
                    "Garvora.Text.Caption",
                    true));
            else if (board == null)
                children.Add(PosCatalogText.Text(
                    t.BoardUnavailable,
                    "Garvora.Text.Caption",
                    true));
            else if (board.Ready.Count == 0)
                children.Add(PosCatalogText.Text(
                    t.BoardEmpty,
                    "Garvora.Text.Caption",
                    true));
            else
            {
                children.Add(Ux.Section(
                    t.ReadyTitle));
                // Ready rows can be picked only when no call is in flight, and during a call they
                // show the "called" state.
                foreach (var e in board.Ready)
                    children.Add(QueueOrder(
                        e.OrderNumber,
                        pending is null
                            ? ""
                            : t.QueueCalled,
                        pending is null,
                        () => Call(
                            e.Domain,
                            e.OrderNumber.ToString(
                                System.Globalization
                                    .CultureInfo.InvariantCulture))));
            }

            // Preparing orders are listed as disabled rows with no state text.
            if (board != null && board.Preparing.Count
                > 0)
            {
                children.Add(Ux.Section(
                    t.PreparingTitle));
                foreach (var n in board.Preparing)
                    children.Add(QueueOrder(
                        n,
                        "",
                        false,
                        null));
            }

            var list = new StackPanel
            {
                Spacing = 8
            };
            list.Children.AddRange(children);
            host.Content = list;
        }

        // Calls one order number. It checks that a domain and number are given and that the domain
        // is this store's, then announces the number with SendQueueCallAsync as the sender and
        // reports the result through the pending callback.
        async void Call(string? selectedDomain, string? selectedNumber)
        {
            // A call in progress is answered once, when it is done; a second one waits for it.
            if (pending is not null)
                return;
            // Invoking the callback clears pending first, so the next call can start. A flash
            // appears only on success.
            Action<PosCallScheduledEventArgs> call = pending = e =>
            {
                pending = null;
                if (e.Ok)
                    Session.ShowFlash(PosOrderReadyTexts.Fill(t.CalledToast, "n", selectedNumber!));
            };
            string? selectionError = null;
            if (selectedDomain is null
                || selectedNumber is null)
                selectionError = t.QueueOrderMissing;
            else if (!string.Equals(
                    selectedDomain,
                    domain,
                    StringComparison.Ordinal))
                selectionError = t.QueueWrongStore;
            if (selectionError is not null)
            {
                // On a selection error the error is shown and the callback is completed with
                // false, which clears pending.
                error = selectionError;
                errorFor = error;
                Rendered();
                call(new PosCallScheduledEventArgs(
                    false,
                    selectionError));
                return;
            }

            var command = PosOrderReady.Parse(
                int.Parse(selectedNumber!, System.Globalization.CultureInfo.InvariantCulture));
            if (command == null)
                return;
            Rendered();
            await PosOrderReady.Announce(
                domain,
                command.Value.ToString(
                    System.Globalization
                        .CultureInfo.InvariantCulture),
                PosOrderReady.SpeakText(
                    t,
                    Session.Locale,
                    command.Value),
                PosOrderReady.LedText(
                    t,
                    command.Value),
                Session.Voice,
                t.Diagnostics,
                Session.Voices,
                Session.SayVoice(
                    Session.Locale),
                Session.Display?.Show(
                    Session.Properties.Values
                        .ToList()
                        .SingleOrDefault(
                            p => p.Id == domain)
                        ?.DisplayName),
                SendQueueCallAsync);
            // After the announcement the error is cleared and the callback completes with true
            // before the board is redrawn.
            error = null;
            errorFor = "";
            call(new PosCallScheduledEventArgs(
                true,
                null));
            Rendered();
        }

        // Builds one board row. A row that cannot be selected is disabled, drawn at half opacity
        // and keeps the default cursor.
        Avalonia.Controls.Control QueueOrder(
            int orderNumber,
            string state,
            bool selectable,
            Action? select)
        {
            var panel = new StackPanel
            {
                Spacing = 3,
                Children =
                {
                    PosCatalogText.Text(
                        PosOrderReadyTexts.Fill(t.QueueOrder, "n", orderNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                        "Garvora.Text.Body",
                        true)
                }
            };
            if (state.Length > 0)
                panel.Children.Add(
                    PosCatalogText.Caption(state));
            panel.Children.Add(
                Question(QuestionKind.Required));
            var border = new Border
            {
                Padding = new Thickness(12, 8),
                Cursor = selectable
                    ? new Cursor(
                        StandardCursorType.Hand)
                    : Cursor.Default,
                BorderBrush =
                    GarvoraTheme.Resource
                        ("Garvora.Surface.Bright"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Background = GarvoraTheme.Color
                    ("Garvora.Surface"),
                Child = panel,
                IsEnabled = selectable,
                Opacity = selectable ? 1 : .5
            };
            // The access key is the order number's digits as parsed by ParseStrict, or null when
            // it does not parse.
            border.SetValue(
                AccessKey.KeyProperty,
                PosImportedOrder
                    .ParseStrict(
                        orderNumber.ToString(
                            System.Globalization
                                .CultureInfo
                                .InvariantCulture))
                    ?.Digits);
            // Pressing a row calls its number in the dialog's own domain.
            border.PointerPressed += (_, _) =>
                Call(domain, orderNumber
                    .ToString(System.Globalization
                        .CultureInfo.InvariantCulture));
            return border;
        }

        // Enter calls the typed number unless a call is already in flight.
        number.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter
                && pending is null)
                Call(domain, PosOrderReady.NormalizeNumber(number.Text));
        };
        // Editing the number cancels a call in flight: the callback gets false and the error
        // becomes the "canceled" text.
        number.TextChanged += (_, _) =>
        {
            if (pending is { } cancel)
            {
                pending = null;
                cancel(new PosCallScheduledEventArgs(
                    false,
                    null));
                error = t.QueueCanceled;
            }

            Rendered();
        };
        Rendered();
        // The shell turns Enter in a dialog into its primary key: Enter in the number field calls
        // the number and keeps the dialog open.
        dialog.BeforePrimary = () =>
        {
            if (!number.IsFocused) return true;
            Call(domain, PosOrderReady.NormalizeNumber(number.Text));
            return false;
        };
        // The content is placed in a scroll area with a limit of 520.
        dialog.Content = Scrolled(Ux.Column(8, number, host), 520);
        // The dialog is shown without awaiting, so the board loads while it is open and "loading"
        // appears until it arrives.
        var shown = GarvoraDialogs.ShowAsync(
            this,
            dialog.TestId(
                "pos-order-ready-modal"));
        board = await ReadQueueBoardAsync(
            location.Id);
        boardLoading = false;
        Rendered();
        // The method returns only once the dialog is closed.
        await shown;
    }

    /// <summary>
    /// The context comes from WithPickupPoint. Running the command opens the parcel handover page,
    /// built from the brand's admin web base and the locale, in the system browser.
    /// </summary>
    PosCommandHandler ParcelCommands()
    {
        return new PosCommandHandler(
            WithPickupPoint,
            id =>
            {
                if (id != "parcelHandover")
                    return null;
                var t = PosPaymentCommandsTexts
                    .ForLocale(Session.Locale);
                return "📦 " + t.ParcelHandover;
            },
            id =>
            {
                if (id != "parcelHandover")
                    return false;
                CloseTicketSheet();
                var url = PosParcelHandover.HandoverUrl(
                    Session.Auth.Sessions.Brand.AdminWebBase,
                    Session.Locale);
                var opened = new Garvora.Auth.UI.SystemBrowser(
                    _shell.Window.Log).Open(url);
                // When the browser cannot be opened, the URL is shown in a flash.
                if (!opened)
                    Session.ShowFlash(
                        PosAppStrings.WinDesignBrowserFailed(url));
                return true;
            });
    }

    PosPayLinkTexts PayLinkTexts
    {
        get
        {
            return PosPayLinkTexts
                .ForLocale(Session.Locale);
        }
    }

    internal Func<string, OrderSummary,
        Task<PayLinkCall>>? PayLinkServer { get; set; }

    /// <summary>
    /// The screen's location wins over the session's current location.
    /// </summary>
    Garvora.Core.Models.LocationInfo? PayLinkLocation
    {
        get
        {
            return _ui.Location ?? Session.CurrentLocation;
        }
    }

    /// <summary>
    /// Visible only with a location and when PosPayLink.Visible accepts that location's pay-link
    /// settings and country.
    /// </summary>
    internal bool PayLinkVisible
    {
        get
        {
            var loc = PayLinkLocation;
            if (loc is null)
                return false;
            var settings = Session.TakingSettings
                .PayLinkOf(loc.Id);
            var on = PosPayLink.Visible(
                settings,
                loc.Country);
            // Диагностика: почему показана или скрыта.
            // Пишем только при смене причины,
            // иначе каждый кадр экрана засорил бы лог.
            var why =
                $"{loc.Id}|{Session.TakingSettings.IsLoaded(loc.Id)}" +
                $"|{settings.Enabled}|{loc.Country}|{on}";
            if (why != _payLinkWhy)
            {
                _payLinkWhy = why;
                Session.Log.Info(
                    "pay-link",
                    $"pos.paylink.visible location={loc.Id}" +
                    $" loaded={Session.TakingSettings.IsLoaded(loc.Id)}" +
                    $" enabled={settings.Enabled}" +
                    $" country={loc.Country ?? "-"}" +
                    $" visible={on}");
            }

            return on;
        }
    }
}
