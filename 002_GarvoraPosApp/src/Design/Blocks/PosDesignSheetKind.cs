namespace Garvora.Pos.App.Design.Blocks;

/// Листы свойств блока экрана.
public enum PosDesignSheetKind { Catalog, Geometry, ListView }
