using Garvora.Pos.Controller;

namespace Garvora.Pos.App.Session;

/// <summary>Безопасный вид экрана: вид точки без оформления её дизайна.</summary>
public sealed partial class PosSession
{
    /// <summary>Вид точки без блока "appearance" — экран в оформлении по умолчанию, настройки точки остаются.</summary>
    public static PosViewSettings SafeViewOf(PosViewSettings raw) => raw with { AppearanceJson = null };
}
