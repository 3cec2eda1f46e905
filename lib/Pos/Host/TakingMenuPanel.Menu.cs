using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;

namespace Garvora.Pos.Host;

public static partial class TakingMenuPanel
{
    /// <summary>Блок над меню показан: на разложенном экране — если раскладка его ставит, иначе — если профиль точки
    /// его не скрыл.</summary>
    public static bool Shows(PosViewSettings view, PosScreenView screen, string block) =>
        screen.HasLayout ? screen.Shows(block) : view.Screen.Shows(block);
}
