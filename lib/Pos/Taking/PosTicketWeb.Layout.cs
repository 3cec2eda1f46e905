using Garvora.Pos.Controller;

namespace Garvora.Pos.Taking;

public static partial class PosTicketWeb
{
    /// <summary>Кнопка открытых счетов в шапке чека: её ставит раскладка экрана.</summary>
    public static bool OpenOrdersOn(PosViewSettings view) => view.Screen.HasLayout && view.Screen.Shows("openOrders");

    /// <summary>
    /// Кнопка онлайн-заказов в той же строке шапки: раскладка её ставит, и строка широкая — гости в ней помещаются
    /// или подробности шапки раскрыты.
    /// </summary>
    public static bool OnlineOrdersInRow(PosViewSettings view, bool guestsInline, bool headerMore) =>
        view.Screen.HasLayout && view.Screen.Shows("onlineOrdersOpen") && (guestsInline || headerMore);
}

public static partial class PosTicketBlocks
{
    /// <summary>Кнопки нижней панели чека с подписями: чек не уже 420 dip на сенсорной кассе и 360 — с мышью.</summary>
    public static bool DockLabels(double width, bool touch) => width >= (touch ? 420 : 360);
}
