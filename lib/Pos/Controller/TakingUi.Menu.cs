using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

public sealed partial record TakingUi
{
    /// <summary>Последний пречек, напечатанный с этой кассы; держит строки только своего заказа.</summary>
    public PosPrecheckMark? Precheck { get; init; }
}

public sealed partial class PosOrderController
{
    /// <summary>Отмечает напечатанный пречек заказа (время ISO UTC).</summary>
    public void NotePrecheck(string orderId, string at) => Set(t => t with { Precheck = new PosPrecheckMark(orderId, at) });
}
