/*
 * Turns a card-charge state into a description of the cashier's payment sheet: its title, text
 * lines, buttons with the action each one reports, whether it can be closed, what closing means,
 * and whether a progress indicator runs. View picks the sheet by the state's subtype and reads all
 * wording from the PosText table by key. Amounts come from minor units through Money, and journal
 * times through When. Any state View does not match gives null, which means no sheet is shown.
 */
using System.Globalization;

namespace Garvora.Pos.Card;

/// <summary>Ответ кассира на листе оплаты картой.</summary>
public enum CardChargeAction
{
    /// <summary>
    /// The first two actions answer a declined charge; ConfirmPaid and ConfirmNotPaid answer a
    /// charge whose outcome is unknown.
    /// </summary>
    Retry, OtherMethod, ConfirmPaid, ConfirmNotPaid,
    /// <summary>
    /// Actions from the recovery and corrupt-journal sheets; RecoveryHide is their dismiss action,
    /// and RecoveryOperatorPaid is reported by two different recovery buttons.
    /// </summary>
    RecoveryOperatorPaid, RecoveryOperatorNotPaid, RecoveryDismissApproved, RecoveryHide, RecoverySetAsideJournal,
}

/// <summary>Строка листа: текст, мелким ли, id для автоматизации.</summary>
public sealed record CardChargeLine(string Text, bool Small, string TestId);

/// <summary>Кнопка листа: подпись, id, действие, главная ли.</summary>
public sealed record CardChargeButton(string Label, string TestId, CardChargeAction Action, bool Primary);

/// <summary>
/// Лист оплаты картой как его рисовать: заголовок, строки, кнопки, идёт ли работа. <see cref="Locked"/> — закрыть
/// нельзя, пока не будет ответа; <see cref="DismissAction"/> — что значит закрыть лист.
/// </summary>
public sealed record CardChargeSheetView(string Title, IReadOnlyList<CardChargeLine> Lines, IReadOnlyList<CardChargeButton> Buttons,
    bool Locked, CardChargeAction? DismissAction, bool Progress, string? ProgressTestId);

/// <summary>Тексты оплаты картой из таблицы строк кассы.</summary>
public static class CardChargeTexts
{
    /// <summary>Начало строки с причиной отказа («Причина: »).</summary>
    public static string ReasonPrefix(PosText t) => t["CardChargeReasonPrefix"];

    /// <summary>
    /// Reads its entry by key, as ReasonPrefix does.
    /// </summary>
    public static string ReaderTipUnrecorded(PosText t) => t["CardChargeReaderTipUnrecorded"];
}

/// <summary>Состояние списания → лист оплаты картой; нечего показывать (нет списания, одобрено) — null.</summary>
public static class CardChargeSheetState
{
    /// <summary>
    /// The Recovery case with Stage WaitingOperator has to come before the general Recovery case,
    /// because the general pattern would also match it.
    /// </summary>
    public static CardChargeSheetView? View(CardChargeState state, PosText t)
    {
        switch (state)
        {
            // While the terminal works, the sheet is locked, has no buttons and no dismiss action,
            // and shows progress under its own test id.
            case CardChargeState.Charging c:
                return new CardChargeSheetView(t["CardChargeTitle"],
                    [new CardChargeLine(t.Format("CardChargeFollowTerminal", ("amount", Money(c.Request.AmountMinor, c.Request.Currency))), false, "card-charge-amount")],
                    [], true, null, true, "card-charge-progress");
            // The primary button follows CanRetry: Retry is primary when a retry is possible,
            // otherwise OtherMethod is; closing the sheet also means OtherMethod.
            case CardChargeState.Declined d:
                return new CardChargeSheetView(t["CardChargeDeclinedTitle"],
                    [new CardChargeLine(CardChargeTexts.ReasonPrefix(t) + d.Reason, true, "card-charge-reason")],
                    [new CardChargeButton(t["CardChargeRetry"], "card-charge-retry", CardChargeAction.Retry, d.CanRetry),
                     new CardChargeButton(t["CardChargeOtherMethod"], "card-charge-other", CardChargeAction.OtherMethod, !d.CanRetry)],
                    false, CardChargeAction.OtherMethod, false, null);
            // When the outcome is unknown, the sheet is locked with no dismiss action, so the
            // cashier must choose paid or not paid; "paid" is the primary button.
            case CardChargeState.Unknown u:
                return new CardChargeSheetView(t["CardChargeUnknownTitle"],
                    [new CardChargeLine(t.Format("CardChargeUnknownBody", ("amount", Money(u.Request.AmountMinor, u.Request.Currency))), false, "card-charge-unknown")],
                    [new CardChargeButton(t["CardChargeOperatorNotPaid"], "card-operator-not-paid", CardChargeAction.ConfirmNotPaid, false),
                     new CardChargeButton(t["CardChargeOperatorPaid"], "card-operator-paid", CardChargeAction.ConfirmPaid, true)],
                    true, null, false, null);
            // The line shows the journal entry's amount and its time, converted by When to the
            // till's local time.
            case CardChargeState.Recovery { Stage: RecoveryStage.WaitingOperator } r:
                return new CardChargeSheetView(t["CardRecoveryTitle"],
                    [new CardChargeLine(t.Format("CardRecoveryUnknown", ("amount", Money(r.Entry.AmountMinor, r.Entry.Currency)), ("at", When(r.Entry.At))), false, "card-recovery-entry")],
                    [new CardChargeButton(t["CardChargeOperatorNotPaid"], "card-operator-not-paid", CardChargeAction.RecoveryOperatorNotPaid, false),
                     new CardChargeButton(t["CardChargeOperatorPaid"], "card-operator-paid", CardChargeAction.RecoveryOperatorPaid, true)],
                    false, CardChargeAction.RecoveryHide, false, null);
            // Any other recovery stage shows the order id instead of a time; its "record" button
            // reports RecoveryOperatorPaid, the same action as the waiting-stage "paid" button.
            case CardChargeState.Recovery r:
                return new CardChargeSheetView(t["CardRecoveryTitle"],
                    [new CardChargeLine(t.Format("CardRecoveryApproved", ("amount", Money(r.Entry.AmountMinor, r.Entry.Currency)), ("order", r.Entry.OrderId)), false, "card-recovery-entry")],
                    [new CardChargeButton(t["CardRecoveryDismiss"], "card-recovery-dismiss", CardChargeAction.RecoveryDismissApproved, false),
                     new CardChargeButton(t["CardRecoveryRecord"], "card-recovery-record", CardChargeAction.RecoveryOperatorPaid, true)],
                    false, CardChargeAction.RecoveryHide, false, null);
            // The journal path is shown as a second, small line, and setting the journal aside is
            // the only button.
            case CardChargeState.CorruptJournal j:
                return new CardChargeSheetView(t["CardRecoveryTitle"],
                    [new CardChargeLine(t["CardRecoveryCorrupt"], false, "card-recovery-corrupt"), new CardChargeLine(j.Path, true, "card-recovery-path")],
                    [new CardChargeButton(t["CardRecoverySetAside"], "card-recovery-ok", CardChargeAction.RecoverySetAsideJournal, true)],
                    false, CardChargeAction.RecoveryHide, false, null);
            // Every unmatched state, including null, yields null, so the caller shows no sheet.
            default:
                return null;
        }
    }

    /// <summary>
    /// Assumes two decimal places in minor units, with a dot separator whatever the culture: 12345
    /// with "RUB" gives "123.45 RUB", and -5 gives "-0.05 RUB".
    /// </summary>
    private static string Money(long minor, string currency) =>
        (minor / 100m).ToString("0.00", CultureInfo.InvariantCulture) + " " + currency;

    /// <summary>Время списания (ISO в журнале) по часам кассы; непрочитанное — как есть.</summary>
    private static string When(string iso) =>
        DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)
            ? at.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) : iso;
}
