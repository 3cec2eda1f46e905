/*
 * Holds the pay-in-parts strings in Russian and English; only a locale starting with "en" gets
 * English, and everything else, null included, gets Russian.
 */
namespace Garvora.Pos.Money;

/// <summary>Тексты рассрочки (русский; английский для "en"). Подстановка: {methods}.</summary>
public sealed record BnplPayTexts
{
    public string Command { get; init; } = "";
    public string NoProviders { get; init; } = "";
    public string Title { get; init; } = "";
    /// <summary>«Способы: {methods}».</summary>
    public string MethodsLine { get; init; } = "";
    public string ScanHint { get; init; } = "";

    /// <summary>
    /// A null locale makes the ?. call yield null, which == true treats as false, so null selects
    /// Ru.
    /// </summary>
    public static BnplPayTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    /// <summary>Ставит значение на место {key}.</summary>
    public static string Fill(string template, string key, string value) =>
        template.Replace("{" + key + "}", value, StringComparison.Ordinal);

    /// <summary>
    /// MethodsLine is completed with Fill(template, "methods", names) using ordinal matching;
    /// "Methods: {methods}" with "A, B" becomes "Methods: A, B".
    /// </summary>
    private static readonly BnplPayTexts Ru = new()
    {
        Command = "Рассрочка",
        NoProviders = "Нет провайдера с рассрочкой: подключите его в настройках оплаты точки",
        Title = "Рассрочка",
        MethodsLine = "Способы: {methods}",
        ScanHint = "Гость сканирует код и выбирает оплату частями",
    };

    private static readonly BnplPayTexts En = new()
    {
        Command = "Pay in parts",
        NoProviders = "No provider offers pay in parts: connect one in the location's payment settings",
        Title = "Pay in parts",
        MethodsLine = "Methods: {methods}",
        ScanHint = "The guest scans the code and picks pay in parts",
    };
}
