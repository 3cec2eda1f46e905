namespace Garvora.Pos.App.Session;

/// <summary>Часть моделей оболочки: оплата счёта одного гостя.</summary>
public sealed partial class PosModels
{
    PosGuestPay? _guestPay;

    public PosGuestPay GuestPay => _guestPay ??= new PosGuestPay(Session, Card);
}
