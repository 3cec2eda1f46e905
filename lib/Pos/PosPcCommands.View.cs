namespace Garvora.Pos;

public static partial class PosPcCommands
{
    /// <summary>Показывает ли вид точки раздел <paramref name="id"/> ("payOptions": {"shown": [...]});
    /// точка не назвала ни одного раздела — <paramref name="fallback"/>.</summary>
    public static bool Shown(Controller.PosViewSettings view, string id, bool fallback) =>
        view.PayOptionsShown.Count == 0 ? fallback : view.PayOptionsShown.Contains(id, StringComparer.Ordinal);
}
