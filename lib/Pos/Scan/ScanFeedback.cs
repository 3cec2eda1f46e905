namespace Garvora.Pos.Scan;

/// <summary>Звук ответа на скан.</summary>
public enum ScanTone
{
    Ok,
    Info,
    Warning,
}

/// <summary>
/// Ответ кассы на скан: что показать, каким звуком, попал ли товар в чек и, если код никому не известен, сам код
/// (его можно привязать к товару или продать по цене).
/// </summary>
public sealed record ScanFeedback(string Text, ScanTone Tone, bool Added = false, string? NotFoundCode = null);
