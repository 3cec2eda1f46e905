using System;
using System.Collections.Generic;
using System.Linq;
using Garvora.Pos.App.Screens;

namespace Garvora.Pos.App.Ui.Tiles;

/// <summary>Вид строки виртуального меню: переходы по категориям, заголовок категории, ряд плиток, строка(и) списка.</summary>
internal enum VirtualRowKind
{
    Nav,
    Header,
    Tiles,
    Item,
}

/// <summary>
/// Раскладка меню приёма заказа на строки для виртуальной прокрутки: сначала переходы (в плитках — по
/// <c>cols</c> в ряд, в списке — по одному), затем каждая категория — заголовок (если он есть) и её товары по
/// <c>cols</c> в строке. Форма строки (<see cref="VirtualRow.Shape"/>) — ключ кэша высот: строки одной формы
/// одинаковой высоты.
/// </summary>
internal static class TakingVirtualMenu
{
    public static IReadOnlyList<VirtualRow> Plan(int navCount, IReadOnlyList<VirtualSection> sections, bool tiles, int cols)
    {
        cols = Math.Max(1, cols);
        var rows = new List<VirtualRow>();
        var navStep = tiles ? cols : 1;
        for (var i = 0; i < navCount; i += navStep)
            rows.Add(new VirtualRow(VirtualRowKind.Nav, -1, i, Math.Min(navStep, navCount - i), tiles ? "nav-tiles" : "nav"));
        for (var s = 0; s < sections.Count; s++)
        {
            var sec = sections[s];
            if (sec.Header) rows.Add(new VirtualRow(VirtualRowKind.Header, s, 0, 0, "header"));
            for (var i = 0; i < sec.Count; i += cols)
            {
                var n = Math.Min(cols, sec.Count - i);
                var shapes = string.Join(",", Enumerable.Range(i, n).Select(sec.ItemShape).Distinct().Order());
                rows.Add(new VirtualRow(tiles ? VirtualRowKind.Tiles : VirtualRowKind.Item, s, i, n,
                    (tiles ? "tiles:" : "item:") + n + ":" + shapes));
            }
        }
        return rows;
    }
}
