using System.Globalization;
using Garvora.Core.Models;
using Garvora.Orders.Taking;

namespace Garvora.Pos.Money.Comp;

/// <summary>Норма питания персонала точки на день: число раз и сумма (0 — без предела).</summary>
public sealed record StaffMealPolicy(int PerDayCount, double PerDayAmount)
{
    public static readonly StaffMealPolicy None = new(0, 0);

    public bool IsSet => PerDayCount > 0 || PerDayAmount > 0;
}

/// <summary>Закрытое питание: кого кормили ("staff" с учётной записью или "guest") и на сколько по меню.</summary>
public sealed record StaffMealEntry(string Kind, string? StaffSub, double Amount, DateTimeOffset At, string? OrderId = null);

/// <summary>Что выбрано в диалоге питания персонала.</summary>
public sealed record StaffMealDraft(string Kind, string? StaffSub, string? StaffName, string? Note, bool OverLimit);

public enum StaffMealProblem
{
    None,
    /// <summary>Питание персонала без выбранного сотрудника.</summary>
    NoStaff,
    /// <summary>Гость или превышение нормы без комментария.</summary>
    NoteRequired,
}

/// <summary>Сколько сотрудник уже съел за день.</summary>
public sealed record StaffMealUsage(int Count, double Amount);

public sealed record StaffMealDayRow(string Name, int Count, double Amount);

public sealed record StaffMealDaySummary(int Count, double Amount, IReadOnlyList<StaffMealDayRow> ByStaff);

/// <summary>Правила питания персонала: стоимость по меню, норма на день, кому нужен PIN менеджера.</summary>
public static class PosStaffMeal
{
    /// <summary>Стоимость заказа по меню: строки без отменённых, после скидок строк.</summary>
    public static double Subtotal(IReadOnlyList<TicketLine> lines) =>
        Math.Round(lines.Where(l => l.WorkflowStatus is not ("cancelled" or "rejected")).Sum(l => l.LineTotal), 2);

    /// <summary>Сотрудники для выбора: с учётной записью, по имени.</summary>
    public static IReadOnlyList<EmployeeEntry> Staff(IReadOnlyList<EmployeeEntry> all, string locationId) =>
        all.Where(e => !string.IsNullOrWhiteSpace(e.Sub)).OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>Имя «меня»: вошедший по PIN важнее учётной записи кассы.</summary>
    public static string? MeName(string? operatorName, string? accountName) =>
        !string.IsNullOrWhiteSpace(operatorName) ? operatorName : string.IsNullOrWhiteSpace(accountName) ? null : accountName;

    public static IReadOnlyList<EmployeeEntry> Search(IReadOnlyList<EmployeeEntry> staff, string? text)
    {
        var q = (text ?? "").Trim();
        return q.Length == 0 ? staff
            : staff.Where(e => e.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || e.Sub.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public static StaffMealProblem Problem(StaffMealDraft d) =>
        d.Kind == "staff" && string.IsNullOrWhiteSpace(d.StaffSub) ? StaffMealProblem.NoStaff
        : (d.Kind == "guest" || d.OverLimit) && string.IsNullOrWhiteSpace(d.Note) ? StaffMealProblem.NoteRequired
        : StaffMealProblem.None;

    /// <summary>Управляющему PIN не нужен; остальным — за гостя (без права одобрять) и сверх нормы.</summary>
    public static bool NeedsApproval(StaffMealDraft d, bool manager, RolePermissions? permissions) =>
        !manager && (d.OverLimit || (d.Kind == "guest" && permissions?.CanApprove != true));

    public static string Detail(StaffMealDraft d, string reasonLabel)
    {
        var who = d.Kind == "staff" ? d.StaffName ?? d.StaffSub : null;
        var note = string.IsNullOrWhiteSpace(d.Note) ? null : d.Note.Trim();
        return string.Join(" · ", new[] { reasonLabel, who, note }.Where(s => !string.IsNullOrWhiteSpace(s)));
    }

    /// <summary>Норма из полей редактора; пустое или не число — без предела.</summary>
    public static StaffMealPolicy ParseNorm(string? count, string? amount)
    {
        var n = int.TryParse((count ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var c) ? c : 0;
        var a = double.TryParse((amount ?? "").Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var v) ? v : 0;
        return new StaffMealPolicy(Math.Max(0, n), Math.Max(0, Math.Round(a, 2)));
    }

    public static StaffMealUsage Usage(IReadOnlyList<StaffMealEntry> day, string? staffSub)
    {
        if (staffSub is null) return new StaffMealUsage(0, 0);
        var mine = day.Where(e => e.Kind == "staff" && e.StaffSub == staffSub).ToList();
        return new StaffMealUsage(mine.Count, Math.Round(mine.Sum(e => e.Amount), 2));
    }

    /// <summary>Какие пределы нормы нарушит ещё одно питание на <paramref name="subtotal"/>: "count", "amount".</summary>
    public static IReadOnlyList<string> Breaches(StaffMealPolicy policy, StaffMealUsage usage, double subtotal)
    {
        var list = new List<string>();
        if (policy.PerDayCount > 0 && usage.Count + 1 > policy.PerDayCount) list.Add("count");
        if (policy.PerDayAmount > 0 && usage.Amount + subtotal > policy.PerDayAmount + 0.005) list.Add("amount");
        return list;
    }

    /// <summary>Итог дня и строки по сотрудникам (гости — одной строкой), больше съевшие — выше.</summary>
    public static StaffMealDaySummary DaySummary(IReadOnlyList<StaffMealEntry> day, string guestRow, Func<string, string?> nameOf)
    {
        var rows = day.GroupBy(e => e.Kind == "staff" ? e.StaffSub ?? "" : "\0guest")
            .Select(g => new StaffMealDayRow(
                g.Key == "\0guest" ? guestRow : nameOf(g.Key) ?? g.Key,
                g.Count(), Math.Round(g.Sum(e => e.Amount), 2)))
            .OrderByDescending(r => r.Amount).ThenBy(r => r.Name, StringComparer.CurrentCulture)
            .ToList();
        return new StaffMealDaySummary(day.Count, Math.Round(day.Sum(e => e.Amount), 2), rows);
    }
}
