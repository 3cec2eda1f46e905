using System.IO;
using Garvora.Orders.Bill;
using Garvora.Pos.Print;

namespace Garvora.Pos.App.Session;

/// <summary>Печать сеанса: чековый принтер через мост и журнал документов, которые не вышли.</summary>
public sealed partial class PosSession
{
    private SlipPrinter? _slipPrinter;

    /// <summary>Чековый принтер (через мост, который есть сейчас: локальный или по LAN); принтер — выбранный для
    /// точки на этой кассе (DevicePrinterView), иначе принтер чеков моста.</summary>
    public SlipPrinter SlipPrinter => _slipPrinter ??=
        new SlipPrinter(Bridge.DeviceLinkAsync, new PrintFailures(Path.Combine(DataRoot, "print-failures.json")),
            loc => string.IsNullOrWhiteSpace(loc) ? null : Prefs.DevicePrinter(loc).Receipt?.DeviceId);

    /// <summary>Документы, которые не вышли на печать (с повтором).</summary>
    public PrintFailures PrintFailures => SlipPrinter.Failures;

    /// <summary>Слова бумажных документов на языке кассы или на заданном.</summary>
    public PrecheckTexts PrecheckText(string? locale = null) => PrecheckTexts.ForLocale(locale ?? Locale);

    /// <summary>Повтор не вышедшего документа по его ключу.</summary>
    public Task<PrecheckOutcome> RetrySlipJobAsync(string jobId, CancellationToken ct) => SlipPrinter.RetryAsync(jobId, PrecheckText(), ct);
}
