/*
 * Builds the mixed cash-and-card tender section and the pay-option sections of the payment sheet,
 * and rebuilds them on each render. The mixed inputs are lazily created text boxes kept across
 * renders, so their text, an auto-filled card value and a "card touched" flag together decide
 * whether the card field still follows the cash amount. Typing in these boxes re-runs Render
 * unless a suppression flag is set during programmatic writes. Submitting marks the sheet
 * submitted before starting the host's asynchronous confirm, so the confirm button cannot fire
 * twice.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Garvora.Core.Config;
using Garvora.Core.Support;
using Garvora.Orders.Bill;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Host;
using Garvora.Pos.Icons;
using Garvora.Pos.Money;
using Garvora.Pos.Taking;
using Garvora.Auth.UI;

namespace Garvora.Pos.App.Screens;

public sealed partial class PaymentView : UserControl, IPosSheet
{
    private void FocusConfirm()
    {
        // Posted at Input priority so the search runs after the current layout is built. Only the
        // first control with the confirm id is considered; a disabled match ends the search
        // without focusing anything.
        Dispatcher.UIThread.Post(() =>
        {
            foreach (var d in this.GetLogicalDescendants().OfType<Control>())
                if (AutomationProperties.GetAutomationId(d) == "payment-confirm")
                {
                    if (d.IsEnabled) d.Focus();
                    return;
                }
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// Only "cash" and "card" have hotkey hints; any other method yields null.
    /// </summary>
    private static string? MethodKey(string m) => m switch
    {
        "cash" => PosHotkeys.Hint(PosHotkey.Cash),
        "card" => PosHotkeys.Hint(PosHotkey.Card),
        _ => null,
    };

    private PosMixedTexts MixedTexts => PosMixedTexts.ForLocale(Session.Locale);

    /// <summary>
    /// Both boxes are created once and reused, so typed text survives re-renders.
    /// </summary>
    private TextBox MixCash => _mixCashBox ??= MixInput("payment-mixed-cash", card: false);
    private TextBox MixCard => _mixCardBox ??= MixInput("payment-mixed-card", card: true);

    private TextBox MixInput(string testId, bool card)
    {
        var box = Ux.Input(Ux.Id(testId), card ? MixedTexts.SplitCard : MixedTexts.SplitCash, numeric: true, maxLength: 12);
        MoneyUx.AmountField(box);
        // Programmatic writes set _mixSuppress so they neither mark the card as touched nor
        // trigger a nested Render.
        box.TextChanged += (_, _) =>
        {
            if (_mixSuppress) return;
            // The card counts as user-edited only when its text differs from the value last
            // auto-filled, so echoing the auto value back does not lock it.
            if (card && (box.Text ?? "") != _mixAutoCard) _mixCardTouched = true;
            Render();
        };
        return box;
    }

    private void ResetMixedInputs()
    {
        // The try/finally keeps suppression from staying on if a text write throws; otherwise
        // every later keystroke would be ignored.
        _mixSuppress = true;
        try
        {
            if (_mixCashBox is not null) _mixCashBox.Text = "";
            if (_mixCardBox is not null) _mixCardBox.Text = "";
        }
        finally
        {
            _mixSuppress = false;
        }
        // After a reset the card field follows the cash amount again.
        _mixCardTouched = false;
        _mixAutoCard = "";
    }

    private PosMixedTender MixTender(double due) =>
        PosMixed.Tender(due, MixCash.Text ?? "", MixCard.Text ?? "", _mixCardTouched);

    private Control MixedSection(double due, string cur, bool canPay)
    {
        var t = MixedTexts;
        var col = new StackPanel { Margin = new Avalonia.Thickness(0, 12, 0, 0) };
        col.Children.Add(Ux.Caption(t.SplitHint));
        // While the card is untouched, its field is rewritten to the value PosMixed derives from
        // the due amount and the cash text. The write is suppressed and remembered in _mixAutoCard
        // so the change handler does not treat it as user input.
        var card = PosMixed.CardFieldText(due, MixCash.Text ?? "", MixCard.Text ?? "", _mixCardTouched);
        if (!_mixCardTouched && (MixCard.Text ?? "") != card)
        {
            _mixAutoCard = card;
            _mixSuppress = true;
            try { MixCard.Text = card; }
            finally { _mixSuppress = false; }
        }
        // The tender is read after the auto-fill so it reflects the card text just written.
        var s = MixTender(due);
        col.Children.Add(MixRow(PosIconName.Cash, t.SplitCash, cur, MixCash, "payment-mixed-cash-fill",
            () => MixCash.Text = PosMixed.FillRemaining(due, s, s.Cash)));
        col.Children.Add(MixRow(PosIconName.Card, t.SplitCard, cur, MixCard, "payment-mixed-card-fill",
            () => { _mixCardTouched = true; MixCard.Text = PosMixed.FillRemaining(due, s, s.Card); }));
        var remainder = PosMixed.CardRemainder(due, s.Cash, _mixCardTouched);
        if (remainder is not null)
            col.Children.Add(Ux.Caption(PosMixed.Formula(due, s.Cash, v => Ux.Price(v, cur))));
        // Any status other than the three known cases gives an empty, untoned line.
        var (statusText, tone) = PosMixed.Status(due, s) switch
        {
            PosMixedStatus.Balanced => ("✓ " + t.SplitBalanced, BannerTone.Success),
            PosMixedStatus.Over over => ("⚠ " + t.SplitOver + ": " + Ux.Price(over.Amount, cur), BannerTone.Error),
            PosMixedStatus.Remaining rem => (t.SplitRemaining + ": " + Ux.Price(rem.Amount, cur), BannerTone.Warning),
            _ => ("", (BannerTone?)null),
        };
        var statusLine = MoneyUx.Numeric(Ux.Text(statusText, "Pos.Text.Title"));
        Control status = statusLine;
        if (tone is { } toned)
        {
            MoneyUx.Toned(statusLine, toned);
            status = MoneyUx.ToneBox(statusLine, toned);
        }
        status.Margin = new Avalonia.Thickness(0, 8, 0, 0);
        col.Children.Add(Ux.Group("payment-mixed-status", status, statusText));
        // Confirm needs the caller's permission, no submission in flight and a tender PosMixed
        // accepts.
        var canConfirm = canPay && !_submitted && PosMixed.CanConfirm(due, s);
        var confirm = Ux.Wide(Ux.Button(t.SplitConfirm + " · " + Ux.Price(due, cur), "payment-confirm", SubmitMixed, ButtonKind.Critical, canConfirm));
        ToolTip.SetTip(confirm, PosHotkeys.Titled(t.SplitConfirm, PosHotkey.Confirm));
        confirm.Margin = new Avalonia.Thickness(0, 16, 0, 0);
        var footer = new StackPanel();
        // The split summary appears only when both parts are positive; a single-method split shows
        // just the button.
        if (s.Cash > 0 && s.Card > 0)
        {
            var split = MoneyUx.Numeric(Ux.Caption($"{t.SplitCash}: {Ux.Price(s.Cash, cur)} · {t.SplitCard}: {Ux.Price(s.Card, cur)}"));
            split.Margin = new Avalonia.Thickness(0, 0, 0, 6);
            footer.Children.Add(split);
        }
        confirm.Margin = new Avalonia.Thickness(0);
        footer.Children.Add(confirm);
        // The footer is handed out through _footer; _primary is assigned SubmitMixed only when
        // confirming is allowed.
        _footer = footer;
        if (canConfirm) _primary = SubmitMixed;
        return col;
    }

    private static Control MixRow(PosIconName icon, string label, string cur, TextBox box, string fillTestId, Action fill)
    {
        // The cached input box is placed in a new layout on every render, and an Avalonia control
        // can have only one parent, so it is detached first.
        Detach(box);
        var fillButton = MoneyUx.SquareTarget(Ux.Button("＋", fillTestId, fill));
        fillButton.Margin = new Avalonia.Thickness(8, 0, 0, 0);
        ToolTip.SetTip(fillButton, label);
        var row = Ux.Labeled(label + " (" + cur + ")", box);
        // The plain caption from Ux.Labeled is swapped for an icon row that wraps the same
        // TextBlock.
        if (row.Children[0] is TextBlock caption)
        {
            row.Children.RemoveAt(0);
            row.Children.Insert(0, PosActionIcon.Row(icon, caption));
        }
        var dock = new DockPanel
        {
            Margin = new Avalonia.Thickness(0, 8, 0, 0),
            LastChildFill = true,
        };
        DockPanel.SetDock(fillButton, Dock.Right);
        fillButton.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom;
        // The fill button is docked right and added first, so with LastChildFill the labeled row
        // takes the remaining width.
        dock.Children.Add(fillButton);
        dock.Children.Add(row);
        return dock;
    }

    private void SubmitMixed()
    {
        // Does nothing once submitted or when the host has no paying state.
        if (_submitted || _host.State.Value.Paying is not { } p) return;
        var fig = Figures(p);
        // Figures and the tender are recomputed here rather than taken from the last render, so
        // the check uses current state.
        var s = MixTender(fig.Payable);
        // A blocked shift or an invalid split returns without setting _submitted, leaving the
        // button usable.
        if (CheckoutLogic.PayBlocked(true, _shifts, _shiftId) || !PosMixed.CanConfirm(fig.Payable, s)) return;
        // Set before the fire-and-forget call and the Render, so the re-rendered confirm button is
        // disabled at once.
        _submitted = true;
        // When no shift matches, null shift and cashier ids are passed.
        var shift = _shifts?.FirstOrDefault(x => x.Id == _shiftId);
        _ = _host.ConfirmMixedAsync(fig.Tip, shift?.Id, shift?.Cashier.Sub, s);
        Render();
    }

    private TextBox FxReceived
    {
        get
        {
            // Created once; every text change re-renders the sheet.
            if (_fxBox is not null) return _fxBox;
            _fxBox = MoneyUx.AmountField(Ux.Input(Ux.Id("pos-foreign-cash-input"), PayT.FxSection,
                numeric: true));
            _fxBox.TextChanged += (_, _) => Render();
            return _fxBox;
        }
    }

    private PayOptionsTexts PayT => PayOptionsTexts.ForLocale(Session.Locale);

    private PayOptionsContext OptCtx(PayingState p)
    {
        var location = p.Order.LocationId;
        return new PayOptionsContext(
            Session.TakingSettings.PayOptionsOf(location),
            CheckoutPayOptions.ShownOf(Session.Controller.ViewFor(location)),
            _method, p.Offline, _host.Quote("card")?.Paid > 0, CountryOf(location), p.Currency, PayManager);
    }

    /// <summary>
    /// An active operator's role takes precedence; the signed-in user's role is used only when no
    /// operator role is present.
    /// </summary>
    private bool PayManager => (Session.Operator.Value.Operator?.Role ?? Session.Me.Value?.Role) is "owner" or "manager";

    private Control SectionHead(string title, string section, PayOptionsContext c, PayingState p, string configureLabel, string testId) =>
        !c.Manager ? Ux.Section(title) : Ux.Split(Ux.Section(title), Ux.Button("⚙ " + configureLabel, testId, () => OpenConfigureAsync(section, p.Order.LocationId)));

    private async Task OpenConfigureAsync(string section, string? locationId)
    {
        // The CIS brand circuit always opens the admin page in Russian, whatever the session
        // locale.
        var locale = Session.Auth.Sessions.Brand.Circuit == BrandCircuit.Cis ? "ru" : Session.Locale;
        var url = await Session.Controller.PaySectionConfigureUrlAsync(section, locationId, Session.Auth.Sessions.Brand.AdminWebBase, locale, Session.Life);
        // A null URL ends the action silently; a browser that fails to open shows a flash with the
        // URL instead.
        if (url is null) return;
        if (!new SystemBrowser(_shell.Window.Log).Open(url))
            Session.ShowFlash(PosAppStrings.WinDesignBrowserFailed(url));
    }

    private Control? CashRoundingLine(PaySheetFigures f, PayingState p)
    {
        // Shown only for plain cash with no tender shortcut and a non-zero rounding from the
        // quote.
        if (_method != "cash" || _opts.TenderId is not null || f.Quote?.CashRounding is not { } rounding || rounding == 0) return null;
        var t = PayT;
        var text = PayOptionsTexts.Fill(t.RoundingLine, [("amount", PosCashRounding.Signed(rounding, v => Ux.Price(v, p.Currency)))])
                   + (_host.CashRoundingDownOnly() ? " · " + t.RoundingDownOnly : "");
        var line = MoneyUx.Numeric(Ux.Caption(text));
        line.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        return Ux.Group("pos-cash-rounding-line", line, text);
    }

    private void ResetPayOptions(string? locationId)
    {
        // Options and the FX box are always cleared; the warm-up below runs at most once per
        // consecutive location.
        _opts = PaySheetOptions.None;
        if (_fxBox is not null) _fxBox.Text = "";
        if (locationId is null || _optsWarmed == locationId) return;
        _optsWarmed = locationId;
        // Settings already loaded need no warm-up, though the location is still recorded as
        // warmed.
        if (Session.TakingSettings.IsLoaded(locationId)) return;
        _ = WarmPayOptionsAsync(locationId);
    }

    private async Task WarmPayOptionsAsync(string locationId)
    {
        try { await Session.TakingSettings.WarmAsync(locationId, Session.Life); }
        catch (Exception ex) when (ex is not OperationCanceledException) { Session.Log.Warn("checkout", "настройки окна оплаты точки", ex); }
        // Re-renders only if the sheet still shows the same location and its settings actually
        // loaded.
        if (_orderLocationId == locationId && Session.TakingSettings.IsLoaded(locationId))
            Dispatcher.UIThread.Post(Render);
    }

    private string PriceMethod(PayingState p) => CheckoutPayOptions.PriceMethod(OptCtx(p), _opts);

    private double BaseDue(PayingState p) => BaseFigures(p).Payable;

    /// <summary>
    /// A selected tender shortcut overrides the plain method, so the method counts as on only
    /// without one.
    /// </summary>
    private bool MethodOn(string m) => _method == m && _opts.TenderId is null;

    /// <summary>
    /// Always drops the tender shortcut; the FX code is cleared only when switching to cash.
    /// </summary>
    private void ClearOptionsFor(string m) => _opts = _opts with { TenderId = null, FxCode = m == "cash" ? null : _opts.FxCode };

    private void AddPaySections(StackPanel col, CheckoutUi s, PayingState p, string cur, Func<Control> cashSection)
    {
        var c = OptCtx(p);
        // Sections come in the configured order for the location; names without a builder map to
        // null and are skipped.
        foreach (var section in CheckoutPayOptions.Sections(CheckoutPayOptions.Order(Session.Controller.ViewFor(p.Order.LocationId)), c, _opts, ReceiptContactShown(p.Order.LocationId)))
        {
            Control? block = section switch
            {
                "tenderShortcuts" => TenderShortcutsSection(c, p),
                "currencyTender" => CurrencySection(c, p, cur),
                "donationRoundUp" => DonationSection(c, p, cur),
                "quickCash" => cashSection(),
                "receiptContact" => ReceiptContactSection(p),
                _ => null,
            };
            if (block is not null) col.Children.Add(block);
        }
    }

    private Control TenderShortcutsSection(PayOptionsContext c, PayingState p)
    {
        var col = new StackPanel { Margin = new Avalonia.Thickness(0, 12, 0, 0) };
        col.Children.Add(SectionHead(PayT.TenderSection, "tenderShortcuts", c, p, PayT.TenderConfigure, "pos-tender-shortcuts-configure"));
        // With no configured tenders, an empty-state caption replaces the chip row.
        if (CheckoutPayOptions.Tenders(c).Count == 0)
        {
            col.Children.Add(Ux.Group("pos-tender-shortcuts-empty", Ux.Caption(PayT.TenderEmpty)));
            return Ux.Group("pos-tender-shortcuts", col, PayT.TenderSection);
        }
        var row = Ux.Wrap(CheckoutPayOptions.Tenders(c).Select(t =>
        {
            var label = t.Icon is { } em ? em + " " + t.Name : t.Name;
            var on = _opts.TenderId == t.Id;
            var testId = "pos-tender-" + t.Id;
            // Picking a chip stores its id as the tender shortcut and re-renders; chips without an
            // icon get the generic money icon.
            Action pick = () => { _opts = _opts with { TenderId = t.Id }; Render(); };
            return TouchChip(label, on, testId, pick, t.Icon is null ? PosIconName.Money : null);
        }).ToArray());
        col.Children.Add(row);
        return Ux.Group("pos-tender-shortcuts", col, PayT.TenderSection);
    }
}
