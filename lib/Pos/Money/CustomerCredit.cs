namespace Garvora.Pos.Money;

/// <summary>
/// Счёт гостя в точке по журналу долгов: <see cref="Balance"/> больше нуля — гость внёс больше, чем брал в долг,
/// и может тратить остаток; меньше нуля — гость должен. Посчитано на <see cref="ComputedAt"/> (ISO 8601 UTC).
/// </summary>
public sealed record CustomerCredit(string Phone, double Balance, string ComputedAt)
{
    /// <summary>Счёт гостя из записей журнала: плюс — взято в долг, минус — погашено (или внесено наперёд).</summary>
    public static CustomerCredit Of(IReadOnlyList<DebtRecord> records, string phone, DateTimeOffset at) =>
        new(phone, -Debts.BalanceOf(records, phone),
            at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture));
}
