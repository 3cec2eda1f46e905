/*
 * The payment-adjustment side of the order-taking screen: it decides whether a paid sale's tender
 * can be moved to another method, runs the dialog that does it, and also supplies the facts for
 * the dish-card command set. PaymentAdjustAsync resumes a saved debt for the order if one exists;
 * otherwise it checks settings, country and network, loads the order JSON, and for RU also probes
 * the register and reads the receipt details. The dialog re-evaluates every edit through
 * PosPaymentAdjust.Evaluate. After confirmation it may ask for a PIN approval, builds a correction
 * pair when the verdict needs one, saves that as a debt, and hands off to
 * ResumePaymentAdjustAsync.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Garvora.Core.Models;
using Garvora.Orders.Taking;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Money.PayLink;
using Garvora.Pos.Money.PaymentAdjust;
using Garvora.Pos.Taking;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

#pragma warning disable SA1402
#pragma warning disable SA1204

partial class OrderTakingView
{
    /// <summary>
    /// The getter calls ForLocale on every read, so a locale change shows on the next access;
    /// longer methods take one local copy in t.
    /// </summary>
    private Garvora.Pos.Money.PaymentAdjust.PosPaymentAdjustTexts AdjustTexts
        => Garvora.Pos.Money.PaymentAdjust.PosPaymentAdjustTexts.ForLocale(Session.Locale);

    /// <summary>
    /// The bill's own location wins and the session's current location is the fallback; when both
    /// are null the feature is hidden and PaymentAdjustAsync returns at once.
    /// </summary>
    private Garvora.Core.Models.LocationInfo? AdjustLocation
        => _ui.Location is { } l ? l : Session.CurrentLocation;

    /// <summary>
    /// True only when a location resolves and its stored adjust settings pass the Visible check for
    /// its country; it feeds the "paymentAdjust.on" command fact.
    /// </summary>
    internal bool PaymentAdjustVisible
        => AdjustLocation is { } l
            && Garvora.Pos.Money.PaymentAdjust.PosPaymentAdjust.Visible(Session.TakingSettings.PaymentAdjustOf(
                l.Id), l.Country);

    /// <summary>
    /// The command does not open the dialog itself: it opens the receipts screen, and the dialog
    /// starts from a receipt through OpenPaymentAdjustFor.
    /// </summary>
    private PosCommandHandler PaymentAdjustCommands()
        => new(
            c => c.With("paymentAdjust.screen", true).With("paymentAdjust.on", PaymentAdjustVisible),
            id => Garvora.Pos.Money.PaymentAdjust.PosPaymentAdjustCommands.Label(id, AdjustTexts),
            id =>
            {
                // Returning false reports any other id as not handled here.
                if (id != "paymentAdjust") return false;
                CloseTicketSheet();
                _shell.OpenReceipts();
                return true;
            },
            id => Garvora.Pos.Money.PaymentAdjust.PosPaymentAdjustCommands.Hint(id, AdjustTexts));

    /// <summary>Decidable off the listing alone. Only sales with an order, not voided and not pending, adjust.</summary>
    internal static bool PaymentAdjustRowAllowed(Garvora.Pos.Money.Receipt r, RefundState? refund)
        => r.Type == "sale"
           && !string.IsNullOrWhiteSpace(r.OrderId)
           && r.Void is null
           && r.Pending != true
           && refund is null or RefundState.None or RefundState.Partial;

    /// <summary>Opens the adjustment for a receipt from the history.</summary>
    internal void OpenPaymentAdjustFor(Garvora.Pos.Money.Receipt r) => _ = PaymentAdjustAsync(r);

    /// <summary>Every unresolved local debt on the bill's location.</summary>
    internal IReadOnlyList<PaymentAdjustDebt> PaymentAdjustDebtsHere()
        => Ctl.PaymentAdjustDebts(AdjustLocation?.Id);

    /// <summary>Resumes a specific saved debt.</summary>
    internal void ResumePaymentAdjust(PaymentAdjustDebt debt)
        => _ = ResumePaymentAdjustAsync(debt, debt.ToAttempt(), debt.LocationId, debt.OrderNumber, debt.ReceiptId, debt.Approval);

    /// <summary>The order reader; null ⇒ the default source.</summary>
    internal Func<string, CancellationToken, Task<JsonObject?>>? AdjustOrderSource { get; set; }

    internal Func<string, JsonObject, CancellationToken, Task<bool>>? AdjustSignalSink { get; set; }

    /// <summary>
    /// Builds the identity the adjust rules check. The operator state's permissions come first;
    /// only when no operator is set are they derived from the signed-in user's role. With an
    /// operator but no permissions they stay null.
    /// </summary>
    private Garvora.Pos.Money.PaymentAdjust.AdjustOperator PaymentAdjustOperator()
    {
        Garvora.Pos.Money.OperatorUiState st = Session.Operator.Value;
        RolePermissions? permissions = st.Permissions
                                       ?? (st.Operator is null && Session.Me.Value?.Role is { Length: > 0 } role
                                           ? PosPermissions.Of(role, Session.Permissions)
                                           : null);
        return Ctl.PaymentAdjustOperatorOf(permissions, st.Operator?.Sub ?? Session.Me.Value?.Sub);
    }

    /// <summary>Bill date: the order's paid date in local time, else today.</summary>
    private static string AdjustDayOf(string? iso)
    {
        // AssumeUniversal reads an offset-less string as UTC; a null or unparsable value falls
        // back to now.
        DateTimeOffset at = iso is not null &&
                            DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset parsed)
            ? parsed
            : DateTimeOffset.Now;
        // Converting to local before formatting can move the day, e.g. a late-evening UTC time
        // lands on the next local day east of UTC.
        at = at.ToLocalTime();
        return at.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Order of checks matters: a pending debt is resumed before any setting, network or order read
    /// is checked, so a half-done RU correction can still be finished.
    /// </summary>
    private async Task PaymentAdjustAsync(Garvora.Pos.Money.Receipt receipt)
    {
        Garvora.Pos.Money.PaymentAdjust.PosPaymentAdjustTexts t = AdjustTexts;
        // Returns silently with no location or no order id; PaymentAdjustRowAllowed already keeps
        // such rows out of the listing.
        if (AdjustLocation is not { } loc || string.IsNullOrEmpty(receipt.OrderId)) return;
        string orderId = receipt.OrderId;

        // Only the first unresolved debt for this order is taken, and it replaces starting a
        // second adjustment.
        if (Ctl.PaymentAdjustDebts(loc.Id).FirstOrDefault(d => d.OrderId == orderId) is { } pending)
        {
            ResumePaymentAdjust(pending);
            return;
        }

        string? raw = Session.TakingSettings.PaymentAdjustRawOf(loc.Id);
        PosPaymentAdjustSettings settings = PosPaymentAdjust.Normalize(raw);
        // Trimmed and upper-cased, so "ru " still matches the "RU" branch below.
        string country = (loc.Country ?? "").Trim().ToUpperInvariant();
        if (!PosPaymentAdjust.Visible(settings, country))
        {
            // An enabled feature that fails Visible means the country is not allowed; otherwise
            // the feature is off. Both fall back to the generic off text.
            Session.ShowFlash(t.RefusalText(settings.Enabled ? "feature.country" : "feature.off")
                              ?? t.RefusalFeatureOff);
            return;
        }
        if (!Session.Network.IsOnline())
        {
            Session.ShowFlash(t.RefusalAdjustOffline);
            return;
        }

        Session.ShowFlash(t.Loading);
        // AdjustOrderSource, when set, replaces the default OrderSource; a null document ends the
        // flow with LoadError.
        JsonObject? canon = await (AdjustOrderSource ?? OrderSource)(orderId, Session.Life);
        if (canon is null)
        {
            Session.ShowFlash(t.LoadError);
            return;
        }

        // For RU the register probe and receipt details are gathered before the dialog; the notes,
        // refusal banner and correction pair below all read them.
        bool isRu = country == "RU";
        AdjustKktProbe? probe = null;
        Garvora.Pos.Money.Receipt? details = null;
        if (isRu)
        {
            Session.ShowFlash(t.RuChecking);
            probe = await PosPaymentAdjustFiscalOps.ProbeAsync(Session.FiscalOps, loc.Id, Session.Life);
            // Receipt details come from the live history, not from the order JSON.
            using ReceiptsHistory? hist = await Session.Controller.OpenReceiptsHistoryAsync(loc.Id, Session.Life);
            // The history is disposed at the end of this block; details stay null when it cannot
            // be opened or lacks the receipt, and a correction-pair verdict then refuses with
            // RuEmpty.
            details = hist?.Details(receipt.Id);
        }

        // A shift id is passed only while the current shift is open.
        string? shiftId = _shell.Models.Shift.State.Value.Current is { } cur && cur.IsOpen ? cur.Id : null;
        PaymentAdjustOrder order = PosPaymentAdjust.OrderOf(canon, shiftId, AdjustDayOf);
        IReadOnlyList<string> sources = PosPaymentAdjust.Sources(order, country);
        // No source method means nothing on the bill can be moved, reported as an amount refusal.
        if (sources.Count == 0)
        {
            Session.ShowFlash(t.RefusalAdjustAmount);
            return;
        }
        AdjustOperator op = PaymentAdjustOperator();

        string money = _ui.Currency;
        string from = sources[0];
        // Defaults to the first source and its first target; an empty target leaves the To row
        // blank.
        string to = PosPaymentAdjust.Targets(from, country).FirstOrDefault() ?? "";
        string? code = null;
        bool marked = false;

        // These holders are filled by RebuildAdjust, so the body is laid out once and only their
        // content changes.
        ContentControl refusal = new() { IsTabStop = false, Focusable = false };
        ContentControl fromHolder = new() { IsTabStop = false, Focusable = false };
        ContentControl toHolder = new() { IsTabStop = false, Focusable = false };
        ContentControl reasonHolder = new() { IsTabStop = false, Focusable = false };
        ContentControl markHolder = new() { IsTabStop = false, Focusable = false };
        TextBlock leftText = Ux.Caption("");
        TextBox amount = Ux.Input(Ux.Id("pos-payment-adjust-amount"), t.Amount,
            "", multiline: false, decimalInput: true, maxLength: 12);
        TextBox reasonText = Ux.Input(Ux.Id("pos-payment-adjust-reason-text"), t.ReasonText,
            "", multiline: false, maxLength: 200);
        // Still null when RebuildAdjust first runs below, which is why RefreshAdjust checks it.
        GarvoraDialog? dlg = null;

        // Prefills the suggested amount in major units with invariant "0.##", so 12.50 shows as
        // 12.5 and 12.00 as 12.
        amount.Text = Minor(
            Garvora.Pos.Money.PaymentAdjust.PosPaymentAdjust.InitialSliderMinor(order, from, country))
           .ToString("0.##", CultureInfo.InvariantCulture);
        // Amount edits rebuild labels, remainder and warning; reason edits only re-check the
        // refusal and the Apply button.
        amount.TextChanged += (_, _) => RebuildAdjust();
        reasonText.TextChanged += (_, _) => RefreshAdjust();

        StackPanel body = Ux.Column(8,
            Ux.Caption(t.Intro),
            Ux.Labeled(t.From, fromHolder),
            Ux.Labeled(t.To, toHolder),
            Ux.Labeled(t.Amount, amount),
            leftText,
            Ux.Labeled(t.Reason, reasonHolder),
            Ux.Labeled(t.ReasonText, reasonText),
            markHolder);
        // Earlier adjustments are listed as "#number From→To" so the operator sees what already
        // moved.
        if (order.Adjustments.Count > 0)
            body.Children.Add(Ux.Group("pos-payment-adjust-history",
                Ux.Caption(t.History + ": "
                           + string.Join(", ", order.Adjustments.Select(a =>
                               $"#{a.Number.ToString(CultureInfo.InvariantCulture)} {t.MethodLabel(a.From)}→{t.MethodLabel(a.To)}"))),
                t.History));
        if (isRu)
        {
            // Unreachable covers both a missing probe and one that could not reach the register.
            string probeNote = probe is not { Reachable: true } ? t.RuUnreachable
                : probe.Note == "ffd_unknown" ? t.RuFfdUnknown : t.RuPairNote;
            body.Children.Add(Ux.Group("pos-payment-adjust-ru-note", Ux.Caption(probeNote)));
        }
        body.Children.Add(refusal);
        // Same condition under which AdjustInput gives no self-approver, so the note appears
        // exactly when a PIN may be required.
        if (!op.CanAdjustPayment || settings.PinAlways) body.Children.Add(Ux.Caption(t.PinNote));

        // The reason kind is Other only when free text is filled in and the source is valid;
        // otherwise null goes to Evaluate.
        string? AdjustReason()
            => sources.Contains(from) ? string.IsNullOrWhiteSpace(reasonText.Text) ? null : PaymentAdjustReasonKinds.Other : null;

        // With no approver passed, the operator approves for themselves only if they hold the
        // right and PIN is not forced; the flag says whether they also carry AdjustRole.
        PaymentAdjustInput AdjustInput(AdjustApprover? approver)
            => new(settings, country, order, from, to, amount.Text ?? "", code, marked, isRu, isRu && probe is not null,
                approver ?? (op.CanAdjustPayment && !settings.PinAlways
                    ? new AdjustApprover(op.Sub, op.Roles.Contains(AdjustOperator.AdjustRole)) : null));

        AdjustVerdict CurrentEvaluation()
            => Garvora.Pos.Money.PaymentAdjust.PosPaymentAdjust.Evaluate(AdjustReason(), AdjustInput(null));

        RebuildAdjust();
        dlg = new GarvoraDialog
        {
            Title = "🔄 " + t.Title,
            Content = body,
            PrimaryText = t.Apply,
            SecondaryText = t.Cancel,
            IsPrimaryEnabled = false,
            PrimaryTestId = Ux.Id("pos-payment-adjust-apply"),
            SecondaryTestId = Ux.Id("pos-payment-adjust-cancel"),
        }.TestId("pos-payment-adjust-modal");
        void RebuildAdjust()
        {
            // Keeps code in step with the reason shown as selected.
            code = sources.Contains(from) ? PaymentAdjustReasonKinds.Other : null;
            AdjustVerdict ev = CurrentEvaluation();
            fromHolder.Content = Ux.Label(from, t.MethodLabel(from));
            toHolder.Content = to.Length > 0 ? Ux.Label(to, t.MethodLabel(to)) : null;
            // For a cash source the signed amount is rounded up and floored at zero; e.g. paid
            // 1000 minor and give 300 leaves 700, and an unknown paid amount shows a dash.
            long give = from == "cash" ? PaymentAdjustDisplayOperator.CeilNonNegative(ev.Signed) : ev.Signed;
            leftText.Text = t.LeftToPay + ": " + (order.PaidMinor is { } p ? Ux.Price(Minor(Math.Max(0L, p - give)), money) : "—");
            reasonHolder.Content = Ux.Row(4, sources.Contains(from) ? Ux.Label(PaymentAdjustReasonKinds.Other, "✓ " + t.ReasonOther) : Ux.Label(PaymentAdjustReasonKinds.Other, t.ReasonOther));
            // Card to cash gets a checkbox, rebuilt each time with the current marked value;
            // toggling it only re-evaluates.
            if (from == "card" && to == "cash")
            {
                CheckBox mk = Ux.Check(Ux.Id("pos-payment-adjust-mark"), t.ToCashMarked, marked);
                mk.Checked += (_, _) => { marked = true; RefreshAdjust(); };
                mk.Unchecked += (_, _) => { marked = false; RefreshAdjust(); };
                markHolder.Content = Ux.StatusRow(mk, Ux.MoneyText(ev.Warning ?? "", "pos-payment-adjust-warning"));
            }
            else markHolder.Content = ev.Warning is not null ? Ux.MoneyText(ev.Warning, "pos-payment-adjust-warning") : null;
            RefreshAdjust();
        }

        void RefreshAdjust()
        {
            AdjustVerdict ev = CurrentEvaluation();
            // Refusal codes become a banner; a passing verdict clears it.
            refusal.Content = ev.Refusal is null ? null : AdjustRefusalBanner(ev.Refusal, settings, probe);
            if (dlg is not null) dlg.IsPrimaryEnabled = ev.Ok;
        }

        RefreshAdjust();
        // Re-evaluated on click, so Apply cannot go through on a state that turned invalid after
        // the last refresh.
        dlg.BeforePrimary = () => CurrentEvaluation().Ok;
        // Cancel ends the flow with nothing saved or sent.
        if (!await GarvoraDialogs.ShowAsync(this, dlg)) return;

        AdjustVerdict ok = Garvora.Pos.Money.PaymentAdjust.PosPaymentAdjust.Evaluate(AdjustReason(), AdjustInput(null));
        ReceiptApproval? approval = null;
        // Prompt text for the approval, e.g. "#12 · Card → Cash · 5.00".
        string orderNo = $"#{receipt.Number.ToString(CultureInfo.InvariantCulture)} · {t.MethodLabel(from)} → {t.MethodLabel(to)} · {Ux.Price(AdjustInput(null).Amount, money)}";
        // On NeedsPin, an approval is requested; a declined request returns, and a granted one
        // re-evaluates with the approver counted as holding the role.
        if (ok.NeedsPin)
        {
            approval = TakingApprovals.ToTaking(await _shell.Models.Operator.RequestApprovalAsync(ApprovalKind.PaymentAdjust, t.Title + ": " + orderNo));
            if (approval is null) return;
            ok = Garvora.Pos.Money.PaymentAdjust.PosPaymentAdjust.Evaluate(AdjustReason(), AdjustInput(new AdjustApprover(approval.BySub, true)));
        }
        if (!ok.Ok)
        {
            Session.ShowFlash(t.RefusalText(ok.Refusal) ?? t.RefusalFeatureOff);
            return;
        }

        // One id ties together the attempt, the correction pair and the saved debt.
        string opId = Guid.NewGuid().ToString();
        AdjustPair? pair = null;
        // A receipt that cannot furnish the correction pair is refused here, before anything is sent.
        if (ok.FiscalMode == "correctionPair")
        {
            if (details is null)
            {
                Session.ShowFlash(t.RuEmpty);
                return;
            }
            // Current tenders are the originals with earlier adjustments applied; the pair goes
            // from them to the verdict's TendersAfter.
            IReadOnlyList<AdjustTender> after = Garvora.Pos.Money.PaymentAdjust.PosPaymentAdjust.TendersAfter(order.Tenders, order.Adjustments);
            pair = PosPaymentAdjustFiscal.BuildPair(opId, details, after, ok.TendersAfter!, order.PaidDate,
                AdjustServiceLineName(), probe?.SubjectSign == true);
            if (!pair.Ok)
            {
                // "empty" and "method" have their own texts; any other failure is shown as a
                // mismatch.
                Session.ShowFlash(pair.Failure == "empty" ? t.RuEmpty
                    : pair.Failure == "method" ? t.RuMethod : t.RuMismatch);
                return;
            }
        }

        // Counted in the original shift while the order's shift is open, otherwise in the current
        // one; TerminalVoided holds only for a marked card-to-cash move.
        PaymentAdjustAttempt attempt = new(opId, orderId, ok,
            reasonText.Text,
            order.ShiftOpen ? "original" : "current",
            from == "card" && to == "cash" && marked, pair);
        PaymentAdjustDebt? debt = null;
        // Only correction-pair attempts are stored first, so a later failure leaves a debt that
        // PaymentAdjustDebtsHere lists and the check at the top resumes; a failed save aborts
        // before anything is sent.
        if (pair is not null)
        {
            debt = new PaymentAdjustDebt
            {
                OpId = opId, LocationId = loc.Id, OrderId = orderId, ReceiptId = receipt.Id,
                ReceiptNumber = receipt.Number, OrderNumber = receipt.OrderNumber,
                CreatedAt = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                Verdict = ok, Reason = attempt.Reason, CountIn = attempt.CountIn, TerminalVoided = attempt.TerminalVoided,
                Pair = pair, Approval = approval,
            };
            if (!Ctl.SavePaymentAdjustDebt(debt))
            {
                Session.ShowFlash(Garvora.Pos.Money.PaymentAdjust.PosPaymentAdjustTexts.Fill(t.RuFailed, "error", "disk"));
                return;
            }
        }
        // For non-pair attempts debt is null here.
        await ResumePaymentAdjustAsync(debt, attempt, loc.Id, receipt.OrderNumber, receipt.Id, approval);
    }

    private string AdjustServiceLineName()
        => AdjustTexts.ServiceLine;

    private Avalonia.Controls.Control? AdjustRefusalBanner(string code, PosPaymentAdjustSettings s, AdjustKktProbe? probe)
    {
        Garvora.Pos.Money.PaymentAdjust.PosPaymentAdjustTexts t = AdjustTexts;
        // Two RU codes get probe-specific texts; any other code has its "days" slot filled with
        // the settings' window.
        string text = code == "adjust.kkt_shift_closed" && probe is { Reachable: false } ? t.RuUnreachable
            : code == "adjust.no_correction" && probe?.Note == "ffd_unknown" ? t.RuFfdUnknown
            : Garvora.Pos.Money.PaymentAdjust.PosPaymentAdjustTexts.Fill(t.RefusalText(code) ?? t.RefusalFeatureOff, "days", s.WindowDays.ToString(CultureInfo.InvariantCulture));
        return Ux.Banner(text, BannerTone.Error, Ux.Id("pos-payment-adjust-refusal"));
    }

    private Garvora.Pos.Taking.PosPcCommandTexts Pc
        => Garvora.Pos.Taking.PosPcCommandTexts.ForLocale(Session.Locale);

    /// <summary>
    /// No hint callback is given for these commands.
    /// </summary>
    private PosCommandHandler PcCommands()
        => new(PcFacts, PcLabel, PcRun, null);

    /// <summary>
    /// The order type counts as locked also when DineInNext has no next type; the drawer is ready
    /// with a bridge terminal or a network connection.
    /// </summary>
    private Garvora.Pos.Catalog.PosCommandContext PcFacts(Garvora.Pos.Catalog.PosCommandContext c)
        => c
            .With("pc.dishCard", true)
            .With("pc.itemInfoArmed", _itemInfoArmed)
            .With("pc.orderType", O.OrderType)
            .With("pc.pickup", _ui.OrderType == "pickup")
            .With("pc.orderTypeLocked", _ui.OrderTypeLocked || PosPcCommands.DineInNext(_ui.OrderType) is null)
            .With("pc.drawerReady", Session.Bridge.Terminal is not null || Session.Network.IsOnline());
}
