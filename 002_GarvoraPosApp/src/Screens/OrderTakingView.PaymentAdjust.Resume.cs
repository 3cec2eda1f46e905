/*
 * Drives an unfinished payment adjustment to an end by rerunning it from its stored stage, with
 * the same attempt and so the same key. A finished run removes any debt record, records the risk
 * entry, sends an audit mirror without waiting and flashes success. Any other stage is turned into
 * an outcome text. The cashier is offered a resume only when documents were already issued or the
 * first step is done. Otherwise, or when the cashier declines, the flow flashes or logs and, if a
 * debt existed, reloads receipts.
 */
using System;
using System.Threading.Tasks;
using Garvora.Core.Support;
using Garvora.Orders.Taking;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Money.PaymentAdjust;
using Garvora.UI;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView
{
    // -- ДОВЕДЕНИЕ ДО КОНЦА: повтор правки оплаты от своей стадии под тем же ключом --
    private async Task ResumePaymentAdjustAsync(PaymentAdjustDebt? debt, PaymentAdjustAttempt attempt, string locationId,
        string orderNumber, string receiptId, ReceiptApproval approval)
    {
        var t = AdjustTexts;
        // The injected order source and signal sink are used when set; otherwise the controller's
        // own methods are used.
        var ports = new PaymentAdjustPorts(AdjustOrderSource ?? ((id, c) => Ctl.LoadOrderForGateAsync(id, c)),
            AdjustSignalSink ?? ((id, body, c) => Ctl.PaymentAdjustAsync(id, body, c)), Ctl.TerminalCorrectionAsync, null, null);
        while (true)
        {
            // Progress lives in the attempt object, so each pass continues from where the previous
            // one stopped.
            var stage = await PosPaymentAdjustRun.RunAsync(attempt, ports, attempt.Strike.Seen, Session.Life);
            if (stage == PaymentAdjustStage.Done)
            {
                if (debt is not null) Ctl.RemovePaymentAdjustDebt(debt.OpId);
                var v = attempt.Verdict!;
                Ctl.RecordRisk("payment_adjust", locationId, v.Amount, $"{v.FromMethod}→{v.ToMethod}",
                    attempt.OrderId, orderNumber, receiptId, approval, 0, v.ReasonCode, attempt.Reason);
                // Зеркало аудита — фоном, без ожидания
                _ = Ctl.PaymentAdjustMirrorAsync(PosPaymentAdjust.ReceiptMirrorBody(locationId, attempt.OpId, receiptId, v, attempt.Reason), Session.Life)
                    .ContinueWith(static _ => { }, TaskScheduler.Default);
                Session.ShowFlash(attempt.Pair is null ? t.Done : t.RuDone);
                return;
            }
            // A definite result with no issued documents leaves nothing owed, so the debt is
            // removed here. Clearing the variable also skips the later receipt reloads.
            if (debt is not null && attempt.DocsDone.Count == 0 && attempt.Definite) { Ctl.RemovePaymentAdjustDebt(debt.OpId); debt = null; }
            this.RefreshHasPaymentAdjustDebt(null);
            // Example: Failed with a pair fills RuFailed with the attempt's error, while
            // Unconfirmed without a pair falls through to NotApplied.
            string outcome = stage switch
            {
                PaymentAdjustStage.Failed => attempt.Pair is null ? t.NotApplied : PosPaymentAdjustTexts.Fill(t.RuFailed, "error", attempt.Error ?? ""),
                PaymentAdjustStage.FirstDone => t.RuFirstDone,
                PaymentAdjustStage.Unconfirmed when attempt.Pair is not null => t.RuUnconfirmed,
                _ => t.NotApplied,
            };
            // Внимания требует незавершённая правка, по которой уже проведены документы
            bool needsAttention = stage == PaymentAdjustStage.FirstDone
                || (stage is PaymentAdjustStage.Interrupted or PaymentAdjustStage.Unconfirmed && attempt.DocsDone.Count > 0);
            if (!needsAttention)
            {
                Session.ShowFlash(outcome);
                // The reload is started without awaiting it.
                if (debt is not null) _shell.Models.Receipts.LoadAsync();
                return;
            }
            // Повтор от своей стадии под тем же ключом — с того же экрана
            bool retry = await GarvoraDialogs.ShowAsync(this, new GarvoraDialog
            {
                Title = $"🔄 {t.RuResumeTitle}",
                Content = Ux.Column(8,
                    Ux.Banner(outcome, Ui.BannerTone.Warning, Ux.Id("pos-payment-adjust-resume-text")),
                    Ux.Caption(t.RuResumeHint)),
                PrimaryText = t.RuResume,
                SecondaryText = t.Close,
                PrimaryTestId = Ux.Id("pos-payment-adjust-resume"),
                SecondaryTestId = Ux.Id("pos-payment-adjust-resume-close"),
            }.TestId("pos-payment-adjust-resume-modal"));
            // Resuming runs the same attempt again from its current stage.
            if (retry) continue;
            Session.Log.Warn("payment-adjust", $"правка {attempt.OpId} не доведена: {attempt.Stage} (документов {attempt.DocsDone.Count})", null);
            if (debt is not null) _shell.Models.Receipts.LoadAsync();
            return;
        }
    }
}
