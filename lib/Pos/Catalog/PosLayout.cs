namespace Garvora.Pos.Catalog;

/// <summary>Как показано меню: плитками или списком.</summary>
public enum PosLayout
{
    Tiles,
    List,
}
