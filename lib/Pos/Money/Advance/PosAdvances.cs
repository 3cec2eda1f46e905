using System.Globalization;
using System.Security.Cryptography;

namespace Garvora.Pos.Money.Advance;

/// <summary>Почему аванс сейчас не принять.</summary>
public enum AdvanceBlock { None, UnsavedLines, NoOrder, Offline, NoShift, PriceMissing, FullyPaid }

/// <summary>Проверка введённой суммы аванса.</summary>
public enum AdvanceAmountCheck { Ok, NotPositive, TooMuch }

/// <summary>
/// Аванс на заказ (предоплата, чек ККТ «аванс» по 54-ФЗ): только в России, на сохранённый заказ, при открытой
/// смене и связи; сумма — не больше остатка к оплате.
/// </summary>
public static class PosAdvances
{
    /// <summary>Авансы есть только у точек в России.</summary>
    public static bool Visible(string? country) => string.Equals(country?.Trim(), "RU", StringComparison.OrdinalIgnoreCase);

    /// <summary>Проверки до загрузки: несохранённые строки, заказ выбран (не черновик), связь, открытая смена.</summary>
    public static AdvanceBlock PreBlock(bool hasUnsavedLines, bool hasSavedOrder, bool online, bool shiftOpen) =>
        hasUnsavedLines ? AdvanceBlock.UnsavedLines
        : !hasSavedOrder ? AdvanceBlock.NoOrder
        : !online ? AdvanceBlock.Offline
        : !shiftOpen ? AdvanceBlock.NoShift
        : AdvanceBlock.None;

    /// <summary>Сумма из поля (запятая или точка); не число — 0.</summary>
    public static double ParseAmount(string text) =>
        double.TryParse(text.Trim().Replace(" ", "").Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var v)
            ? Math.Round(v, 2, MidpointRounding.AwayFromZero)
            : 0;

    public static AdvanceAmountCheck Check(double amount, double remaining) =>
        amount <= 0 ? AdvanceAmountCheck.NotPositive
        : Math.Round(amount - remaining, 2) > 0 ? AdvanceAmountCheck.TooMuch
        : AdvanceAmountCheck.Ok;

    /// <summary>Ключ одного намерения внести аванс: ручной повтор идёт с тем же ключом.</summary>
    public static string NewDraftKey(TimeProvider time) =>
        "adv-" + time.GetUtcNow().ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture) + "-"
        + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4));
}
