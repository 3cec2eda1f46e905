using System.Globalization;
using Garvora.Pos.Money;
using Garvora.Pos.Taking;

namespace Garvora.Pos;

/// <summary>Команды кассы на ПК: журнал открытия ящика, время на чипах, чип счёта гостя, примечания строк.</summary>
public static partial class PosPcCommands
{
    /// <summary>Что с счётом гостя для чипа.</summary>
    public enum CreditChipKind { Loading, Failed, Available, Debt, Empty }

    /// <summary>Чип счёта гостя: что показать и остаток (плюс — аванс, минус — долг).</summary>
    public sealed record CreditChip(CreditChipKind Kind, double Balance);

    /// <summary>Запись журнала о причине открытия: код причины, её подпись и комментарий (если есть).</summary>
    public static string DrawerDetail(string reasonId, string reasonLabel, string comment)
    {
        var note = comment.Trim();
        return note.Length == 0 ? $"{reasonId}: {reasonLabel}" : $"{reasonId}: {reasonLabel} — {note}";
    }

    /// <summary>Запись в журнал рисков «ящик без продажи» — только если ящик действительно открылся; иначе null.</summary>
    public static string? DrawerJournalDetail(DrawerKick? kick, string detail) =>
        kick == DrawerKick.Opened ? detail : null;

    /// <summary>
    /// Примечания к строкам: по настройке кассы; экран без раскладки может их скрыть (элемент "lineNotes" скрыт в
    /// оформлении).
    /// </summary>
    public static bool LineNotesOn(Controller.PosViewSettings view, bool fallback) =>
        fallback && (view.Screen.HasLayout || view.Screen.Shows("lineNotes"));

    /// <summary>Время (ISO) часами в поясе zone: сегодня — "HH:mm", иначе "dd.MM HH:mm"; не читается — null.</summary>
    public static string? ClockTime(string? at, TimeZoneInfo zone)
    {
        if (string.IsNullOrWhiteSpace(at)
            || !DateTimeOffset.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t)) return null;
        var local = TimeZoneInfo.ConvertTime(t, zone);
        var today = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone).Date;
        return local.ToString(local.Date == today ? "HH:mm" : "dd.MM HH:mm", CultureInfo.CurrentCulture);
    }

    /// <summary>Чип по последнему ответу: нет ответа — загрузка или сбой; есть — аванс, долг или ноль.</summary>
    public static CreditChip CreditChipOf(bool failed, CustomerCredit? credit) => credit switch
    {
        null => new CreditChip(failed ? CreditChipKind.Failed : CreditChipKind.Loading, 0),
        _ when failed => new CreditChip(CreditChipKind.Failed, credit.Balance),
        { Balance: > 0 } => new CreditChip(CreditChipKind.Available, credit.Balance),
        { Balance: < 0 } => new CreditChip(CreditChipKind.Debt, credit.Balance),
        _ => new CreditChip(CreditChipKind.Empty, 0),
    };

    /// <summary>Подпись чипа и подсказка к нему.</summary>
    public static (string Label, string Tip) CreditChipText(CreditChip chip, PosPcCommandTexts t, Func<double, string> money)
    {
        var sum = money(Math.Abs(chip.Balance));
        var label = chip.Kind switch
        {
            CreditChipKind.Loading => t.CreditLoading,
            CreditChipKind.Failed => t.CreditFailed,
            CreditChipKind.Available => PosPcCommandTexts.Fill(t.CreditAvailable, "sum", sum),
            CreditChipKind.Debt => PosPcCommandTexts.Fill(t.CreditDebt, "sum", sum),
            _ => t.CreditNone,
        };
        var tip = chip.Kind is CreditChipKind.Loading or CreditChipKind.Failed
            ? label
            : PosPcCommandTexts.Fill(t.CreditTip, "sum", (chip.Balance < 0 ? "−" : "") + sum);
        return (label, tip);
    }
}
