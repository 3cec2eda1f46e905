using System.Globalization;
using Garvora.Pos.Print;
using Garvora.Pos.Service.PrintQueue;

namespace Garvora.Pos.App.Screens;

/// <summary>Подписи очереди печати: итог под списками, строка сбоя, причина сбоя.</summary>
internal static class PosQueueText
{
    public static string QueueNote(int count, PrintQueueTexts t) =>
        count == 0 ? t.Empty : PrintQueueTexts.Fill(t.Queued, "n", count.ToString(CultureInfo.CurrentCulture));

    public static string FailedNote(int count, PrintQueueTexts t) =>
        count == 0 ? t.FailedEmpty : PrintQueueTexts.Fill(t.FailedCount, "n", count.ToString(CultureInfo.CurrentCulture));

    /// <summary>"offline" — не было связи с принтером, иначе принтер отказал.</summary>
    public static string FailureLabel(string classification, PrintQueueTexts t) =>
        classification == "offline" ? t.Offline : t.PrinterFailed;

    /// <summary>Строка сбоя: начало (время и причина), подробность сбоя и число попыток, когда их больше одной.</summary>
    public static string FailedHeader(PrintFailureEntry e, PrintQueueTexts t, string lead) =>
        lead + " · " + e.Reason + (e.Attempts > 1 ? " · " + PrintQueueTexts.Fill(t.Attempts, "n", e.Attempts.ToString(CultureInfo.CurrentCulture)) : "");

    /// <summary>Перечитанный список заменяет показанный, только когда в нём другое число заданий.</summary>
    public static bool RefetchChanged(int before, int after) => before != after;
}
