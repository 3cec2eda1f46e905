namespace Garvora.Pos.Money;

/// <summary>Документ, который требует категория движения: накладная поставщика или квитанция сдачи в банк.</summary>
public enum MovementDocKind { Supplier, Deposit }

/// <summary>
/// Категории движений наличных по виду: внесение — размен, возврат подотчёта, прочее; выплата — поставщику,
/// аванс сотруднику, хозяйственные расходы, прочее; инкассация — в банк, в сейф, прочее. «Прочее» требует
/// комментария на ордере.
/// </summary>
public static class CashMovementCategories
{
    public const string Change = "change";
    public const string Refund = "refund";
    public const string Supplier = "supplier";
    public const string Advance = "advance";
    public const string Expense = "expense";
    public const string Bank = "bank";
    public const string Safe = "safe";
    public const string Other = "other";

    private static readonly string[] PayIn = [Change, Refund, Other];
    private static readonly string[] PayOut = [Supplier, Advance, Expense, Other];
    private static readonly string[] Drop = [Bank, Safe, Other];

    public static IReadOnlyList<string> ForType(CashMovementType type) => type switch
    {
        CashMovementType.PayOut => PayOut,
        CashMovementType.Drop => Drop,
        _ => PayIn,
    };

    /// <summary>Выплата поставщику называет контрагента.</summary>
    public static bool HasCounterparty(CashMovementType type, string? category) =>
        type == CashMovementType.PayOut && category == Supplier;

    public static MovementDocKind? DocKind(CashMovementType type, string? category) => (type, category) switch
    {
        (CashMovementType.PayOut, Supplier) => MovementDocKind.Supplier,
        (CashMovementType.Drop, Bank) => MovementDocKind.Deposit,
        _ => null,
    };

    public static bool NeedsComment(string? category) => category == Other;
}
