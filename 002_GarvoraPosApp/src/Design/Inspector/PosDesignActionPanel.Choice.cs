using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Garvora.Pos.App.Design.Blocks;
using Garvora.Pos.App.Design.Commands;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Design.Model;

namespace Garvora.Pos.App.Design.Inspector;

public sealed partial class PosDesignActionPanel
{
    /// Элементы с выбором варианта (тип заказа, обслуживание) и виды их выбора.
    private static readonly IReadOnlyList<string> ChoiceStyles = ["split", "sheet", "pinned"];

    /// <summary>
    /// Ряд вида выбора для элемента с вариантами: кнопка с выбором, лист или закреплённые варианты.
    /// Для остальных элементов ряда нет.
    /// </summary>
    private static Control? ChoiceRows(PosDesignActions a, PosDesignEditor ed, Func<Button, Button> track)
    {
        if (a.Id is not ("orderType" or "serviceMode") || ed.Rules is not { } r) return null;
        var now = PosDesignJson.Str(r.Design.Part?["looks"]?[a.Id]?["style"]) ?? "split";
        var st = PosDesignBlockSheets.Strings(ed);
        var row = new WrapPanel();
        foreach (var style in ChoiceStyles)
        {
            var op = new JsonObject { ["op"] = "setLook", ["id"] = a.Id, ["key"] = "style", ["value"] = style };
            var current = style == now;
            var b = track(Ux.Button((current ? "✓ " : "") + st.StyleName(style), "pos-dm-choice-style-" + style,
                () => { if (!current) ed.Apply(op, a.Id); }, current ? ButtonKind.Chip : ButtonKind.Normal));
            b.Margin = new Thickness(0, 0, 6, 6);
            if (current) AutomationProperties.SetItemStatus(b, "current");
            row.Children.Add(b);
        }
        return row;
    }
}
