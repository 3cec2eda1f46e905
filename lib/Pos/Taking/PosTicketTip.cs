using Garvora.Core.Money;
using System.Globalization;

namespace Garvora.Pos.Taking;

/// <summary>Чаевые, выбранные в чеке до оплаты: процент от суммы или своя сумма (текст поля).</summary>
public sealed record PosTicketTip
{
    public static readonly PosTicketTip None = new();

    public int? Percent { get; init; }
    public bool Custom { get; init; }
    public string CustomText { get; init; } = "";

    /// <summary>Что-то выбрано.</summary>
    public bool Any => Percent is > 0 || (Custom && PosTicketBlocks.CustomAmount(CustomText) is > 0);
}

/// <summary>Правила блоков чека: чаевые, заблокированное количество.</summary>
public static partial class PosTicketBlocks
{
    private static readonly IReadOnlyList<int> DefaultTips = [5, 10, 15];

    /// <summary>Проценты чаевых точки (целые, больше нуля, без повторов); у точки без своих — 5, 10, 15.</summary>
    public static IReadOnlyList<int> TipPresets(IReadOnlyList<double>? presets)
    {
        var own = (presets ?? []).Where(p => p > 0 && p <= 100).Select(p => (int)Math.Round(p)).Distinct().ToList();
        return own.Count > 0 ? own : DefaultTips;
    }

    /// <summary>Тот же процент снимается, другой заменяет выбор.</summary>
    public static PosTicketTip TogglePercent(PosTicketTip tip, int percent) =>
        !tip.Custom && tip.Percent == percent ? PosTicketTip.None : new PosTicketTip { Percent = percent };

    public static PosTicketTip ToggleCustom(PosTicketTip tip) =>
        tip.Custom ? PosTicketTip.None : new PosTicketTip { Custom = true, CustomText = tip.CustomText };

    public static double? CustomAmount(string text) =>
        double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0 && !double.IsInfinity(v)
            ? MoneyMath.Round(v) : null;

    /// <summary>Сумма чаевых: процент от суммы чека или своя сумма; 0 — не выбраны.</summary>
    public static double TipAmount(PosTicketTip tip, double subtotal) =>
        tip.Custom ? CustomAmount(tip.CustomText) ?? 0
        : tip.Percent is > 0 and var p ? MoneyMath.Round(Math.Max(0, subtotal) * p / 100)
        : 0;

    /// <summary>Количество отправленной строки, которое уже не поменять: «🔒 2».</summary>
    public static string LockedQty(double quantity) => "🔒 " + Orders.Logic.QtyFormat.FormatQty(quantity);
}
