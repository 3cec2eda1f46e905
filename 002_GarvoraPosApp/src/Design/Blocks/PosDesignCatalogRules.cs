using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Garvora.Pos.Catalog;
using Garvora.Pos.Design.Model;

namespace Garvora.Pos.App.Design.Blocks;

/// <summary>Меню экрана продажи сейчас: вид (grid, compact, list) и плитки.</summary>
public sealed record PosDesignCatalogNow(string View, PosTileLook Look);

/// <summary>
/// Плитки меню в настройке профиля: блок "catalogGrid" части (view, size, columns, images,
/// prices, nameLines). Каждый вариант — шаг setBlock; сброс убирает блок.
/// </summary>
public static class PosDesignCatalogRules
{
    internal const string Block = "catalogGrid";

    private static readonly string[] ViewCodes = ["grid", "compact", "list"];

    /// Плитки точки с блоком настройки поверх; без блока — как у точки.
    internal static PosTileLook Look(PosTileLook site, JsonObject? block)
    {
        if (block is null) return site;
        bool? Flag(string key) => block[key] is JsonValue v && v.TryGetValue(out bool b) ? b : null;
        var view = PosDesignJson.Str(block["view"]);
        return site with
        {
            Density = view == "compact" ? PosTileDensity.Compact : view == "grid" ? PosTileDensity.Comfortable : site.Density,
            Size = PosLookCodes.Parse<PosTileSize>(PosDesignJson.Str(block["size"])) ?? site.Size,
            Columns = PosDesignJson.Int(block["columns"]) is { } c and >= 0 ? c : site.Columns,
            ShowImages = Flag("images") ?? site.ShowImages,
            ShowPrices = Flag("prices") ?? site.ShowPrices,
            NameLines = PosDesignJson.Int(block["nameLines"]) is { } n and >= 1 and <= 3 ? n : site.NameLines,
        };
    }

    /// Вид меню: из блока, иначе список или плитки по плотности.
    public static PosDesignCatalogNow Now(JsonObject? block, PosTileLook look, PosLayout layout) =>
        new(PosDesignJson.Str(block?["view"]) is { } v && ViewCodes.Contains(v) ? v
            : layout == PosLayout.List ? "list" : look.Density == PosTileDensity.Compact ? "compact" : "grid", look);

    private static PosDesignChoice Choice(string key, string tail, JsonNode? value, bool current) =>
        new(tail, new JsonObject { ["op"] = "setBlock", ["block"] = Block, ["key"] = key, ["value"] = value }, current);

    public static IReadOnlyList<PosDesignChoice> Views(PosDesignCatalogNow now) =>
        ViewCodes.Select(v => Choice("view", v, v, v == now.View)).ToList();

    /// Размеры плиток; у списка их нет.
    public static IReadOnlyList<PosDesignChoice> Sizes(PosDesignCatalogNow now) => now.View == "list" ? [] :
        Enum.GetValues<PosTileSize>().Select(s => Choice("size", PosLookCodes.Code(s), PosLookCodes.Code(s), s == now.Look.Size)).ToList();

    /// Колонки плиток: по ширине (auto) или от 2 до 6; у списка их нет.
    public static IReadOnlyList<PosDesignChoice> Columns(PosDesignCatalogNow now) => now.View == "list" ? [] :
        new[] { 0, 2, 3, 4, 5, 6 }.Select(c => Choice("columns", c == 0 ? "auto" : c.ToString(CultureInfo.InvariantCulture), c, c == now.Look.Columns)).ToList();

    /// Фото на плитках; у списка фото нет.
    public static PosDesignChoice? Photo(PosDesignCatalogNow now) =>
        now.View == "list" ? null : Choice("images", "photo", !now.Look.ShowImages, now.Look.ShowImages);

    public static PosDesignChoice Price(PosDesignCatalogNow now) => Choice("prices", "price", !now.Look.ShowPrices, now.Look.ShowPrices);

    public static IReadOnlyList<PosDesignChoice> Lines(PosDesignCatalogNow now) =>
        Enumerable.Range(1, 3).Select(n => Choice("nameLines", n.ToString(CultureInfo.InvariantCulture), n, n == now.Look.NameLines)).ToList();

    public static JsonObject Reset() => new() { ["op"] = "resetBlock", ["block"] = Block };
}
