namespace Garvora.Pos.Controller;

/// <summary>Тексты итогов ККТ, которые экраны сверяют с сообщениями оплаты (русский; английский для "en").</summary>
public sealed record PosControllerTexts(string FiscalFailed, string FiscalPrinted)
{
    public static PosControllerTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true
            ? new("Fiscal receipt not printed", "Fiscal receipt printed")
            : new("Чек ККТ не пробит", "Чек ККТ пробит");
}

public sealed partial class PosOrderController
{
    public PosControllerTexts Texts => PosControllerTexts.ForLocale(_options.Locale);
}
