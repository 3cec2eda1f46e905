using Garvora.Pos.App.Design.Blocks;
using Garvora.Pos.Design.Look;
using Garvora.Pos.Design.Model;

namespace Garvora.Pos.App.Screens;

/// <summary>Вид списка экрана (строки чека и другие) из настройки профиля.</summary>
public static class PosListViews
{
    /// <summary>
    /// Вид списка <paramref name="list"/> из части профиля; экран списка не умеет показывать (<paramref name="supported"/>
    /// пусто у списка без видов) — null. Без блока списка в части — вид «как сегодня», кроме предпросмотра
    /// (<paramref name="preview"/>), где он показывается как есть.
    /// </summary>
    public static PosListLook? Of(PosScreenDesign design, string list, string platform, PosLookInput input, bool preview,
        IReadOnlyCollection<string> supported)
    {
        if (PosDesignListViewRules.Now(design, list, supported) is not { } now) return null;
        var own = design.Part?["blocks"]?["list:" + list] is not null;
        return new PosListLook(now, !own && !preview);
    }
}
