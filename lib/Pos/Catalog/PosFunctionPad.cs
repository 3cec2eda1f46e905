using System.Text.Json.Nodes;
using Garvora.Pos.Design.Model;

namespace Garvora.Pos.Catalog;

/// Своя надпись и значок клавиши панели функций; null — своя подпись команды.
public sealed record PosPadKeyLook(string? Label, string? Icon);

/// <summary>
/// Панель функций экрана продажи из свойств "pad" части: место (слот), сетка колонок и рядов,
/// крупные клавиши и свои надписи/значки клавиш (из "looks" части).
/// </summary>
public sealed record PosFunctionPad(string Slot, int Cols, int Rows, bool Large, IReadOnlyDictionary<string, PosPadKeyLook> Keys)
{
    /// Места панели: над итогом чека, над товарами, под категориями.
    public static readonly IReadOnlyList<string> Slots = ["aboveTicketDock", "aboveCatalog", "belowCategories"];

    /// Место, где панель рисуется: неизвестный слот — над итогом чека.
    public string RenderSlot => Slots.Contains(Slot) ? Slot : Slots[0];

    /// Своя надпись и значок клавиши или null.
    public PosPadKeyLook? KeyLook(string id) => Keys.GetValueOrDefault(id);

    /// <summary>
    /// Панель из свойств "pad" и "looks" объекта design части; без "pad" — null. Колонок и рядов
    /// не меньше одного; крупные клавиши — размер "lg".
    /// </summary>
    public static PosFunctionPad? From(JsonObject? design)
    {
        if (design?["pad"] is not JsonObject pad) return null;
        var keys = new Dictionary<string, PosPadKeyLook>(StringComparer.Ordinal);
        if (design["looks"] is JsonObject looks)
            foreach (var (id, look) in looks)
            {
                var label = PosDesignJson.Str(look?["label"]);
                var icon = PosDesignJson.Str(look?["icon"]);
                if (label is not null || icon is not null) keys[id] = new PosPadKeyLook(label, icon);
            }
        return new PosFunctionPad(PosDesignJson.Str(pad["slot"]) ?? Slots[0],
            Math.Max(1, PosDesignJson.Int(pad["cols"]) ?? 3), Math.Max(1, PosDesignJson.Int(pad["rows"]) ?? 2),
            (PosDesignJson.Str(pad["buttonSize"]) ?? "lg") == "lg", keys);
    }
}
