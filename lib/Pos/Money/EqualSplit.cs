using System.Globalization;

namespace Garvora.Pos.Money;

/// <summary>
/// Текущая доля равного деления: сколько частей, какая по счёту (с 1), сумма доли и сколько останется после неё
/// (в копейках).
/// </summary>
public sealed record EqualSplitShare(int Parts, int Index, long ShareMinor, long RemainingMinor);

/// <summary>
/// Деление счёта поровну: остаток счёта делится на оставшиеся части; лишние копейки идут первым долям, так что сумма
/// долей всегда равна счёту.
/// </summary>
public static class EqualSplit
{
    public const int MinParts = 2;
    public const int MaxParts = 30;

    /// <summary>Сколько частей предложить: уже выбранное, иначе по гостям заказа, иначе две.</summary>
    public static int DefaultParts(int chosen, int? guests)
        => Math.Clamp(chosen >= MinParts ? chosen : guests is >= MinParts ? guests.Value : MinParts, MinParts, MaxParts);

    /// <summary>Доля номер <paramref name="index"/> из <paramref name="parts"/>, когда до неё уже оплачено <paramref name="paidMinor"/>.</summary>
    public static EqualSplitShare Share(long totalMinor, long paidMinor, int parts, int index)
    {
        var left = Math.Max(0, totalMinor - paidMinor);
        var rest = Math.Max(1, parts - index + 1);
        var share = left / rest + (left % rest > 0 ? 1 : 0);
        return new EqualSplitShare(parts, index, Math.Min(share, left), left - Math.Min(share, left));
    }
}

/// <summary>
/// Лист равного деления: доля сейчас, валюта, идёт ли работа (оплата или пересчёт), последняя ли доля, можно ли картой,
/// ошибка последней попытки.
/// </summary>
public sealed record EqualSplitUi
{
    public EqualSplitShare Share { get; init; } = new(EqualSplit.MinParts, 1, 0, 0);
    public string Currency { get; init; } = "";
    public bool Busy { get; init; }
    public bool PartsBusy { get; init; }
    public bool CanCard { get; init; }
    public string? Error { get; init; }
    /// <summary>Ширина поля суммы: символов в самой длинной сумме листа (весь счёт), чтобы цифры не прыгали.</summary>
    public int WidthPer { get; init; }

    public int Parts => Share.Parts;
    public int MinParts => Math.Max(EqualSplit.MinParts, Share.Index);
    public int MaxParts => EqualSplit.MaxParts;
    /// <summary>Сумма доли (копейки); null — доля ещё не посчитана.</summary>
    public long? Fixed => Share.ShareMinor > 0 ? Share.ShareMinor : null;
    /// <summary>Сколько останется после этой доли (копейки).</summary>
    public long Picked => Share.RemainingMinor;
    /// <summary>Последняя доля: платится весь остаток.</summary>
    public bool Last => Share.Index >= Share.Parts;

    public string IndexLine(EqualSplitTexts t)
        => EqualSplitTexts.Fill(EqualSplitTexts.Fill(t.PartOf, "n", Share.Index.ToString(CultureInfo.CurrentCulture)), "total",
            Share.Parts.ToString(CultureInfo.CurrentCulture));
}

/// <summary>Тексты равного деления по языку интерфейса; английский, когда язык не русский.</summary>
public sealed record EqualSplitTexts
{
    public string Command { get; init; } = "";
    public string Title { get; init; } = "";
    public string Parts { get; init; } = "";
    public string PerPart { get; init; } = "";
    /// <summary>«{n}», «{total}».</summary>
    public string PartOf { get; init; } = "";
    public string Remaining { get; init; } = "";
    public string RemainingPrefix { get; init; } = "";
    public string LastPartHint { get; init; } = "";
    public string PayRest { get; init; } = "";
    public string Cash { get; init; } = "";
    public string Card { get; init; } = "";
    public string Unsent { get; init; } = "";
    public string Offline { get; init; } = "";
    public string Failed { get; init; } = "";
    public string Paid { get; init; } = "";
    private string Count { get; init; } = "";

    public string CountLabel(int parts) => Fill(Count, "n", parts.ToString(CultureInfo.CurrentCulture));

    public static string Fill(string template, string name, string value) => template.Replace("{" + name + "}", value);

    public static EqualSplitTexts ForLocale(string? locale) => (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    private static readonly EqualSplitTexts Ru = new()
    {
        Command = "Поровну", Title = "Разделить счёт поровну", Parts = "На сколько частей", PerPart = "Доля",
        PartOf = "Доля {n} из {total}", Remaining = "Останется", RemainingPrefix = "Останется: ",
        LastPartHint = "Последняя доля: оплачивается весь остаток любым способом.", PayRest = "Оплатить остаток",
        Cash = "Наличными", Card = "Картой", Unsent = "Сначала отправьте заказ.", Offline = "Нет связи с облаком.",
        Failed = "Доля не оплачена.", Paid = "Доля оплачена.", Count = "{n}",
    };

    private static readonly EqualSplitTexts En = new()
    {
        Command = "Split equally", Title = "Split the bill equally", Parts = "How many parts", PerPart = "Share",
        PartOf = "Share {n} of {total}", Remaining = "Left after", RemainingPrefix = "Left after: ",
        LastPartHint = "Last share: the whole rest is paid by any method.", PayRest = "Pay the rest",
        Cash = "Cash", Card = "Card", Unsent = "Send the order first.", Offline = "No connection to the cloud.",
        Failed = "The share was not paid.", Paid = "The share is paid.", Count = "{n}",
    };
}

/// <summary>Суммы листа равного деления: с валютой, слева добиты цифровыми пробелами до ширины листа, чтобы цифры не прыгали.</summary>
public static class EqualSplitMoney
{
    public static string Money(this double amount, string currency, int width) => ((decimal)amount).Money(currency, width);

    public static string Money(this decimal amount, string currency, int width)
        => amount.ToString("N2", CultureInfo.CurrentCulture).PadLeft(width, '\u2007') + (currency.Length > 0 ? " " + currency : "");
}
