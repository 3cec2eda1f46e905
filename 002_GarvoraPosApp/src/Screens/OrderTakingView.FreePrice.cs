/*
 * Adds an open-price item, or changes the price of the selected line, from two command-palette
 * entries. FreePriceCommands supplies the palette's facts, labels and hints, and RunFreePrice
 * starts OpenAmountAsync or PriceOverrideAsync without awaiting them. Each dialog reads the
 * current location's settings and operator, then asks PosFreePrice for a verdict. If the verdict
 * needs a PIN, it requests an approval and decides again with that approver. It then applies the
 * change through the controller and records a risk entry. The price override can also ask for a
 * discount approval when the price goes down.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Money.FreePrice;
using Garvora.Pos.Scan;
using Garvora.Pos.App.Ui;
using Garvora.UI.Controls;
using Bv = Garvora.Pos.App.Ui.Ux.BadgeValue;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Свободная цена на экране набора заказа: «Товар по цене» (позиция открытой цены) и
/// «Произвольная цена» (смена цены выбранной строки) из командной палитры. Если решение
/// требует PIN, запрашивается одобрение; результат записывается в журнал рисков.
/// </summary>
public sealed partial class OrderTakingView
{
    /// <summary>Заказ сейчас пишется в облако (сохранение чека идёт).</summary>
    private bool _orderIo => _ui.Submitting;

    /// <summary>
    /// Resolved from the session locale on every access instead of being cached.
    /// </summary>
    private PosFreePriceTexts FreePriceTexts => PosFreePriceTexts.ForLocale(Session.Locale);

    /// <summary>Настройки свободной цены текущей точки.</summary>
    private PosFreePriceSettings FreePriceNow
        => Session.TakingSettings.FreePriceOf(_ui.Location?.Id ?? Session.CurrentLocation?.Id);

    /// <summary>Командная палитра: «Товар по цене» и «Произвольная цена».</summary>
    private PosCommandHandler FreePriceCommands() => new PosCommandHandler(
        FreePriceFacts,
        id => PosFreePriceCommands.Label(id, FreePriceTexts),
        RunFreePrice,
        id => PosFreePriceCommands.Hint(id, CommandContextCache ?? new PosCommandContext(), FreePriceTexts, FreePriceLineRefusal()));

    /// <summary>Выбранная строка, которой можно сменить цену: не сопутствующая и не
    /// отменённая/отклонённая.</summary>
    private TicketLine? FreePriceLine()
    {
        var line = SelectedLine();
        // A companion line, or one whose workflow status is "cancelled" or "rejected", gives null,
        // the same as having no selection. Callers treat null as "pick a line".
        if (line == null || line.IsCompanion || line.WorkflowStatus is "cancelled" or "rejected") return null;
        return line;
    }
    /// <summary>
    /// Returns null when there is no eligible line and also when the line may be repriced.
    /// Otherwise it returns the refusal code, which the palette hint receives.
    /// </summary>
    private string? FreePriceLineRefusal()
    {
        var line = FreePriceLine();
        return line == null ? null
            : PosFreePrice.LineRefusal(PosOrderController.PriceLineOf(line));
    }

    /// <summary>
    /// "freePrice.lineBlocked" repeats the LineRefusal check so the palette can tell an eligible
    /// selected line apart from one whose price cannot change.
    /// </summary>
    private PosCommandContext FreePriceFacts(PosCommandContext c)
    {
        var s = FreePriceNow;
        var line = FreePriceLine();
        return c.With("freePrice.screen", true)
            .With("freePrice.openAmount", s.OpenAmount)
            .With("freePrice.priceOverride", s.PriceOverride)
            .With("freePrice.locked", Ctl.FreePriceOrderState().Locked)
            .With("freePrice.line", line != null)
            .With("freePrice.lineBlocked", line != null
                && PosFreePrice.LineRefusal(PosOrderController.PriceLineOf(line)) != null);
    }

    private bool RunFreePrice(string id)
    {
        switch (id)
        {
            case "openAmountItem":
                CloseTicketSheet();
                // The dialog runs fire-and-forget, and the command reports itself handled at once.
                _ = OpenAmountAsync();
                return true;
            case "linePriceOverride":
            {
                CloseTicketSheet();
                var line = FreePriceLine();
                // When no line is eligible, a flash is shown, and the method still returns true
                // because the id was recognized.
                if (line == null) { Session.ShowFlash(FreePriceTexts.PickLine); break; }
                _ = PriceOverrideAsync(line.LineId);
                break;
            }
            default:
                // Ids it does not own return false.
                return false;
        }
        return true;
    }

    /// <summary>Стоящий за командой оператор: его права (или права роли текущего
    /// пользователя, если оператор не выбран) и идентификатор.</summary>
    private FreePriceOperator FreePriceOperator()
    {
        var op = Session.Operator.Value;
        // Permissions come from the selected operator. If no operator is selected and the
        // signed-in user has a role, they are derived from that role. Otherwise they are null.
        var permissions = op.Permissions
            ?? ((op.Operator == null && !string.IsNullOrEmpty(Session.Me.Value?.Role))
                ? PosPermissions.Of(Session.Me.Value?.Role, Session.Permissions)
                : null);
        // The identifier is the operator's sub, falling back to the signed-in user's.
        return Ctl.FreePriceOperatorOf(permissions, op.Operator?.Sub ?? Session.Me.Value?.Sub);
    }

    /// <summary>Причина: список кодов устройства и произвольный комментарий.</summary>
    private (Control Element, Func<string> Code, TextBox Input) FreePriceReasons(
        PosFreePriceSettings s, string prefix, Action changed, string? initial = null)
    {
        var t = FreePriceTexts;
        // The initial reason is preselected only if it appears in the device's reason list. For
        // example, "no_card" for an unknown barcode is dropped when it is not configured.
        var code = initial != null && s.Reasons.Contains(initial) ? initial : null;
        var holder = new ContentControl { IsTabStop = false, Focusable = false };
        // Rebuilds the holder on each pick. An empty reason list shows a caption instead of the
        // toggle. A selection stores the code, rebuilds, then calls changed.
        void sync()
        {
            var text = code == null ? "" : t.ReasonLabel(code);
            holder.Content = s.Reasons.Length == 0
                ? (Control)Ux.Caption(t.ReasonNoList)
                : Ux.SegmentedToggle(prefix + "-reason", text, s.Reasons.Select(r => (r, t.ReasonLabel(r))),
                    () => code, v => { code = v; sync(); changed(); }, Bv.Label);
        }
        var input = Ux.Input(Ux.Id(prefix + "-reason-text"), t.ReasonText, "", false, false, 200);
        sync();
        // Typing a comment also counts as a change, just like picking a reason.
        input.TextChanged += (_, _) => changed();
        // Code is returned as a closure, so callers read the selection current at decision time.
        return (holder, () => code, input);
    }

    /// <summary>Баннер отказа в диалоге; для превышения лимита подставляет максимум.</summary>
    private Control FreePriceRefusalBanner(string code, PosFreePriceSettings s, string prefix)
    {
        var t = FreePriceTexts;
        // Codes without their own text fall back to the feature-off text.
        var text = t.RefusalText(code) ?? t.RefusalFeatureOff;
        // With no MaxAmount, the max placeholder is filled with an empty string, and the leftover
        // " ()" is removed.
        if (code == "amount.limit")
            text = PosFreePriceTexts.Fill(text, "max",
                s.MaxAmount is { } m ? Ux.Price(m, _ui.Currency) : "").Replace(" ()", "", StringComparison.Ordinal);
        return Ux.Banner(text, BannerTone.Error, Ux.Id(prefix + "-refusal"));
    }

    /// <summary>Диалог позиции открытой цены; при неизвестном штрихкоде — продажа по цене
    /// с этим кодом. Если решение требует PIN, запрашивается одобрение.</summary>
    private async Task OpenAmountAsync(string? barcode = null)
    {
        var loc = _ui.Location ?? Session.CurrentLocation;
        if (loc == null) return;
        var t = FreePriceTexts;
        var s = FreePriceNow;
        // With open amounts turned off in the settings, only a flash is shown and no dialog opens.
        if (!s.OpenAmount) { Session.ShowFlash(t.RefusalFeatureOff); return; }
        var op = FreePriceOperator();
        // Id будущей строки выдаёт контроллер.
        var lineId = Ctl.NewFreePriceLineId();
        // A barcode switches to the unknown-barcode variant. The default name is built from the
        // code, and the reason "no_card" is preselected.
        var unknown = barcode == null ? null
            : PosBarcodeUnknownTexts.ForLocale(Session.Locale);
        var defaultName = unknown != null
            ? PosBarcodeUnknownTexts.Fill(unknown.SellName, "code", barcode!)
            : s.OpenAmountName ?? t.DefaultName;
        var ruMarking = RuMarking.IsRuMarkingCountry(loc.Country);
        var refusal = new ContentControl { IsTabStop = false, Focusable = false };
        var amount = Ux.Input(Ux.Id("pos-open-amount-amount"), t.Amount, "", false, true, 12);
        var qty = Ux.Input(Ux.Id("pos-open-amount-qty"), t.Qty, "1", true, false, 4);
        var name = Ux.Input(Ux.Id("pos-open-amount-name"), defaultName, "", false, false, 80);
        // Declared before the reasons callback, which is created first and checks for null. The
        // Add button starts disabled and is enabled only after a reason is picked or the comment
        // changes.
        GarvoraDialog dlg = null!;
        var reasons = FreePriceReasons(s, "pos-open-amount", () => { if (dlg != null) dlg.IsPrimaryEnabled = true; },
            unknown != null ? "no_card" : null);
        // Fields are re-read on every call. An empty amount becomes 0, an empty quantity becomes
        // 1, and a blank name becomes the default.
        OpenAmountInput input()
            => new(PosMoney.InMinor(Ux.Parse(amount.Text) ?? 0, _ui.Currency), (int)(Ux.Parse(qty.Text) ?? 1),
                string.IsNullOrWhiteSpace(name.Text) ? defaultName : name.Text.Trim());
        FreePriceVerdict decide(FreePriceApprover? approver)
            => PosFreePrice.Decide(s, op, input(), approver, lineId, reasons.Code(), ruMarking);
        // Live limit check: clears the banner, then shows the limit banner when the absolute
        // amount exceeds MaxAmount. A PosValidationException from input() is ignored, so partly
        // typed values show nothing.
        amount.TextChanged += (_, _) =>
        {
            refusal.Content = null;
            try
            {
                var m = input().Amount;
                if (s.MaxAmount is { } max && PosFreePrice.AmountAbsolute(m) > max)
                    refusal.Content = FreePriceRefusalBanner("amount.limit", s, "pos-open-amount");
            }
            catch (PosValidationException) { }
        };
        // Changing the quantity only clears the banner; the limit check runs on the amount.
        qty.TextChanged += (_, _) => refusal.Content = null;
        var body = Ux.Column(8,
            Ux.Labeled(t.Amount, amount),
            Ux.Labeled(t.Qty, qty),
            Ux.Labeled(t.Name, name),
            Ux.Labeled(t.Reason, reasons.Element),
            Ux.Labeled(t.ReasonText, reasons.Input),
            refusal);
        // The PIN note appears when the operator lacks the open-amount right or the settings
        // always require a PIN.
        if (!op.CanOpenAmount || s.PinAlways) body.Children.Add(Ux.Caption(t.PinNote));
        dlg = new GarvoraDialog
        {
            Title = (unknown != null ? "✏️ " + unknown.SellByPrice + " · " + barcode
                : "✏️ " + t.OpenAmount),
            Content = body, PrimaryText = t.Add, SecondaryText = t.Cancel, IsPrimaryEnabled = false,
            PrimaryTestId = Ux.Id("pos-open-amount-add"), SecondaryTestId = Ux.Id("pos-open-amount-cancel"),
        }.TestId("pos-open-amount-modal");
        // Confirming is blocked while order I/O is in progress; a price that is empty or not above zero
        // keeps the sheet with what was typed and says why.
        dlg.BeforePrimary = () =>
        {
            if (_orderIo) return false;
            if (Ux.Parse(amount.Text) is > 0) return true;
            refusal.Content = FreePriceRefusalBanner("amount.invalid", s, "pos-open-amount");
            return false;
        };
        // Queued on the UI thread instead of being called immediately.
        Dispatcher.UIThread.Post(() => amount.Focus());

        // Cancelling returns without adding anything.
        if (!await GarvoraDialogs.ShowAsync(this, dlg)) return;
        // The first decision is made without an approver. Only NeedsPin leads to an approval
        // request.
        var verdict = decide(null);
        ReceiptApproval? approval = null;
        var label = string.IsNullOrWhiteSpace(name.Text) ? defaultName : name.Text.Trim();
        var entered = input();
        if (verdict.NeedsPin)
        {
            // The approval text shows the amount multiplied by the quantity, with the quantity
            // taken as at least 1, and rounded by Round2.
            var what = label + " · " + Ux.Price(PosFreePrice.Round2(entered.Amount * Math.Max(1, entered.Qty)), _ui.Currency);
            approval = TakingApprovals.ToTaking(
                await _shell.Models.Operator.RequestApprovalAsync(ApprovalKind.FreePrice, t.OpenAmount + ": " + what));
            // A declined or cancelled approval aborts without a flash.
            if (approval == null) return;
            // Decides again with the approving user's sub, so the verdict can now pass.
            verdict = decide(new FreePriceApprover(approval.BySub, true));
        }
        if (!verdict.Ok)
        {
            Session.ShowFlash(t.RefusalText(verdict.Refusal) ?? t.RefusalFeatureOff);
            return;
        }
        // If the controller does not add the line, nothing is recorded and no toast appears.
        if (!Ctl.AddOpenAmountLine(verdict, label, reasons.Input.Text, PosFreePrice.TaxProfileOf(s))) return;
        Ctl.RecordFreePriceRisk(verdict, label, approval, reasons.Input.Text);
        // The toast amount comes from the verdict's first risk event, not from the typed field.
        Session.ShowFlash(PosFreePriceTexts.Fill(t.AddedToast, "amount",
            Ux.Price(verdict.RiskEvents[0].Amount, _ui.Currency)));
    }

    /// <summary>Диалог смены цены строки: базовая цена, новая цена, причина; при наличии
    /// заменённой цены — сброс к базовой. PIN и одобрение скидки — по решению.</summary>
    private async Task PriceOverrideAsync(string lineId)
    {
        // The line is looked up by id in the current lines. If it is gone, no dialog opens.
        var line = _ui.Lines.FirstOrDefault(l => l.LineId == lineId);
        if (line == null) return;
        var t = FreePriceTexts;
        var s = FreePriceNow;
        var cur = _ui.Currency;
        var op = FreePriceOperator();
        var state = PosOrderController.PriceLineOf(line);
        // A line that cannot be repriced is refused before the dialog, with PickLine as the
        // fallback text.
        var blocked = PosFreePrice.LineRefusal(state);
        if (blocked != null)
        {
            Session.ShowFlash(t.RefusalText(blocked) ?? t.PickLine);
            return;
        }
        var basePrice = PosFreePrice.BasePrice(state);
        var refusal = new ContentControl { IsTabStop = false, Focusable = false };
        // Prefilled with the current item price in invariant "0.##" form. For example, 12.5 gives
        // "12.5" and 3 gives "3".
        var price = Ux.Input(Ux.Id("pos-price-override-price"), t.NewPrice,
            line.ItemPrice.ToString("0.##", CultureInfo.InvariantCulture), false, true, 12);
        var delta = Ux.Text("", "Garvora.Text.Body", null, true, true);
        // True only after the reset button is used. Any later edit of the price clears it.
        var reset = false;
        GarvoraDialog dlg = null!;
        // Unparsable text counts as 0.
        double newPriceOf() => Ux.Parse(price.Text) ?? 0;
        FreePriceVerdict decide(FreePriceApprover? approver)
            => PosFreePrice.DecideLinePrice(s, op, state, newPriceOf(), reset, approver);
        // Re-decides without an approver after each change. The banner stays hidden when the
        // verdict is Ok or only needs a PIN.
        void update()
        {
            var v = decide(null);
            delta.Text = PosFreePrice.PercentText(v.Percent) + "%";
            refusal.Content = v.Ok || v.NeedsPin ? null : FreePriceRefusalBanner(v.Refusal, s, "pos-price-override");
        }
        var reasons = FreePriceReasons(s, "pos-price-override", () => update(), null);
        // Editing the price by hand cancels a reset.
        price.TextChanged += (_, _) => { reset = false; update(); };
        var caption = Ux.Caption(line.Name);
        var baseBox = Ux.Group("pos-price-override-base",
            Ux.Text(PosFreePriceTexts.Fill(t.BasePrice, "price", Ux.Price(basePrice, cur)), "Garvora.Text.Body", bold: true),
            null);
        var body = Ux.Column(8,
            caption,
            baseBox,
            Ux.Labeled(t.NewPrice, price),
            delta,
            Ux.Labeled(t.Reason, reasons.Element),
            Ux.Labeled(t.ReasonText, reasons.Input),
            refusal);
        // Reset is offered only when the line already has an overridden price.
        if (line.PriceOverride != null)
        {
            var resetButton = Ux.Button("↺ " + t.ResetPrice, Ux.Id("pos-price-override-reset"), () =>
            {
                // reset is set after the text is assigned because the TextChanged handler clears
                // it; setting it first could be undone.
                price.Text = basePrice.ToString("0.##", CultureInfo.InvariantCulture);
                reset = true;
                update();
            }, ButtonKind.Normal, true);
            resetButton.Margin = new Thickness(0, 4, 0, 0);
            body.Children.Add(resetButton);
        }
        if (!op.CanPriceOverride || s.PinAlways) body.Children.Add(Ux.Caption(t.PinNote));
        dlg = new GarvoraDialog
        {
            Title = "🏷️ " + t.PriceOverride,
            Content = body, PrimaryText = t.Apply, SecondaryText = t.Cancel,
            PrimaryTestId = Ux.Id("pos-price-override-apply"), SecondaryTestId = Ux.Id("pos-price-override-cancel"),
        }.TestId("pos-price-override-modal");
        // Unlike the open-amount dialog, only order I/O blocks Apply. The verdict decides validity
        // afterwards.
        dlg.BeforePrimary = () => !_orderIo;
        // Runs once up front so the percentage and banner match the prefilled price.
        update();
        Dispatcher.UIThread.Post(() => price.Focus());

        if (!await GarvoraDialogs.ShowAsync(this, dlg)) return;
        var verdict = decide(null);
        ReceiptApproval? approval = null;
        var newPrice = newPriceOf();
        if (verdict.NeedsPin)
        {
            approval = TakingApprovals.ToTaking(await _shell.Models.Operator.RequestApprovalAsync(
                ApprovalKind.FreePrice, t.PriceOverride + ": " + line.Name + " · " + Ux.Price(newPrice, cur)));
            if (approval == null) return;
            verdict = decide(new FreePriceApprover(approval.BySub, true));
        }
        if (!verdict.Ok)
        {
            Session.ShowFlash(t.RefusalText(verdict.Refusal) ?? t.RefusalFeatureOff);
            return;
        }
        // Permissions are resolved the same way as in FreePriceOperator.
        var permissions = Session.Operator.Value.Permissions
            ?? ((Session.Operator.Value.Operator == null && !string.IsNullOrEmpty(Session.Me.Value?.Role))
                ? PosPermissions.Of(Session.Me.Value?.Role, Session.Permissions)
                : null);
        // Понижение цены сверх допустимой скидки роли требует одобрения скидки.
        if (approval == null && verdict.Direction == "down" && permissions != null
            && PosPermissions.DiscountNeedsApproval(permissions, verdict.Percent))
        {
            // Skipped when a PIN approval was already obtained. After the discount approval, the
            // verdict is recomputed, and a refusal ends silently.
            approval = TakingApprovals.ToTaking(await _shell.Models.Operator.RequestApprovalAsync(
                ApprovalKind.Discount, PosFreePrice.PercentText(verdict.Percent) + "% · " + line.Name));
            if (approval == null) return;
            verdict = decide(new FreePriceApprover(approval.BySub, true));
            if (!verdict.Ok) return;
        }
        // A failed save is reported through CompFlash, and no risk entry is written.
        var result = await Ctl.SetLinePriceAsync(verdict, approval);
        if (!result.Ok)
        {
            CompFlash(result, t.ChangedToast);
            return;
        }
        // The risk text is "name · old→new", with the old price taken from the line captured when
        // the dialog opened.
        Ctl.RecordFreePriceRisk(verdict,
            line.Name + " · " + Ux.Price(line.ItemPrice, cur) + "→" + Ux.Price(newPrice, cur),
            approval, reasons.Input.Text);
        Session.ShowFlash(t.ChangedToast);
    }
}
