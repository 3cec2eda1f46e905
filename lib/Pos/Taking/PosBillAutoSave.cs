using Garvora.Pos.Catalog;

namespace Garvora.Pos.Taking;

/// <summary>
/// Автосохранение счёта: команды, которые работают с сохранённым счётом (печать счёта, оплата равными частями), при
/// несохранённых строках в чеке сначала сохраняют счёт открытым, потом выполняются.
/// </summary>
public static class PosBillAutoSave
{
    private static readonly HashSet<string> OnBill = new(StringComparer.Ordinal) { "precheck", "equalSplit" };

    public static bool Needs(string id, PosCommandContext c) =>
        OnBill.Contains(id) && c.Count("ticket.lines") > 0 && !c.Is("ticket.submitting");
}

/// <summary>Тексты автосохранения счёта и причин, по которым команда выключена (ru, иначе en).</summary>
public sealed record PosBillAutoSaveTexts(
    string Saving, string SaveFailed, string Queued, string NoLines, string NoOrder, string NoSent, string Offline,
    string NotPayable, string Busy)
{
    public static PosBillAutoSaveTexts For(string? locale) =>
        (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    /// <summary>Причина словами; неизвестная — null (подсказки нет).</summary>
    public string? Why(PosCommandWhyKind kind) => kind switch
    {
        PosCommandWhyKind.NoLines => NoLines,
        PosCommandWhyKind.NoOrder => NoOrder,
        PosCommandWhyKind.NoSent => NoSent,
        PosCommandWhyKind.Offline => Offline,
        PosCommandWhyKind.NotPayable => NotPayable,
        PosCommandWhyKind.Busy => Busy,
        _ => null,
    };

    private static readonly PosBillAutoSaveTexts Ru = new(
        "Сохраняю счёт…", "Счёт не сохранён", "Нет связи: счёт сохранится, когда связь вернётся", "В чеке нет позиций",
        "Сначала сохраните счёт", "В счёте нет отправленных позиций", "Нужна связь с облаком", "Платить нечего",
        "Подождите: идёт отправка");

    private static readonly PosBillAutoSaveTexts En = new(
        "Saving the bill…", "The bill was not saved", "Offline: the bill is saved when the connection is back", "The ticket is empty",
        "Save the bill first", "The bill has no sent items", "Needs a connection to the cloud", "Nothing to pay",
        "Wait: sending is in progress");
}
