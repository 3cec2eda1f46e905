/*
 * Holds all the wording for the tax-free sheet in two fixed sets, Russian and English, and hands
 * one out by interface language. Each set is built once as a static instance and returned as it
 * is, so all callers share it. Every property is required, so a new text must be given in both
 * sets or the initializers stop compiling. Templates carry {name}-style placeholders that Fill
 * replaces one name per call.
 */
namespace Garvora.Pos.Money.TaxFree;

/// <summary>Тексты такс-фри по языку интерфейса; английский, когда язык не русский.</summary>
public sealed record PosTaxFreeTexts
{
    public required string Title { get; init; }
    public required string Command { get; init; }
    public required string CommandHint { get; init; }
    public required string TabIssue { get; init; }
    public required string TabSettings { get; init; }
    public required string Close { get; init; }
    public required string Loading { get; init; }
    public required string Disabled { get; init; }
    public required string DisabledNoRights { get; init; }
    public required string OpenSettings { get; init; }
    /// <summary>
    /// {number} is filled from a receipt number; Check treats a receipt numbered zero or below as
    /// pending.
    /// </summary>
    public required string ReceiptLine { get; init; }
    public required string NoReceipt { get; init; }
    public required string PickOther { get; init; }
    public required string PickPlaceholder { get; init; }
    public required string PickNotFound { get; init; }
    public required string IssuedTitle { get; init; }
    public required string HistoryVoidedTag { get; init; }
    /// <summary>
    /// Carries three placeholders, {name}, {number} and {date}, so three Fill calls are needed,
    /// because Fill replaces a single name each time.
    /// </summary>
    public required string IssuedLine { get; init; }
    public required string VoidedLine { get; init; }
    public required string DocTitleDocument { get; init; }
    /// <summary>
    /// Labels for the two choices OperatorsFor returns for any country, "self" and "other"; KindOf
    /// maps "self" to the "document" kind and everything else to "operator".
    /// </summary>
    public required string OperatorSelf { get; init; }
    public required string OperatorOther { get; init; }
    public required string ColItem { get; init; }
    public required string ColQty { get; init; }
    public required string ColVat { get; init; }
    public required string ColTotal { get; init; }
    /// <summary>
    /// The four Excl texts match the TaxFreeLine.Excluded codes service, excise, refunded and
    /// noVat. Check marks a line refunded once refunds against it use up its quantity (2 sold and 2
    /// refunded leaves 0). It marks a line noVat when the country has no rule or a zero rate.
    /// </summary>
    public required string ExclService { get; init; }
    public required string ExclExcise { get; init; }
    public required string ExclRefunded { get; init; }
    public required string ExclNoVat { get; init; }
    /// <summary>
    /// Check takes each line's VAT out of its gross total as total × rate / (100 + rate), rounded
    /// to two places, so a 120.00 line at 20% holds 20.00 VAT; the sums are rounded again.
    /// </summary>
    public required string GoodsTotal { get; init; }
    public required string VatTotal { get; init; }
    /// <summary>
    /// The threshold line uses the WithVat or NoVat text according to TaxFreeThreshold.WithVat,
    /// with {amount} filled. Check returns a null threshold when neither the settings nor the
    /// country rule give a minimum.
    /// </summary>
    public required string ThresholdWithVat { get; init; }
    public required string ThresholdNoVat { get; init; }
    public required string ThresholdNone { get; init; }
    /// <summary>
    /// Check sets Approx on every result, since receipts carry no VAT rates and the country's
    /// standard rate is used instead.
    /// </summary>
    public required string ApproxNote { get; init; }
    /// <summary>
    /// These four texts hold the wording for Check's block codes not_sale, pending, no_lines and
    /// below_min. below_min compares the goods total with VAT, or minus VAT when the threshold
    /// excludes it; for example, 9000 against a 10000 threshold blocks.
    /// </summary>
    public required string BlockNotSale { get; init; }
    public required string BlockPending { get; init; }
    public required string BlockNoLines { get; init; }
    public required string BlockBelowMin { get; init; }
    public required string TouristTitle { get; init; }
    public required string TouristName { get; init; }
    /// <summary>
    /// Applies where the country rule sets LatinName, which in the shown table is every country but
    /// RU. Validate then accepts only ASCII letters, spaces, hyphens, apostrophes and dots.
    /// </summary>
    public required string TouristNameHintLatin { get; init; }
    public required string TouristPassport { get; init; }
    public required string PassportCountry { get; init; }
    public required string ResidenceCountry { get; init; }
    public required string CountryPlaceholder { get; init; }
    /// <summary>
    /// Last4 keeps only ASCII letters and digits and takes the last four, so "AB 123456" gives
    /// "3456"; fewer than four such characters give null.
    /// </summary>
    public required string PrivacyNote { get; init; }
    public required string ErrName { get; init; }
    public required string ErrNameLatin { get; init; }
    /// <summary>
    /// Validate counts the trimmed passport including inner spaces, so "12 34" meets the
    /// five-character minimum while "AB/12345" fails on the slash.
    /// </summary>
    public required string ErrPassport { get; init; }
    /// <summary>
    /// Validate returns eaeu whenever the uppercased passport country is in the rule's excluded
    /// list. That list is RU, AM, BY, KZ, KG for RU and TR for TR, so the code covers more than one
    /// grouping.
    /// </summary>
    public required string ErrEaeu { get; init; }
    /// <summary>
    /// The country code is raised for a passport or residence country that is not exactly two
    /// characters long, including an empty value.
    /// </summary>
    public required string ErrCountry { get; init; }
    public required string DocumentFlow { get; init; }
    public required string DocumentLegal { get; init; }
    public required string IssueDocument { get; init; }
    public required string OperatorFlow { get; init; }
    public required string PrintSheet { get; init; }
    public required string OpenPortal { get; init; }
    public required string FormNumber { get; init; }
    /// <summary>
    /// FormNumberOk requires the trimmed text to be 6 to 40 ASCII letters, digits and hyphens, so "
    /// AB-1234 " passes and "AB_1234" does not.
    /// </summary>
    public required string FormNumberHint { get; init; }
    public required string RecordForm { get; init; }
    public required string ReprintHint { get; init; }
    public required string Reprint { get; init; }
    public required string VoidButton { get; init; }
    public required string VoidConfirm { get; init; }
    public required string VoidReason { get; init; }
    public required string SetEnabled { get; init; }
    public required string SetEnabledHint { get; init; }
    public required string SetOperator { get; init; }
    public required string SetSelfHint { get; init; }
    public required string SetOperatorName { get; init; }
    public required string SetMerchantId { get; init; }
    public required string SetPortalUrl { get; init; }
    public required string SetPortalUrlHint { get; init; }
    /// <summary>
    /// An empty setting makes Check take both the minimum and its VAT flag from the country rule; a
    /// set minimum uses the location's own MinIncludesVat instead. For RU the legal minimum is
    /// 10000 with VAT, and the other listed countries have none.
    /// </summary>
    public required string SetMinTotal { get; init; }
    public required string SetMinTotalHint { get; init; }
    public required string SetMinIncludesVat { get; init; }
    /// <summary>
    /// Both texts take {amount} and {name}; in the shown table the rule's Verified flag is true
    /// only for RU.
    /// </summary>
    public required string SetCountryRule { get; init; }
    public required string SetCountryRuleUnverified { get; init; }
    public required string SetNoApi { get; init; }
    public required string Save { get; init; }
    public required string ErrLoad { get; init; }
    public required string ErrSave { get; init; }
    public required string ErrAlreadyIssued { get; init; }
    public required string ErrForm { get; init; }
    public required string ErrTourist { get; init; }
    public required string ErrPrint { get; init; }
    public required string SheetTitle { get; init; }
    public required string SheetTourist { get; init; }
    public required string SheetPassport { get; init; }
    public required string SheetMerchant { get; init; }

    /// <summary>
    /// Russian is chosen only for a locale starting with "ru" in any case; null becomes an empty
    /// string and, like "en" or "de", gets English. This is the reverse of the store-credit texts,
    /// whose fallback is Russian.
    /// </summary>
    public static PosTaxFreeTexts ForLocale(string? locale) => (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    /// <summary>Подставляет значение в {name}.</summary>
    public static string Fill(string template, string name, string value) => template.Replace("{" + name + "}", value, StringComparison.Ordinal);

    /// <summary>
    /// Built once when the type is first used and then shared; the init-only properties cannot
    /// change afterwards, so a variant needs a with-expression copy.
    /// </summary>
    private static readonly PosTaxFreeTexts Ru = new()
    {
        Title = "Такс-фри",
        Command = "Такс-фри",
        CommandHint = "Нет последнего чека продажи",
        TabIssue = "Оформить",
        TabSettings = "Настройки",
        Close = "Закрыть",
        Loading = "Загружаем чеки…",
        Disabled = "Такс-фри на точке выключен.",
        DisabledNoRights = "Такс-фри на точке выключен. Включить может менеджер.",
        OpenSettings = "Открыть настройки",
        ReceiptLine = "Чек № {number}",
        NoReceipt = "Нет чека продажи в этой смене.",
        PickOther = "Другой чек",
        PickPlaceholder = "Номер чека",
        PickNotFound = "Чек не найден в этой смене",
        IssuedTitle = "Такс-фри оформлен",
        HistoryVoidedTag = "Такс-фри аннулирован",
        IssuedLine = "{name}: форма {number}, {date}",
        VoidedLine = "Аннулирован {date}",
        DocTitleDocument = "Документ точки",
        OperatorSelf = "Точка сама",
        OperatorOther = "Оператор",
        ColItem = "Позиция",
        ColQty = "Кол-во",
        ColVat = "НДС",
        ColTotal = "Сумма",
        ExclService = "услуга",
        ExclExcise = "подакцизный",
        ExclRefunded = "возвращено",
        ExclNoVat = "без НДС",
        GoodsTotal = "Товары · НДС",
        VatTotal = "НДС",
        ThresholdWithVat = "Порог: от {amount} с НДС",
        ThresholdNoVat = "Порог: от {amount} без НДС",
        ThresholdNone = "Порог не задан",
        ApproxNote = "НДС посчитан по стандартной ставке страны — сверьте с чеком.",
        BlockNotSale = "Такс-фри оформляется только на продажу.",
        BlockPending = "Чек ещё не пробит.",
        BlockNoLines = "В чеке нет товаров для такс-фри.",
        BlockBelowMin = "Сумма меньше порога.",
        TouristTitle = "Турист",
        TouristName = "Имя как в паспорте",
        TouristNameHintLatin = "Латиницей, как в паспорте.",
        TouristPassport = "Номер паспорта",
        PassportCountry = "Страна паспорта",
        ResidenceCountry = "Страна проживания",
        CountryPlaceholder = "— выберите —",
        PrivacyNote = "Паспорт не хранится: в отметке — только страна и последние четыре знака.",
        ErrName = "Укажите имя",
        ErrNameLatin = "Имя — латиницей",
        ErrPassport = "Номер паспорта — от 5 букв и цифр",
        ErrEaeu = "Гражданам этой страны такс-фри не положен",
        ErrCountry = "Выберите страну",
        DocumentFlow = "Точка сама выдаёт документ такс-фри.",
        DocumentLegal = "Документ печатается на принтере кассы; отметка ставится на чек.",
        IssueDocument = "Выдать документ",
        OperatorFlow = "Оформите форму у оператора и запишите её номер.",
        PrintSheet = "Печать данных для формы",
        OpenPortal = "Портал оператора",
        FormNumber = "Номер формы",
        FormNumberHint = "6–40 латинских букв, цифр и дефисов",
        RecordForm = "Записать форму",
        ReprintHint = "Отметка есть — можно перепечатать или аннулировать.",
        Reprint = "Перепечатать",
        VoidButton = "Аннулировать",
        VoidConfirm = "Аннулировать такс-фри по форме {number}?",
        VoidReason = "Причина аннулирования",
        SetEnabled = "Такс-фри на точке",
        SetEnabledHint = "Команда «Такс-фри» появится на кассе.",
        SetOperator = "Кто оформляет",
        SetSelfHint = "Точка сама выдаёт документ, без оператора.",
        SetOperatorName = "Название оператора",
        SetMerchantId = "Id продавца у оператора",
        SetPortalUrl = "Портал оператора (https://…)",
        SetPortalUrlHint = "Откроется кнопкой на листе такс-фри.",
        SetMinTotal = "Порог покупки",
        SetMinTotalHint = "Пусто — порог по закону страны.",
        SetMinIncludesVat = "Порог с НДС",
        SetCountryRule = "Закон: от {amount} ({name})",
        SetCountryRuleUnverified = "Порог по закону не сверен ({name}) — задайте свой.",
        SetNoApi = "Касса не передаёт формы оператору сама: номер формы записывается вручную.",
        Save = "Сохранить",
        ErrLoad = "Чеки не загрузились",
        ErrSave = "Не сохранилось, повторите",
        ErrAlreadyIssued = "На чек уже оформлен такс-фри",
        ErrForm = "Проверьте номер формы",
        ErrTourist = "Проверьте данные туриста",
        ErrPrint = "Не напечаталось",
        SheetTitle = "ТАКС-ФРИ",
        SheetTourist = "Турист",
        SheetPassport = "Паспорт",
        SheetMerchant = "Продавец",
    };

    /// <summary>
    /// Must keep the same placeholder names as Ru, because Fill uses an ordinal Replace: a misspelt
    /// name matches nothing and the braces stay in the shown text.
    /// </summary>
    private static readonly PosTaxFreeTexts En = new()
    {
        Title = "Tax free",
        Command = "Tax free",
        CommandHint = "No recent sale receipt",
        TabIssue = "Issue",
        TabSettings = "Settings",
        Close = "Close",
        Loading = "Loading receipts…",
        Disabled = "Tax free is off at this location.",
        DisabledNoRights = "Tax free is off at this location. A manager can turn it on.",
        OpenSettings = "Open settings",
        ReceiptLine = "Receipt No. {number}",
        NoReceipt = "No sale receipt in this shift.",
        PickOther = "Another receipt",
        PickPlaceholder = "Receipt number",
        PickNotFound = "Receipt not found in this shift",
        IssuedTitle = "Tax free issued",
        HistoryVoidedTag = "Tax free voided",
        IssuedLine = "{name}: form {number}, {date}",
        VoidedLine = "Voided {date}",
        DocTitleDocument = "Location document",
        OperatorSelf = "This location",
        OperatorOther = "Operator",
        ColItem = "Item",
        ColQty = "Qty",
        ColVat = "VAT",
        ColTotal = "Total",
        ExclService = "service",
        ExclExcise = "excise",
        ExclRefunded = "refunded",
        ExclNoVat = "no VAT",
        GoodsTotal = "Goods · VAT",
        VatTotal = "VAT",
        ThresholdWithVat = "Threshold: from {amount} incl. VAT",
        ThresholdNoVat = "Threshold: from {amount} excl. VAT",
        ThresholdNone = "No threshold set",
        ApproxNote = "VAT is counted at the country's standard rate; check it against the receipt.",
        BlockNotSale = "Tax free is issued on sales only.",
        BlockPending = "The receipt isn't issued yet.",
        BlockNoLines = "No goods on the receipt qualify.",
        BlockBelowMin = "The amount is below the threshold.",
        TouristTitle = "Tourist",
        TouristName = "Name as in the passport",
        TouristNameHintLatin = "In Latin letters, as in the passport.",
        TouristPassport = "Passport number",
        PassportCountry = "Passport country",
        ResidenceCountry = "Country of residence",
        CountryPlaceholder = "— choose —",
        PrivacyNote = "The passport isn't stored: the mark keeps only the country and last four characters.",
        ErrName = "Enter the name",
        ErrNameLatin = "Name in Latin letters",
        ErrPassport = "Passport number: 5 or more letters and digits",
        ErrEaeu = "Citizens of this country can't claim tax free",
        ErrCountry = "Choose the country",
        DocumentFlow = "This location issues its own tax free document.",
        DocumentLegal = "The document prints on the till's printer; the receipt gets the mark.",
        IssueDocument = "Issue the document",
        OperatorFlow = "Fill in the operator's form and record its number.",
        PrintSheet = "Print the form data",
        OpenPortal = "Operator portal",
        FormNumber = "Form number",
        FormNumberHint = "6–40 Latin letters, digits and hyphens",
        RecordForm = "Record the form",
        ReprintHint = "The mark is on the receipt: reprint or void it.",
        Reprint = "Reprint",
        VoidButton = "Void",
        VoidConfirm = "Void the tax free on form {number}?",
        VoidReason = "Reason for voiding",
        SetEnabled = "Tax free at this location",
        SetEnabledHint = "The Tax free command appears on the till.",
        SetOperator = "Who issues",
        SetSelfHint = "The location issues its own document, no operator.",
        SetOperatorName = "Operator name",
        SetMerchantId = "Merchant id at the operator",
        SetPortalUrl = "Operator portal (https://…)",
        SetPortalUrlHint = "Opened from the tax free sheet.",
        SetMinTotal = "Purchase threshold",
        SetMinTotalHint = "Empty: the country's legal threshold.",
        SetMinIncludesVat = "Threshold includes VAT",
        SetCountryRule = "Law: from {amount} ({name})",
        SetCountryRuleUnverified = "The legal threshold isn't verified ({name}); set your own.",
        SetNoApi = "The till doesn't send forms to the operator: the form number is recorded by hand.",
        Save = "Save",
        ErrLoad = "Receipts didn't load",
        ErrSave = "Not saved, try again",
        ErrAlreadyIssued = "Tax free is already issued on this receipt",
        ErrForm = "Check the form number",
        ErrTourist = "Check the tourist's details",
        ErrPrint = "Didn't print",
        SheetTitle = "TAX FREE",
        SheetTourist = "Tourist",
        SheetPassport = "Passport",
        SheetMerchant = "Merchant",
    };
}
