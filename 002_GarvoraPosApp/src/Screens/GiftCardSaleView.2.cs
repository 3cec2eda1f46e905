/*
 * Lets the operator enter an amount, an optional email and a payment method to issue a store gift
 * certificate, and then shows the issued code once the model reports it. The model pushes each new
 * state through Render, which stores it and calls Rerender to rebuild the body and footer from
 * scratch. The two text boxes are created once and moved into fresh wrappers on every rebuild, so
 * typed text survives. Confirm validates locally and starts the model's async issue call without
 * awaiting it. A local validation error hides the model's error until the amount is edited again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;

namespace Garvora.Pos.App.Screens;

/// <summary>Issue a store gift certificate.</summary>
sealed class GiftCardSaleView : UserControl, Ui.IPosSheet
{
    readonly PosStandaloneSale _model;
    /// <summary>
    /// Built once in the constructor and reused, so their text and focus outlive every Rerender;
    /// Rerender detaches them before placing them in new labeled wrappers.
    /// </summary>
    readonly TextBox _amount, _email;
    readonly StackPanel _body = new();
    readonly ContentControl _footer = new() { IsTabStop = false, Focusable = false };
    /// <summary>
    /// Latest state passed to Render; while it is null, Confirm and Rerender do nothing.
    /// </summary>
    GiftCardSaleUi? _ui;
    /// <summary>
    /// Chosen payment method, changed by the method chips; it starts as "cash" and is kept across
    /// rebuilds.
    /// </summary>
    string _method = "cash";
    /// <summary>
    /// Set by Confirm when the amount is not positive; Rerender shows it in place of ui.Error.
    /// </summary>
    string? _localError;

    public GiftCardSaleView(PosStandaloneSale model)
    {
        _model = model;
        _amount = Ux.Input(Ux.Id("pos-gc-sale-amount"), PosAppStrings.StoredValueGcSaleAmountLabel, "", false, true);
        _amount.TextChanged += (_, _) =>
        {
            // Only rebuilds when an error is showing, so ordinary typing does not redraw the sheet
            // on every keystroke.
            if (_localError is null) return;
            _localError = null;
            Rerender();
        };
        _email = Ux.Input(Ux.Id("pos-gc-sale-email"), PosAppStrings.StoredValueGcSaleEmailLabel, "", false, false);
        // Rebuilds on every change because the email hint caption appears only while the trimmed
        // email is non-blank.
        _email.TextChanged += (_, _) => Rerender();
        Content = Ui.PosSheet.Frame(
            PosAppStrings.StoredValueGcSellTitle,
            _body,
            model.DismissGiftCardSale,
            "pos-gc-sale-sheet",
            _footer);
        Loaded += (_, _) => _amount.Focus();
    }

    /// <summary>Dismissal is held while a request is in flight.</summary>
    public bool CanDismiss => _ui is not { Busy: true } && !_model.CardBusy;
    public void OnClosed() => _model.DismissGiftCardSale();

    /// <summary>Confirmed-issue fork: Enter is Done. Entry fork: Enter confirms the entered amount.</summary>
    public bool OnEnter()
    {
        // Once a code has been issued, Enter closes the sheet; otherwise it goes through Confirm,
        // which ignores the key while busy.
        if (_ui?.Issued is not null) _model.DismissGiftCardSale();
        else Confirm();
        return true;
    }

    public void Render(GiftCardSaleUi ui)
    {
        _ui = ui;
        Rerender();
    }

    void Confirm()
    {
        var ui = _ui;
        // Blocks a second issue request while one is in flight or after a code has been issued.
        if (ui is null || ui.Busy || ui.Issued is not null) return;
        var amount = StandaloneSaleViews.ParseAmount(_amount.Text ?? "");
        // The negated test rejects any amount that does not compare greater than zero, so "0" or
        // "-5" sets the local error instead of calling the model.
        if (!(amount > 0))
        {
            _localError = PosAppStrings.StoredValueGcSaleAmountRequired;
            Rerender();
            return;
        }
        var email = (_email.Text ?? "").Trim();
        // Not awaited: the outcome comes back through a later Render call. A blank or
        // whitespace-only email is sent as null.
        _ = _model.ConfirmGiftCardSaleAsync(amount, _method, email.Length > 0 ? email : null);
    }

    void Rerender()
    {
        var ui = _ui;
        if (ui is null) return;
        // The text boxes still sit inside the previous wrappers; a control can have only one
        // parent, so they are removed before the old children are cleared and new wrappers are
        // built.
        Detach(_amount);
        Detach(_email);
        _body.Children.Clear();

        // Issued state replaces the whole form with the code, amount and warning; the detached
        // text boxes are not re-added.
        if (ui.Issued is { } issued)
        {
            _body.Children.Add(Ux.Text(
                issued.Emailed ? PosAppStrings.StoredValueGcSaleIssuedEmailed : PosAppStrings.StoredValueGcSaleIssued,
                "Garvora.Text.Body", null, false, true));
            TextBlock section = Ux.Section(PosAppStrings.StoredValueGcCouponCode);
            section.Margin = new Thickness(0, 12, 0, 0);
            _body.Children.Add(section);
            // A borderless read-only text box, not a text block, so the code can be selected and
            // copied.
            TextBox code = new()
            {
                Text = issued.Code,
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                FontFamily = new FontFamily("Ubuntu Mono, DejaVu Sans Mono, Liberation Mono, monospace"),
                FontSize = 26,
                FontWeight = FontWeight.Bold,
            };
            _body.Children.Add(Ux.Group("pos-gc-sale-code", code, issued.Code));
            _body.Children.Add(Ux.Text(
                PosAppStrings.StoredValueGcCouponAmount + ": " + Ux.Price(issued.Amount, ui.Currency),
                "Garvora.Text.Body", null, false, true));
            TextBlock warning = Ux.Caption(PosAppStrings.StoredValueGcCodeOnceWarning);
            warning.Foreground = Ux.Rgb(0xB91C1C, 1);
            warning.Margin = new Thickness(0, 8, 0, 0);
            _body.Children.Add(warning);
            _footer.Content = Ui.PosSheet.Actions(
                Ux.Button(PosAppStrings.StoredValueGcSaleDone, Ux.Id("pos-gc-sale-done"), _model.DismissGiftCardSale, Ui.ButtonKind.Primary, true));
            // Returns so the entry form and its buttons are not built beneath the issued result.
            return;
        }

        // Inputs, chips and both footer buttons are disabled while the request runs.
        _amount.IsEnabled = _email.IsEnabled = !ui.Busy;
        _body.Children.Add(Ux.Labeled(PosAppStrings.StoredValueGcSaleAmountLabel, _amount));
        _body.Children.Add(Ux.Labeled(PosAppStrings.StoredValueGcSaleEmailLabel, _email));
        if ((_email.Text ?? "").Trim().Length > 0)
            _body.Children.Add(Ux.Caption(PosAppStrings.StoredValueGcSaleEmailHint));
        _body.Children.Add(StandaloneSaleViews.MethodChips(_method, !ui.Busy, m =>
        {
            _method = m;
            Rerender();
        }));
        TextBlock liability = Ux.Caption(PosAppStrings.StoredValueGcSaleLiabilityHint);
        liability.Margin = new Thickness(0, 8, 0, 0);
        _body.Children.Add(liability);
        // A local validation message takes precedence over the model's error; only one is shown.
        if ((_localError ?? ui.Error) is { } error)
            _body.Children.Add(StandaloneSaleViews.Error(Ux.Id("pos-gc-sale-error"), error));
        if (ui.Busy)
            _body.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 8, 0, 0) });
        _footer.Content = Ui.PosSheet.Actions(
            Ux.Button(PosAppStrings.PosCancel, null, _model.DismissGiftCardSale, Ui.ButtonKind.Normal, !ui.Busy),
            Ux.Button(PosAppStrings.StoredValueGcSaleConfirm, Ux.Id("pos-gc-sale-confirm"), Confirm, Ui.ButtonKind.Primary, !ui.Busy));
    }

    /// <summary>
    /// Removes a control from whichever of the three container kinds holds it; a control with no
    /// parent, or another parent type, is left alone.
    /// </summary>
    static void Detach(Control el)
    {
        switch (el.Parent)
        {
            case Panel panel:
                panel.Children.Remove(el);
                break;
            case Decorator decorator:
                decorator.Child = null;
                break;
            case ContentControl content:
                content.Content = null;
                break;
        }
    }
}
