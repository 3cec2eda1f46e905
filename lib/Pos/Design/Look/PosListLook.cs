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

    /// <summary>Плотность строк: "compact", "comfortable" или обычная.</summary>
    public string Density => View.Density;

    /// <summary>Наименьшая высота строки по плотности (dip): сжатая 36, просторная 60, обычная 48.</summary>
    public double RowHeight => Density switch { "compact" => 36, "comfortable" => 60, _ => 48 };
}
