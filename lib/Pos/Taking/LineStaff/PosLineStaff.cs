using System.Globalization;
using Garvora.Core.Models;
using Garvora.Orders.Taking;

namespace Garvora.Pos.Taking.LineStaff;

/// <summary>Кто записан на строку: исполнитель услуги или продавец товара.</summary>
public enum LineStaffRole
{
    Seller,
    Provider,
}

/// <summary>Сотрудник, которого можно записать на строки.</summary>
public sealed record LineStaffCandidate(string Sub, string Name, bool Master);

/// <summary>
/// Исполнитель строки: на услугу записывается исполнитель, на товар — продавец. Записывать можно на живые строки
/// (не спутники, не отменённые кухней).
/// </summary>
public static class PosLineStaff
{
    /// <summary>Кто записан на строку (исполнитель, иначе продавец); никто — null.</summary>
    public static string? SubOf(TicketLine line) =>
        !string.IsNullOrWhiteSpace(line.ProviderSub) ? line.ProviderSub
        : !string.IsNullOrWhiteSpace(line.SellerSub) ? line.SellerSub : null;

    public static bool IsActive(TicketLine line) =>
        !line.IsCompanion && line.WorkflowStatus is not ("cancelled" or "rejected");

    /// <summary>Услуга ("service") — исполнитель, остальное — продавец.</summary>
    public static LineStaffRole Role(TicketLine line, string? itemType) =>
        itemType == "service" ? LineStaffRole.Provider : LineStaffRole.Seller;

    /// <summary>
    /// Сотрудники, которых можно записать, по имени: с sub и именем, без повторов; мастера (у кого есть услуги) —
    /// с пометкой. Точка в списке сотрудников не указана: справочник уже её.
    /// </summary>
    public static IReadOnlyList<LineStaffCandidate> Candidates(IEnumerable<EmployeeEntry> employees, string locationId, CultureInfo culture) =>
        employees
            .Where(e => !string.IsNullOrEmpty(e.Sub) && !string.IsNullOrWhiteSpace(e.Name))
            .GroupBy(e => e.Sub, StringComparer.Ordinal)
            .Select(g => new LineStaffCandidate(g.Key, g.First().Name.Trim(), g.First().Offerings.Count > 0))
            .OrderBy(c => c.Name, StringComparer.Create(culture, true))
            .ToList();

    /// <summary>Кандидаты, в имени которых есть искомое (без регистра); пустой поиск — все.</summary>
    public static IReadOnlyList<LineStaffCandidate> Filter(IReadOnlyList<LineStaffCandidate> all, string? search) =>
        string.IsNullOrWhiteSpace(search) ? all
            : all.Where(c => c.Name.Contains(search.Trim(), StringComparison.CurrentCultureIgnoreCase)).ToList();

    /// <summary>Строки, на которые пойдёт запись: одна строка (scope = её id) или все живые ("all").</summary>
    public static IReadOnlyList<TicketLine> Targets(IReadOnlyList<TicketLine> lines, string scope) =>
        lines.Where(l => IsActive(l) && (scope == "all" || l.LineId == scope)).ToList();
}

/// <summary>Как назвать исполнителя по виду заведения: мастер (красота), специалист (услуги по записи), исполнитель.</summary>
public static class PosProviderWord
{
    public static string For(string? businessType, string? locale)
    {
        var ru = (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase);
        return businessType switch
        {
            "beauty" => ru ? "Мастер" : "Stylist",
            "booking_services" => ru ? "Специалист" : "Specialist",
            _ => ru ? "Исполнитель" : "Performer",
        };
    }
}
