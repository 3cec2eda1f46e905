using System.Globalization;
using Avalonia.Controls;
using Garvora.Orders.Hall;
using Garvora.Orders.Pay;
using Garvora.Pos.App.Screens.OrderTaking.Settle;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Advance;
using Garvora.Pos.Money.GiftCardLoad;
using Garvora.Pos.Scan;
using Garvora.Pos.Catalog;
using Garvora.Pos.Service.FeatureCommands;
using Garvora.Pos.OrderLifecycle;
using Garvora.Pos.Service.LastCaller;
using Garvora.Pos.Taking;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

/// <summary>The guest area's other halves of the pieces: line ⋯ tray, caller sheet body.</summary>
public sealed partial class OrderTakingView
{
    /// <summary>A kitchen step of the ⋯ tray: done when the cloud took it or queued it.</summary>
    System.Threading.Tasks.Task LineMoreRunAsync(System.Threading.Tasks.Task<LifecycleResult> run, string done) =>
        LineMoreRunAsync(run.ContinueWith(r => r.Result.Ok, System.Threading.Tasks.TaskScheduler.Default), done);

    /// <summary>
    /// The last-caller sheet's body for its state ("loading", "idle", "deadline", "shown", "offline", "noJournal"):
    /// the newest call (time, name or masked number) and a button per ticket mode; offline and no-journal offer a
    /// refresh.
    /// </summary>
    private static Control LastCallerBody(LastCallerTexts t, string state, CallerCall? call, string? name,
        IReadOnlyList<CallerTicketMode> modes, Func<CallerTicketMode, Task> pick, Action retry)
    {
        var col = Ux.Column(8);
        switch (state)
        {
            case "loading":
                col.Children.Add(Ux.Caption(t.Loading));
                return col;
            case "offline":
            case "noJournal":
                col.Children.Add(Ux.Banner(state == "offline" ? t.Offline : t.NoJournal, BannerTone.Warning, Ux.Id("pos-caller-" + state)));
                col.Children.Add(Ux.Button(t.Retry, Ux.Id("pos-caller-retry"), retry, ButtonKind.Normal));
                return col;
        }
        if (call is null)
        {
            col.Children.Add(Ux.Caption(state == "deadline" ? t.Deadline : t.Idle));
            return col;
        }
        var at = call.Call.Received.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
        col.Children.Add(Ux.Caption(LastCallerTexts.Fill(t.CallAt, "time", at)));
        var who = name ?? (call.Call.Phone is { } phone ? PosCustomer.Mask(phone) : t.Hidden);
        col.Children.Add(Ux.Text("📞 " + who, "Garvora.Text.Body", null, bold: true));
        if (call.Call.Cancel) col.Children.Add(Ux.Caption(t.Cancelled));
        if (state == "deadline") col.Children.Add(Ux.Caption(t.Deadline));
        else if (call.Candidate is not null)
        {
            var buttons = Ux.Wrap();
            foreach (var m in modes)
            {
                var mode = m;
                var b = Ux.Button(mode == CallerTicketMode.Delivery ? "🛵 " + t.ModeDelivery : "🥡 " + t.ModePickup,
                    Ux.Id(mode == CallerTicketMode.Delivery ? "pos-caller-delivery" : "pos-caller-pickup"),
                    () => _ = pick(mode), ButtonKind.Primary);
                b.Margin = new Avalonia.Thickness(0, 0, 6, 6);
                buttons.Children.Add(b);
            }
            col.Children.Add(buttons);
        }
        return col;
    }

    /// <summary>A discount reason chip: its label goes into the reason field.</summary>
    private sealed partial class DiscountReasonChip
    {
        public void Pick()
        {
            dialog.reasonInput.Text = label;
            dialog.Paint();
        }
    }

    /// <summary>
    /// Takes an advance on the saved order on screen: checks what blocks it (unsaved lines, no order, offline, no
    /// open shift, nothing to pay), asks the amount (at most what is left) and the method, and records it; a card
    /// goes through the terminal first. The outcome is flashed.
    /// </summary>
    private async Task RunAdvanceAsync()
    {
        var a = Adv;
        if (_ui.Location is not { } loc) return;
        var shift = _ui.TargetOrder is null ? null : await Ctl.CurrentShiftAsync(loc.Id, Session.Life);
        var block = PosAdvances.PreBlock(_ui.Lines.Count > 0, _ui.TargetOrder is not null,
            Session.Network.IsOnline(), shift is { ClosedAt: null });
        if (block != AdvanceBlock.None) { await ExplainAdvanceAsync(block); return; }
        var prepared = await Ctl.PrepareAdvanceAsync(_ui.TargetOrder!, Session.Life);
        if (prepared.Quote is not { } q) { await ExplainAdvanceAsync(prepared.Block); return; }

        var amount = Ux.Input(Ux.Id("pos-advance-amount"), a.AmountLabel, q.Remaining.ToString("0.##", CultureInfo.InvariantCulture),
            numeric: true, allowDecimal: true, maxLength: 12);
        var method = "cash";
        var methodHost = new ContentControl { IsTabStop = false, Focusable = false };
        var error = new ContentControl { IsTabStop = false, Focusable = false };
        void PaintMethod() => methodHost.Content = Ux.Chips(new[]
        {
            new ChipSpec("💵 " + a.Cash, method == "cash", Ux.Id("pos-advance-cash"), () => { method = "cash"; PaintMethod(); }),
            new ChipSpec("💳 " + a.Card, method == "card", Ux.Id("pos-advance-card"), () => { method = "card"; PaintMethod(); }),
        });
        PaintMethod();
        var body = Ux.Column(8, Ux.Caption(a.Hint),
            Ux.Caption(a.Prepaid + ": " + Ux.Price(q.Prior, q.Currency)),
            Ux.Text(a.Remaining + " " + Ux.Price(q.Remaining, q.Currency), "Garvora.Text.Body", null, bold: true),
            Ux.Labeled(a.AmountLabel, amount), Ux.Labeled(a.Method, methodHost), Ux.Caption(a.CardNote), error);
        double sum;
        for (; ; )
        {
            var dialog = new GarvoraDialog
            {
                Title = a.Title, Content = body, PrimaryText = a.Confirm, SecondaryText = a.Cancel,
                PrimaryTestId = Ux.Id("pos-advance-confirm"), SecondaryTestId = Ux.Id("pos-advance-cancel"),
            }.TestId("pos-advance-sheet");
            var confirmed = await GarvoraDialogs.ShowAsync(this, dialog);
            // The body goes into the next pass's dialog: a control has one parent.
            dialog.Content = null;
            if (!confirmed) return;
            sum = PosAdvances.ParseAmount(amount.Text ?? "");
            var check = PosAdvances.Check(sum, q.Remaining);
            if (check == AdvanceAmountCheck.Ok) break;
            error.Content = Ux.Banner(check == AdvanceAmountCheck.TooMuch ? a.TooMuch : a.AmountLabel, BannerTone.Warning, Ux.Id("pos-advance-error"));
        }
        Session.ShowFlash(a.Saving);
        var result = await Ctl.TakeAdvanceAsync(q, sum, method, shift!.Id, PosAdvances.NewDraftKey(TimeProvider.System), a.LineName,
            new OperatorAudit(Session.Operator.Value.Operator, null), Session.Life);
        Session.ShowFlash(result.Refused ? a.Error + (result.Error is { } why ? ": " + why : "")
            : !result.Signalled ? PosAdvanceTexts.Fill(a.NotSignalled, result.Error)
            : result.Receipt?.Fiscal is { Ok: false, Skipped: false } f ? PosAdvanceTexts.Fill(a.FiscalFailed, f.Error)
            : a.Taken);
        QueueRender();
    }

    /// <summary>
    /// The check the discount sheet prices a discount against. A control in the discount sheet's own tongue: a segmented
    /// pick of keys under labels.
    /// </summary>
    private static class Controls
    {
        public static Control Segmented(IEnumerable<(string Key, string Label)> options, string selected, Action<string> pick, string separator)
        {
            var list = options.ToList();
            return Ux.Segmented(Ux.Id("pos-segmented-" + string.Join("-", list.Select(o => o.Key))),
                string.Join(separator, list.Select(o => o.Label)),
                list.Select(o => (o.Label, o.Key == selected, (Action)(() => pick(o.Key)))).ToList());
        }
    }

    /// <summary>The ticket as a check to settle: its gross (lines after their own discounts) in the ticket currency;
    /// null while the ticket has no lines.</summary>
    private SettleView Settle => new(this);

    private sealed class SettleView(OrderTakingView view)
    {
        public PayCheck? Display() => view._ui.AllLines.Any() ? new PayCheck(view._ui.Subtotal, view._ui.Currency) : null;
    }

    /// <summary>The signed-in operator as the line discount sheet reads it: the role's permissions.</summary>
    private OperatorView M => new(Session.Operator.Value.Permissions ?? new RolePermissions());

    private sealed record OperatorView(RolePermissions Perm);

    // The older appointment picker load of .LineDiscount (the picker itself is AppointmentPick): staff, the location's
    // bookings (null while loading) and whether the read failed.
    private IReadOnlyList<Garvora.Core.Models.EmployeeEntry> _appointmentPickerStaff = [];
    private IReadOnlyList<Reservation>? _appointmentPickerList;
    private bool _appointmentPickerFailed;

    /// <summary>Redraws the screen with the picker's loaded state.</summary>
    private void RenderTable() => QueueRender();

    /// <summary>The kitchen print asked for an order: the screen, the order and the texts of its flash.</summary>
    private sealed partial class TodayPrint
    {
        internal OrderTakingView view = null!;
        internal string orderId = "";
        internal PosKitchenPrintTexts t = null!;
    }

    /// <summary>Copies a pay link to the clipboard and says so; without a window or clipboard nothing happens.</summary>
    internal async Task CopyLinkAsync(string url, QrPayTexts t)
    {
        try
        {
            if (TopLevel.GetTopLevel(this)?.Clipboard is not { } clip) return;
            await clip.SetTextAsync(url);
            Session.ShowFlash(t.LinkCopied);
        }
        catch (Exception ex) { Session.Log.Warn("qr-pay", "ссылка в буфер", ex); }
    }

    private sealed partial class GiftCardCheck
    {
        /// <summary>
        /// Checks the card's balance: the number is normalised first (a refusal is shown, nothing is asked), then the
        /// balance comes from the fiscal-first lookup or, failing that, straight from the cloud. One check at a time.
        /// </summary>
        internal async Task CheckAsync()
        {
            if (checking) return;
            result.Content = null;
            try { number.Text = PosScanDisplay.Code(number.Text); }
            catch (PosValidationException ex) { result.Content = Ux.Banner(ex.Message, BannerTone.Warning); return; }
            checking = true;
            check.IsEnabled = false;
            try
            {
                result.Content = await view.Ctl.CheckGiftCardBalanceAsync(number.Text) switch
                {
                    FiscalFirstSell.Found f => Ux.Group("pos-giftcard-balance-result", BalanceBox(t, f.Outcome, cur)),
                    FiscalFirstSell.Busy => Ux.Banner(tl.Busy, BannerTone.Warning),
                    FiscalFirstSell.ServerDown => Ux.Banner(t.GcDown, BannerTone.Warning),
                    _ => BalanceBox(t, await view.Ctl.GiftCardBalanceAsync(number.Text), cur),
                };
            }
            catch (PosValidationException ex) { result.Content = Ux.Banner(ex.Message, BannerTone.Warning); }
            catch (Exception e) when (e is not OperationCanceledException) { result.Content = Ux.Banner(t.GcUnknown, BannerTone.Warning); }
            finally
            {
                checking = false;
                check.IsEnabled = !string.IsNullOrWhiteSpace(number.Text);
            }
        }
    }
}
