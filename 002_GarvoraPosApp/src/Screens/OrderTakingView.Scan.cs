/*
 * Turns scanner input into a gift-card lookup on the order screen. A scan fills the number box and
 * classifies the code; invalid numbers are blocked at once, and valid ones are looked up through
 * the model while the pad shows a checking state. Only the latest lookup may set checkedCard,
 * checkError and checking. AskRetryAsync shows a retry dialog and returns its choice.
 */
using System;
using System.Threading.Tasks;
using Garvora.Core.Support;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Money;
using Garvora.Pos.Money.GiftCardLoad;
using Garvora.Pos.Scan;
using Garvora.Scan.Classify;
using Garvora.UI.Controls;
using Avalonia.Threading;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView
{
    // Incremented for each classification so a lookup that finishes late is ignored.
    int lookupSeq;

    void OnScanEvent(Garvora.Scan.ScanEvent e)
    {
        // Scanner events are moved onto the UI thread; once the model holds a result, further
        // scans are ignored.
        Dispatcher.UIThread.Post(() =>
        {
            if (model.Result.Value is not null) return;
            number.Text = PosScanInput.CodeOf(e);
            _ = ClassifyCode(number.Text);
        });
    }
            
    async Task ClassifyCode(string raw)
    {
        string code = PosGiftCardLoad.Normalize(raw);
        int seq = ++lookupSeq;
        checkError = null;
        checkedCard = null;

        // A code that is not a card number is blocked locally as "invalid" with no lookup.
        if (!PosGiftCardLoad.IsCardNumber(code))
        {
            checkedCard = (code, new GiftCardLoadMode.Blocked("invalid"));
            checking = false;
            UpdatePad();
            return;
        }

        checking = true;
        UpdatePad();
        try
        {
            GiftCardLoadMode mode = await model.LookupAsync(location.Id, code);
            // A stale lookup returns here, and the finally block skips it too, so the newer call
            // keeps control of the checking flag.
            if (seq != lookupSeq) return;
            checkedCard = (code, mode);
            if (mode.Kind is not null)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    amount.Focus();
                });
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Every failure other than cancellation is logged, but only the current lookup reports
            // the offline error.
            Session.Log.Warn("giftcard-load", "lookup", ex);
            if (seq == lookupSeq) checkError = giftCardLoadTexts.ErrOffline;
        }
        finally { if (seq == lookupSeq) { checking = false; UpdatePad(); } }
    }

    async Task<bool> AskRetryAsync(
        string title,
        string message,
        string ok,
        string close)
    {
        var dialog = new GarvoraDialog
        {
            Title = title,
            Content = new Avalonia.Controls.TextBlock
            {
                Text = message,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                MaxWidth = 460,
            },
            PrimaryText = ok,
            SecondaryText = close,
            PrimaryTestId = Ux.Id("pos-giftcard-load-retry"),
        };
        return await GarvoraDialogs.ShowAsync(this, dialog);
    }
}
