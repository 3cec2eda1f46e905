namespace Garvora.Pos.Service.StockTools;

/// <summary>Складские инструменты бренда (остатки, приход, инвентаризация) — страница админки в браузере.</summary>
public static class PosStockTools
{
    /// <summary>Адрес складских инструментов на языке кассы.</summary>
    public static string Url(string adminWebBase, string? locale) =>
        $"{adminWebBase.TrimEnd('/')}/{(string.IsNullOrEmpty(locale) ? "en" : locale.Split('-', '_')[0])}/stock";
}

/// <summary>Тексты команды складских инструментов по языку интерфейса; английский, когда язык не русский.</summary>
public sealed record PosStockToolsTexts
{
    public required string Stock { get; init; }
    public required string NewTab { get; init; }

    public static PosStockToolsTexts ForLocale(string? locale) => (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    private static readonly PosStockToolsTexts Ru = new() { Stock = "Склад", NewTab = "Откроется в браузере" };
    private static readonly PosStockToolsTexts En = new() { Stock = "Stock", NewTab = "Opens in the browser" };
}
