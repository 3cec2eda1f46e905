using Garvora.Pos.Design.Model;

namespace Garvora.Pos.Design.Look;

/// <summary>
/// Вид списка на экране (например, строк чека) после настройки профиля; <paramref name="Today"/> — вид по умолчанию
/// («как сегодня»), настройка ничего не меняет.
/// </summary>
public sealed record PosListLook(PosResolvedListView View, bool Today)
{
    /// <summary>Поля списка по порядку.</summary>
    public IReadOnlyList<string> Fields => View.Fields;
}
