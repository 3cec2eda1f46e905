using Garvora.Orders.Pay;

namespace Garvora.Pos.Money;

/// <summary>Гость, на которого записывают долг: телефон (только цифры) и имя, если назвали.</summary>
public sealed record DebtGuest(string Phone, string? Name);

/// <summary>Запись журнала долгов: плюс — взято в долг, минус — погашено.</summary>
public sealed record DebtRecord(string Phone, string? Name, double Amount, string? OrderId = null, string? At = null);

/// <summary>Долг гостя на сейчас.</summary>
public sealed record DebtBalance(string Phone, string? Name, double Balance);

/// <summary>Что делать с долгом сверх лимита: лимита не превышает; сам кассир вправе разрешить; нужен менеджер.</summary>
public enum DebtLimitGate { Within, SelfExceedsLimit, NeedsManager }

/// <summary>Оплата в долг: состояние раздела листа оплаты.</summary>
public sealed record DebtUiState
{
    public IReadOnlyList<DebtRecord> Records { get; init; } = [];
    /// <summary>Известные гости точки (и те, у кого долга уже нет).</summary>
    public IReadOnlyList<DebtGuest> Directory { get; init; } = [];
    /// <summary>Лимит долга на гостя в копейках; null — без лимита.</summary>
    public long? LimitMinor { get; init; }
    /// <summary>Этот сотрудник вправе сам разрешить долг сверх лимита.</summary>
    public bool CanApprove { get; init; }
    public bool Loading { get; init; }
    public bool Busy { get; init; }
    public string? Error { get; init; }
    /// <summary>Вопрос «записать сверх лимита?»; null — не спрашиваем.</summary>
    public string? Confirm { get; init; }
}

/// <summary>Правила долгов гостей: остатки по журналу, поиск, лимит.</summary>
public static class Debts
{
    public static IReadOnlyList<DebtBalance> Balances(IReadOnlyList<DebtRecord> records) =>
        records.GroupBy(r => r.Phone)
            .Select(g => new DebtBalance(g.Key, g.LastOrDefault(r => r.Name is not null)?.Name, CashTender.Round2(g.Sum(r => r.Amount))))
            .ToList();

    public static double BalanceOf(IReadOnlyList<DebtRecord> records, string phone) =>
        CashTender.Round2(records.Where(r => r.Phone == phone).Sum(r => r.Amount));

    /// <summary>Гости из справочника и должники, у кого имя или телефон содержит строку поиска; должники первыми.</summary>
    public static IReadOnlyList<DebtBalance> DirectoryMatches(IReadOnlyList<DebtGuest> directory, IReadOnlyList<DebtBalance> balances,
        string search, int max)
    {
        var all = balances.ToList();
        foreach (var g in directory)
        {
            if (all.All(b => b.Phone != g.Phone)) all.Add(new DebtBalance(g.Phone, g.Name, 0));
        }
        var q = search.Trim();
        var digits = NormalizePhone(q);
        return all
            .Where(b => q.Length == 0
                || (b.Name ?? "").Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || digits.Length > 0 && b.Phone.Contains(digits, StringComparison.Ordinal))
            .OrderByDescending(b => b.Balance)
            .Take(max)
            .ToList();
    }

    /// <summary>Должники, у кого имя или телефон содержит строку поиска; больший долг первым.</summary>
    public static IReadOnlyList<DebtBalance> Matches(IReadOnlyList<DebtBalance> debtors, string search) =>
        DirectoryMatches([], debtors, search, int.MaxValue);

    /// <summary>Долг с этой суммой выйдет за лимит (лимит в копейках; нет лимита — не выйдет).</summary>
    public static bool LimitExceeded(double balance, double amount, long? limitMinor) =>
        limitMinor is long limit && Math.Round((balance + amount) * 100) > limit;

    public static DebtLimitGate Gate(bool exceeded, bool canApprove) =>
        !exceeded ? DebtLimitGate.Within : canApprove ? DebtLimitGate.SelfExceedsLimit : DebtLimitGate.NeedsManager;

    /// <summary>Телефон: цифры, пробелы, «+», «-», скобки; цифр от 7 до 15.</summary>
    public static bool PhoneValid(string? text) =>
        text is not null && text.All(c => char.IsAsciiDigit(c) || c is ' ' or '+' or '-' or '(' or ')')
        && NormalizePhone(text).Length is >= 7 and <= 15;

    public static string NormalizePhone(string? text) => new((text ?? "").Where(char.IsAsciiDigit).ToArray());
}
