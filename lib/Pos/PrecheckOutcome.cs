namespace Garvora.Pos;

/// <summary>Чем кончилась печать бумажного документа: напечатан, пробит на ККТ, стоит в очереди моста или не вышел
/// (причина словами для кассира).</summary>
public abstract record PrecheckOutcome
{
    private PrecheckOutcome() { }

    public sealed record Printed : PrecheckOutcome;
    public sealed record Fiscal : PrecheckOutcome;
    public sealed record Queued : PrecheckOutcome;
    public sealed record Failed(string Reason) : PrecheckOutcome;

    /// <summary>Бумага вышла (на принтере или на ККТ).</summary>
    public bool IsPrinted => this is Printed or Fiscal;
}
