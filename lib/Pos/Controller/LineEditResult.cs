namespace Garvora.Pos.Controller;

public enum LineEditOutcome
{
    Done,
    Offline,
    /// <summary>Строки нет (или она уже не новая).</summary>
    NotFound,
    SerialLocked,
    SerialConflict,
    Failed,
}

/// <summary>Итог правки строки; <see cref="RestLineId"/> — строка, отделённая от неё (остаток количества).</summary>
public sealed record LineEditResult(LineEditOutcome Outcome, string? Detail = null, string? RestLineId = null)
{
    public bool Ok => Outcome == LineEditOutcome.Done;
}
