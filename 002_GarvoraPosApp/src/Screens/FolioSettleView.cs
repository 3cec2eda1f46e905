/*
 * Drives a settle-or-pay sheet for one guest folio through the FolioSettleViewData closures. The
 * caller provides the live folio, the stay kind, money formatting and the run step. Render
 * rebuilds the body from the current balance and chosen method. Each keystroke calls only
 * RenderLive, which repaints the change or remaining line and the footer. ConfirmAsync checks
 * FolioSettle.Blocked, builds a FolioSettle plan and awaits Run with the sheet marked busy. The
 * returned FolioSettleDone switches the sheet permanently to an outcome view whose button closes
 * it.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Garvora.Pos.Hotel;
using Garvora.Pos.App.Ui;

namespace Garvora.Pos.App.Screens;

/// <summary>The bound guest's ONE bill. When money is owing, a payment is taken by
/// cash, card or a cash/card split. When the guest has overpaid, a notice is shown
/// and the surplus is settled. A zero balance closes straight away. An open stay
/// records a stay payment instead of closing. Once done, the sheet shows the
/// outcome: total, change and receipt number.</summary>
public sealed class FolioSettleView : UserControl, IPosSheet
{
    private readonly FolioSettleViewData _d;
    private readonly Action _close;
    /// <summary>
    /// Body, footer and live line are separate hosts so the live part and footer can be repainted
    /// without rebuilding the body.
    /// </summary>
    private readonly ContentControl _body = PosSheet.NoTab(new ContentControl());
    private readonly ContentControl _footer = PosSheet.NoTab(new ContentControl());
    private readonly ContentControl _live = PosSheet.NoTab(new ContentControl());
    /// <summary>
    /// The input boxes are created once and re-parented on each render so typed amounts survive
    /// repaints; their edits trigger only the live repaint.
    /// </summary>
    private readonly TextBox _cash;
    private readonly TextBox _splitCash;
    /// <summary>
    /// Either "cash" or "card"; split mode is always entered with "cash" through Pick.
    /// </summary>
    private string _method = "cash";
    private bool _split;
    private bool _busy;
    /// <summary>
    /// Once set, Render shows only the outcome and Reload does nothing.
    /// </summary>
    private FolioSettleDone? _done;

    public FolioSettleView(FolioSettleViewData data, Action close)
    {
        _d = data;
        _close = close;
        var t = data.Texts;
        _cash = Ux.Input(Ux.Id("pos-folio-cash-input"), t.Received, "", numeric: true);
        _cash.TextChanged += (_, _) => RenderLive();
        _splitCash = Ux.Input(Ux.Id("pos-folio-split-cash"), t.SplitCash, "", numeric: true);
        _splitCash.TextChanged += (_, _) => RenderLive();
        var title = "💰 " + (PayOnly ? t.FolioStayPayTitle : t.FolioSettleTitle);
        // Closing from the frame is ignored while a checkout is running.
        Content = PosSheet.Frame(title, _body, () => { if (!_busy) close(); },
            "pos-folio-settle", _footer, Ux.Id("pos-folio-settle-close"));
        Render();
    }

    /// <summary>A stay that is not closed ledgers a STAY PAYMENT (the stay stays
    /// open) instead of settling/closing.</summary>
    private bool PayOnly => _d.Stay != default(FolioStay);
    /// <summary>
    /// Positive means money is owed and negative means overpaid; a null folio reads as 0.
    /// </summary>
    private double Balance => _d.Folio() is { } f ? FolioMoney.Balance(f) : 0;

    // IPosSheet — a checkout in flight cannot be dismissed under itself.
    public bool CanDismiss => !_busy;
    public void OnClosed() { }
    /// <summary>
    /// While busy, Back is consumed; otherwise false leaves handling to the caller.
    /// </summary>
    public bool OnBack() => _busy;
    public bool OnEnter()
    {
        // Enter closes after the outcome is shown; otherwise it attempts a confirm, which returns
        // early itself when busy or blocked.
        if (_done is not null) { _close(); return true; }
        _ = ConfirmAsync();
        return true;
    }

    /// <summary>Field-preserving repaint — never while a checkout is in flight, and
    /// never when the outcome is on (a late downstream event must not hide it).</summary>
    public void Reload()
    {
        if (_done is not null || _busy) return;
        Render();
    }

    private void Render()
    {
        var t = _d.Texts;
        if (_done is { } done) { RenderDone(done); return; }
        // If the folio cannot be read, the sheet shows an error with only a button that closes it.
        if (_d.Folio() is not { } folio)
        {
            _body.Content = Ux.Muted(t.FolioSettleError);
            _footer.Content = PosSheet.Actions(Ux.Button(t.NextGuest,
                Ux.Id("pos-folio-settle-next"), _close, enabled: true));
            return;
        }
        var balance = FolioMoney.Balance(folio);

        var col = new StackPanel();
        if (!string.IsNullOrEmpty(folio.Label))
            col.Children.Add(Ux.Text(folio.Label, "Garvora.Text.Body", emphasize: true));
        if (!string.IsNullOrEmpty(_d.RoomName))
            col.Children.Add(Ux.Caption(t.FolioRoomBadge.Replace("{name}", _d.RoomName, StringComparison.Ordinal)));
        // Non-finite payment amounts count as zero; the paid line is hidden below 0.005 so
        // rounding dust is not shown.
        var paid = folio.Payments.Sum(p => double.IsFinite(p.Amount) ? p.Amount : 0);
        if (paid > 0.005)
            col.Children.Add(Ux.Caption(t.FolioPaidAlready + ": " + _d.Money(paid)));
        var balanceText = t.FolioBalance + ": " + _d.Money(balance);
        col.Children.Add(Ux.Group("pos-folio-balance",
            Ux.Text(balanceText, "Garvora.Text.Title", emphasize: true), balanceText));
        if (_d.Stay == FolioStay.StayPayment)
            col.Children.Add(Ux.Banner(t.FolioStayHint, BannerTone.Info, Ux.Id("pos-folio-stay-hint")));
        else if (_d.Stay == FolioStay.Unknown)
            // An untraceable room stay owns that its stay could not be read.
            col.Children.Add(Ux.Banner(t.FolioStayUnknownHint, BannerTone.Warning,
                Ux.Id("pos-folio-stay-hint")));

        if (FolioSettle.Overpaid(folio))
        {
            // The line is already in the account — the settle owns what happens to it.
            var over = t.OverpaidTitle.Replace("{amount}", _d.Money(-balance), StringComparison.Ordinal) + " "
                + (PayOnly ? t.OverpaidStayHint : t.OverpaidRefundHint);
            col.Children.Add(Ux.Banner(over, BannerTone.Warning, Ux.Id("pos-folio-overpaid")));
        }

        // Method chips appear when owing, or when overpaid on a closing settle; split is offered
        // only while owing, and a zero balance shows no chips.
        if (balance > 0 || (!PayOnly && balance < 0))
        {
            // The settling sheet owns its pay intent: cash, card and, while owing, a split.
            var payChips = new System.Collections.Generic.List<Control>
            {
                Ux.Chip("💵 " + t.PayCash, _method == "cash" && !_split,
                    "pos-folio-pay-cash", () => Pick("cash", false)),
                Ux.Chip("💳 " + t.PayCard, _method == "card" && !_split,
                    "pos-folio-pay-card", () => Pick("card", false)),
            };
            if (balance > 0)
                payChips.Add(Ux.Chip("💵+💳 " + t.SplitPay, _split,
                    "pos-folio-pay-split", () => Pick("cash", true)));
            col.Children.Add(Ux.Wrap(payChips.ToArray()));
        }

        // Split shows the cash-part box, cash shows the tendered box and quick amounts, and card
        // shows no input.
        if (balance > 0 && _split)
        {
            Detach(_splitCash);
            col.Children.Add(_splitCash);
            col.Children.Add(Ux.Caption(t.SplitHint));
        }
        else if (balance > 0 && _method == "cash")
        {
            Detach(_cash);
            col.Children.Add(_cash);
            // The first quick amount is labelled as the exact amount. Clicking a chip writes it
            // with up to two decimals in invariant culture, so 20 becomes "20" and 12.5 becomes
            // "12.5". That text change fires the live repaint.
            col.Children.Add(Ux.Wrap(FolioSettle.QuickCash(balance).Select(
                (v, i) => Ux.Chip(i == 0 ? t.ExactAmount : _d.Money(v), false,
                    i == 0 ? Ux.Id("pos-folio-exact-cash") : Ux.Id($"pos-folio-quick-cash-{i}"),
                    () => _cash.Text = v.ToString("0.##", CultureInfo.InvariantCulture)))
                .ToArray()));
        }

        if (balance > 0 && _d.HoldBadge is { } holdBadge)
            col.Children.Add(Ux.Banner(holdBadge, BannerTone.Info,
                Ux.Id("pos-folio-hold-badge")));
        // The live host is re-parented like the inputs, since the previous body may still hold it.
        Detach(_live);
        col.Children.Add(_live);
        if (_busy) col.Children.Add(new Garvora.UI.Controls.LoadingBox());

        _body.Content = Ux.Group("pos-folio-settle-body", col, balanceText);
        RenderLive();
    }

    private static void Detach(Control e)
    {
        if (e.Parent is Panel p) p.Children.Remove(e);
    }

    private void Pick(string method, bool split)
    {
        _method = method;
        _split = split;
        Render();
    }

    /// <summary>The per-keystroke mini-repaint: change / remaining beside the edit,
    /// then the footer — never a full repaint mid-typing (that would steal the cash
    /// box focus).</summary>
    private void RenderLive()
    {
        var t = _d.Texts;
        var balance = Balance;
        var col = new StackPanel();
        if (balance > 0 && _split)
        {
            // The remaining card part shows only when the cash part lies strictly between 0 and
            // the balance: with a balance of 50 and 20 in cash, the card part is 30.
            var cashIn = FolioSettle.ParseAmount(_splitCash.Text);
            if (cashIn > 0 && cashIn < balance)
            {
                var remaining = t.SplitCard + ": " + _d.Money(Math.Round(balance - cashIn, 2, MidpointRounding.AwayFromZero));
                col.Children.Add(Ux.Group("pos-folio-split-card", Ux.Text(remaining, "Garvora.Text.Body", emphasize: true), remaining));
            }
        }
        else if (balance > 0 && _method == "cash")
        {
            var tendered = FolioSettle.ParseAmount(_cash.Text);
            // The 1e-9 tolerance lets a tender equal to the balance count as enough despite double
            // rounding; with a balance of 42.5 and 50 tendered, the change is 7.5.
            if (tendered + 1e-9 >= balance)
            {
                var change = t.Change + ": " + _d.Money(Math.Max(0, tendered - balance));
                col.Children.Add(Ux.Group("pos-folio-change", Ux.Text(change, "Garvora.Text.Body", emphasize: true), change));
            }
            else if (!string.IsNullOrEmpty(_cash.Text))
            {
                col.Children.Add(Ux.Text(t.InsufficientCash, "Garvora.Text.Body", Ux.Rgb(0xB91C1C)));
            }
        }
        _live.Content = col;
        RenderFooter();
    }

    private void RenderFooter()
    {
        var t = _d.Texts;
        // The footer's enabled state is recomputed on every keystroke from the same Blocked rule
        // that ConfirmAsync applies.
        var blocked = _d.Folio() is not { } folio || FolioSettle.Blocked(
            _busy, PayOnly, Balance, _method, _cash.Text, _split, _splitCash.Text);
        var label = _busy ? t.Saving : PayOnly ? t.FolioStayPay : t.FolioClose;
        _footer.Content = PosSheet.Actions(Ux.Button(label,
            Ux.Id("pos-folio-settle-confirm"),
            () => _ = ConfirmAsync(), ButtonKind.Primary, enabled: !blocked));
    }

    private async Task ConfirmAsync()
    {
        if (_busy || _d.Folio() is not { } folio) return;
        // The rule is checked again with busy false because Enter reaches here without the
        // footer's enabled check.
        if (FolioSettle.Blocked(false, PayOnly, FolioMoney.Balance(folio), _method, _cash.Text,
            _split, _splitCash.Text)) return;
        var plan = FolioSettle.Plan(folio, _d.Stay, _method, _cash.Text,
            _split, _splitCash.Text, 0);
        // Busy is set and rendered before awaiting, so the loading box and "saving" footer show
        // and closing and Reload are held off.
        _busy = true;
        Render();
        try { _done = await _d.Run(plan); }
        catch (Exception)
        {
            _busy = false;
            // Render runs before the banner is placed because Render calls RenderLive, which would
            // overwrite _live.
            Render();
            _live.Content = Ux.Banner(_d.Texts.FolioSettleError, BannerTone.Warning,
                Ux.Id("pos-folio-settle-failed"));
            return;
        }
        finally { _busy = false; }
        Render();
    }

    private void RenderDone(FolioSettleDone done)
    {
        var t = _d.Texts;
        var col = new StackPanel();
        var head = done.StayOpen ? t.FolioStayPaid : t.FolioSettled;
        col.Children.Add(Ux.Text("✅ " + head, "Garvora.Text.Title", emphasize: true));
        col.Children.Add(Ux.Text(t.Total + ": " + _d.Money(done.Total), "Garvora.Text.Body"));
        // Change under 0.005 is treated as none; the receipt number shows only when it is present.
        if (done.Change > 0.005)
            col.Children.Add(Ux.Text(t.Change + ": " + _d.Money(done.Change), "Garvora.Text.Body", emphasize: true));
        if (!string.IsNullOrEmpty(done.ReceiptNumber))
            col.Children.Add(Ux.Caption(t.ReceiptNumberLabel + " " + done.ReceiptNumber));
        _body.Content = Ux.Group("pos-folio-settle-done", col, head);
        _footer.Content = PosSheet.Actions(Ux.Button(t.NextGuest,
            Ux.Id("pos-folio-settle-next"), _close, ButtonKind.Primary));
    }
}
