using Garvora.Pos.App.Session;
using Garvora.Pos.Money;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// «Тоже провести по ККТ» на экранах движения наличности: проведение внесения или изъятия смены
/// на ККТ и строка статуса для экрана.
/// </summary>
internal static class ShiftMoveKkt
{
    public const bool DefaultOn = false;

    /// <summary>Знак для расчёта наличных по сменной ленте: +1 внесение, −1 изъятие.</summary>
    public static int Sign(CashMovementType type) => type == CashMovementType.PayIn ? 1 : -1;

    /// <summary>Рубли экрана — в копейки ленты. Округление до копейки снимает двоичный хвост: 0,29 × 100 = 28,999999999999996.</summary>
    public static long Minor(double amount) => (long)Math.Round(amount * 100, MidpointRounding.AwayFromZero);

    /// <summary>Текст служебной строки ККТ: причина, а без неё — категория.</summary>
    public static string Text(string reason, string category) =>
        PosFiscalOps.CashTextOf(string.IsNullOrWhiteSpace(reason) ? category : reason);

    /// <summary>Связь с ККТ подтверждена только результатом Ok.</summary>
    public static bool Connected(FiscalOpResult status) => status is FiscalOpResult.Ok;

    /// <summary>Строка экрана на время проведения по ККТ.</summary>
    public static FiscalOpLine Running(string lang) => new(FiscalOpTone.Warning, For(lang).Running);

    /// <summary>Сначала записывает движение смены; если оно не записано или не связано с ККТ,
    /// возвращает null. Иначе один раз проводит по ККТ и возвращает строку статуса.</summary>
    /// <param name="movement">Запись движения смены.</param>
    /// <param name="kkt">Проведение по ККТ; вызывается только после записанного движения.</param>
    /// <param name="recorded">Получает результат записи движения до проведения по ККТ.</param>
    /// <returns>Строка для экрана или null, если по ККТ не проводилось.</returns>
    public static async Task<FiscalOpLine?> RunAsync(Func<Task<bool>> movement, bool linked,
        Func<Task<FiscalOpLine>> kkt, string lang, Action<bool>? recorded = null)
    {
        // The movement result goes to the callback before anything touches the register, so the
        // caller sees it even if the register call fails or is cancelled.
        var done = await movement();
        recorded?.Invoke(done);
        // A failed movement or an unlinked screen returns null, and the register is never called,
        // so a move cannot reach the register without a shift record.
        if (!done || !linked)
            return null;

        FiscalOpLine? fiscal;
        // Cancellation is not caught and leaves through here even though the movement is already
        // recorded. Any other exception becomes the "no answer" warning.
        try
        {
            fiscal = await kkt();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Неожиданный сбой драйвера — состояние ККТ неизвестно.
            fiscal = new FiscalOpLine(FiscalOpTone.Warning, For(lang).Unknown);
        }
        // fiscal is never null here, so the "senior approval was not given" branch of Status is
        // not reached from this path.
        return Status(fiscal, lang);
    }

    /// <summary>
    /// A null line means the register step was cancelled. Ok gets only the prefix, for example
    /// "Fiscal register: " plus the text. Warning and Error start with the "movement recorded"
    /// sentence, and Error also gets the retry hint.
    /// </summary>
    public static FiscalOpLine Status(FiscalOpLine? kkt, string lang)
    {
        var t = For(lang);
        return kkt is null
            ? new FiscalOpLine(FiscalOpTone.Warning, t.Recorded + " " + t.Cancelled)
            : kkt.Tone == FiscalOpTone.Ok
                ? kkt with { Text = t.Prefix + kkt.Text }
                // Сшивка «движение записано» + строка ККТ; у Error к своему хвосту добавляется
                // ещё и «Повторите в …».
                : kkt with { Text = t.Recorded + " " + (kkt.Tone == FiscalOpTone.Error ? Sentence(kkt.Text) + " " + t.RetryHint : kkt.Text) };
    }

    /// <summary>
    /// Adds a full stop unless the trimmed text already ends with . ! ? or …. "Paper out " becomes
    /// "Paper out.", and empty text stays empty.
    /// </summary>
    private static string Sentence(string s)
    {
        var u = s.TrimEnd();
        return u.Length > 0 && ".!?…".IndexOf(u[^1]) < 0 ? u + "." : u;
    }

    /// <summary>
    /// Matches on a lower-cased prefix, so "ru-RU" selects Ru. Null and every unmatched tag fall
    /// back to En.
    /// </summary>
    public static ShiftMoveKkt.Texts For(string lang)
    {
        var l = (lang ?? "").ToLowerInvariant();
        return l.StartsWith("ru", StringComparison.Ordinal) ? Ru
            : l.StartsWith("ka", StringComparison.Ordinal) ? Ka : En;
    }

    /// <summary>
    /// Positional record: all three tables must keep the same argument order.
    /// </summary>
    public sealed record Texts(string Label, string Running, string Prefix, string Recorded,
        string Cancelled, string RetryHint, string Unknown);

    private static readonly Texts En = new("Also record on the fiscal register",
        "Recording on the fiscal register…",
        "Fiscal register: ",
        "Shift movement recorded.",
        "Not recorded on the fiscal register: senior approval was not given.",
        "Retry in “Cash register & terminal” without recording the movement again.",
        "The fiscal register did not answer — check the tape before retrying.");

    private static readonly Texts Ru = new("Также провести по ККТ",
        "Провожу по ККТ…",
        "ККТ: ",
        "Движение смены записано.",
        "На ККТ не проведено: старший не подтвердил.",
        "Повторите в «Касса и терминал», движение смены второй раз не вносите.",
        "ККТ не ответила — сверьте ленту, прежде чем повторять.");

    private static readonly Texts Ka = new("ასევე გატარება საკონტროლო-სალარო აპარატზე",
        "საკონტროლო-სალარო აპარატზე გატარება…",
        "სალარო აპარატი: ",
        "ცვლის მოძრაობა ჩაიწერა.",
        "სალარო აპარატზე არ გატარდა: უფროსმა არ დაადასტურა.",
        "გაიმეორეთ „სალარო და ტერმინალში“, ცვლის მოძრაობა ხელახლა არ შეიტანოთ.",
        "სალარო აპარატმა არ უპასუხა — გამეორებამდე შეამოწმეთ ლენტი.");
}
