namespace Garvora.UI.Theme;

/// <summary>Знаки-фигуры для подписей (круг пустой и полный).</summary>
public static class PosShape
{
    public const string Circle = "○";
    public const string Filled = "●";
}

/// <summary>Ключи ресурсов темы, которые код ставит на элементы.</summary>
public static class PosToken
{
    /// <summary>Малый кегль знаков в подписях.</summary>
    public const string Pos_Scale_Small = "Pos.FontSize.Caption";
}
