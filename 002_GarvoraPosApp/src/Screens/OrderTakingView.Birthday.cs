/*
 * Handles the order-taking screen's helper flows: saving a bill before a follow-up action,
 * explaining disabled commands, logging bill-print failures, the birthday-gift chip, the chip size
 * resource and the order-type choice layout. Most methods read the `_ui` snapshot, and
 * `SaveBillThenAsync` refreshes it from `Ctl.Taking.Value` after a save. The birthday flow runs
 * through the lazily built `_bdayModel`. `BirthdayTrack` keeps that model in step with the current
 * order and lines. The tap handlers claim or release a gift through the model, which calls back
 * into `Ctl` to add or remove the matching discount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Design.Look;
using Garvora.Pos.Design.Texts;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Scan;
using Garvora.Pos.Taking;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    /// <summary>Тексты автосохранения счёта.</summary>
    PosBillAutoSaveTexts AutoSaveTexts => PosBillAutoSaveTexts.For(Session.Locale);

    /// <summary>
    /// Saves the bill through the host and runs `run` only when the save leaves the bill open.
    /// `_savingBill` is set before the first await and cleared in `finally`, so a second call while
    /// a save is in progress only logs and flashes. Cancellation is not caught and passes to the
    /// caller.
    /// </summary>
    async Task SaveBillThenAsync(Action run)
    {
        if (_savingBill)
        {
            // Повторное касание, пока первое сохранение ещё идёт, — в журнал и та же плашка, что и при первом касании.
            Session.Log.Info("bill", "автосохранение счёта уже идёт — повторное касание пропущено");
            Session.ShowFlash(AutoSaveTexts.Saving);
            return;
        }
        _savingBill = true;
        // Closes the ticket sheet before saving so it is not left open while the save runs.
        CloseTicketSheet();
        var tx = AutoSaveTexts;
        Session.ShowFlash(tx.Saving);
        try
        {
            var save = await _taking.Host.SaveBillAsync(Session.Life);
            Session.Log.Info("bill", $"автосохранение счёта: {save.Kind}{(save.Bill is { } bill ? " " + bill.OrderId : "")}");
            switch (save.Kind)
            {
                case BillSaveKind.Failed:
                    // The error text comes from the controller's current snapshot and is added
                    // after " · " only when it is not blank.
                    var failure = Ctl.Taking.Value.Error;
                    Session.ShowFlash(string.IsNullOrWhiteSpace(failure) ? tx.SaveFailed : tx.SaveFailed + " · " + failure);
                    return;
                case BillSaveKind.Queued:
                    Session.ShowFlash(tx.Queued);
                    return;
                case BillSaveKind.Submitted:
                    Session.ShowFlash(OrdersStrings.FlashSentToKitchen);
                    return;
            }
            // Счёт открыт — ждём, пока он станет виден в снимке, и продолжаем.
            await WaitBillOpenAsync(save.Bill!.OrderId);
            // Refreshes the snapshot so `run` sees the bill that was just saved rather than the
            // state from before the save.
            _ui = Ctl.Taking.Value;
            run();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Session.Log.Error("bill", "автосохранение счёта", ex);
            Session.ShowFlash(tx.SaveFailed);
        }
        finally
        {
            _savingBill = false;
        }
    }

    /// <summary>Ждёт (не дольше пяти секунд), пока сохранённый счёт станет видимым в снимке сборщика.</summary>
    async Task WaitBillOpenAsync(string orderId)
    {
        // Polls up to 50 times, 100 ms apart. It stops early when taking is no longer active or
        // now targets another order (ids compared ignoring case). It also stops once the bill
        // shows sent lines, or lines outside draft mode. If the bill never shows up, it returns
        // quietly when the loop ends.
        for (var i = 0; i < 50; i++)
        {
            var ui = Ctl.Taking.Value;
            if (!ui.Active || !string.Equals(ui.TargetOrder?.OrderId, orderId, StringComparison.OrdinalIgnoreCase)) { return; }
            if (ui.SentLines.Count > 0 || (!ui.DraftMode && ui.Lines.Count > 0)) { return; }
            await Task.Delay(100);
        }
    }

    /// <summary>Почему команда недоступна; <see langword="null"/>, если доступна.</summary>
    string? CommandWhy(PosCommandState c)
    {
        // Order of checks: an enabled command has no reason, then a handler-specific hint wins,
        // and only after that is the generic reason kind turned into text.
        if (c.Enabled) { return null; }
        if (HandlerHint(c.Id) is { } hint) { return hint; }
        var why = PosCommandWhy.Of(c.Id, CommandContext());
        return why switch
        {
            PosCommandWhyKind.ShiftClosed => PosAppStrings.PosShiftClosedChip,
            PosCommandWhyKind.WriteoffBlocked => PosAppStrings.WriteoffBlockedOrder,
            PosCommandWhyKind.QrNoProviders => QrPayTexts.ForLocale(Session.Locale).NoProviders,
            _ => AutoSaveTexts.Why(why),
        };
    }

    /// <summary>
    /// Returns the button unchanged when the command is available. Otherwise it wraps the button
    /// with the reason, and tapping the wrapper shows the reason as a flash.
    /// </summary>
    Control Explain(PosCommandState c, Button b)
    {
        var why = CommandWhy(c);
        if (why == null) { return b; }
        return PosCommandExplain.Wrap(b, why, () => Session.ShowFlash(why));
    }

    /// <summary>
    /// A fire-and-forget observer: because the method is `async void`, every failure is caught
    /// here. Cancellation is silent, and any other error is logged, sent to telemetry and shown as
    /// a bill-print flash.
    /// </summary>
    async void Observe(Task task, string what)
    {
        try
        {
            await task;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            BillProblem(what, ex.Message, ex);
            Session.ShowFlash(PosAppStrings.BillPrintFailed(ex.Message));
        }
    }

    void BillStep(string message) => Session.Log.Info("bill", message);

    /// <summary>
    /// Without an exception, the step and reason go to a warning. With one, only the step and the
    /// exception are logged.
    /// </summary>
    void BillProblem(string step, string reason, Exception? error = null)
    {
        if (error == null) { Session.Log.Warn("bill", step + ": " + reason, null); }
        else { Session.Log.Error("bill", step, error); }
        try
        {
            // Telemetry is only reachable when the top level is a `PosWindow`; otherwise both
            // capture calls are skipped through `?.`.
            var telemetry = (TopLevel.GetTopLevel(this) as PosWindow)?.Telemetry;
            var tags = new Dictionary<string, string> { ["area"] = "bill-print", ["step"] = step };
            if (error != null) { telemetry?.Capture(error, "pos.bill-print", true, "error", tags); }
            else { telemetry?.CaptureMessage("Bill print: " + step + ": " + reason, "warning", tags, "pos.bill-print"); }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Session.Log.Warn("bill", "телеметрия сбоя печати не записана", ex);
        }
    }

    PosBirthdayTexts BdayTexts => PosBirthdayTexts.ForLocale(Session.Locale);

    /// <summary>
    /// Built on first use. The model posts through the staff API and calls `QueueRender` so the
    /// screen can redraw when the model changes.
    /// </summary>
    PosBirthdayGiftModel Bday => _bdayModel ??= new PosBirthdayGiftModel(Session.StaffApi.PostAsync, QueueRender, null);

    /// <summary>
    /// Prefers the snapshot's location and falls back to the session's current location.
    /// </summary>
    string? BdayLocationId => _ui.Location?.Id ?? Session.CurrentLocation?.Id;

    /// <summary>
    /// Falls back to the raw id when the item is not in the snapshot's categories; an empty id
    /// gives an empty name.
    /// </summary>
    string BdayItemName(string id) => ScanGatesBuilder.MenuItemOf(_ui.Categories, id) is { } item ? item.Name : id;

    /// <summary>
    /// Only matters when a gift is applied. It resets the model when the order differs from the
    /// last seen key or the ticket has no lines; otherwise it syncs location, manual discount and
    /// non-cancelled lines. The first call (key still null) never resets on a key change.
    /// </summary>
    void BirthdayTrack()
    {
        var orderKey = _ui.TargetOrder?.OrderId;
        if (_bdayModel?.Applied is not null)
        {
            if ((_bdayOrderKey != null && orderKey != _bdayOrderKey) || _ui.Lines.Count == 0)
            {
                _bdayModel.Reset();
            }
            else if (BdayLocationId is { } loc)
            {
                _bdayModel.Sync(loc, _ui.ManualDiscount, _ui.Lines.Where(l => !PosLineMore.Cancelled(l)));
            }
        }
        // The key is updated on every call, so the next call compares against this order.
        _bdayOrderKey = orderKey;
    }

    Control? BirthdayChip()
    {
        var t = BdayTexts;
        var view = Bday.View(BdayLocationId, _ui.Customer?.Phone, true);
        var label = PosBirthdayGift.ChipLabel(t, view, BdayItemName);
        // No label means no chip at all.
        if (label == null) { return null; }
        var active = view.Kind is BirthdayChipKind.Available or BirthdayChipKind.Applied;
        // The view is captured at render time, so a tap acts on the state the chip showed; the
        // task is started without being awaited.
        var chip = Ux.Chip("🎂 " + label, active, Ux.Id("pos-birthday-chip"), () => _ = BirthdayTapAsync(view));
        // Disabled while the model is busy or still loading, which keeps a second tap from
        // overlapping a claim or release.
        chip.IsEnabled = !Bday.Busy && view.Kind != BirthdayChipKind.Loading;
        ToolTip.SetTip(chip, label);
        AutomationProperties.SetName(chip, label);
        AutomationProperties.SetItemStatus(chip, view.Kind.ToString().ToLowerInvariant());
        return chip;
    }

    async Task BirthdayTapAsync(BirthdayChipView view)
    {
        // Kinds not listed here, such as Loading, do nothing on tap.
        switch (view.Kind)
        {
            case BirthdayChipKind.Retry:
                Bday.Refresh();
                break;
            case BirthdayChipKind.Available:
                await GiveBirthdayGiftAsync(view.Reward, view.Delta);
                break;
            case BirthdayChipKind.Applied:
                await RemoveBirthdayGiftAsync(view.Applied);
                break;
            case BirthdayChipKind.Used:
                await ShowBirthdayUsedAsync(view);
                break;
        }
    }

    async Task GiveBirthdayGiftAsync(BirthdayReward reward, int delta)
    {
        var t = BdayTexts;
        var bday = Bday;
        // The order counts as closed while it is being submitted or once its status is paid,
        // cancelled or completed.
        var closed = _ui.Submitting || _ui.TargetOrder?.Status is "paid" or "cancelled" or "completed";
        var block = PosBirthdayGift.Blocked(
            closed,
            _ui.Customer != null,
            _ui.ManualDiscount != null && bday.Applied == null,
            _ui.Coupon != null,
            _ui.Lines.Any(l => l.LineDiscount?["loyaltyGift"] != null));
        var blockText = PosBirthdayGift.BlockText(t, block);
        if (blockText != null)
        {
            Session.ShowFlash(blockText);
            return;
        }
        // Cancelled and companion lines are not candidates. Lines that already carry a discount
        // are flagged so `Resolve` can take that into account.
        var lines = _ui.Lines
            .Where(l => !PosLineMore.Cancelled(l) && !l.IsCompanion)
            .Select(l => new BirthdayGiftLine(l.LineId, l.ItemId, l.Quantity, l.GrossTotal, l.LineDiscount != null, false))
            .ToList();
        var discount = PosBirthdayGift.Resolve(reward, lines);
        if (!discount.Ok)
        {
            // A null reward item id is passed on as an empty string, so the refusal text gets an
            // empty name.
            Session.ShowFlash(PosBirthdayGift.RefusalText(t, discount.Refusal, BdayItemName(reward.ItemId ?? "")));
            return;
        }
        var gift = PosBirthdayGift.GiftText(t, reward, BdayItemName);
        var dialog = new GarvoraDialog
        {
            Title = "🎂 " + t.ConfirmTitle,
            Content = GarvoraDialogs.Message(PosBirthdayTexts.Fill(t.ConfirmBody, [("gift", gift), ("when", PosBirthdayGift.WhenText(t, delta))])),
            PrimaryText = t.ConfirmOk,
            PrimaryTestId = Ux.Id("pos-birthday-confirm"),
        };
        if (!await GarvoraDialogs.ShowAsync(this, dialog.TestId("pos-birthday-confirm-sheet"))) { return; }
        // Phone and location are checked again after the dialog, because either may have changed
        // while it was open.
        if (_ui.Customer?.Phone is not { } phone || BdayLocationId is not { } loc) { return; }
        // Uses the operator's name, or the signed-in user's name when there is no operator.
        var staff = Session.Operator.Value.Operator?.Name ?? Session.Me.Value?.Name;
        // The callback applies the discount once the model has a redeem reference. Returning null
        // tells the model that applying failed.
        var outcome = await bday.ClaimAsync(loc, phone, reward, _ui.TargetOrder?.OrderId, staff, async (redeemRef, period, rew) =>
        {
            if (discount.IsLine)
            {
                var comp = PosBirthdayGift.LineDiscount(discount.Unit, discount.LineGross, t.DiscountReason, redeemRef);
                // A line gift sets a comp on the resolved line; it succeeds only when
                // `SetLineCompAsync` reports Ok.
                return (await Ctl.SetLineCompAsync(discount.LineId, comp)).Ok
                    ? new BirthdayGiftApplied(redeemRef, period, phone, rew, null, discount.LineId)
                    : null;
            }
            var rule = PosBirthdayGift.OrderRule(discount.Pct, t.DiscountReason);
            // An order gift succeeds when `ApplyCheckDiscountAsync` returns null; any other result
            // is treated as a failure.
            return await Ctl.ApplyCheckDiscountAsync(rule) == null
                ? new BirthdayGiftApplied(redeemRef, period, phone, rew, rule, null)
                : null;
        });
        // Any outcome other than Ok or AlreadyGiven is shown as a failure.
        Session.ShowFlash(outcome switch
        {
            BirthdayGiftOutcome.Ok => t.Applied,
            BirthdayGiftOutcome.AlreadyGiven => t.AlreadyGiven,
            _ => t.Failed,
        });
    }

    async Task RemoveBirthdayGiftAsync(BirthdayGiftApplied applied)
    {
        var t = BdayTexts;
        var loc = BdayLocationId;
        // Without a location the release cannot be addressed, so the tap is ignored.
        if (loc == null) { return; }
        var dialog = new GarvoraDialog
        {
            Title = t.RemoveTitle,
            Content = GarvoraDialogs.Message(t.RemoveBody),
            PrimaryText = t.RemoveOk,
            PrimaryTestId = Ux.Id("pos-birthday-remove-confirm"),
        };
        if (!await GarvoraDialogs.ShowAsync(this, dialog.TestId("pos-birthday-remove-sheet"))) { return; }
        var outcome = await Bday.ReleaseAsync(loc, applied.Phone, applied.Period, applied.RedeemRef, false, async () =>
        {
            if (applied.LineId is { } lineId)
            {
                // The comp is cleared only if the line still exists and still carries a gift
                // discount, so a discount that replaced the gift is kept.
                if (_ui.Lines.Any(l => l.LineId == lineId && PosBirthdayGift.IsGift(l.LineDiscount)))
                {
                    await Ctl.SetLineCompAsync(lineId, null);
                }
            }
            else
            {
                // An order-level gift is removed by clearing the check discount as a whole.
                await Ctl.ApplyCheckDiscountAsync(null);
            }
        });
        Session.ShowFlash(outcome == BirthdayGiftOutcome.Ok ? t.Removed : t.Failed);
    }

    void ApplyChipTarget()
    {
        // The size handler is attached once; later calls only recompute.
        if (!_chipTargetWired)
        {
            this.SizeChanged += (_, _) => this.ApplyChipTarget();
            _chipTargetWired = true;
        }
        var cfg = _shell.Window.AppTheme.Touch;
        // The base size is read from the application resources, not this view's, so the value this
        // method writes back does not feed into its own scale. The fallback is 48 for touch and 36
        // otherwise.
        var baseChip = Application.Current is { } app && app.TryGetResource("Pos.Size.Chip", app.ActualThemeVariant, out var r) && r is double d ? d : (cfg ? 48.0 : 36.0);
        // For example, touch with an app value of 60 gives a scale of 60 / 48 = 1.25. A target of
        // 40 from `PosChipTarget.Chip` would then become round(50) = 50.
        var scale = baseChip / (cfg ? 48.0 : 36.0);
        double w = 0, h = 0;
        if (TopLevel.GetTopLevel(this) is { } top)
        {
            // Screen size is turned into device-independent units; for example, 1920 px at scaling
            // 1.5 is 1280. Without a usable screen the window's client size is used, and when
            // detached both stay 0.
            if (ScreenOf(top) is { } scr && scr.Scaling > 0) { w = scr.Bounds.Width / scr.Scaling; h = scr.Bounds.Height / scr.Scaling; }
            else { w = top.ClientSize.Width; h = top.ClientSize.Height; }
        }
        var chip = Math.Round(PosChipTarget.Chip(cfg, w, h) * scale);
        // Skips the write when the value is unchanged, which avoids resource updates on every
        // resize.
        if (Resources.TryGetValue("Pos.Size.Chip", out var cur) && cur is double c && c == chip) { return; }
        Resources["Pos.Size.Chip"] = chip;
        AutomationProperties.SetHelpText(this, $"chip={chip}");
    }

    Screen? ScreenOf(TopLevel top)
    {
        try
        {
            // Finding the screen can throw `ArgumentException`; that is treated the same as having
            // no screen.
            return top.Screens?.ScreenFromVisual(this);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    PosChoiceTexts ChoiceTexts => PosChoiceTexts.ForLocale(Session.Locale);

    PosChoiceHost ChoiceHost => PosChoiceHost.Attach(Ctl, new PosPrefsChoiceStore(Session.Prefs), _shell.Models.Shift.State);

    void SyncChoice()
    {
        var ui = Ctl.Taking.Value;
        var host = ChoiceHost;
        // Passes the account, location, device, workspace and operator to the choice host.
        host.Sync(Session.Auth.Sessions.CacheAccountKey, ui.Location?.Id, Session.DeviceId, ui.View.Workspace.Workspace?.Id, Session.Operator.Value.Operator?.Sub);
        // Both callbacks read `Ctl.Taking.Value` when they run, not the snapshot taken here, so
        // they always see current state.
        Ctl.ChoiceRemember = id => ChoiceViewOf(Ctl.Taking.Value, id).Remember;
        Ctl.ChoiceAutoTable = () =>
        {
            var now = Ctl.Taking.Value;
            return TakingScreen.OrderTypeOn(now, O) ? PosChoiceHost.AutoTableTarget(now.View.Workspace.Workspace, now.View.Screen.FormFactor) : null;
        };
        // Remembered choices are applied only when the host reports a fresh ticket.
        if (host.TakeFresh()) { host.ApplyToFreshTicket(); }
    }

    /// <summary>
    /// A null fit value means the fit is not known yet; the zone layout defaults to "row".
    /// </summary>
    static PosChoiceView ChoiceViewOf(TakingUi ui, string id, bool? fitsSplit = null, string zoneRender = "row", bool? fitsPinned = null) =>
        PosChoiceHost.View(ui.View.Workspace.Workspace, ui.View.Screen.FormFactor, id, zoneRender, fitsSplit, LinuxChoiceClaim, fitsPinned);

    PosChoiceView ChoiceView(string id, string label, bool? fitsPinned = null)
    {
        var view = ChoiceViewOf(_ui, id, SplitFits(label), "row", fitsPinned);
        // Records the computed view under its id.
        PosChoiceHost.Record(id, view);
        return view;
    }

    bool? SplitFits(string label)
    {
        // Room is the menu width minus 24. Before layout the width is not positive, so the method
        // returns null, meaning unknown.
        var room = _menu.Bounds.Width - 24;
        if (room <= 0) { return null; }
        var typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
        var text = new FormattedText(label, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection, typeface, FontSize, Brushes.Black);
        // Each label is measured with the view's own font, plus 32 for padding; for example, a
        // 100-wide label counts as 132.
        return PosChoiceStyles.SplitFits(room, ChoiceTargetDip, text.WidthIncludingTrailingWhitespace + 32, LookInput);
    }

    bool? PinnedFits(IReadOnlyList<string> pinnedLabels, string moreLabel, bool hasMore)
    {
        var typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
        double W(string label) => new FormattedText(label, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection, typeface, FontSize, Brushes.Black).WidthIncludingTrailingWhitespace + 32;
        var room = _menu.Bounds.Width - 24;
        if (room <= 0) { return null; }
        // The "more" label is measured with its "  ▾" suffix, so the room check includes the
        // arrow.
        return PosChoiceStep2.PinnedFits(room, ChoiceTargetDip, [.. pinnedLabels.Select(W)], W(moreLabel + "  ▾"), hasMore, LookInput);
    }

    /// <summary>
    /// Never below 48, whatever the input floor returns.
    /// </summary>
    double ChoiceTargetDip => Math.Max(48, LookInput.Floor(false));

    double ChoiceArrowDip => PosChoiceStyles.ArrowMinDip(LookInput);

    List<PosChoiceItem> OrderTypeItems(string current)
    {
        var items = new List<PosChoiceItem>
        {
            new("dine-in", PosAppStrings.OrderTypeDineIn, Ux.Id("pos-order-type-dine-in"), current == "dine-in", true),
            new("pickup", PosAppStrings.OrderTypePickup, Ux.Id("pos-order-type-pickup"), current == "pickup", true),
        };
        // Delivery is offered only when `DeliveryTypeChip` returns a chip. Its selected state
        // comes from `IsDeliveryTicket` rather than from `current`.
        if (DeliveryTypeChip() is not null) { items.Add(new PosChoiceItem("delivery", PosAppStrings.OrderTypeDelivery, Ux.Id("pos-order-type-delivery"), _ui.IsDeliveryTicket, true)); }

        foreach (var custom in TakingScreen.OrderTypeChoices(_ui))
        {
            // Custom order types get their value from their base type, and each gets a test id
            // built from its own id.
            var value = PosOrderTypes.ChoiceValue(custom.Base, custom);
            items.Add(new PosChoiceItem(value, custom.Name, Ux.Id("pos-order-type-custom-" + custom.Id), current == value, true));
        }
        return items;
    }
}
