using Garvora.Pos.Taking;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView
{
    /// <summary>Шаг после сохранения на общем терминале: новый заказ, стол, блокировка — по плану этого сохранения.</summary>
    void FinishSharedSave((string? table, int? number) before, PosAfterSave after, string orderId) =>
        new AfterSaveStep
        {
            After = after,
            Plan = PosSharedSave.PlanOf(SharedCfg, SharedTableMode),
            View = this,
            Before = (before.table!, before.number),
            OrderId = orderId,
        }.Run();
}
