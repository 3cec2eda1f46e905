using System.Globalization;

namespace Garvora.Pos.Receipts;

/// <summary>Даты чеков реестра.</summary>
public static class PosReceiptIndex
{
    /// <summary>День чека по местному времени кассы (время чека — ISO 8601); не читается — сегодня.</summary>
    public static DateTime ReceiptDay(string issuedAt) =>
        DateTimeOffset.TryParse(issuedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)
            ? at.ToLocalTime().Date
            : DateTime.Today;
}
