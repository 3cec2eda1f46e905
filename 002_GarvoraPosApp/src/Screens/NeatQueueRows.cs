/*
 * Fills a panel with one wrapped caption per row, paired with a trailing control when the callback
 * returns one.
 */
using Avalonia.Controls;
using Garvora.Pos.App.Ui;

namespace Garvora.Pos.App.Screens;

/// <summary>Строки списка очереди печати: заголовок строки и, справа, её кнопка (или ничего).</summary>
internal static class NeatQueueRows
{
    /// <summary>
    /// `headers` is indexed by row position, so it needs at least `rows.Count` entries. The panel
    /// is cleared first.
    /// </summary>
    public static void Fill<T>(Panel box, IReadOnlyList<T> rows, IReadOnlyList<string> headers, Func<T, int, Control?> trailing)
    {
        box.Children.Clear();
        for (var i = 0; i < rows.Count; i++)
        {
            var caption = Ux.Caption(headers[i]);
            caption.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
            box.Children.Add(trailing(rows[i], i) is { } action ? Ux.Split(caption, action) : caption);
        }
    }

    public static void Fill<T>(Panel box, IReadOnlyList<T> rows, Func<T, string> header, Func<T, int, Control?> trailing) =>
        Fill(box, rows, rows.Select(header).ToList(), trailing);
}
