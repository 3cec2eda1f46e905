namespace Garvora.Pos.Design.Model;

/// Для какого экрана собирается раскладка: форм-фактор и есть ли панель функций.
public sealed class PosScreenDesignOptions
{
    public string? FormFactor { get; init; }
    public bool FunctionPad { get; init; }
}
