using Garvora.Pos.Controller;
using Garvora.Pos.Money;

namespace Garvora.Pos.App.Session;

/// <summary>ККТ кассы: операции через мост и продажи, чек которых ещё не пробит.</summary>
public sealed partial class PosSession
{
    private PosFiscalOps? _fiscalOps;

    public PosFiscalOps FiscalOps => _fiscalOps ??= new PosFiscalOps(Bridge);

    private FiscalSales? _fiscalSales;

    public FiscalSales FiscalSales => _fiscalSales ??= new FiscalSales(Path.Combine(DataRoot, "fiscal-sales.json"));
}
