/*
 * Drives the order screen's gift-receipt dialog. A receipt is loaded by typed number or the
 * current one, and the cashier picks gift or exchange, which lines and quantities to include, and
 * the exchange days. State lives in shared fields, and every change rebuilds the whole body
 * through DialogBody and re-checks the primary button. The pick and days boxes are reused across
 * rebuilds.
 */
using System;
using Garvora.Pos.Money;
using Garvora.Pos.Money.GiftReceipt;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using Garvora.Core.Models;
using Garvora.Pos.App.Ui;
using Garvora.UI.Controls;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView
{
    /// <summary>
    /// Lines are offered only for a loaded receipt that PosGiftReceipt allows; otherwise the list
    /// is empty, which keeps the primary button disabled.
    /// </summary>
    IReadOnlyList<GiftReceiptLine> ReceiptLines()
    {
        if (giftReceipt is not null && PosGiftReceipt.Allowed(giftReceipt))
            return PosGiftReceipt.Lines(giftReceipt, giftReceiptRemaining);
        return Array.Empty<GiftReceiptLine>();
    }

    IReadOnlyList<GiftReceiptLine> PickedLines()
        => PosGiftReceipt.Pick(ReceiptLines(), giftReceiptQty);

    /// <summary>
    /// The primary button is enabled only when no save is running, the receipt is allowed and at
    /// least one line is picked.
    /// </summary>
    void RefreshGiftReceiptDialog()
    {
        host.Content = DialogBody();
        dialog.IsPrimaryEnabled = !giftReceiptBusy && PosGiftReceipt.Allowed(giftReceipt)
            && PickedLines().Count > 0;
    }

    /// <summary>Loads the receipt by the typed number, or the current one when none is given.</summary>
    async Task SubmitGiftReceiptAsync(string? raw)
    {
        // Each call takes a new generation number, so when lookups overlap only the last one
        // started applies its result.
        int gen = ++giftReceiptLoadSeq;
        giftReceiptLoading = true;
        RefreshGiftReceiptDialog();

        (Receipt? receipt, IReadOnlyDictionary<int, double> remaining, bool failed)
            = await LoadGiftReceiptAsync(location.Id, raw, raw is null ? receiptId : null);

        // a newer submit replaces this one
        if (gen != giftReceiptLoadSeq) return;

        giftReceiptLoading = false;
        if (failed) Session.ShowFlash(Strings.PosAppStrings.ServiceLastReceiptLoadFailed);
        // A typed number that finds nothing keeps the receipt already shown, with its quantities,
        // and only raises the not-found banner.
        if (raw is not null && receipt is null)
        {
            // unknown bill, stay in place
            giftReceiptPickError = true;
            RefreshGiftReceiptDialog();
            return;
        }
        if (raw is not null) pick.Text = "";
        giftReceiptPickError = false;
        // Quantity choices belong to one receipt, so they are dropped when a different receipt
        // arrives; reloading the same one keeps them.
        if (receipt?.Id != giftReceipt?.Id) giftReceiptQty.Clear();
        giftReceipt = receipt;
        giftReceiptRemaining = remaining;
        RefreshGiftReceiptDialog();
    }

    void OnGiftReceiptPickKeyDown(object? sender, KeyEventArgs e)
    {
        // The text is sent even when empty, which counts as a typed lookup rather than loading the
        // current receipt.
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        _ = SubmitGiftReceiptAsync(pick.Text ?? "");
    }

    void OnGiftReceiptPickChanged(object? sender, TextChangedEventArgs e)
    {
        // Only the first edit after a not-found result rebuilds, to drop the banner; the rebuild
        // moves the box, so focus and caret are restored.
        if (!giftReceiptPickError) return;
        giftReceiptPickError = false;
        RefreshGiftReceiptDialog();
        pick.Focus();
        pick.CaretIndex = (pick.Text ?? "").Length;
    }

    void OnGiftReceiptDaysChanged(object? sender, TextChangedEventArgs e)
    {
        // Every edit rebuilds so the end-date caption follows the typed days.
        RefreshGiftReceiptDialog();
        giftReceiptDays.Focus();
        giftReceiptDays.CaretIndex = (giftReceiptDays.Text ?? "").Length;
    }

    /// <summary>
    /// The save runs without being awaited; the dialog is closed only when SaveGiftReceiptAsync
    /// reports success.
    /// </summary>
    bool OnGiftReceiptPrimary()
    {
        _ = SaveAndCloseGiftReceiptAsync();
        return false;
    }

    async Task SaveAndCloseGiftReceiptAsync()
    {
        if (await SaveGiftReceiptAsync())
            dialog.RequestClose(true);
    }

    Control DialogBody()
    {
        StackPanel stack = Ux.Column(10);

        if (giftReceipt is not null)
        {
            Receipt receipt = giftReceipt;
            // IssuedAt without an offset is read as UTC and shown in local time; unparseable text
            // omits the time, and a number of zero or less shows a dash.
            string when = DateTimeOffset.TryParse(
                receipt.IssuedAt,
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var issued)
                ? " · " + issued.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) : "";
            stack.Children.Add(Ux.Group(
                Ux.Id("pos-gift-receipt-receipt"),
                Ux.Text(PosGiftReceiptTexts.Fill(t.ReceiptLine, "number",
                    receipt.Number > 0 ? receipt.Number.ToString(CultureInfo.InvariantCulture) : "—")
                    + when, "Garvora.Text.Body", null, true, true),
                null));
        }
        else stack.Children.Add(Ux.Muted(giftReceiptLoading ? t.Loading : t.NoReceipt));

        // A control can have only one parent, so the reused pick box is detached from the previous
        // body before joining this one.
        if (pick.Parent is Panel oldPanel) oldPanel.Children.Remove(pick);
        var pickRow = new DockPanel { LastChildFill = true };
        Button go = Ux.Button("→", Ux.Id("pos-gift-receipt-pick-go"),
            () => _ = SubmitGiftReceiptAsync(pick.Text ?? ""),
            ButtonKind.Normal, !giftReceiptLoading);
        go.Margin = new(8, 0, 0, 0);
        DockPanel.SetDock(go, Dock.Right);
        pickRow.Children.Add(go);
        pickRow.Children.Add(pick);
        stack.Children.Add(Ux.Labeled(t.PickOther, pickRow));
        if (giftReceiptPickError)
            stack.Children.Add(Ux.Banner(t.PickNotFound, BannerTone.Error,
                Ux.Id("pos-gift-receipt-pick-error")));
        if (giftReceipt is not null && !PosGiftReceipt.Allowed(giftReceipt))
        {
            stack.Children.Add(Ux.Banner(t.NotAllowed, BannerTone.Warning,
                Ux.Id("pos-gift-receipt-not-allowed")));
            return stack;
        }
        if (giftReceipt is null) return stack;

        // gift vs exchange
        var kinds = new List<Control>();
        foreach ((var k, string id, string label) in new[]
        {
            (GiftReceiptKind.Gift, "gift", "🎁 " + t.KindGift),
            (GiftReceiptKind.Exchange, "exchange", "🔁 " + t.KindExchange),
        })
        {
            kinds.Add(Ux.Chip(label, giftReceiptPrefs.Kind == k,
                Ux.Id("pos-gift-receipt-kind-" + id), () =>
                {
                    // The existing exchange days are kept when the kind changes.
                    giftReceiptPrefs = new(k, giftReceiptPrefs.ExchangeDays);
                    giftReceiptPrefs.Save(Session.Log);
                    host.Content = DialogBody();
                    dialog.IsPrimaryEnabled = !giftReceiptBusy && PosGiftReceipt.Allowed(giftReceipt)
                        && PickedLines().Count > 0;
                }));
        }
        stack.Children.Add(Ux.Labeled(t.KindLabel, Ux.Group(Ux.Id("pos-gift-receipt-kind"),
            Ux.Wrap([.. kinds]), t.KindLabel)));
        stack.Children.Add(Ux.Caption(giftReceiptPrefs.Kind == GiftReceiptKind.Exchange
            ? t.KindExchangeHint : t.KindGiftHint));

        // items
        stack.Children.Add(Ux.Section(t.LinesLabel));
        IReadOnlyList<GiftReceiptLine> lines = ReceiptLines();
        if (lines.Count == 0)
            stack.Children.Add(Ux.Group(Ux.Id("pos-gift-receipt-nothing"),
                Ux.Muted(t.NothingLeft), t.NothingLeft));
        else
        {
            stack.Children.Add(Ux.Caption(t.LinesHint));
            StackPanel list = Ux.Column(4);
            foreach (GiftReceiptLine l in lines) list.Children.Add(GiftReceiptLineView(l));
            stack.Children.Add(Ux.Group(Ux.Id("pos-gift-receipt-lines"), list, t.LinesLabel));
        }

        // exchange end date
        if (giftReceiptDays.Parent is Panel oldDays) oldDays.Children.Remove(giftReceiptDays);
        // While no end date can be computed from the issue time and the typed days, the generic
        // hint is shown.
        DateOnly? until = PosGiftReceipt.ExchangeUntil(giftReceipt.IssuedAt,
            PosGiftReceipt.DaysOf(giftReceiptDays.Text));
        stack.Children.Add(Ux.Labeled(t.DaysLabel, giftReceiptDays));
        stack.Children.Add(Ux.Caption(until is null ? t.DaysHint
            : PosGiftReceiptTexts.Fill(t.DaysUntil, "date", until.Value.ToDateTime(TimeOnly.MinValue)
                .ToString("D", CultureInfo.CurrentCulture))));

        string? code = PosGiftReceipt.Code(giftReceipt);
        if (code is not null)
        {
            var codeRow = Ux.Column(2, Ux.Row(Ux.Muted(t.CodeLabel + ": "),
                Ux.Group(Ux.Id("pos-gift-receipt-code"), Ux.Text(code, "Garvora.Text.Body", null, true, false), code)),
                Ux.Caption(t.CodeHint));
            stack.Children.Add(codeRow);
        }
        return stack;
    }

    Control GiftReceiptLineView(GiftReceiptLine l)
    {
        // A line with no stored quantity counts at its full quantity, so every line starts ticked.
        double cur = giftReceiptQty.TryGetValue(l.Idx, out double q) ? q : l.Qty;
        string label = string.IsNullOrEmpty(l.Options) ? l.Name : l.Name + "\n" + l.Options;
        var toggle = Ux.Chip((cur > 0 ? "☑ " : "☐ ") + label, cur > 0,
            Ux.Id("pos-gift-receipt-line-" + l.Idx), () =>
            {
                // Unticking stores 0 rather than removing the entry, so the line stays off;
                // ticking again restores the full quantity.
                if (cur > 0) giftReceiptQty[l.Idx] = 0;
                else giftReceiptQty[l.Idx] = l.Qty;
                host.Content = DialogBody();
                dialog.IsPrimaryEnabled = !giftReceiptBusy && PosGiftReceipt.Allowed(giftReceipt)
                    && PickedLines().Count > 0;
            });
        toggle.HorizontalAlignment = HorizontalAlignment.Stretch;
        toggle.HorizontalContentAlignment = HorizontalAlignment.Left;
        // A quantity field appears only for a ticked line whose quantity exceeds 1.
        if (l.Qty <= 1 || cur <= 0) return toggle;

        // multi-qty
        string of = PosGiftReceiptTexts.Fill(t.QtyOf, "n", l.Qty.ToString("0.###", CultureInfo.CurrentCulture));
        var field = Ux.Input(Ux.Id("pos-gift-receipt-qty-" + l.Idx), of, cur.ToString("0.###", CultureInfo.InvariantCulture), true);
        field.Width = TopMinHeight;
        field.LostFocus += (_, _) =>
        {
            string text = field.Text ?? "";
            double n;
            // Clearing the field reverts the line to its full quantity. Parsing tries invariant
            // first: with a comma-decimal culture, "1,5" fails the invariant Float parse and is
            // read as 1.5. Text that parses in neither keeps the old value, which the rebuild
            // shows again.
            if (string.IsNullOrWhiteSpace(text))
                giftReceiptQty.Remove(l.Idx);
            else if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out n)
                || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out n))
                giftReceiptQty[l.Idx] = n;
            host.Content = DialogBody();
            dialog.IsPrimaryEnabled = !giftReceiptBusy && PosGiftReceipt.Allowed(giftReceipt)
                && PickedLines().Count > 0;
        };
        var qty = Ux.Row(field, Ux.Muted(of));
        qty.VerticalAlignment = VerticalAlignment.Center;
        qty.Margin = new(8, 0, 0, 0);
        return Ux.Split(toggle, qty);
    }
}
