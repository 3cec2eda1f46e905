using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Design.Model;

namespace Garvora.Pos.App.Design.Blocks;

/// <summary>Ключ геометрии экрана продажи и его значения в листе настройки.</summary>
public sealed record PosDesignGeoKey(string Key, IReadOnlyList<string> Values);

/// <summary>
/// Геометрия экрана продажи в настройке профиля: блок "geometry" части (сторона чека, масштаб,
/// ширина чека, размещение чека) поверх геометрии точки, и плитки меню из блока "catalogGrid".
/// </summary>
public static class PosDesignGeometryRules
{
    internal const string Block = "geometry";

    public static readonly IReadOnlyList<PosDesignGeoKey> Keys =
    [
        new("ticketSide", ["right", "left"]),
        new("uiScale", ["md", "lg"]),
        new("ticketWidth", ["auto", "320", "380", "460"]),
        new("layoutMode", ["auto", "atSide", "onTop", "below", "dock"]),
    ];

    /// Блок части профиля, который показывает касса (часть своего форм-фактора, иначе базовая).
    internal static JsonObject? DesignBlock(PosViewSettings view, string block)
    {
        var layout = view.Workspace.Workspace?.Layout;
        var ff = view.Screen.FormFactor is { } f ? PosFormFactors.Id(f) : null;
        var part = (ff is null ? null : layout?[ff] as JsonObject) ?? layout?["base"] as JsonObject;
        return part?["design"]?["blocks"]?[block] as JsonObject;
    }

    /// <summary>
    /// Вид точки с геометрией и плитками из настройки профиля поверх своих; чего в блоке нет или
    /// что не читается, остаётся как у точки.
    /// </summary>
    public static PosViewSettings WithDesign(PosViewSettings view)
    {
        var geo = DesignBlock(view, Block);
        var tiles = DesignBlock(view, PosDesignCatalogRules.Block);
        if (geo is null && tiles is null) return view;
        var g = view.Geometry;
        if (geo is not null)
        {
            g = g with
            {
                TicketSide = PosLookCodes.Parse<PosTicketSide>(PosDesignJson.Str(geo["ticketSide"])) ?? g.TicketSide,
                UiScale = PosLookCodes.Parse<PosUiScale>(PosDesignJson.Str(geo["uiScale"])) ?? g.UiScale,
                TicketWidth = PosDesignJson.Int(geo["ticketWidth"]) is { } w and > 0 ? w : g.TicketWidth,
                Placement = PosLookCodes.Parse<PosTicketPlacement>(PosDesignJson.Str(geo["layoutMode"])) ?? g.Placement,
            };
        }
        return view with { Geometry = g, TileLook = PosDesignCatalogRules.Look(view.TileLook, tiles) };
    }

    /// Текущее значение ключа в геометрии.
    internal static string Current(PosTakingGeometry g, string key) => key switch
    {
        "ticketSide" => PosLookCodes.Code(g.TicketSide),
        "uiScale" => PosLookCodes.Code(g.UiScale),
        "ticketWidth" => g.TicketWidth is { } w ? Math.Round(w).ToString(CultureInfo.InvariantCulture) : "auto",
        "layoutMode" => g.Placement is { } p ? PosLookCodes.Code(p) : "auto",
        _ => "",
    };

    /// Варианты ключа: каждый — шаг setBlock блока "geometry"; "auto" снимает значение.
    public static IReadOnlyList<PosDesignChoice> Choices(PosViewSettings view, string key)
    {
        var now = Current(view.Geometry, key);
        return Keys.FirstOrDefault(k => k.Key == key)?.Values.Select(v => new PosDesignChoice(v, new JsonObject
        {
            ["op"] = "setBlock",
            ["block"] = Block,
            ["key"] = key,
            ["value"] = v == "auto" ? null : key == "ticketWidth" ? JsonValue.Create(int.Parse(v, CultureInfo.InvariantCulture)) : JsonValue.Create(v),
        }, v == now)).ToList() ?? [];
    }

    public static JsonObject Reset() => new() { ["op"] = "resetBlock", ["block"] = Block };

    /// <summary>
    /// Почему экран не взял заданное размещение или полную сетку: "phone" — окно уже 600, чек листом;
    /// "narrow" — рядом с чеком не встают две колонки плиток; "short" — чек сверху не помещается по
    /// высоте. Окно ещё не измерено или всё вместилось — null.
    /// </summary>
    public static string? AutoReason(PosTakingGeometry g, double w, double h, double minTile)
    {
        if (w <= 0 || h <= 0) return null;
        if (w < 600) return "phone";
        var ticket = Math.Clamp(g.TicketWidth ?? Math.Round(w * 0.34), PosWebLayouts.TicketMin, PosWebLayouts.TicketMax);
        if (g.Placement is null or PosTicketPlacement.AtSide or PosTicketPlacement.Dock && w - ticket < 2 * minTile) return "narrow";
        if (g.Placement == PosTicketPlacement.OnTop && h < 560) return "short";
        return null;
    }
}
