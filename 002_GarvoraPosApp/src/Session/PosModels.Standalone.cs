namespace Garvora.Pos.App.Session;

/// <summary>Часть моделей оболочки: продажи вне заказа (погашение долга, подарочный сертификат).</summary>
public sealed partial class PosModels
{
    PosStandaloneSale? _standalone;

    public PosStandaloneSale Standalone => _standalone ??= new PosStandaloneSale(Session, Card);
}
