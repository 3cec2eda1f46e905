using Avalonia.Controls;
using Garvora.Orders.Taking;
using Garvora.Pos.Controller;
using Garvora.Pos.Money;
using Garvora.Pos.Money.FiscalFirst;
using Garvora.Pos.App.Ui;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Подтверждение fiscal-first платежа с экрана набора заказа: команда «Подтвердить получение»
/// общей командной палитры.
/// </summary>
public sealed partial class OrderTakingView
{
    /// <summary>Остановившийся на этом заказе fiscal-first платёж, если он есть.</summary>
    private FiscalFirstPending? FiscalFirstAwaitingHere
    {
        get
        {
            // With no target order nothing can be awaiting, so the command stays unavailable.
            var o = _ui.TargetOrder;
            return o == null ? null : Ctl.FiscalFirstAwaitingOf(o.LocationId, o.OrderId);
        }
    }

    /// <summary>Команда «Подтвердить получение» общей командной палитры.</summary>
    private PosCommandHandler FiscalFirstCommands() => new PosCommandHandler(
        c => c.With("payConfirmReceived.screen", true)
            .With("payConfirmReceived.awaiting", FiscalFirstAwaitingHere != null),
        id => PosFiscalFirstCommands.Label(id, PosFiscalFirstTexts.ForLocale(Session.Locale)),
        id =>
        {
            // The pending payment is checked again when the command runs, not only through the
            // awaiting fact. Pay therefore runs only while a payment is actually stopped on this
            // order.
            if (id != "payConfirmReceived" || FiscalFirstAwaitingHere == null) return false;
            Pay();
            return true;
        },
        id => PosFiscalFirstCommands.Hint(id, PosFiscalFirstTexts.ForLocale(Session.Locale)));
}
