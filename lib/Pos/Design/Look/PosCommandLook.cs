using System.Text.Json.Nodes;
using Garvora.Pos.Design.Model;

namespace Garvora.Pos.Design.Look;

/// <summary>
/// Размеры кнопки команды. Today — размер в оформлении не задан: кнопка остаётся, как её строит экран.
/// Width задан только у кнопки-значка (квадрат со стороной Width).
/// </summary>
public sealed record PosCommandMetrics(bool Today, bool ShowLabel, double Height, double MinWidth, double? Width, double PaddingX, double FontScale);

/// <summary>Вид кнопки команды по оформлению: подпись, значок (имя), размеры, имя для доступности и подсказка.</summary>
public sealed record PosCommandFace(string Label, string? Icon, PosCommandMetrics Metrics, string AccessibleName, string? Tooltip);

/// <summary>Вид кнопок команд экрана продажи из оформления части ("looks": {id: {label, icon, size}}).</summary>
public static class PosCommandLook
{
    /// <summary>
    /// Вид команды id в зоне: подпись и значок из оформления (иначе свои), размер "icon"/"sm"/"md"/"lg" —
    /// высота по экрану (<see cref="PosLookInput.ButtonDip"/>). Кнопка-значок показывает подпись подсказкой;
    /// на панели функций ширину задаёт сетка.
    /// </summary>
    public static PosCommandFace Face(PosScreenDesign design, string id, string zone, string label, PosLookInput look,
        string? icon, string? accessibleName)
    {
        var o = design.Part?["looks"]?[id] as JsonObject;
        var text = PosDesignJson.Str(o?["label"]) is { Length: > 0 } own ? own : label;
        var size = PosDesignJson.Str(o?["size"]);
        var metrics = Metrics(size, zone, look);
        var name = accessibleName ?? (text != label && label.Length > 0 ? text + " — " + label : text);
        return new PosCommandFace(text, PosDesignJson.Str(o?["icon"]) ?? icon, metrics, name, metrics.ShowLabel ? null : text);
    }

    /// <summary>Размеры по размеру оформления; не задан или неизвестен — как сегодня.</summary>
    public static PosCommandMetrics Metrics(string? size, string zone, PosLookInput look)
    {
        if (size is null || !PosDesignOps.Sizes.Contains(size)) return new PosCommandMetrics(true, true, look.ButtonDip("md"), 0, null, 0, 1);
        var h = look.ButtonDip(size);
        return size switch
        {
            "icon" => new PosCommandMetrics(false, false, h, h, zone == "functionPad" ? null : h, 0, 1),
            "sm" => new PosCommandMetrics(false, true, h, h * 1.5, null, 8, 0.875),
            "lg" => new PosCommandMetrics(false, true, h, h * 2.5, null, 20, 1.25),
            _ => new PosCommandMetrics(false, true, h, h * 2, null, 14, 1),
        };
    }
}
