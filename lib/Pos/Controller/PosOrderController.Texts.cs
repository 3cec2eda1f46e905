namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
    /// <summary>Тексты сообщений приёма заказа на языке чека.</summary>
    public PosOrderTexts Texts => PosOrderTexts.ForLocale(Taking.Value.Locale);
}

/// <summary>Сообщения приёма заказа о фискальном чеке: пробит (номер дописывает экран) и не пробит.</summary>
public sealed record PosOrderTexts(string FiscalPrinted, string FiscalFailed)
{
    private static readonly PosOrderTexts Ru = new("Чек пробит", "Чек не пробит");
    private static readonly PosOrderTexts En = new("Receipt printed", "Receipt not printed");

    public static PosOrderTexts ForLocale(string? locale) =>
        locale is not null && locale.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? En : Ru;
}
