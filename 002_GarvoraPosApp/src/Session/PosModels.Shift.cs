namespace Garvora.Pos.App.Session;

/// <summary>Часть моделей оболочки: смена, передача смены, чеки смены и чаевые после оплаты картой.</summary>
public sealed partial class PosModels
{
    PosShiftModel? _shift;
    PosShiftChangeModel? _shiftChange;
    PosReceiptsModel? _receipts;
    PosTipAfter? _tipAfter;

    public PosShiftModel Shift => _shift ??= new PosShiftModel(Session);

    public PosShiftChangeModel ShiftChange => _shiftChange ??= new PosShiftChangeModel(Session);

    public PosReceiptsModel Receipts => _receipts ??= new PosReceiptsModel(Session, Operator, Shift);

    public PosTipAfter TipAfter => _tipAfter ??= new PosTipAfter(Session, Card);
}
