/*
 * Takes an advance payment against the order selected on the order-taking screen, in four stages
 * that each stop with an explanation dialog when blocked: local pre-checks, a quote for the order
 * from the controller, the open shift for the quote's location, then the amount dialog. A
 * confirmed amount is sent under one client event key. The send is retried with that same key
 * while the cashier asks for it. It ends on refusal, on a signalled result, or when the cashier
 * closes the retry dialog.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Garvora.Core.Support;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Money.Advance;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Внесение аванса на выбранный заказ — продолжение OrderTakingView.
/// </summary>
public sealed partial class OrderTakingView
{
    /// <summary>Внести аванс на выбранный заказ.</summary>
    private async Task TakeAdvanceToOrderAsync()
    {
        var shift = _shell.Models.Shift.State.Value;
        // The order flag is true only when an order is selected and the view is not in draft mode.
        var pre = PosAdvances.PreBlock(_ui.Lines.Count > 0, _ui.TargetOrder != null && !_ui.DraftMode,
            Session.Network.IsOnline(), shift.HasOpenShift);
        // Even when every pre-check passes, a missing target is reported as NoOrder, so the dialog
        // always gets a concrete reason.
        if (pre != AdvanceBlock.None || _ui.TargetOrder is not { } target)
        {
            // нет выбранного заказа — диалог подсказывает причину
            await ExplainAdvanceAsync(pre == AdvanceBlock.None ? AdvanceBlock.NoOrder : pre);
            return;
        }

        var t = Adv;
        Session.ShowFlash(t.Loading);
        var prep = await Ctl.PrepareAdvanceAsync(target, Session.Life);
        // A result with no block but also no quote is reported as PriceMissing.
        if (prep.Block != AdvanceBlock.None || prep.Quote is not { } q)
        {
            await ExplainAdvanceAsync(prep.Block == AdvanceBlock.None ? AdvanceBlock.PriceMissing : prep.Block);
            return;
        }

        string? shiftId;
        try
        {
            // The shift is looked up for the quote's location, and only an open shift yields an
            // id.
            var current = await Ctl.CurrentShiftAsync(q.LocationId, Session.Life);
            shiftId = current is { IsOpen: true } ? current.Id : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Session.Log.Warn("advance", "смена для аванса", ex);
            shiftId = null;
        }
        if (string.IsNullOrEmpty(shiftId)) { await ExplainAdvanceAsync(AdvanceBlock.NoShift); return; }

        // сумма предзаполнена остатком; способ — наличные или карта
        TextBox amountBox = Ux.Input(Ux.Id("pos-advance-amount"), t.AmountLabel, q.Remaining.ToString("0.##", CultureInfo.InvariantCulture), false, true, 16);
        // Captured by the chip click handlers and read later when the advance is sent.
        string method = "cash";
        TextBlock cardNote = Ux.Caption(t.CardNote);
        cardNote.TextWrapping = TextWrapping.Wrap;
        cardNote.IsVisible = false;
        ContentControl chips = new() { IsTabStop = false, Focusable = false };
        // Rebuilds both buttons on every click, so the accent class always marks the current
        // method and the card note follows it.
        void RenderChips()
        {
            var cash = new Button { Content = Ux.Text(t.Cash, "Garvora.Text.Body") }.TestId(Ux.Id("pos-advance-method-cash"));
            cash.Click += (_, _) => { method = "cash"; cardNote.IsVisible = false; RenderChips(); };
            var card = new Button { Content = Ux.Text(t.Card, "Garvora.Text.Body") }.TestId(Ux.Id("pos-advance-method-card"));
            card.Click += (_, _) => { method = "card"; cardNote.IsVisible = true; RenderChips(); };
            cash.Classes.Set("accent", method == "cash");
            card.Classes.Set("accent", method == "card");
            chips.Content = Ux.Actions(cash, card);
        }
        RenderChips();
        TextBlock tooMuch = Toned(Ux.Caption(t.TooMuch), "Pos.DangerText");
        tooMuch.IsVisible = false;
        TextBlock hint = Ux.Caption(t.Hint);
        hint.TextWrapping = TextWrapping.Wrap;
        StackPanel body = Ux.Column(8, hint);
        // The already-prepaid row appears only when an earlier prepayment exists.
        if (q.Prior > 0) body.Children.Add(Ux.Group("pos-advance-prior",
            Ux.Split(Ux.Text(t.Prepaid, "Garvora.Text.Body", muted: true), Ux.Text(Ux.Price(q.Prior, q.Currency))), t.Prepaid));
        body.Children.Add(Ux.Group("pos-advance-remaining",
            Ux.Caption($"{t.Remaining} {Ux.Price(q.Remaining, q.Currency)}"), t.Remaining));
        body.Children.Add(Ux.Section(t.AmountLabel));
        body.Children.Add(amountBox);
        body.Children.Add(tooMuch);
        body.Children.Add(Ux.Section(t.Method));
        body.Children.Add(chips);
        body.Children.Add(cardNote);

        // The body is built once and reused by every dialog in this loop, so the typed amount and
        // chosen method survive a rejected entry.
        while (true)
        {
            GarvoraDialog dlg = new GarvoraDialog
            {
                Title = t.Title, Content = body, PrimaryText = t.Confirm, SecondaryText = t.Cancel,
                PrimaryTestId = Ux.Id("pos-advance-confirm"), SecondaryTestId = Ux.Id("pos-advance-cancel"),
            }.TestId("pos-advance-dialog");
            bool ok = await GarvoraDialogs.ShowAsync(this, dlg);
            // Detaching the content lets the same body be placed into the next dialog instance.
            dlg.Content = null;
            if (!ok) return;

            double amount = PosAdvances.ParseAmount(amountBox.Text ?? "");
            var verdict = PosAdvances.Check(amount, q.Remaining);
            if (verdict != AdvanceAmountCheck.Ok)
            {
                // The same caption serves every non-Ok verdict: TooMuch shows its own text, and
                // any other verdict shows the amount label.
                tooMuch.Text = verdict == AdvanceAmountCheck.TooMuch ? t.TooMuch : t.AmountLabel;
                tooMuch.IsVisible = true;
                continue;
            }

            // ОДИН clientEventId на всё намерение: ручной повтор несёт тот же ключ
            string clientEventId = PosAdvances.NewDraftKey(TimeProvider.System);
            // The audit is built once and reused by every retry of this send.
            var audit = _shell.Models.Operator.BuildAudit();
            while (true)
            {
                Session.ShowFlash(t.Saving);
                var res = await Ctl.TakeAdvanceAsync(q, amount, method, shiftId, clientEventId, t.LineName, audit, Session.Life);
                if (res.Refused)
                {
                    // A refusal ends the flow, and the server error is appended only when it is
                    // not blank.
                    Session.ShowFlash($"{t.Error}{(string.IsNullOrWhiteSpace(res.Error) ? "" : $": {res.Error}")}");
                    return;
                }
                if (res.Signalled)
                {
                    // сбой фискализации показывается отдельной строкой
                    Session.ShowFlash(res.Receipt?.Fiscal is { Ok: false, Skipped: false } f
                        ? PosAdvanceTexts.Fill(t.FiscalFailed, f.Error) : t.Taken);
                    return;
                }
                // не дошло: кассир решает — повторить с тем же ключом или закрыть
                TextBlock notSignalled = Ux.Caption(PosAdvanceTexts.Fill(t.NotSignalled, res.Error));
                notSignalled.TextWrapping = TextWrapping.Wrap;
                bool retry = await GarvoraDialogs.ShowAsync(this, new GarvoraDialog
                {
                    Title = t.Title,
                    Content = Ux.Group("pos-advance-not-signalled", notSignalled, t.Title),
                    PrimaryText = t.Retry, SecondaryText = t.Close,
                    PrimaryTestId = Ux.Id("pos-advance-retry"), SecondaryTestId = Ux.Id("pos-advance-retry-close"),
                }.TestId("pos-advance-retry-dialog"));
                // Closing leaves the method entirely, so the amount dialog does not reopen.
                if (!retry) return;
            }
        }
    }
}
