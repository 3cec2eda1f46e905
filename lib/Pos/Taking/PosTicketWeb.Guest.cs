using System.Text.Json.Nodes;
using Garvora.Pos.Controller;

namespace Garvora.Pos.Taking;

public static partial class PosTicketWeb
{
    /// <summary>Переключатель вида чека из внешнего вида точки (например, "showDiscounts"); без ключа — включён.</summary>
    public static bool Flag(PosViewSettings view, string key) =>
        PosTicketWebAppearance.Parse(view.AppearanceJson)?[key] is not JsonValue v || !v.TryGetValue<bool>(out var on) || on;
}
