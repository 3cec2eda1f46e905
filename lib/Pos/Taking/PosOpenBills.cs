using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Hall;

namespace Garvora.Pos.Taking;

/// <summary>Вид открытого счёта в списке.</summary>
public enum OpenBillKind
{
    DineIn,
    Takeout,
    Delivery,
    Online,
}

/// <summary>Возраст счёта в минутах; Idle — по столу давно ничего не происходило (правило простоя точки).</summary>
public sealed record PosBillTimer(int Minutes, int IdleMinutes, bool Idle);

/// <summary>Подписи списка открытых счетов. Подстановки — {n}, {h}, {m}.</summary>
public sealed record PosOpenBillsTexts(string Search, string Clear, string Nothing, string Minutes, string HoursMinutes,
    string Open, string IdleFor)
{
    public static PosOpenBillsTexts ForLocale(string? locale) => locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true
        ? new("Find a bill", "Clear", "No bill matches", "{n} min", "{h} h {m}", "Open for {t}", "no activity for {n} min")
        : new("Найти счёт", "Очистить", "Ничего не найдено", "{n} мин", "{h} ч {m}", "Открыт {t}", "без движения {n} мин");
}

/// <summary>Список открытых счетов: виды и их отбор, поиск, таймер стола.</summary>
public static class PosOpenBills
{
    /// <summary>Поиск показывается, когда счетов больше шести или запрос уже набран.</summary>
    public const int SearchFrom = 7;

    public static OpenBillKind KindOf(OrderSummary o) =>
        !string.IsNullOrEmpty(o.FrontDomain) ? OpenBillKind.Online
        : o.OrderType is "delivery" ? OpenBillKind.Delivery
        : o.OrderType is "pickup" or "takeout" or "takeaway" ? OpenBillKind.Takeout
        : OpenBillKind.DineIn;

    public static IReadOnlyList<(OpenBillKind Kind, int Count)> Kinds(IReadOnlyList<OrderSummary> rows) =>
        rows.GroupBy(KindOf).OrderBy(g => g.Key).Select(g => (g.Key, g.Count())).ToList();

    /// <summary>Выбранный вид, если счета такого вида ещё есть; иначе без отбора.</summary>
    public static OpenBillKind? EffectiveKind(IReadOnlyList<OrderSummary> rows, OpenBillKind? kind) =>
        kind is { } k && rows.Any(o => KindOf(o) == k) ? k : null;

    public static IReadOnlyList<OrderSummary> Rows(IReadOnlyList<OrderSummary> rows, OpenBillKind? kind) =>
        kind is { } k ? rows.Where(o => KindOf(o) == k).ToList() : rows;

    public static bool ShowSearch(IReadOnlyList<OrderSummary> rows, string query) => rows.Count >= SearchFrom || query.Length > 0;

    /// <summary>Поиск по номеру, столу, гостю и официанту, без учёта регистра.</summary>
    public static IReadOnlyList<OrderSummary> Search(IReadOnlyList<OrderSummary> rows, string query)
    {
        var q = query.Trim().TrimStart('#');
        if (q.Length == 0) return rows;
        bool Has(string? s) => s?.Contains(q, StringComparison.CurrentCultureIgnoreCase) == true;
        return rows.Where(o => o.OrderNumber.ToString(CultureInfo.InvariantCulture) == q || Has(o.QrCodeName) || Has(o.QrCode)
                               || Has(o.CustomerName) || Has(o.WaiterName)).ToList();
    }

    /// <summary>Правило простоя стола из настроек вида точки ({"tableIdleMinutes": n}); null — правила нет.</summary>
    public static int? TableIdleOf(string? appearanceJson)
    {
        if (string.IsNullOrWhiteSpace(appearanceJson)) return null;
        try
        {
            return JsonNode.Parse(appearanceJson)?["tableIdleMinutes"]?.GetValue<int>() is > 0 and var n ? n : null;
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Таймер счёта: минуты с открытия; простой — с последнего изменения прошло не меньше
    /// <paramref name="idleMinutes"/> (без правила простоя не бывает). Без времени открытия — null.
    /// </summary>
    public static PosBillTimer? Timer(OrderSummary o, long now, int? idleMinutes)
    {
        if (HallLogic.ParseIsoMillis(o.SessionStart) is not { } opened) return null;
        var last = HallLogic.ParseIsoMillis(o.UpdatedAt) ?? opened;
        var quiet = (int)Math.Max(0, (now - last) / 60_000);
        return new PosBillTimer((int)Math.Max(0, (now - opened) / 60_000), quiet, idleMinutes is { } idle && quiet >= idle);
    }

    /// <summary>Таймер только у счетов за столом и только при правиле простоя точки.</summary>
    public static PosBillTimer? TimerAtTable(OrderSummary o, long now, int? idleMinutes) =>
        idleMinutes is null || string.IsNullOrEmpty(o.QrCode) || KindOf(o) != OpenBillKind.DineIn ? null : Timer(o, now, idleMinutes);

    /// <summary>Короткая плашка: "25 мин" или "1 ч 05".</summary>
    public static string Badge(PosOpenBillsTexts tx, PosBillTimer t) => t.Minutes < 60
        ? tx.Minutes.Replace("{n}", t.Minutes.ToString(CultureInfo.InvariantCulture))
        : tx.HoursMinutes.Replace("{h}", (t.Minutes / 60).ToString(CultureInfo.InvariantCulture))
            .Replace("{m}", (t.Minutes % 60).ToString("00", CultureInfo.InvariantCulture));

    /// <summary>Полное описание для чтения с экрана: возраст и простой.</summary>
    public static string Describe(PosOpenBillsTexts tx, PosBillTimer t) =>
        tx.Open.Replace("{t}", Badge(tx, t))
        + (t.Idle ? ", " + tx.IdleFor.Replace("{n}", t.IdleMinutes.ToString(CultureInfo.InvariantCulture)) : "");
}

/// <summary>Подписи предпросмотра позиций счёта. Подстановка — {n}.</summary>
public sealed record PosOrderPreviewTexts(string Unknown, string Aria, string Less, string More)
{
    public static PosOrderPreviewTexts ForLocale(string? locale) => locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true
        ? new("Item", "Bill items", "Less", "{n} more")
        : new("Позиция", "Позиции счёта", "Свернуть", "Ещё {n}");

    public string MoreText(int n) => More.Replace("{n}", n.ToString(CultureInfo.InvariantCulture));
}

/// <summary>Строка предпросмотра: название (null — товар не найден в меню), количество, отменена ли.</summary>
public sealed record PosOrderPreviewLine(string? Name, int Quantity, bool Void);

/// <summary>Предпросмотр позиций счёта: одинаковые товары подряд сложены в одну строку; первые строки и сколько ещё.</summary>
public sealed record PosOrderPreview(IReadOnlyList<PosOrderPreviewLine> Lines, int Max)
{
    public int More => Math.Max(0, Lines.Count - Max);

    public IReadOnlyList<PosOrderPreviewLine> Shown(bool expanded) => expanded ? Lines : Lines.Take(Max).ToList();

    public static PosOrderPreview Of(IReadOnlyList<string> itemIds, Func<string, string?> nameOf, int max)
    {
        var lines = new List<PosOrderPreviewLine>();
        string? last = null;
        foreach (var id in itemIds)
        {
            if (id == last) lines[^1] = lines[^1] with { Quantity = lines[^1].Quantity + 1 };
            else lines.Add(new PosOrderPreviewLine(nameOf(id), 1, false));
            last = id;
        }
        return new PosOrderPreview(lines, max);
    }

    public static string Text(PosOrderPreviewLine line, string unknown) =>
        (line.Quantity > 1 ? line.Quantity.ToString(CultureInfo.InvariantCulture) + " × " : "") + (line.Name ?? unknown);
}
