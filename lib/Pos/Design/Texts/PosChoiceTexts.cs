/*
 * Supplies captions and accessible names for the sale screen's choice buttons from one of two
 * built-in tables. ForLocale picks the Russian or English table once, and every property reads
 * through T, which falls back to English key by key. The templated names fill {group} and {value}
 * with Fill. GroupName tries a "group." key in the chosen table, then in English, and otherwise
 * turns a camel-case command id into spaced title-case words.
 */
using System.Globalization;

namespace Garvora.Pos.Design.Texts;

/// <summary>
/// Подписи кнопок выбора на экране продажи (тип заказа, обслуживание, варианты команды) на
/// языке кассы; язык без своих строк — английский. В шаблонах {group} и {value}.
/// </summary>
public sealed class PosChoiceTexts
{
    /// <summary>
    /// Russian strings, chosen for any locale that starts with "ru".
    /// </summary>
    private static readonly Dictionary<string, string> Ru = new(StringComparer.Ordinal)
    {
        ["ArrowTip"] = "Другие варианты", ["More"] = "Ещё", ["MoreName"] = "{group}: другие варианты",
        ["AutoMark"] = "авто", ["AutoMarkName"] = "Выбрано автоматически: {value}", ["AutoUndo"] = "Отменить",
        ["OrderType"] = "Тип заказа", ["ServiceMode"] = "Обслуживание", ["Other"] = "Другое…",
        ["Current"] = "{group}: {value}", ["Change"] = "Изменить: {group}",
        ["group.qtyMultiplier"] = "Количество", ["group.stickyVariant"] = "Вариант", ["group.orderType"] = "Тип заказа",
        ["group.serviceMode"] = "Обслуживание",
    };

    /// <summary>
    /// English strings, also the per-key fallback for Russian, so any key read through T must exist
    /// here or the lookup throws.
    /// </summary>
    private static readonly Dictionary<string, string> En = new(StringComparer.Ordinal)
    {
        ["ArrowTip"] = "Other options", ["More"] = "More", ["MoreName"] = "{group}: other options",
        ["AutoMark"] = "auto", ["AutoMarkName"] = "Chosen automatically: {value}", ["AutoUndo"] = "Undo",
        ["OrderType"] = "Order type", ["ServiceMode"] = "Service", ["Other"] = "Other…",
        ["Current"] = "{group}: {value}", ["Change"] = "Change: {group}",
        ["group.qtyMultiplier"] = "Quantity", ["group.stickyVariant"] = "Variant", ["group.orderType"] = "Order type",
        ["group.serviceMode"] = "Service",
    };

    private readonly IReadOnlyDictionary<string, string> _t;

    private PosChoiceTexts(IReadOnlyDictionary<string, string> t) => _t = t;

    /// <summary>
    /// Null becomes empty and case is ignored, so "ru-RU" and "RU" give Russian, while null, "" or
    /// "en-US" give English.
    /// </summary>
    public static PosChoiceTexts ForLocale(string? locale) =>
        new((locale ?? "").ToLowerInvariant().StartsWith("ru", StringComparison.Ordinal) ? Ru : En);

    /// Подстановка {name} в шаблон.
    public static string Fill(string template, string name, string? value) => template.Replace("{" + name + "}", value ?? "");

    /// <summary>
    /// A key that is absent from the chosen table is read from En by indexer.
    /// </summary>
    private string T(string key) => _t.GetValueOrDefault(key) ?? En[key];

    public string ArrowTip => T("ArrowTip");
    public string More => T("More");
    public string MoreName => T("MoreName");
    public string AutoMark => T("AutoMark");
    public string AutoMarkName => T("AutoMarkName");
    public string AutoUndo => T("AutoUndo");
    public string OrderType => T("OrderType");
    public string ServiceMode => T("ServiceMode");
    public string Other => T("Other");

    /// Доступное имя кнопки: группа и выбранное значение.
    public string CurrentName(string group, string? value) => Fill(Fill(T("Current"), "group", group), "value", value);

    /// <summary>
    /// With Russian, ChangeName("Тип заказа") gives "Изменить: Тип заказа".
    /// </summary>
    public string ChangeName(string group) => Fill(T("Change"), "group", group);

    /// Название группы выбора команды; неизвестная команда — её id словами.
    public string GroupName(string commandId) => _t.GetValueOrDefault("group." + commandId)
        ?? En.GetValueOrDefault("group." + commandId)
        ?? CultureInfo.InvariantCulture.TextInfo.ToTitleCase(string.Concat(commandId.Select((c, i) => char.IsUpper(c) && i > 0 ? " " + char.ToLowerInvariant(c) : c.ToString())));
}
