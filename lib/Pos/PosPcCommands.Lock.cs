using Garvora.Pos.Taking;

namespace Garvora.Pos;

/// <summary>Команды кассы: строка экрана запора о том, кем или чем заперта касса.</summary>
public static partial class PosPcCommands
{
    /// <summary>null — не сказано, кем заперта (строка не показывается).</summary>
    public static string? LockedByLine(PosPcCommandTexts texts, string? lockedBy) =>
        string.IsNullOrWhiteSpace(lockedBy) ? null : PosPcCommandTexts.Fill(texts.LockedBy, "name", lockedBy);
}
