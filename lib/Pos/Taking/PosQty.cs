using System.Globalization;
using Garvora.Orders.Taking;

namespace Garvora.Pos.Taking;

/// <summary>
/// Количество, набранное цифрами на клавиатуре перед клавишей количества: цифры копятся, пока между ними не больше
/// <see cref="GapMs"/>; пауза длиннее начинает набор заново.
/// </summary>
public sealed class PosQtyEntry
{
    public const long GapMs = 2000;
    private int _value;
    private int _digits;
    private long _lastMs;

    public void Digit(int digit, long nowMs)
    {
        if (_digits > 0 && nowMs - _lastMs > GapMs) Reset();
        // Больше трёх цифр не бывает: 999 — потолок количества.
        if (_digits < 3) { _value = _value * 10 + digit; _digits++; }
        _lastMs = nowMs;
    }

    /// <summary>Набранное (больше нуля) и сброс; ничего, ноль или истёкший набор — null.</summary>
    public int? Take(long nowMs)
    {
        int? value = _digits > 0 && nowMs - _lastMs <= GapMs && _value > 0 ? _value : null;
        Reset();
        return value;
    }

    public void Reset()
    {
        _value = 0;
        _digits = 0;
    }
}

/// <summary>
/// Взведённое количество для следующей строки, которая появится в чеке: строки, что были при взводе, его не получают.
/// </summary>
public sealed class PosQtyArm
{
    private HashSet<string> _known = new(StringComparer.Ordinal);

    public int? Pending { get; private set; }

    public void Arm(int quantity, IReadOnlyList<TicketLine>? lines = null)
    {
        Pending = quantity;
        _known = (lines ?? []).Select(l => l.LineId).ToHashSet(StringComparer.Ordinal);
    }

    public void Disarm()
    {
        Pending = null;
        _known.Clear();
    }

    /// <summary>
    /// Первая новая штучная строка: её id и на сколько изменить количество до взведённого. Найденная строка снимает
    /// взвод; строка, которая уже была, взвод не трогает (её количество могло вырасти от нажатия).
    /// </summary>
    public (string, int)? OnLines(IReadOnlyList<TicketLine> lines)
    {
        if (Pending is not { } n) return null;
        var hit = lines.FirstOrDefault(l => !l.IsCompanion && !l.SoldByWeight && !_known.Contains(l.LineId));
        if (hit is null) return null;
        Disarm();
        return (hit.LineId, n - (int)Math.Round(hit.Quantity));
    }
}

/// <summary>Умножитель количества: заготовки и разбор поля (целое от 2 до 99; у строки — от 1 до 999).</summary>
public static class PosQtyMultiplier
{
    public static readonly IReadOnlyList<int> Presets = [2, 3, 4, 5, 10];

    public static int? Parse(string? text) =>
        int.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n is >= 2 and <= 99 ? n : null;

    public static int? ParseLine(string? text) =>
        int.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n is >= 1 and <= 999 ? n : null;

    /// <summary>Почему набранное не годится для умножителя (допустимый диапазон); null — годится.</summary>
    public static string? Refusal(int? typed, PosSaleTexts t) => typed is null ? t.QtyRange : null;

    /// <summary>Почему набранное не годится для строки (допустимый диапазон); null — годится.</summary>
    public static string? LineRefusal(int? typed, PosSaleTexts t) => typed is null ? t.LineQtyRange : null;

    /// <summary>Разница до нового количества строки (дробное количество округляется).</summary>
    public static int LineDelta(double quantity, int value) => value - (int)Math.Round(quantity);
}
