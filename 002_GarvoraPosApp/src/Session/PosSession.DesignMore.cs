using Garvora.Pos.Controller;

namespace Garvora.Pos.App.Session;

/// <summary>Безопасный вид экрана: вид точки без оформления её дизайна.</summary>
public sealed partial class PosSession
{
    /// <summary>Вид точки без дизайна: без блока "appearance" и без раскладки профиля — экран со своими
    /// элементами как есть; прочие настройки точки остаются.</summary>
    public static PosViewSettings SafeViewOf(PosViewSettings raw) => raw with
    {
        AppearanceJson = null,
        Screen = Garvora.Pos.Catalog.PosScreenView.Of(null, raw.Screen.FormFactor),
        Workspace = Garvora.Pos.Catalog.PosActiveWorkspace.None,
    };
}
