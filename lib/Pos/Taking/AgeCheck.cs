using System.Globalization;
using Garvora.Device;
using Garvora.Orders.Hall;

namespace Garvora.Pos.Taking;

/// <summary>Проверка возраста точки: включена ли, возраст по умолчанию и что проверять (категории, товары). Свой
/// возраст товара из меню (<see cref="CdnMenuItem.MinAge"/>) действует всегда, пока проверка включена.</summary>
public sealed record AgeCheckSettings(bool On, int MinAge, IReadOnlyList<string> CategoryIds, IReadOnlyList<string> ItemIds)
{
    public static readonly AgeCheckSettings Off = new(false, 18, [], []);
}

/// <summary>Строка чека, которую надо подтвердить.</summary>
public sealed record AgeCheckPromptLine(string LineId, string Label);

/// <summary>Вопрос кассиру: подтвердить возраст покупателя для этих строк. <see cref="Token"/> меняется с каждым
/// новым вопросом (тот же вопрос с новыми строками сохраняет токен).</summary>
public sealed record AgeCheckPrompt(long Token, int MinAge, IReadOnlyList<AgeCheckPromptLine> Lines);

/// <summary>Чем подтверждён возраст: "birth_date" (с числом лет) или "id_checked".</summary>
public sealed record AgeConfirmation(string Method, int? Years, DateTimeOffset At);

/// <summary>Правила проверки возраста.</summary>
public static class AgeCheckRules
{
    private static readonly string[] Formats =
        ["dd.MM.yyyy", "d.M.yyyy", "ddMMyyyy", "yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy"];

    /// <summary>Дата рождения из набранного текста; null — не дата, дата в будущем или старше 120 лет.</summary>
    public static DateOnly? ParseBirthDate(string? text, DateOnly today)
    {
        var s = text?.Trim() ?? "";
        if (!DateOnly.TryParseExact(s, Formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return null;
        return d > today || d < today.AddYears(-120) ? null : d;
    }

    /// <summary>Полных лет на сегодня (день рождения 29 февраля в невисокосный год — 1 марта).</summary>
    public static int FullYears(DateOnly birth, DateOnly today)
    {
        var years = today.Year - birth.Year;
        if (today < birth.AddYears(years)) years--;
        return Math.Max(0, years);
    }

    /// <summary>С какого возраста продаётся товар; null — проверки нет.</summary>
    public static int? MinAgeOf(CdnMenuItem item, AgeCheckSettings settings)
    {
        if (!settings.On) return null;
        if (item.MinAge is > 0 and var own) return own;
        return settings.ItemIds.Contains(item.Id) || settings.CategoryIds.Contains(item.CategoryId) ? settings.MinAge : null;
    }
}

/// <summary>
/// Проверка возраста на кассе: открытый вопрос (<see cref="Prompt"/>, null — вопроса нет) и подтверждённые строки.
/// Вопрос задаётся, только если экран подключился (<see cref="AttachHost"/>), иначе продажа не задерживается.
/// </summary>
public sealed class AgeCheckState
{
    private readonly HashSet<string> _confirmed = new(StringComparer.Ordinal);
    private readonly List<AgeConfirmation> _confirmations = [];
    private long _token;

    public StateCell<AgeCheckPrompt?> Prompt { get; } = new(null);

    /// <summary>Сообщение кассиру (например, что строки убраны из чека).</summary>
    public event Action<string>? Noticed;

    public bool HostAttached { get; private set; }

    public IReadOnlyList<AgeConfirmation> Confirmations => _confirmations;

    public void AttachHost() => HostAttached = true;

    public bool IsConfirmed(string lineId) => _confirmed.Contains(lineId);

    internal void Notice(string text) => Noticed?.Invoke(text);

    /// <summary>Спрашивает про строки <paramref name="lines"/>; тот же открытый вопрос лишь обновляется.</summary>
    internal void Ask(int minAge, IReadOnlyList<AgeCheckPromptLine> lines)
    {
        var token = Prompt.Value?.Token ?? ++_token;
        Prompt.Value = new AgeCheckPrompt(token, minAge, lines);
    }

    internal void Close() => Prompt.Value = null;

    internal void Confirm(IEnumerable<string> lineIds, AgeConfirmation how)
    {
        foreach (var id in lineIds) _confirmed.Add(id);
        _confirmations.Add(how);
        Prompt.Value = null;
    }

    /// <summary>Строки уже подтверждённого покупателя (тот же чек) подтверждаются без вопроса.</summary>
    internal void ConfirmAlso(IEnumerable<string> lineIds)
    {
        foreach (var id in lineIds) _confirmed.Add(id);
    }
}

/// <summary>Тексты проверки возраста (русский; английский для "en"). Подстановки — {имя}.</summary>
public sealed record AgeCheckTexts
{
    /// <summary>{n}</summary>
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string ItemsLabel { get; init; } = "";
    public string BirthDate { get; init; } = "";
    public string BirthDatePlaceholder { get; init; } = "";
    public string BirthDateHint { get; init; } = "";
    public string BirthDateInvalid { get; init; } = "";
    /// <summary>{age}</summary>
    public string AgeOk { get; init; } = "";
    /// <summary>{age}</summary>
    public string AgeUnder { get; init; } = "";
    /// <summary>{age}</summary>
    public string ConfirmBirthDate { get; init; } = "";
    /// <summary>{n}</summary>
    public string ConfirmId { get; init; } = "";
    public string Refuse { get; init; } = "";
    public string Later { get; init; } = "";
    /// <summary>{n}</summary>
    public string Removed { get; init; } = "";

    public static string Fill(string template, params (string Name, object Value)[] values)
    {
        foreach (var (name, value) in values)
            template = template.Replace("{" + name + "}", Convert.ToString(value, CultureInfo.CurrentCulture), StringComparison.Ordinal);
        return template;
    }

    public static AgeCheckTexts For(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    private static readonly AgeCheckTexts Ru = new()
    {
        Title = "Проверка возраста {n}+",
        Subtitle = "В чеке товары, которые продаются только с определённого возраста. Проверьте документ покупателя.",
        ItemsLabel = "Товары:",
        BirthDate = "Дата рождения",
        BirthDatePlaceholder = "ДД.ММ.ГГГГ",
        BirthDateHint = "Введите дату из документа или подтвердите, что документ проверен.",
        BirthDateInvalid = "Не похоже на дату рождения.",
        AgeOk = "Покупателю {age} — продажа разрешена.",
        AgeUnder = "Покупателю {age} — продавать нельзя.",
        ConfirmBirthDate = "Подтвердить ({age})",
        ConfirmId = "Документ проверен, {n}+",
        Refuse = "Отказать",
        Later = "Позже",
        Removed = "Убрано из чека: {n}",
    };

    private static readonly AgeCheckTexts En = new()
    {
        Title = "Age check {n}+",
        Subtitle = "The ticket has items sold only above a certain age. Check the customer's ID.",
        ItemsLabel = "Items:",
        BirthDate = "Date of birth",
        BirthDatePlaceholder = "DD.MM.YYYY",
        BirthDateHint = "Type the date from the ID or confirm that the ID was checked.",
        BirthDateInvalid = "That does not look like a date of birth.",
        AgeOk = "The customer is {age} — the sale is allowed.",
        AgeUnder = "The customer is {age} — the sale is not allowed.",
        ConfirmBirthDate = "Confirm ({age})",
        ConfirmId = "ID checked, {n}+",
        Refuse = "Refuse",
        Later = "Later",
        Removed = "Removed from the ticket: {n}",
    };
}
