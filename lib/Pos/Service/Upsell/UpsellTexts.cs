namespace Garvora.Pos.Service.Upsell;

/// <summary>Тексты «к этому берут» на языке кассы (русский; английский для "en").</summary>
public sealed record UpsellTexts
{
    public string Title { get; init; } = "";

    public static UpsellTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    private static readonly UpsellTexts Ru = new()
    {
        Title = "К этому берут",
    };

    private static readonly UpsellTexts En = new()
    {
        Title = "Goes well with",
    };
}
