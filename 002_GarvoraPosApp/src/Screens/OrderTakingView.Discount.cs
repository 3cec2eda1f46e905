/*
 * Builds the order screen's check-level sheets and rows: a multiplier that arms the next scan's
 * quantity, the manual check discount with its optional approval, the coupon block, a per-line
 * quantity editor, and table precheck printing. Each sheet is a GarvoraDialog built in code.
 * TextChanged handlers redraw the refusal text and switch the primary button, and the final value
 * is parsed again only after the dialog closes with true. Discount and coupon changes go through
 * Ctl calls that return null on success or a refusal string, which is shown with
 * Session.ShowFlash. Precheck printing holds the _printingBill flag for one run and logs each step
 * through BillStep and BillProblem.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Orders.Bill;
using Garvora.Orders.Taking;
using Garvora.Orders.Logic;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.App.Strings;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.OrderLifecycle;
using Garvora.Pos.Taking;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    /// <summary>Когда последний раз гость посещал заведение, или <c>null</c>, если он здесь первый раз.</summary>
    private string LastVisit(string iso)
    {
        // A blank or unparseable value gives null. A timestamp without an offset is read as UTC,
        // because of AssumeUniversal.
        if (string.IsNullOrWhiteSpace(iso)
         || !DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var when))
            return null;
        System.Globalization.CultureInfo culture;
        // An unknown locale name throws CultureNotFoundException, so the date falls back to
        // invariant formatting instead of failing the screen.
        try { culture = System.Globalization.CultureInfo.GetCultureInfo(Session.Locale); }
        catch (System.Globalization.CultureNotFoundException) { culture = System.Globalization.CultureInfo.InvariantCulture; }
        // The date is converted to the device's local time before formatting, so near midnight the
        // shown day can differ from the UTC day. The result is day, abbreviated month name and
        // four-digit year.
        return when.ToLocalTime().ToString("d MMM yyyy", culture);
    }

    /// <summary>
    /// Looked up again on every access, so methods copy it into a local once and reuse it.
    /// </summary>
    private PosSaleTexts SaleTexts => PosSaleTexts.ForLocale(Session.Locale);

    /// <summary>Only the symbol — the discount value is a typed number, so spelling out the
    /// currency code next to it ("0 KGS") would claim a kind of value the field doesn't have.</summary>
    private static string CurrencySymbol(string currency)
    {
        // The zero amount is formatted and split at the first space only. If the formatted text is
        // "0 $", parts[1] is "$"; if there is no space, the raw currency code is used.
        var parts = Ux.Price(0, currency).Split(' ', 2);
        return parts.Length == 2 ? parts[1] : currency;
    }

    /// <summary>Text for the multiply control — '✖ N' once armed, the plain label otherwise.</summary>
    private string QtyMultiplierLabel()
        => _qtyArm.Pending is { } n
            ? "✖ " + SaleTexts.QtyArmed.Replace("{n}", n.ToString(System.Globalization.CultureInfo.InvariantCulture))
            : "✖ " + SaleTexts.Qty;

    /// <summary>Arms the next scan's quantity — or, already armed, drops the arming. No quantity
    /// reaches the order here (<see cref="PosQtyArm"/>).</summary>
    internal async Task OpenQtyMultiplierAsync()
    {
        // The same control both arms and disarms: a second tap while armed drops the pending
        // quantity and opens no sheet.
        if (_qtyArm.Pending is not null)
        {
            _qtyArm.Disarm();
            QueueRender();
            return;
        }

        var st = SaleTexts;
        int? picked = null;
        // Declared before the preset buttons so their closures can close it; it is assigned before
        // the sheet is shown, so no click can reach a null dialog.
        GarvoraDialog dlg = null;
        var col = Ux.Column(6);
        col.Children.Add(Ux.Caption(st.QtyBody));

        var presets = new WrapPanel();
        foreach (var n in PosQtyMultiplier.Presets)
        {
            // A preset stores its value in picked and closes with true, so the typed field is
            // never consulted for that choice.
            var b = Ux.Button("×" + n.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Ux.Id($"pos-qty-multiplier-{n}"), () => { picked = n; dlg.Close(true); }, ButtonKind.Normal, true);
            b.Margin = new Thickness(0, 0, 6, 6);
            b.MinWidth = 56;
            presets.Children.Add(b);
        }
        col.Children.Add(presets);

        // The field, and why it refuses something — no silent clamp.
        var input = Ux.Input(Ux.Id("pos-qty-multiplier-input"), st.QtyCustom, "", true, false, 2);
        var invalid = new ContentControl();
        col.Children.Add(Ux.Labeled(st.QtyCustom, input));
        col.Children.Add(invalid);

        // The primary button starts disabled and is enabled only by the TextChanged handler below,
        // so an untouched field cannot be applied.
        dlg = new GarvoraDialog
        {
            Title = st.QtyTitle, Content = col,
            PrimaryText = st.QtyApply, SecondaryText = st.Cancel,
            PrimaryTestId = Ux.Id("pos-qty-multiplier-apply"),
            SecondaryTestId = Ux.Id("pos-qty-multiplier-cancel"),
            IsPrimaryEnabled = false,
        }.TestId("pos-qty-multiplier-sheet");

        input.TextChanged += (_, _) =>
        {
            // Parse returns null for text it cannot read; Refusal gives the reason to show, or
            // null when there is nothing to object to.
            var typed = PosQtyMultiplier.Parse(input.Text);
            var reason = PosQtyMultiplier.Refusal(typed, st);
            // Both conditions are needed: with empty text there may be no refusal and still no
            // number to apply.
            dlg.IsPrimaryEnabled = reason is null && typed is not null;
            // The reason next to the field, not a popup under it — the field is the thing to fix.
            invalid.Content = reason is null ? null : Ux.Muted(reason);
        };

        // Cancel or dismissal ends here and leaves the arming unchanged.
        if (!await GarvoraDialogs.ShowAsync(this, dlg)) return;

        // A preset wins over the field; otherwise the text is parsed again, because the handler's
        // last result is not kept.
        var qty = picked ?? PosQtyMultiplier.Parse(input.Text);
        if (qty is null) return;
        // Only arms the quantity together with the current lines; nothing is added to the order in
        // this method.
        _qtyArm.Arm(qty.Value, _ui.Lines);
        QueueRender();
    }


    /// <summary>Manual discount on the whole check — a preset percentage or a typed fixed amount.</summary>
    internal async Task OpenDiscountAsync()
    {
        var st = SaleTexts; var cur = _ui.Currency; var sym = CurrencySymbol(cur);
        // The base, the current rule and the permissions are read once, so the preview and the
        // approval check below all use the values from when the sheet opened.
        var baseSum = _ui.CheckDiscountBase;
        var rule = _ui.ManualDiscount;
        // The null-forgiving operator assumes a signed-in operator; with none, reading Permissions
        // throws.
        var perm = Session.Operator.Value!.Permissions;
        // An existing rule reopens in its own mode; with no rule the sheet starts from this
        // literal, which Refresh compares against PosCheckDiscount.Percent.
        var type = rule?.Type ?? "pct";
        // Set only by the remove button, so after the dialog closes with true the code can tell
        // removal apart from apply.
        var removed = false;
        GarvoraDialog dlg = null;

        var col = Ux.Column(6);
        var typeRow = new ContentControl();
        var presetRow = new ContentControl();
        // Prefilled with the current rule's value in invariant format, so a reopened sheet shows
        // what is applied.
        var value = Ux.Input(Ux.Id("pos-discount-value"), st.Discount,
            rule is null ? "" : rule.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), false, true, 10);
        var preview = Ux.Text("", "Garvora.Text.Body", null, true, true);
        var overLimit = new ContentControl();
        var reasonRow = new ContentControl();
        var reasonInput = Ux.Input(Ux.Id("pos-discount-reason"), st.DiscountReason, rule?.Reason ?? "", false, false, 120);

        col.Children.Add(typeRow); col.Children.Add(presetRow);
        col.Children.Add(value); col.Children.Add(Ux.Group("pos-discount-preview", preview));
        col.Children.Add(overLimit); col.Children.Add(Ux.Labeled(st.DiscountReason, reasonRow)); col.Children.Add(reasonInput);
        col.Children.Add(Ux.Divider());
        col.Children.Add(CouponBlock());

        // The remove button is here only once there is a discount to take off.
        if (rule is not null)
        {
            // Closes with true like apply; the removed flag is what sends the clear request
            // instead of a parse.
            var remove = Ux.Button("✕ " + st.RemoveDiscount, Ux.Id("pos-discount-remove"),
                () => { removed = true; dlg.Close(true); }, ButtonKind.Danger, true);
            remove.Margin = new Thickness(0, 8, 0, 0);
            col.Children.Add(remove);
        }

        dlg = new GarvoraDialog
        {
            Title = st.DiscountTitle, Content = col,
            PrimaryText = st.ApplyLabel, SecondaryText = st.Cancel,
            PrimaryTestId = Ux.Id("pos-discount-apply"),
            SecondaryTestId = Ux.Id("pos-discount-cancel"),
        }.TestId("pos-discount-sheet");

        // One closure redraws everything that depends on the picked mode — the preview and any
        // refusal must agree; two handlers would let them drift into a contradiction ("over the
        // limit" vs. an unchanged button), which is worse than stale text.
        void Refresh()
        {
            // Picking a mode sets type and calls Refresh again, which rebuilds this control with
            // the new selection along with the presets, preview and warnings.
            typeRow.Content = Controls.Segmented(new[]
            {
                (PosCheckDiscount.Percent, st.DiscountByPercent),
                (PosCheckDiscount.Amount, st.DiscountByAmount),
            }, type, picked => { type = picked; Refresh(); }, "|");

            // Presets exist only in percent mode. A preset only writes the field; the field's
            // TextChanged handler then runs Refresh, so a preset and a typed value take the same
            // path.
            presetRow.Content = type == PosCheckDiscount.Percent
                ? PosDiscountPercent.DiscountPresets.WrapPanelOf(p =>
                    Ux.Button(PosMenuPeriodLabel(p), Ux.Id("pos-discount-preset-" + p.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                        () => { value.Text = p.ToString(System.Globalization.CultureInfo.InvariantCulture); }))
                : null;

            // The limit is computed before the preview so the over-limit warning shows the same
            // ceiling that ParseFor enforces.
            var limit = PosCheckDiscount.LimitMax(perm, type);
            var unit = PosCheckDiscount.Unit(type);
            var prefix = type == PosCheckDiscount.Amount ? sym + "  ·  " : "";
            // Empty until the operator types anything — a preview of a preset ("0%") is noise,
            // and the value all amounts reduce to is one line, never "12-34".
            preview.Text = PosCheckDiscount.TakeFrom(baseSum, type, value.Text) is { } took
                ? prefix + st.Discount + " " + PosCheckDiscount.ValueText(took, type)
                    + " · " + st.DiscountLeaves.Replace("{n}", PosCheckDiscount.ValueText(baseSum - took, type))
                : "";

            // Only the OverLimit result produces a warning; text that does not parse shows no
            // warning here.
            var refused = PosCheckDiscount.ParseFor(perm, value.Text, type) == PosCheckDiscount.OverLimit;
            overLimit.Content = refused
                ? Ux.Muted("⚠ " + st.DiscountOverLimit.Replace("{max}", PosCheckDiscount.ValueText(limit, type)) + " " + unit)
                : null;

            // The reason hint is shown only in amount mode, and only when approval would be needed
            // for this base and limit.
            reasonRow.Content = type == PosCheckDiscount.Amount && PosCheckDiscount.NeedsApproval(perm, type, baseSum, limit)
                ? Ux.Muted(st.DiscountNeedsReason) : null;
        }

        // What the sheet applies: the typed value in the picked mode with its reason; null when the value does not parse.
        PosCheckDiscountRule? ParsePicked() => PosCheckDiscount.Draft(type, value.Text, reasonInput.Text, st.ReasonLabels);

        // The reason field also triggers Refresh, so everything in the sheet is redrawn from the
        // same current values.
        value.TextChanged += (_, _) => Refresh();
        reasonInput.TextChanged += (_, _) => Refresh();
        // The first draw runs before the sheet is shown, so it opens with its mode, presets and
        // preview already filled.
        Refresh();

        if (!await GarvoraDialogs.ShowAsync(this, dlg)) return;

        if (removed)
        {
            // Passing null clears the manual discount; a returned message is the refusal and is
            // flashed.
            var gone = await Ctl.ApplyCheckDiscountAsync(null);
            if (gone is not null) Session.ShowFlash(gone);
            return;
        }

        // Returns with no change when the field does not parse; the sheet is already closed by
        // then.
        var picked = ParsePicked();
        if (picked is null) return;

        Garvora.Orders.Pay.ReceiptApproval? approval = null;
        // Checked against the parsed rule and base; if no approval is needed, approval stays null
        // and the rule is applied unchanged.
        if (PosCheckDiscount.NeedsApproval(perm, picked, baseSum))
        {
            // Returns null when no approval is given, and the discount is then dropped without
            // being applied.
            approval = await _shell.Models.Operator.RequestApprovalAsync(ApprovalKind.CheckDiscount,
                PosCheckDiscount.Detail(picked, sym), Host.RemoteApprovalTicket.CheckDiscount(picked, baseSum));
            if (approval is null) return;
            // The approver's id, ticket and name are copied onto the rule so they are applied with
            // it.
            picked = picked with
            {
                ApprovalBySub = approval.BySub,
                ApprovalTicket = approval.Ticket,
                ApprovedByName = approval.ByName,
            };
        }

        // A refusal stops here, so the risk record below is written only for a discount that was
        // accepted.
        var refusal = await Ctl.ApplyCheckDiscountAsync(picked);
        if (refusal is not null) { Session.ShowFlash(refusal); return; }

        // Recorded only when a location is known. The order number is passed only when it is
        // positive, otherwise null.
        if (_ui.Location is { } loc)
            Ctl.RecordRisk("manual_discount", loc.Id,
                PosCheckDiscount.Damage(picked, baseSum), PosCheckDiscount.Detail(picked, sym),
                _ui.TargetOrder?.OrderId,
                _ui.TargetOrder is { OrderNumber: > 0 } to ? to.OrderNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) : null,
                ctx: Host.TakingApprovals.ToTaking(approval));
    }

    // ---------- quantity and discount ----------------------------------------
    /// <summary>A preset percentage as a label.</summary>
    private static string PosMenuPeriodLabel(double p) => PosMenuPeriod.PercentLabel(p);

    /// <summary>The check-level rows under the basket — the manual discount first, then the coupon.</summary>
    private void ManualDiscountRow(StackPanel col)
    {
        // The order of these calls sets the on-screen order: manual discount above the coupon.
        ManualRuleRow(col);
        CouponRow(col);
    }

    private void ManualRuleRow(StackPanel col)
    {
        // With no manual rule nothing is added, so the remove control appears only when there is
        // something to remove.
        var rule = _ui.ManualDiscount;
        if (rule is null) return;
        var texts = SaleTexts;
        var value = PosCheckDiscount.ValueLabel(rule, CurrencySymbol(_ui.Currency));
        var detail = value + (rule.Reason is { } r ? " · " + r : "");
        // DraftMode picks a different template; both get the same value-and-reason text in place
        // of {value}.
        var template = _ui.DraftMode ? texts.DiscountOrderLine : texts.DiscountLine;
        var line = template.Replace("{value}", detail, StringComparison.Ordinal);

        var amount = Ux.Group("pos-check-discount-amount", Ux.Muted("−" + Ux.Price(_ui.ManualDiscountAmount, _ui.Currency)));
        // The removal task is discarded; its refusal, if any, reaches the cashier through the
        // flash in RemoveDiscountAsync.
        var remove = Ux.IconButton("✕", texts.RemoveDiscount, Ux.Id("pos-check-discount-remove"),
            () => _ = RemoveDiscountAsync());
        var caption = Ux.Row(amount, remove);
        var row = Ux.Split(Ux.Muted(line), caption);
        row.Margin = new(0, 12, 0, 0);
        col.Children.Add(Ux.Group("pos-check-discount", row, line));
    }

    private async Task RemoveDiscountAsync()
    {
        var refusal = await Ctl.ApplyCheckDiscountAsync(null);
        if (refusal is not null) Session.ShowFlash(refusal);
    }

    /// <summary>The per-check coupon, under the manual discount — one block with its Apply/Dismiss
    /// link and, once known, its suggested discount, so the two never sit as bare siblings.</summary>
    private Control CouponBlock()
    {
        var texts = PosCouponTexts.ForLocale(Session.Locale);
        var host = new ContentControl { IsTabStop = false, Focusable = false };
        // These locals live as long as the block and are captured by both local functions, so a
        // check's result and code survive each Redraw.
        bool checking = false;
        PosCouponCheckResult result = null;
        string code = "";

        void Redraw()
        {
            // Rebuilt every time rather than mutated — the popup's parent and the row's trailing
            // link change meaning together (Apply vs Dismiss), and a second target would drift.
            var col = Ux.Column(6);
            // Feedback is shown only after a check has run; whether a coupon is currently on the
            // check is passed along with it.
            if (result is not null) col.Children.Add(PosCouponView.Feedback(Session.Locale, result, _ui.Coupon is not null));
            col.Children.Add(PosCouponView.Row(Session.Locale, _ui.Coupon, _ui.CouponOrderAmount, Session.Prefs.Couponomatas, code, checking,
                async c =>
                {
                    // The code is stored and the previous feedback cleared before the await, so
                    // the row shows the checking state during the call.
                    code = c; checking = true; result = null; _ui.CouponNeedsLookup = false; Redraw();
                    var text = await Ctl.ApplyCheckCouponAsync(c);
                    // A null reply means the coupon was accepted. Any other reply is the refusal,
                    // shown as feedback.
                    // The snapshot is taken again: the render queued by the change has not run yet.
                    _ui = Ctl.Taking.Value;
                    // Success is inferred from a null reply, and the reply text is kept as the
                    // refusal to display.
                    checking = false; result = new PosCouponCheckResult(text is null, text, null); Redraw();
                },
                () => _ = RemoveAsync()));
            host.Content = col;
        }

        async Task RemoveAsync()
        {
            // Feedback and the typed code are cleared at once. A refusal from the removal goes to
            // a flash, not to the block's feedback.
            result = null; code = ""; Redraw();
            var refusal = await Ctl.ApplyCheckCouponAsync(null);
            if (refusal is not null) Session.ShowFlash(refusal);
        }

        Redraw();
        return host;
    }

    private void CouponRow(StackPanel col)
    {
        var coupon = _ui.Coupon;
        // No row for a coupon that currently takes nothing off: an amount of zero or less hides
        // it.
        if (coupon is null || _ui.CouponOrderAmount <= 0) return;
        var texts = PosCouponTexts.ForLocale(Session.Locale);
        // The code is appended only when it is not empty.
        var detail = texts.Label + (coupon.Code.Length > 0 ? " · " + coupon.Code : "");
        var row = Ux.Split(Ux.Muted(detail), Ux.Muted("−" + Ux.Price(_ui.CouponOrderAmount, _ui.Currency)));
        row.Margin = new(0, 12, 0, 0);
        col.Children.Add(row);
    }
    // ---------- line quantity -------------------------------------------------
    /// <summary>The line's quantity as a button — a quantity corrected at the line,
    /// without removing and re-adding.</summary>
    private Button LineQtyButton(TicketLine line, TextBlock number)
    {
        Button button = new();
        button.Content = number;
        button.Padding = new(6, 0);
        button.MinWidth = 32;
        Ux.Role(button, "Pos.Button.Quiet");
        Ux.Res(button, Layoutable.MinHeightProperty, "Pos.Size.Step");
        AutomationProperties.SetAutomationId(button, Ux.Id("pos-line-qty-" + line.LineId));
        AutomationProperties.SetName(button, Garvora.Pos.App.Strings.PosAppStrings.PosQuantity);
        // The click only opens the sheet; the returned task is not awaited here.
        button.Click += (_, _) => OpenLineQtyAsync(line);
        return button;
    }

    /// <summary>A field and its refusal, as in the check-level multiply — no clamp.</summary>
    internal async Task OpenLineQtyAsync(TicketLine line)
    {
        var st = SaleTexts;
        // Prefilled with the line's current quantity formatted by QtyFormat, so confirming without
        // edits applies the same quantity.
        var input = Ux.Input(Ux.Id("pos-line-qty-input"), Garvora.Pos.App.Strings.PosAppStrings.PosQuantity, QtyFormat.FormatQty(line.Quantity), true, false, 3);
        var invalid = new ContentControl();
        GarvoraDialog dlg = new GarvoraDialog
        {
            Title = st.LineQtyTitle.Replace("{name}", line.Name, System.StringComparison.Ordinal),
            Content = Ux.Column(6, input, invalid),
            PrimaryText = st.Done, SecondaryText = st.Cancel,
            PrimaryTestId = Ux.Id("pos-line-qty-apply"),
        }.TestId("pos-line-qty-sheet");

        input.TextChanged += (_, _) =>
        {
            var typed = PosQtyMultiplier.ParseLine(input.Text);
            var reason = PosQtyMultiplier.LineRefusal(typed, st);
            // Same rule as the multiplier sheet: the button is enabled only for a parsed value
            // with no refusal.
            dlg.IsPrimaryEnabled = reason is null && typed is not null;
            invalid.Content = reason is null ? null : Ux.Muted(reason);
        };
        // Focus is set on Loaded, when the field is in the visual tree.
        input.Loaded += (_, _) => input.Focus();

        if (!await GarvoraDialogs.ShowAsync(this, dlg)) return;
        // The text is parsed again after closing; unreadable text changes nothing.
        if (PosQtyMultiplier.ParseLine(input.Text) is not { } value) return;
        // The controller takes a change, not a new quantity, so the difference comes from
        // LineDelta; a zero difference sends no call.
        var delta = PosQtyMultiplier.LineDelta(line.Quantity, value);
        if (delta != 0) Ctl.ChangeLineQty(line.LineId, delta);
    }

     /// <summary>Печатает пречек по сохранённому счёту стола.</summary>
    private async Task PrintTableBillAsync(bool pick = false)
    {
        // Повторное касание, пока идёт печать, пропускается.
        if (_printingBill) {
            // The flag is set only once the printer choice and print template are settled, so this
            // guard covers the printing run itself.
            BillStep("счёт: печать уже идёт — повторное касание пропущено");
            Session.ShowFlash(PosAppStrings.BillPrinting);
            return;
        }
        var order = _ui.TargetOrder;
        // Without a saved order there is no bill to print; the reason is logged and a load failure
        // is flashed.
        if (order is null) {
            BillProblem("no-order", "в чеке нет сохранённого счёта", null);
            Session.ShowFlash(PosAppStrings.BillLoadFailed); return;
        }
        // На пречек печатают только то, что ушло: с неотправленными позициями печать не начинается.
        if (_ui.Lines.Count > 0)
        {
            BillStep($"счёт {order.OrderId}: в чеке неотправленные позиции ({_ui.Lines.Count}) — печать не начата");
            Session.ShowFlash(PosAppStrings.ServiceGuestPayUnsent);
            return;
        }
        // Принтер выбирают по запросу или по настройке устройства (по шаблону — когда он прочитан, ниже).
        var picked = pick || Session.Prefs.DevicePrinter(order.LocationId).AskOnPrecheck;
        // The printer dialog opens when the caller asks for it or when the device setting for this
        // location asks on every precheck.
        BillStep($"счёт {order.OrderId}: печать (выбор принтера: {(picked ? "да" : "нет")})");
        PrinterPick choice = null;
        if (picked)
        {
            // A cancellation passes through this catch; any other error from the picker is logged
            // and flashed, and printing stops.
            try { choice = await PrinterPickView.PickAsync(this, Session, order.LocationId, null, "pos.precheck"); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                BillProblem("printer-pick", ex.Message, ex);
                Session.ShowFlash(PosAppStrings.BillPrintFailed(ex.Message)); return;
            }
            // Окно закрыто без выбора — печать не начинается.
            if (choice is null) {
                // A dialog closed without a choice ends the run quietly, with no flash.
                BillStep($"счёт {order.OrderId}: окно выбора принтера закрыто без выбора");
                return;
            }
            BillStep($"счёт {order.OrderId}: выбран " + (choice.Target is { } c
                ? $"принтер {c.DeviceId}" + (string.IsNullOrEmpty(c.BridgeId) ? "" : $" моста {c.BridgeId}")
                : "чековый принтер моста (по роли)"));
        }
        // The applied precheck template for this location and the order's channel; the first
        // target is resolved from it.
        var printDoc = PosGuestPaper.Applied(Session, "pos.precheck", order.LocationId, PosGuestPaper.Channel(order));
        var target = PosBillPrinters.PrecheckTarget(Session, order.LocationId, picked, choice?.Target, printDoc);
        // Set before the first await of the run and cleared in finally, whether printing succeeds,
        // fails or is cancelled.
        _printingBill = true;
        Session.ShowFlash(PosAppStrings.BillPrinting);
        // Disposed when the method returns, after the finally block has run.
        using var touch = PosPrintTouch.Begin();
        try
        {
            var view = Session.Controller.ViewFor(order.LocationId);
            var langs = PosGuestPaper.Langs(Session, order, printDoc);
            // The document is refreshed with the target's capabilities, and the target is then
            // resolved again from that fresh document.
            printDoc = await PosGuestPaper.WithCapsAsync(Session, printDoc, target, Session.Life);
            // Принтер — тот, что задаёт шаблон, прочитанный сейчас, а не прежний; «Спрашивать каждый раз» — выбранный в окне.
            if (await PosBillPrinters.TargetAsync(Session, order.LocationId, "pos.precheck", picked, choice?.Target, printDoc) is not { } printer) {
                // A null printer ends the run; the printing flash is cleared so it does not stay
                // on screen.
                BillStep($"счёт {order.OrderId}: окно выбора принтера закрыто без выбора");
                Session.Flash.Value = null; return;
            }
            target = printer.Target;
            // The bill is loaded with the languages chosen above; null means it could not be read,
            // and nothing is printed.
            var bill = await Ctl.TableBillAsync(order, Session.Life, langs, Session.Locale);
            if (bill is null) {
                BillProblem("bill-load", "счёт не прочитан", null);
                Session.ShowFlash(PosAppStrings.BillLoadFailed); return;
            }
            BillStep($"счёт {order.OrderId}: состав — " + (Ctl.PaperSource ?? "?"));
            var paperTexts = Session.PrecheckText();
            // The guest paper text for the primary and, if set, the second language, built from
            // Session.PrecheckText.
            var paperPair = ReceiptLang.PaperText(langs, Session.PrecheckText);
            // The bill-code block follows the document's billCode block, defaulting to the
            // location view's setting; its caption is given in the second language only when there
            // is one.
            var billCode = BillCodeLine.Of(printDoc.Block("billCode", view?.PrecheckBillCode ?? false), order.OrderId,
                ReceiptLang.DualBlock(OrdersStrings.Table.Get("BillCodeCaption", langs.Primary),
                    langs.Second is { } sb ? OrdersStrings.Table.Get("BillCodeCaption", sb) : null));
            var branding = PosGuestPaper.Branding(Session, order.LocationId, printDoc);
            var payQr = await PosGuestPaper.PayQrAsync(Session, order, branding, langs);
            // Captured before printing; it later becomes the precheck mark's timestamp.
            var now = DateTimeOffset.UtcNow;
            var printed = GuestPaper.Precheck(bill, paperPair,
                BillTime.Paper(DateTimeOffset.Now), branding,
                PosGuestPaper.Channel(order), langs, billCode,
                order.LocationId, PosGuestPaper.TipPresets(Session, order.LocationId), payQr, true, printDoc);
            // The built precheck is filled in again from the document, branding and language pair
            // before it is printed.
            printed = PosPaperDocs.BillFill(printed, printDoc, branding, PosGuestPaper.Channel(order), paperPair, langs);
            // Each run passes a new operation id from PrecheckPrinter.NewOpId.
            var outcome = await PosGuestPaper.PrintAsync(Session,
                printDoc, order.LocationId, printed, PrecheckPrinter.NewOpId(),
                paperTexts, "precheck", target, Session.Life);
            // A failure is logged as a problem; any other outcome is logged as a step with the
            // printer used, or as by role when there is no target.
            if (outcome is PrecheckOutcome.Failed failed) BillProblem("print", failed.Reason, null);
            else BillStep($"счёт {order.OrderId}: итог печати {outcome.GetType().Name}" + (target is null ? " · по роли" : " · принтер " + target.DeviceId));
            // Outcomes other than fiscal, queued and failed fall to the default printed message.
            string text = outcome switch
            {
                PrecheckOutcome.Fiscal => PosAppStrings.BillPrintedOnRegister,
                PrecheckOutcome.Queued => PosAppStrings.BillPrintQueued,
                PrecheckOutcome.Failed t => PosAppStrings.BillPrintFailed(t.Reason),
                _ => PosAppStrings.BillPrintedOk,
            };
            // Отметку ставит только фактически напечатанный пречек.
            if (outcome.IsPrinted)
            {
                // ISO 8601 UTC with milliseconds and a literal Z, formatted with the invariant
                // culture so the text does not depend on the device locale.
                var at = now.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
                try
                {
                    // An unsuccessful mark replaces the flash text; only a successful mark is
                    // noted in the controller.
                    var marked = await Session.Monitor.MarkPrecheckPrintedAsync(order, at);
                    if (!marked.Success) text = PosAppStrings.BillPrecheckMarkFailed(marked.Error ?? "—");
                    else Ctl.NotePrecheck(order.OrderId, at);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Счёт уже в руках — кассиру сообщают, что отметка не встала.
                    Session.Log.Warn("bill", "отметка пречека", ex);
                    // An exception while marking also only changes the message; the precheck is
                    // already printed, so nothing is undone.
                    text = PosAppStrings.BillPrecheckMarkFailed(ex.Message);
                }
            }
            Session.ShowFlash(text);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other error in the run is logged and flashed; a cancellation skips this catch
            // but still clears the flag in finally.
            BillProblem("precheck", ex.Message, ex);
            Session.ShowFlash(PosAppStrings.BillPrintFailed(ex.Message));
        }
        finally { _printingBill = false; }
    }


}
