namespace Garvora.Pos.Catalog;

public static partial class PosChoiceStyles
{
    /// <summary>Выбрано не то, что у точки по умолчанию: группа выбора подсвечивается.</summary>
    public static bool IsNonBase(string? current, string? baseValue) => current != baseValue;
}
