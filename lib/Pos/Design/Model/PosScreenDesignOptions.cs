namespace Garvora.Pos.Design.Model;

/// Для какого экрана собирается раскладка: форм-фактор и есть ли панель функций.
public sealed class PosScreenDesignOptions
{
    public string? FormFactor { get; init; }
    public bool FunctionPad { get; init; }

    /// Сколько столбцов экран даст панели с этими свойствами "pad"; null — сколько задано.
    public Func<System.Text.Json.Nodes.JsonObject, int?>? PadCols { get; init; }
}
