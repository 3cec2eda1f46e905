/*
 * Sells a gift card: the view collects an amount, an optional buyer email and a payment method,
 * checks the amount locally, and hands the sale to the session model, which later pushes a
 * GiftCardSaleUi snapshot back through Render. Each Render stores the snapshot and rebuilds the
 * whole body and footer from it, reusing the same two text boxes, so they must be detached from
 * their previous parent first. Once the snapshot carries an issued card, the form is replaced by a
 * one-time code display, and Enter or Done dismisses the sheet. A local validation error is held
 * in the view and wins over the model's error until the amount text changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.App.Strings;
using Garvora.UI.Theme;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Standalone gift-card sale: an amount, an optional buyer email and a
/// method, confirmed through <see cref="PosStandaloneSale.ConfirmGiftCardSaleAsync"/>.
/// An issued card ends in a one-time display of its code.
/// </summary>
internal sealed class GiftCardSaleView : UserControl, IPosSheet
{
    private readonly PosStandaloneSale _model;
    private readonly TextBox _amount;
    private readonly TextBox _email;
    private readonly StackPanel _body;
    private readonly ContentControl _footer;
    private GiftCardSaleUi _ui;
    /// <summary>
    /// The chips overwrite this and trigger a rebuild. Confirm passes it unchanged to the model,
    /// and the voucher print reuses it.
    /// </summary>
    private string _method = "cash";
    /// <summary>
    /// Set only by Confirm's own amount check. Rerender shows it ahead of the snapshot's error.
    /// </summary>
    private string _localError;

    public GiftCardSaleView(PosStandaloneSale model)
    {
        _model = model;
        _amount = Ux.Input(Ux.Id("pos-gc-sale-amount"), PosAppStrings.StoredValueGcSaleAmountLabel, "",
            false, true, 0);
        // Clears a stale local error while the cashier types, and rebuilds only when there was
        // one, so ordinary typing leaves the body alone.
        _amount.TextChanged += (_, _) =>
        {
            if (_localError == null) return;
            _localError = null;
            Rerender();
        };
        _email = Ux.Input(Ux.Id("pos-gc-sale-email"), PosAppStrings.StoredValueGcSaleEmailLabel, "");
        // Email edits always rebuild, because the hint caption depends on whether the trimmed
        // email is non-empty.
        _email.TextChanged += (_, _) => Rerender();
        Content = PosSheet.Frame(PosAppStrings.StoredValueGcSellTitle, _body = new StackPanel(),
            model.DismissGiftCardSale, "pos-gc-sale-sheet", _footer = new ContentControl { IsTabStop = false, Focusable = false });
        Loaded += (_, _) => _amount.Focus();
    }

    /// <summary>A confirm in flight dismisses only via the server result;
    /// otherwise the view walks away freely.</summary>
    public bool CanDismiss => _ui?.Busy != true && !_model.CardBusy;

    public void OnClosed() => _model.DismissGiftCardSale();

    /// <summary>Enter confirms the open amount sheet; on the issued card it is
    /// Done.</summary>
    public bool OnEnter()
    {
        // A non-null Issued means the code display is showing, so Enter behaves like the Done
        // button instead of confirming again.
        if (_ui?.Issued != null)
            _model.DismissGiftCardSale();
        else
            Confirm();
        return true;
    }

    public void Render(GiftCardSaleUi ui)
    {
        _ui = ui;
        Rerender();
    }

    /// <summary>Checks the amount locally, then posts the sale with the
    /// optional buyer email.</summary>
    private void Confirm()
    {
        // When no snapshot has arrived yet, _ui?.Busy is null, and null != false is true, so the
        // method returns here. This blocks a confirm both before the first Render and while one is
        // in flight.
        if (_ui?.Busy != false || _ui?.Issued != null) return;
        double amount = StandaloneSaleViews.ParseAmount(_amount.Text ?? "");
        // The negated comparison rejects zero, negatives and NaN alike. For example, "0" parses to
        // 0, and because 0 > 0 is false, the error is set.
        if (!(amount > 0))
        {
            _localError = PosAppStrings.StoredValueGcSaleAmountRequired;
            Rerender();
            return;
        }
        // A blank or whitespace-only email becomes null, so the model receives either a trimmed
        // address or none at all.
        string email = (_email.Text ?? "").Trim();
        _model.ConfirmGiftCardSaleAsync(amount, _method, email.Length > 0 ? email : null);
    }

    private void Rerender()
    {
        GiftCardSaleUi ui = _ui;
        if (ui == null) return;           // awaiting the first render
        // The same TextBox instances are moved between rebuilds rather than recreated, so typed
        // text and event handlers survive each Rerender.
        Detach(_amount);
        Detach(_email);
        _body.Children.Clear();
        IssuedGiftCardView issued = ui.Issued;
        if (issued != null)
        {
            // The one-time display — amount and code from the server result;
            // the voucher print is the optional paper close on the same sheet.
            _body.Children.Add(Ux.Text(issued.Emailed
                ? PosAppStrings.StoredValueGcSaleIssuedEmailed
                : PosAppStrings.StoredValueGcSaleIssued));
            var codeTitle = Ux.Section(PosAppStrings.StoredValueGcCouponCode);
            codeTitle.Margin = new Thickness(0, 12, 0, 0);
            _body.Children.Add(codeTitle);
            // The code is read-only and selectable.
            var code = new TextBox
            {
                Text = issued.Code,
                IsReadOnly = true,
                FontFamily = new FontFamily("JetBrains Mono, Ubuntu Mono, DejaVu Sans Mono, Liberation Mono, monospace")
            };
            code.Pos("Pos.TextBox");
            Ux.Res(code, TemplatedControl.FontSizeProperty, "Pos.FontSize.Key");
            Ux.Res(code, TemplatedControl.FontWeightProperty, "Pos.Weight.Bold");
            _body.Children.Add(Ux.Group("pos-gc-sale-code", code, issued.Code));
            _body.Children.Add(MoneyUx.Numeric(Ux.Text(
                PosAppStrings.StoredValueGcCouponAmount + ": " + Ux.Price(issued.Amount, ui.Currency))));
            var warning = Ux.Caption(PosAppStrings.StoredValueGcCodeOnceWarning);
            MoneyUx.Toned(warning, BannerTone.Error);
            warning.Margin = new Thickness(0, 8, 0, 0);
            _body.Children.Add(warning);
            Button done = Ux.Button(PosAppStrings.StoredValueGcSaleDone, Ux.Id("pos-gc-sale-done"),
                _model.DismissGiftCardSale, ButtonKind.Primary);
            // The print button appears only when VoucherOn reports true for this session and
            // location; otherwise Done stands alone in the footer.
            if (PosPaperDocs.VoucherOn(_model.Session, ui.LocationId))
            {
                // This captures the method current at this rebuild, so the print callback does not
                // read the field later.
                string m = _method;
                Button print = Ux.Button(new PosPrintDocsWords(_model.Session.Locale).VoucherButton,
                    Ux.Id("pos-gc-sale-print"),
                    () => PosPaperDocs.VoucherAsync(_model.Session, ui.LocationId, ui.Currency,
                        issued, m), ButtonKind.Tonal);
                _footer.Content = PosSheet.Actions(print, done);
            }
            else
                _footer.Content = PosSheet.Actions(done);
            return;                       // no confirm surface after the ack
        }
        // Both inputs are locked while a confirm is in flight and come back as soon as a snapshot
        // arrives with Busy cleared.
        _amount.IsEnabled = _email.IsEnabled = !ui.Busy;
        _body.Children.Add(Ux.Labeled(PosAppStrings.StoredValueGcSaleAmountLabel, _amount));
        _body.Children.Add(Ux.Labeled(PosAppStrings.StoredValueGcSaleEmailLabel, _email));
        // Trimming here matches Confirm, so a whitespace-only email shows no hint and is sent as
        // null.
        if ((_email.Text ?? "").Trim().Length > 0)
            _body.Children.Add(Ux.Caption(PosAppStrings.StoredValueGcSaleEmailHint));
        _body.Children.Add(StandaloneSaleViews.MethodChips(_method, !ui.Busy, m => { _method = m; Rerender(); }));
        var hint = Ux.Caption(PosAppStrings.StoredValueGcSaleLiabilityHint);
        hint.Margin = new Thickness(0, 8, 0, 0);
        _body.Children.Add(hint);
        string shown = _localError ?? ui.Error;
        if (shown != null)
            _body.Children.Add(StandaloneSaleViews.Error(Ux.Id("pos-gc-sale-error"), shown));
        if (ui.Busy)
            _body.Children.Add(MoneyUx.Busy());
        _footer.Content = PosSheet.Actions(
            Ux.Button(PosAppStrings.PosCancel, null, _model.DismissGiftCardSale, ButtonKind.Quiet, enabled: !ui.Busy),
            Ux.Button(PosAppStrings.StoredValueGcSaleConfirm,
                Ux.Id("pos-gc-sale-confirm"), Confirm, ButtonKind.Critical, enabled: !ui.Busy));
    }

    /// <summary>One parent at a time (shared control instances).</summary>
    private static void Detach(Control el)
    {
        // Avalonia refuses to add a control that still has a parent, so this clears it from
        // whichever of these three container kinds holds it; any other parent type is left as is.
        switch (el.Parent)
        {
            case Panel panel: panel.Children.Remove(el); break;
            case Decorator d: d.Child = null; break;
            case ContentControl c: c.Content = null; break;
        }
    }
}
