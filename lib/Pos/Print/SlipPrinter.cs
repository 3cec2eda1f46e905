using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Orders.Bill;
using Garvora.Print.Bridge;

namespace Garvora.Pos.Print;

/// <summary>Слова бумажных документов кассы (чек, копия, итог, сумма, скидка, сборы, чаевые, округление, пожертвование) и причин, по которым бумага не вышла.</summary>
public sealed record PrecheckTexts(string Receipt, string Refund, string Copy, string Total, string Cashier, string Table,
    string NoPrinter, string PrinterError, string Tip, string Rounding, string Subtotal, string Discount, string Service, string Delivery, string Donation)
{
    public static PrecheckTexts ForLocale(string? locale)
    {
        // Сумма, скидка, обслуживание, доставка и пожертвование — словами пречека.
        string W(string key) => GuestPaper.W(key, locale ?? "");
        return locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true
            ? new("Receipt", "Refund", "COPY", "TOTAL", "Cashier", "Table", "no printer link", "printer error", "Tip", "Rounding", W("subtotal"), W("discount"), W("service"), W("delivery"), W("donation"))
            : new("Чек", "Возврат", "КОПИЯ", "ИТОГО", "Кассир", "Стол", "нет связи с принтером", "ошибка принтера", "Чаевые", "Округление", W("subtotal"), W("discount"), W("service"), W("delivery"), W("donation"));
    }
}

/// <summary>
/// Печать документов на чековый принтер через мост (POST /print: принтер и текст ленты). Ключ операции уходит вместе с
/// заданием; документ, который не вышел, остаётся в <see cref="PrintFailures"/> и печатается повтором по тому же ключу.
/// </summary>
public sealed class SlipPrinter
{
    public const string ReceiptPrinter = "printer-receipt";
    private readonly Func<CancellationToken, bool, Task<BridgeLink>> _link;
    private readonly Func<string?, string?> _printerOf;

    /// <param name="printerOf">Чековый принтер кассы для точки (id устройства моста); null — принтер чеков моста.</param>
    public SlipPrinter(Func<CancellationToken, bool, Task<BridgeLink>> link, PrintFailures failures, Func<string?, string?>? printerOf = null)
    {
        _link = link;
        _printerOf = printerOf ?? (_ => null);
        Failures = failures;
    }

    public PrintFailures Failures { get; }

    public static string NewOpId() => Guid.NewGuid().ToString("N");

    public async Task<PrecheckOutcome> PrintAsync(string? locationId, PrintDocument document, string opId, PrecheckTexts texts, CancellationToken ct)
    {
        var link = await _link(ct, false);
        if (!link.Reachable)
            return Failures.Add(opId, locationId, document, "offline", texts.NoPrinter);
        var body = new JsonObject { ["printer"] = _printerOf(locationId) ?? ReceiptPrinter, ["operationId"] = opId, ["text"] = document.ToText() };
        switch (await link.Send("POST", "/print", body.ToJsonString(), TimeSpan.FromSeconds(15), ct))
        {
            case BridgeHttpReply.Answered { Status: 202 }:
                // Принтер недоступен мосту: задание ждёт в очереди моста.
                Failures.Dismiss(opId);
                return new PrecheckOutcome.Queued();
            case BridgeHttpReply.Answered { Status: >= 200 and < 300 }:
                Failures.Dismiss(opId);
                return new PrecheckOutcome.Printed();
            case BridgeHttpReply.Answered fail:
                return Failures.Add(opId, locationId, document, "printer", $"{texts.PrinterError}: {fail.Status}");
            case BridgeHttpReply.NoAnswer none:
                return Failures.Add(opId, locationId, document, "offline", $"{texts.NoPrinter}: {none.Reason}");
            default:
                return Failures.Add(opId, locationId, document, "offline", texts.NoPrinter);
        }
    }

    /// <summary>Повтор документа из журнала сбоев по его ключу; его там нет — уже напечатан.</summary>
    public Task<PrecheckOutcome> RetryAsync(string opId, PrecheckTexts texts, CancellationToken ct) =>
        Failures.Get(opId) is { } failed
            ? PrintAsync(failed.LocationId, failed.Document, opId, texts, ct)
            : Task.FromResult<PrecheckOutcome>(new PrecheckOutcome.Printed());
}

/// <summary>Документ, который не вышел: ключ, когда, почему ("offline" — моста нет, "printer" — принтер отказал).</summary>
public sealed record PrintFailureEntry(string Id, string? JobId, string? LocationId, PrintDocument Document,
    DateTimeOffset At, string Classification, string Reason, int Attempts);

/// <summary>Журнал документов, которые не вышли на печать (файл JSON), с повтором.</summary>
public sealed class PrintFailures
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _path;
    private readonly object _gate = new();
    private List<PrintFailureEntry> _entries;

    public PrintFailures(string path)
    {
        _path = path;
        _entries = File.Exists(path) ? JsonSerializer.Deserialize<List<PrintFailureEntry>>(File.ReadAllText(path), Json) ?? [] : [];
    }

    public event Action? Changed;

    public IReadOnlyList<PrintFailureEntry> Entries
    {
        get
        {
            lock (_gate) return _entries.ToList();
        }
    }

    public int Count
    {
        get
        {
            lock (_gate) return _entries.Count;
        }
    }

    public PrintFailureEntry? Get(string id)
    {
        lock (_gate) return _entries.FirstOrDefault(e => e.Id == id);
    }

    public PrecheckOutcome Add(string id, string? locationId, PrintDocument document, string classification, string reason)
    {
        Change(list =>
        {
            var attempts = (list.FirstOrDefault(e => e.Id == id)?.Attempts ?? 0) + 1;
            list.RemoveAll(e => e.Id == id);
            list.Add(new PrintFailureEntry(id, id, locationId, document, DateTimeOffset.UtcNow, classification, reason, attempts));
            return true;
        });
        return new PrecheckOutcome.Failed(reason);
    }

    /// <summary>Убирает документ из журнала (напечатан или снят кассиром).</summary>
    public bool Dismiss(string id) => Change(list => list.RemoveAll(e => e.Id == id) > 0);

    /// <summary>Повторяет выбранные документы; ответ — сколько вышло.</summary>
    public async Task<int> RetryAsync(IEnumerable<string> ids, Func<string, CancellationToken, Task<PrecheckOutcome>> resend, CancellationToken ct)
    {
        var printed = 0;
        foreach (var id in ids.ToList())
            if ((await resend(id, ct)).IsPrinted)
                printed++;
        return printed;
    }

    private bool Change(Func<List<PrintFailureEntry>, bool> change)
    {
        lock (_gate)
        {
            if (!change(_entries)) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(_entries, Json));
            File.Move(_path + ".tmp", _path, true);
        }
        Changed?.Invoke();
        return true;
    }
}
