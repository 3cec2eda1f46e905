/*
 * Holds the cashier-screen strings for assigning a staff member to ticket lines, one Russian and
 * one English set, and picks a set by locale. Each set is one shared instance, and callers fill
 * its placeholders with Fill, one key per call.
 */
namespace Garvora.Pos.Taking.LineStaff;

/// <summary>Тексты исполнителя строки на языке кассы (русский; английский для "en").</summary>
public sealed record PosLineStaffTexts
{
    /// <summary>
    /// Every text defaults to an empty string, so a set that leaves one out shows nothing rather
    /// than null.
    /// </summary>
    public string Command { get; init; } = "";
    public string Title { get; init; } = "";
    public string Search { get; init; } = "";
    public string Close { get; init; } = "";
    public string BlockedEmpty { get; init; } = "";
    public string LineProvider { get; init; } = "";
    public string LineSeller { get; init; } = "";
    public string Loading { get; init; } = "";
    public string None { get; init; } = "";
    public string Clear { get; init; } = "";
    public string BlockedPaid { get; init; } = "";
    public string Assigned { get; init; } = "";

    /// <summary>
    /// Replaces every occurrence of one placeholder {key}. Assigned carries both {name} and {n}, so
    /// it needs two calls: Fill(Fill(Assigned, "name", "N"), "n", "3") gives "N: строк — 3".
    /// </summary>
    public static string Fill(string template, string key, string value) => template.Replace("{" + key + "}", value);

    /// <summary>
    /// Only a locale beginning with "en", in any case, gets English. Null, empty and every other
    /// locale get Russian.
    /// </summary>
    public static PosLineStaffTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    private static readonly PosLineStaffTexts Ru = new()
    {
        Command = "Исполнитель",
        Title = "Кто выполнил",
        Search = "Поиск сотрудника",
        Close = "Закрыть",
        BlockedEmpty = "В чеке нет позиций",
        LineProvider = "Исполнитель: {name}",
        LineSeller = "Продавец: {name}",
        Loading = "Загрузка…",
        None = "Никого не найдено",
        Clear = "Снять",
        BlockedPaid = "По заказу уже есть оплата — менять нельзя",
        Assigned = "{name}: строк — {n}",
    };

    private static readonly PosLineStaffTexts En = new()
    {
        Command = "Staff member",
        Title = "Who served",
        Search = "Find staff",
        Close = "Close",
        BlockedEmpty = "The ticket has no items",
        LineProvider = "Provider: {name}",
        LineSeller = "Seller: {name}",
        Loading = "Loading…",
        None = "Nobody found",
        Clear = "Clear",
        BlockedPaid = "The order already has a payment and can't be changed",
        Assigned = "{name}: {n} lines",
    };
}
