namespace Garvora.Pos.Taking;

/// <summary>Тексты печати кухне по запросу (русский; английский для "en").</summary>
public sealed record PosKitchenPrintTexts
{
    /// <summary>Печатать нечего: изменений для кухни нет.</summary>
    public string NoChangesToPrint { get; init; } = "";

    public static PosKitchenPrintTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true
            ? new() { NoChangesToPrint = "Nothing new for the kitchen to print" }
            : new() { NoChangesToPrint = "Для кухни нечего печатать: изменений нет" };
}
