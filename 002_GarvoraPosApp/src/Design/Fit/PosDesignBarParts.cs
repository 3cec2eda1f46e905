using Avalonia.Controls;


namespace Garvora.Pos.App.Design.Fit;

/// <summary>
/// Кнопки панели сверху: отмена, вид (экран и список), шаги, справка, отложить, сохранить.
/// Заголовок и образец — не кнопки.
/// </summary>
public sealed record PosDesignBarParts(
    Button Cancel,
    Control Title,
    Control Sample,
    Button ViewScreen,
    Button ViewList,
    Button Undo,
    Button Redo,
    Button Help,
    Button Defer,
    Button Save);
