using System.Globalization;

namespace Garvora.Pos.Taking;

/// <summary>Тексты проверки возраста на языке кассы (русский; английский для "en").</summary>
public sealed record AgeCheckTexts
{
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string ItemsLabel { get; init; } = "";
    public string BirthDate { get; init; } = "";
    public string BirthDatePlaceholder { get; init; } = "";
    public string BirthDateHint { get; init; } = "";
    public string BirthDateInvalid { get; init; } = "";
    public string AgeOk { get; init; } = "";
    public string AgeUnder { get; init; } = "";
    public string ConfirmBirthDate { get; init; } = "";
    public string ConfirmId { get; init; } = "";
    public string Refuse { get; init; } = "";
    public string Later { get; init; } = "";
    public string Removed { get; init; } = "";

    /// <summary>Подставляет значения {ключ}.</summary>
    public static string Fill(string template, params (string Key, object Value)[] values)
    {
        foreach (var (k, v) in values) template = template.Replace("{" + k + "}", Convert.ToString(v, CultureInfo.CurrentCulture));
        return template;
    }

    public static AgeCheckTexts For(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    private static readonly AgeCheckTexts Ru = new()
    {
        Title = "Проверка возраста: {n}+",
        Subtitle = "В чеке товары с ограничением по возрасту",
        ItemsLabel = "Товары",
        BirthDate = "Дата рождения",
        BirthDatePlaceholder = "ДД.ММ.ГГГГ",
        BirthDateHint = "Как в документе, например 15.06.1990",
        BirthDateInvalid = "Не похоже на дату рождения",
        AgeOk = "Возраст: {age} — можно",
        AgeUnder = "Возраст: {age} — продавать нельзя",
        ConfirmBirthDate = "Подтвердить ({age})",
        ConfirmId = "Документ проверен, {n}+",
        Refuse = "Отказать",
        Later = "Позже",
        Removed = "Товары с ограничением по возрасту убраны из чека",
    };

    private static readonly AgeCheckTexts En = new()
    {
        Title = "Age check: {n}+",
        Subtitle = "The ticket has age-restricted items",
        ItemsLabel = "Items",
        BirthDate = "Date of birth",
        BirthDatePlaceholder = "DD.MM.YYYY",
        BirthDateHint = "As in the ID, e.g. 15.06.1990",
        BirthDateInvalid = "This doesn't look like a date of birth",
        AgeOk = "Age: {age} — allowed",
        AgeUnder = "Age: {age} — can't be sold",
        ConfirmBirthDate = "Confirm ({age})",
        ConfirmId = "ID checked, {n}+",
        Refuse = "Refuse",
        Later = "Later",
        Removed = "Age-restricted items removed from the ticket",
    };
}
