/*
 * Holds the fixed English and Russian texts for the fiscal register screen, together with the
 * lookup that turns a refusal code into a cause and steps. The language choice works the same way
 * everywhere: a language tag that starts with "ru", ignoring case, picks Russian, and anything
 * else, including null, picks English. PosFiscalOpsTexts serves a whole set of headings at once.
 * PosFiscalGuide looks up single keys in Panels or Labels and falls back to the key itself when it
 * is absent. PosFiscalOpsModel takes its titles, labels and refusal guides from here.
 */
using Garvora.Pos.Money;

namespace Garvora.Pos.App.Session;

/// <summary>Заголовки экрана операций ККТ по языку.</summary>
public sealed record PosFiscalOpsTexts(string Title, string KktGroup, string TerminalGroup, string OpenShift, string OpenFromShift,
    string OpenShiftFailed, string Fix, string RecoveryVoid, string RecoveryVoidConfirm, string RecoveryVoidDone,
    string RecoveryVoidUnknown, string RecoveryVoidFailed)
{
    /// <summary>
    /// null becomes "", which gives English; "ru-RU" and "RU" both give Russian.
    /// </summary>
    public static PosFiscalOpsTexts For(string? lang) =>
        (lang ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    /// <summary>
    /// The arguments are positional and follow the record's parameter order. Since every parameter
    /// is a string, a text placed out of order shows under the wrong heading without any compile
    /// error.
    /// </summary>
    private static readonly PosFiscalOpsTexts En = new("Cash register & terminal", "Fiscal register", "Card terminal",
        "Open register shift", "Fiscal register operations", "The register shift did not open", "Fix the fiscal receipt",
        "Void the charge", "The charge will be voided on the terminal. This cannot be undone.", "The charge is voided",
        "The terminal did not answer: check the void on its slip", "The charge was not voided");

    private static readonly PosFiscalOpsTexts Ru = new("Касса и терминал", "ККТ", "Банковский терминал",
        "Открыть смену на ККТ", "Операции ККТ", "Смена на ККТ не открылась", "Исправить фискальный чек",
        "Отменить списание", "Списание будет отменено на терминале. Отменить это нельзя.", "Списание отменено",
        "Терминал не ответил: проверьте отмену по его чеку", "Списание не отменено");
}

/// <summary>Подписи и разбор отказов ККТ (ru, иначе en).</summary>
public static class PosFiscalGuide
{
    /// <summary>
    /// Panels and Labels are separate lookups, so a key must be read through the method for the
    /// dictionary that holds it. For example, Label("zReport") returns "zReport" itself, because
    /// that key exists only in Panels.
    /// </summary>
    private static readonly Dictionary<string, (string En, string Ru)> Panels = new()
    {
        ["statusLoading"] = ("Asking the fiscal register…", "Запрашиваю ККТ…"),
        ["statusShift"] = ("Register shift", "Смена ККТ"),
        ["statusLastZ"] = ("Last Z report", "Последний Z-отчёт"),
        ["lastZNone"] = ("none", "не снимался"),
        ["receiptOpen"] = ("A receipt is left open on the register", "На ККТ остался открытый чек"),
        ["refresh"] = ("Refresh", "Обновить"),
        ["groupReports"] = ("During the day", "В течение дня"),
        ["xReport"] = ("X report", "X-отчёт"),
        ["cashIn"] = ("Cash in", "Внесение"),
        ["cashOut"] = ("Cash out", "Изъятие"),
        ["groupClose"] = ("End of day", "Конец дня"),
        ["closeHint"] = ("Z closes the register shift; it cannot be undone.", "Z-отчёт закрывает смену на ККТ, отменить его нельзя."),
        ["zReport"] = ("Z report", "Z-отчёт"),
        ["cancelReceipt"] = ("Cancel the open receipt", "Отменить открытый чек"),
        ["terminalSettle"] = ("Terminal settlement", "Сверка итогов терминала"),
        ["cashInTitle"] = ("Cash in", "Внесение"),
        ["cashOutTitle"] = ("Cash out", "Изъятие"),
        ["cashInHint"] = ("Recorded on the register only, not in the till's shift.", "Проводится только на ККТ, не в смене кассы."),
        ["cashOutHint"] = ("Recorded on the register only, not in the till's shift.", "Проводится только на ККТ, не в смене кассы."),
        ["cashAmountLabel"] = ("Amount ({currency})", "Сумма ({currency})"),
        ["cashInSubmit"] = ("Record cash in", "Провести внесение"),
        ["cashOutSubmit"] = ("Record cash out", "Провести изъятие"),
        ["cancel"] = ("Cancel", "Отмена"),
        ["cashInvalid"] = ("Enter an amount above zero", "Введите сумму больше нуля"),
    };

    private static readonly Dictionary<string, (string En, string Ru)> Labels = new()
    {
        ["cashTextLabel"] = ("Line on the slip (optional)", "Строка на чеке (необязательно)"),
        ["atRegister"] = ("This needs someone at the register itself", "Нужно подойти к самой ККТ"),
        ["working"] = ("The register is working…", "ККТ выполняет операцию…"),
        ["done"] = ("Done", "Выполнено"),
        ["confirmZTitle"] = ("Take the Z report?", "Снять Z-отчёт?"),
        ["confirmZ"] = ("The register shift closes for good. Sales after it open a new shift.",
            "Смена на ККТ закроется окончательно. Продажи после неё откроют новую смену."),
        ["confirmCancelTitle"] = ("Cancel the open receipt?", "Отменить открытый чек?"),
        ["confirmCancel"] = ("The receipt left open on the register is annulled; check whether the sale must be rung again.",
            "Открытый на ККТ чек будет аннулирован; проверьте, нужно ли пробить продажу заново."),
        ["ok"] = ("Go ahead", "Выполнить"),
        ["shiftOpen"] = ("open", "открыта"),
        ["shiftClosed"] = ("closed", "закрыта"),
        ["noLocation"] = ("No location chosen for this till", "Для кассы не выбрана точка"),
    };

    /// <summary>
    /// Each entry gives the cause in both languages, whether someone must go to the register, and a
    /// step list for each language. shift_open and no_receipt have no steps; PosFiscalErrorModel
    /// accepts these two codes as success of its open-shift and cancel steps.
    /// </summary>
    private static readonly Dictionary<string, (string En, string Ru, bool AtRegister, string[] StepsEn, string[] StepsRu)> Guides = new()
    {
        ["shift_closed"] = ("The register shift is closed.", "Смена на ККТ закрыта.", false,
            ["Open the register shift", "Repeat the operation"], ["Откройте смену на ККТ", "Повторите операцию"]),
        ["shift_open"] = ("The register shift is already open.", "Смена на ККТ уже открыта.", false, [], []),
        ["no_cash"] = ("There is less cash on the register than asked.", "Наличных на ККТ меньше запрошенного.", false,
            ["Take an X report to see the cash on the register", "Enter a smaller amount"], ["Снимите X-отчёт, чтобы увидеть наличные на ККТ", "Введите меньшую сумму"]),
        ["no_receipt"] = ("No receipt is open on the register.", "Открытого чека на ККТ нет.", false, [], []),
        ["receipt_open"] = ("A receipt is left open on the register.", "На ККТ остался открытый чек.", false,
            ["Cancel the open receipt", "Ring the sale again if it was not paid"], ["Отмените открытый чек", "Пробейте продажу заново, если она не оплачена"]),
        ["amount"] = ("The amount is not accepted.", "Сумма не принята.", false, [], []),
        ["no_answer"] = ("The fiscal register did not answer.", "ККТ не ответила.", true,
            ["Check the register is on and connected", "Check the tape before repeating"], ["Проверьте, что ККТ включена и подключена", "Сверьте ленту, прежде чем повторять"]),
    };

    private static bool Ru(string? lang) => (lang ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase);

    public static string Panel(string key, string? lang) =>
        Panels.TryGetValue(key, out var t) ? (Ru(lang) ? t.Ru : t.En) : key;

    public static string Label(string key, string? lang) =>
        Labels.TryGetValue(key, out var t) ? (Ru(lang) ? t.Ru : t.En) : key;

    /// <summary>
    /// Replaces every {key} in the template with its value, pair by pair in the order given. For
    /// example, Fill("Amount ({currency})", ("currency", "RUB")) gives "Amount (RUB)". A
    /// placeholder with no matching pair stays as written.
    /// </summary>
    public static string Fill(string template, params (string Key, string Value)[] values) =>
        values.Aggregate(template, (s, kv) => s.Replace("{" + kv.Key + "}", kv.Value));

    /// <summary>Разбор отказа по коду; неизвестный код — общий текст с кодом.</summary>
    public static FiscalGuide Guide(string code, string? lang)
    {
        // A known code gives its localized cause and steps. An unknown code gives a generic
        // refusal text followed by the code itself, with no steps and AtRegister false; for
        // example, "some_code" in English yields "The register refused: some_code".
        if (Guides.TryGetValue(code, out var g))
            return new FiscalGuide(code, Ru(lang) ? g.Ru : g.En, g.AtRegister, Ru(lang) ? g.StepsRu : g.StepsEn);
        return new FiscalGuide(code, (Ru(lang) ? "ККТ отказала: " : "The register refused: ") + code, false, []);
    }
}
