/*
 * Builds the corporate-account and debt payment sections of the payment sheet, along with helpers
 * for ticket tips, phone validation and event wiring. Each section is rebuilt from a UI state
 * snapshot on every render. It reuses long-lived text boxes, which must be detached from their old
 * parent first, and it sets `_primary` to the action the sheet's primary command should run.
 * Button handlers re-read live host state before calling the host's corporate or debt operations.
 * A tip chosen on a printed ticket is stored in static state with a timestamp, and
 * `ApplyTicketTip` consumes it once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Garvora.Orders.Pay;
using Garvora.Orders.State;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Taking;
using Garvora.Print;
using Garvora.Sync;

namespace Garvora.Pos.App.Screens;

public sealed partial class PaymentView : UserControl, IPosSheet
{
    /// <summary>Kurumsal bölüm: kod ile ara, çalışan/kurum/bakiye, tutar ve Onayla.</summary>
    private Control CorporateSection(CorporateUiState st, string cur, double tip)
    {
        // Kutucuklar renderlar arası yeniden kullanılır: önceki ebeveynden sökülmezse ağaca çifte takılır.
        Detach(_corpCode); Detach(_corpAmount);
        var panel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        // Lookup needs a non-blank code and no request in flight. This value comes from the
        // snapshot, so it only decides the button's enabled look and whether the primary action is
        // set.
        bool canLookup = !string.IsNullOrWhiteSpace(_corpCode.Text) && !st.Busy;
        // Re-checks the live host state rather than the captured snapshot. A press that arrives
        // after a request has started is then dropped instead of sending a second lookup.
        void Lookup()
        {
            if (!string.IsNullOrWhiteSpace(_corpCode.Text) && !_host.State.Value.Corporate.Busy)
            {
                // The code is trimmed before sending, so "  AB12 " is looked up as "AB12". The
                // current tip travels with it.
                _host.CorporateLookupAsync((_corpCode.Text ?? "").Trim(), tip);
            }
        }
        void Apply()
        {
            // Does nothing when the amount does not parse, or parses to zero or less. "0" and an
            // empty box are both ignored here.
            if (!_host.State.Value.Corporate.Busy && CashTender.Parse(_corpAmount.Text) is double x && x > 0)
            {
                _host.CorporateApplyAsync(x, tip);
            }
        }
        var find = Ux.Button(PosAppStrings.StoredValueCorpLookupBtn, "payment-corporate-lookup",
            Lookup, enabled: canLookup);
        find.Margin = new Thickness(8, 0, 0, 0);
        find.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom;
        var codeRow = new DockPanel { LastChildFill = true };
        // The button is docked right and added before the labelled box. With `LastChildFill`, the
        // code field then takes the remaining width.
        DockPanel.SetDock(find, Avalonia.Controls.Dock.Right);
        codeRow.Children.Add(find);
        codeRow.Children.Add(Ux.Labeled(PosAppStrings.StoredValueCorpCodePlaceholder, _corpCode));
        panel.Children.Add(codeRow);
        if (st.Preview is CorporatePreview p)
        {
            // The amount box is overwritten only when the account or the suggested amount changes.
            // Amounts the cashier types survive later re-renders of the same preview. With no
            // suggestion, the box is cleared.
            if ((_corpPreviewKey.Item1 != p.AccountId || _corpPreviewKey.Item2 != st.Suggested)) { _corpPreviewKey = (p.AccountId, st.Suggested); _corpAmount.Text = st.Suggested is double s ? CashTender.PlainAmount(s) : ""; }
            var info = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            info.Children.Add(Row2(PosAppStrings.StoredValueCorpEmployeeLabel, p.EmployeeName));
            if (!string.IsNullOrWhiteSpace(p.ClientName))
            {
                info.Children.Add(Row2(PosAppStrings.StoredValueCorpCompanyLabel, p.ClientName));
            }
            // A balance row appears only for prepaid accounts. Postpaid previews show just the
            // spendable amount.
            if (!p.Postpaid)
            {
                // Minor units are divided by 100 for display, so a value of 12550 shows as 125.50
                // in the given currency.
                info.Children.Add(Row2(PosAppStrings.StoredValueCorpBalanceLabel, Ux.Price(p.BalanceMinor / 100d, cur)));
            }
            var spendable = Ux.Price(p.SpendableMinor / 100d, cur);
            // The group's third argument repeats label and value as one plain string, for example
            // "Spendable today: 40.00".
            info.Children.Add(Ux.Group("payment-corporate-spendable", Row2(PosAppStrings.StoredValueCorpSpendableToday, spendable, true), $"{PosAppStrings.StoredValueCorpSpendableToday}: {spendable}"));
            panel.Children.Add(info);
            var amountRow = Ux.Labeled($"{PosAppStrings.StoredValueCorpAmountLabel} ({cur})", _corpAmount);
            amountRow.Margin = new Thickness(0, 8, 0, 0);
            panel.Children.Add(amountRow);
            var amt = CashTender.Parse(_corpAmount.Text);
            // Uses the amount typed so far; a missing or unparsable amount counts as 0, which
            // keeps Confirm disabled.
            var canApply = !st.Busy && (amt ?? 0) > 0;
            var apply = Ux.Wide(Ux.Button(PosAppStrings.StoredValueCorpConfirm, "payment-corporate-apply", Apply, ButtonKind.Critical, enabled: canApply), 0);
            apply.Margin = new Thickness(0, 8, 0, 0);
            panel.Children.Add(apply);
            // While the code box holds focus, the primary action re-runs the lookup. Otherwise it
            // applies the amount, but only if the snapshot allowed it.
            _primary = () =>
            {
                if (_corpCode.IsKeyboardFocusWithin) { Lookup(); }
                else if (canApply) { Apply(); }
            };
        }
        else
        {
            // Clearing the key makes the next preview that arrives, even for the same account,
            // re-seed the amount box.
            _corpPreviewKey = default;
            // With no preview and no usable code, `_primary` is left as it is.
            if (canLookup) { _primary = Lookup; }
        }
        if (st.Busy)
        {
            panel.Children.Add(MoneyUx.Busy());
        }
        if (st.Error is string cErr)
        {
            panel.Children.Add(ErrorLine(cErr, "payment-corporate-error"));
        }
        return panel;
    }

    /// <summary>Cari/Veresiye bölümü: Ara (raporlanan borçlar) ve seç / tanınmayan numaraya hızlı ekle; bakiye örneği.</summary>
    private Control DebtSection(DebtUiState st, string cur, double amount, bool enabled, double tip)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        panel.Children.Add(Ux.Section(PosAppStrings.StoredValueDebtTitle));
        // Balances are derived from the state's records and are used both for the directory list
        // and for the picked guest.
        var balances = Debts.Balances(st.Records);
        // With no guest picked, the screen shows search and a new-guest form, then returns early.
        // The guest view below only runs once a guest is set.
        if (_debtGuest == null)
        {
            Detach(_debtSearch); Detach(_debtPhone); Detach(_debtName);
            panel.Children.Add(Ux.Labeled(PosAppStrings.StoredValueDebtSearchPlaceholder, _debtSearch));
            if (st.Loading)
            {
                panel.Children.Add(MoneyUx.Busy());
            }
            else
            {
                // Matches come from the directory, the derived balances and the current search
                // text; a null search text is treated as empty.
                var matches = Debts.DirectoryMatches(st.Directory, balances, _debtSearch.Text ?? "", 8);
                if (matches.Count == 0)
                {
                    var noMatches = Ux.Caption(PosAppStrings.StoredValueDebtNoMatches);
                    noMatches.Margin = new Avalonia.Thickness(0, 6, 0, 0);
                    panel.Children.Add(noMatches);
                }
                foreach (var b in matches)
                {
                    var line = Ux.Column(0,
                        Ux.Text(b.Name ?? PosAppStrings.StoredValueDebtNoName, "Garvora.Text.Body", wrap: true),
                        Ux.Caption($"+{b.Phone}"));
                    // The balance column is added only for guests who owe something. A zero or
                    // negative balance shows just name and phone.
                    Control row = b.Balance > 0
                        ? Ux.Split(line, Ux.Text(Ux.Price(b.Balance, cur), "Garvora.Text.Body", wrap: true))
                        : line;
                    // The guest is created per iteration, so each card's click picks its own phone
                    // and name rather than the last one in the loop.
                    var pick = new DebtGuest(b.Phone, b.Name);
                    var card = Ux.CardButton(row, $"payment-debt-guest-{b.Phone}",
                        $"{b.Name} +{b.Phone}", () => PickDebtGuest(pick));
                    MoneyUx.Target(card);
                    card.Margin = new Avalonia.Thickness(0, 4, 0, 0);
                    panel.Children.Add(card);
                }
            }
            var newHeader = Ux.Section(PosAppStrings.StoredValueDebtNewGuest);
            newHeader.Margin = new Avalonia.Thickness(0, 12, 0, 0);
            panel.Children.Add(newHeader);
            panel.Children.Add(Ux.Labeled(PosAppStrings.StoredValueDebtPhonePlaceholder, _debtPhone));
            var nameRow = Ux.Labeled(PosAppStrings.StoredValueDebtNamePlaceholder, _debtName);
            nameRow.Margin = new Avalonia.Thickness(0, 4, 0, 0);
            panel.Children.Add(nameRow);
            if (_phoneError)
            {
                panel.Children.Add(ErrorLine(PosAppStrings.StoredValueDebtPhoneInvalid, "payment-debt-phone-invalid"));
            }
            var create = Ux.Wide(Ux.Button(PosAppStrings.StoredValueDebtCreateGuest, "payment-debt-create", SubmitDebtGuest), 0);
            create.Margin = new Avalonia.Thickness(0, 8, 0, 0);
            panel.Children.Add(create);
            // On the new-guest form, the primary action submits the entered phone and name.
            _primary = SubmitDebtGuest;
            return panel;
        }
        // This only clears the picked guest. The search/new-guest view is shown again when the
        // section is next built.
        var change = Ux.Button(PosAppStrings.StoredValueDebtChangeGuest, "payment-debt-change", () =>
        {
            // Switching guests drops the pending confirmation, so it does not carry over to the new
            // guest.
            _host.DebtConfirmDismiss();
            _debtGuest = null;
        });
        var who = Ux.Split(Ux.Column(0,
            Ux.Text(_debtGuest.Name ?? PosAppStrings.StoredValueDebtNoName, "Garvora.Text.Body", bold: true, wrap: true),
            Ux.Caption($"+{_debtGuest.Phone}")), change);
        who.Margin = new Avalonia.Thickness(0, 6, 0, 0);
        panel.Children.Add(who);
        // The balance is looked up by phone, so records under the same phone count toward this
        // guest whatever name they carry.
        var bal = Debts.BalanceOf(st.Records, _debtGuest.Phone);
        panel.Children.Add(Row2(PosAppStrings.StoredValueDebtBalanceLabel, Ux.Price(bal, cur)));
        if (st.LimitMinor is long limit)
        {
            panel.Children.Add(Row2(PosAppStrings.StoredValueDebtLimitLabel, Ux.Price(limit / 100d, cur)));
        }
        panel.Children.Add(Row2(PosAppStrings.StoredValueDebtAmountLabel, Ux.Price(amount, cur), true));
        // The check receives the displayed balance, the charge amount and the limit in minor
        // units. `Debts.Gate` then picks which of two warning texts to show, based on whether this
        // user can approve.
        if (Debts.LimitExceeded(bal, amount, st.LimitMinor))
        {
            var gate = Debts.Gate(true, st.CanApprove);
            var exceedMsg = gate == DebtLimitGate.SelfExceedsLimit
                ? PosAppStrings.StoredValueDebtLimitExceededSelf(Ux.Price(bal, cur), Ux.Price(amount, cur), Ux.Price(st.LimitMinor.GetValueOrDefault() / 100d, cur))
                : PosAppStrings.StoredValueDebtLimitExceeded(Ux.Price(bal, cur), Ux.Price(amount, cur), Ux.Price(st.LimitMinor.GetValueOrDefault() / 100d, cur));
            Control exceed = MoneyUx.ToneBox(MoneyUx.ToneLine($"⚠ {exceedMsg}", BannerTone.Warning, "Pos.Text.Caption"), BannerTone.Warning);
            exceed.Margin = new Thickness(0, 6, 0, 0);
            panel.Children.Add(Ux.Group("payment-debt-limit", exceed, exceedMsg));
        }
        var hint = Ux.Caption(PosAppStrings.StoredValueDebtHint);
        hint.Margin = new Avalonia.Thickness(0, 6, 0, 0);
        panel.Children.Add(hint);
        if (st.Error is string dErr)
        {
            panel.Children.Add(ErrorLine(dErr, "payment-debt-error"));
        }
        // Confirming needs the sheet to be enabled, no debit or load in progress, and a positive
        // amount to charge.
        var canConfirm = enabled && !st.Busy && !st.Loading && amount > 0;
        var confirm = Ux.Wide(Ux.Button(
            st.Busy ? $"⏳ {PosAppStrings.StoredValueDebtConfirm}" : PosAppStrings.StoredValueDebtConfirm,
            "payment-debt-confirm", () => AttemptDebit(tip), ButtonKind.Critical,
            enabled: canConfirm && st.Confirm == null), 0);
        confirm.Margin = new Avalonia.Thickness(0, 12, 0, 0);
        panel.Children.Add(confirm);
        if (canConfirm && st.Confirm == null)
        {
            _primary = () => AttemptDebit(tip);
        }
        // When the host has asked for confirmation, the override button calls `RunDebit` directly
        // rather than `AttemptDebit`. Cancel asks the host to drop the question.
        if (st.Confirm is string ask)
        {
            var overrideBtn = Ux.Button(PosAppStrings.StoredValueDebtConfirm, "payment-debt-override", () => RunDebit(tip), ButtonKind.Danger);
            var askCancel = Ux.Button(PosAppStrings.PosCancel, null, () => _host.DebtConfirmDismiss(), ButtonKind.Quiet);
            Control box = MoneyUx.AskBox(Ux.Column(8,
                Ux.Text(PosAppStrings.StoredValueDebtTitle, "Garvora.Text.Body", bold: true, wrap: true),
                Ux.Text(ask, "Garvora.Text.Body", wrap: true),
                PosSheet.Actions(askCancel, overrideBtn)));
            box.Margin = new Avalonia.Thickness(0, 12, 0, 0);
            panel.Children.Add(box);
            // The primary action also switches to the override, so it confirms the pending
            // question.
            _primary = () => RunDebit(tip);
            // Onay sorusu açılınca odak onay düğmesine gider.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => overrideBtn.Focus(), Avalonia.Threading.DispatcherPriority.Input);
        }
        return panel;
    }

    /// <summary>
    /// Shows the message with a warning sign and error tone. The group receives the plain text,
    /// without the sign, alongside the test id.
    /// </summary>
    private static Control ErrorLine(string text, string testId)
    {
        var line = MoneyUx.ToneLine($"⚠ {text}", BannerTone.Error, "Pos.Text.Caption");
        line.Margin = new Avalonia.Thickness(0, 6, 0, 0);
        return Ux.Group(testId, line, text);
    }

    /// <summary>Adisyondan basılan pinin penceresini açar.</summary>
    internal static void ArmTicketTip(PosTicketTip tip)
    {
        // Stores the tip together with a monotonic millisecond stamp, which system clock changes
        // do not affect. A tip with nothing selected clears any earlier one. The field is static,
        // so a tip stored before this view exists is still seen.
        _ticketTip = tip.Any ? (tip, Environment.TickCount64) : null;
    }

    /// <summary>Pencere içindeki pini bahşiş seçimine uygular; süresi geçmişse yok sayar.</summary>
    private void ApplyTicketTip()
    {
        // Nothing is stored, so the current tip selection is left untouched.
        if (_ticketTip is not (PosTicketTip t, long at))
        {
            return;
        }
        // Cleared before the age check, so a tip is consumed once whether it is applied or dropped
        // as expired.
        _ticketTip = null;
        // For example, stored at 50,000 ms and read at 50,000 + `TicketTipWindowMs` + 1 ms, it is
        // ignored.
        if (Environment.TickCount64 - at > TicketTipWindowMs)
        {
            return;
        }
        // A custom tip clears the percent choice and fills the custom box. A percent tip sets the
        // percent and leaves the custom box as it is.
        if (t.Custom)
        {
            _tipPercent = null;
            _customTip.Text = t.CustomText;
        }
        else if (t.Percent is int pc)
        {
            _tipPercent = pc;
        }
    }

    /// <summary>
    /// Typing in any of these boxes rebuilds the sheet, so enabled states and previews follow the
    /// current text.
    /// </summary>
    private void OnTenderBox(object? _, TextChangedEventArgs __) => Render();
    private void OnFxReceivedChanged(object? _, TextChangedEventArgs __) => Render();
    private void OnCorpCodeChanged(object? _, TextChangedEventArgs __) => Render();

    private void OnAttached(object? _, Avalonia.Interactivity.RoutedEventArgs __)
    {
        // Removing before adding keeps a single subscription even when the view is attached more
        // than once.
        _checkout.Session.Monitor.DetailChanged -= OnDetail;
        _checkout.Session.Monitor.DetailChanged += OnDetail;
        _checkout.Models.Shift.State.Changed -= OnShift;
        _checkout.Models.Shift.State.Changed += OnShift;
    }

    /// <summary>Telefon metninde rakam, boşluk, '+' ve '-' dışında karakter var mı.</summary>
    internal static bool HasInvalidPhoneChars(string? t)
    {
        // Null or empty text counts as valid. "+90 555-12" passes, while "555a" or "555.12" fails.
        // `char.IsDigit` also accepts non-ASCII decimal digits.
        return t != null && t.Any(c => !char.IsDigit(c) && c != ' ' && c != '+' && c != '-');
    }
}
