using System.Text.Json.Nodes;
using Garvora.Pos.Design.Look;
using Garvora.Pos.Design.Model;

namespace Garvora.Pos.Catalog;

/// <summary>Закреплённые варианты выбора: что стоит кнопками в ряду, что уходит в «ещё» и какое из ушедших выбрано.</summary>
public sealed record PosChoicePinnedView(IReadOnlyList<string> Pinned, IReadOnlyList<string> More, string? MoreCurrent);

/// <summary>Выбор в два шага: закреплённые варианты ряда и остальные в списке «ещё».</summary>
public static class PosChoiceStep2
{
    /// <summary>Без оформления закреплены первые столько вариантов.</summary>
    private const int DefaultPinned = 3;

    /// <summary>Промежуток между кнопками ряда, dip.</summary>
    private const double Gap = 6;

    /// <summary>Закреплённые значения из оформления выбора ("pinned": [...]); не заданы — null.</summary>
    public static IReadOnlyList<string>? PinnedOf(JsonObject? look) =>
        look?["pinned"] is JsonArray ? PosDesignJson.Strings(look["pinned"]) : null;

    /// <summary>
    /// Раскладка вариантов: закреплённые (в порядке вариантов; без оформления — первые три), остальные — в «ещё».
    /// Текущее значение называется на кнопке «ещё», только если оно там.
    /// </summary>
    public static PosChoicePinnedView PinnedView(IReadOnlyList<string> values, IReadOnlyList<string>? pinned, string current)
    {
        var pin = pinned is null
            ? values.Take(DefaultPinned).ToList()
            : values.Where(v => pinned.Contains(v, StringComparer.Ordinal)).ToList();
        var more = values.Where(v => !pin.Contains(v, StringComparer.Ordinal)).ToList();
        return new PosChoicePinnedView(pin, more, more.Contains(current, StringComparer.Ordinal) ? current : null);
    }

    /// <summary>
    /// Влезают ли закреплённые кнопки (и «ещё») в ряд шириной room: каждая не уже цели касания, между ними промежуток.
    /// Ширина неизвестна (room ≤ 0) — null.
    /// </summary>
    public static bool? PinnedFits(double room, double targetDip, IReadOnlyList<double> widths, double moreWidth, bool hasMore, PosLookInput look)
    {
        if (room <= 0) return null;
        var need = widths.Sum(w => Math.Max(w, targetDip)) + Gap * Math.Max(0, widths.Count - 1);
        if (hasMore) need += Gap + Math.Max(moreWidth, PosChoiceStyles.ArrowMinDip(look) + targetDip / 2);
        return need <= room;
    }
}
