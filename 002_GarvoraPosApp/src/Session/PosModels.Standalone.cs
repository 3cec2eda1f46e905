namespace Garvora.Pos.App.Session;

/// <summary>Часть моделей оболочки: продажи вне заказа (погашение долга, подарочный сертификат) и списание.</summary>
public sealed partial class PosModels
{
    PosStandaloneSale? _standalone;
    PosWriteoffModel? _writeoff;

    public PosStandaloneSale Standalone => _standalone ??= new PosStandaloneSale(Session, Card, Shift);

    public PosWriteoffModel Writeoff => _writeoff ??= new PosWriteoffModel(Session, Operator);
}
