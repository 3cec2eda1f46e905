using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;

namespace Garvora.Pos.OrderKitchen;

/// <summary>Факты кухонных команд экрана приёма.</summary>
public static class PosKitchenCommands
{
    /// <summary>
    /// Есть ли у точки чека кухонный экран (kitchen.connected), сколько строк чека ещё не ушло на кухню
    /// (kitchen.unsent), открыт ли выбор комбо (kitchen.combo).
    /// </summary>
    public static PosCommandContext WithFacts(PosCommandContext c, TakingUi ui, PosKitchenSetup setup, bool combo) =>
        c.With("kitchen.connected", setup.Connected(ui.Location?.Id))
            .WithCount("kitchen.unsent", ui.UnsentCount)
            .With("kitchen.combo", combo);
}
