namespace Garvora.Pos.App.Screens;

// Деление счёта по гостям: оплата строки гостя — та же оплата гостя, что и из его счёта.
public sealed partial class OrderTakingView
{
    private Task PayGuestAsync(int guestNo)
        => _ui.TargetOrder is { } order ? GuestPayAsync(order, guestNo) : Task.CompletedTask;
}
