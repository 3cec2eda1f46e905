using Garvora.Device;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

/// <summary>Чек, в котором номер уже продан: его номер и когда выдан.</summary>
public sealed record SerialSaleReceipt(string? ReceiptId, long? Number, string? IssuedAt);

/// <summary>Продажа номера, не закрытая возвратом.</summary>
public sealed record SerialSale(string Serial, SerialSaleReceipt Receipt);

/// <summary>
/// Серийные номера и IMEI на новых строках: товар с учётом номера (<see cref="CdnMenuItem.Serial"/>) после
/// добавления спрашивает номер (<see cref="SerialAsk"/>, если экран подключился). Строка в несколько штук при
/// записи номера делится: номер получает одна штука, остаток — отдельная строка. Номер уходит с заказом.
/// </summary>
public sealed partial class PosOrderController
{
    private readonly HashSet<string> _serialDismissed = new(StringComparer.Ordinal);
    private bool _serialHost;

    /// <summary>Какой строке нужен номер сейчас (id строки); null — никакой.</summary>
    public StateCell<string?> SerialAsk { get; } = new(null);

    /// <summary>Меняется, когда меняются карточки товаров (меню перечитано).</summary>
    public StateCell<int> ItemCardsRev { get; } = new(0);

    /// <summary>Поиск продажи номера без возврата (чеки; их область подключает свой поиск). null — не проверяется.</summary>
    public Func<string, CancellationToken, Task<SerialSale?>>? SerialSoldLookup { get; set; }

    public void AttachSerialHost() => _serialHost = true;

    /// <summary>Номер можно править: чек открыт и не отправляется.</summary>
    public bool SerialCanEdit => Taking.Value is { Active: true, Submitting: false };

    /// <summary>Учёт номера товара; null — товар без номера.</summary>
    public CdnSerialTracking? SerialTrackingOf(string itemId) => MenuItem(itemId)?.Serial;

    private bool Tracked(TicketLine l) => PosSerial.IsActive(l) && SerialTrackingOf(l.ItemId) is not null;

    /// <summary>Строка для номера: выбранная, если ей нужен номер, иначе первая новая строка без номера.</summary>
    public string? SerialTargetLine(string? selectedLineId)
    {
        var lines = Taking.Value.Lines;
        if (lines.FirstOrDefault(l => l.LineId == selectedLineId) is { } sel && Tracked(sel)) return sel.LineId;
        return lines.FirstOrDefault(l => Tracked(l) && l.SerialNumber is null)?.LineId;
    }

    /// <summary>Строка чека (кроме <paramref name="lineId"/>) с тем же номером; null — номер в чеке свободен.</summary>
    public string? SerialTakenInTicket(string lineId, string serial) =>
        Taking.Value.AllLines.FirstOrDefault(l => l.LineId != lineId && string.Equals(l.SerialNumber, serial, StringComparison.OrdinalIgnoreCase))?.LineId;

    /// <summary>Продан ли номер и не возвращён (через <see cref="SerialSoldLookup"/>); сбой проверки — как «не найден».</summary>
    public async Task<SerialSale?> SerialSoldNotReturnedAsync(string serial, CancellationToken ct)
    {
        if (SerialSoldLookup is not { } lookup) return null;
        try { return await lookup(serial, ct); }
        catch (HttpRequestException) { return null; }
    }

    /// <summary>Записывает номер на новую строку (null — снимает). Строка в несколько штук делится: остаток —
    /// новая строка без номера (<see cref="LineEditResult.RestLineId"/>).</summary>
    public Task<LineEditResult> ApplyLineSerialAsync(string lineId, string? serial, CancellationToken ct)
    {
        if (!SerialCanEdit) return Task.FromResult(new LineEditResult(LineEditOutcome.SerialLocked, Say.SerialLocked(Taking.Value.Locale)));
        if (Taking.Value.Lines.FirstOrDefault(l => l.LineId == lineId) is not { } line || SerialTrackingOf(line.ItemId) is not { } tracking)
            return Task.FromResult(new LineEditResult(LineEditOutcome.NotFound));
        if (serial is not null)
        {
            var check = PosSerial.Check(serial, tracking.Kind);
            if (!check.Ok) return Task.FromResult(new LineEditResult(LineEditOutcome.Failed, check.Reason));
            serial = check.Value!;
            if (SerialTakenInTicket(lineId, serial) is not null)
                return Task.FromResult(new LineEditResult(LineEditOutcome.SerialConflict, Say.SerialInTicket(Taking.Value.Locale)));
        }
        string? rest = null;
        if (serial is not null && line.Quantity > 1 && !line.SoldByWeight)
        {
            rest = NewLineId();
            var restLine = line with { LineId = rest, Quantity = line.Quantity - 1, SerialNumber = null };
            Set(t => t with
            {
                Lines = t.Lines.SelectMany(l => l.LineId == lineId ? [l with { Quantity = 1, SerialNumber = serial }, restLine] : new[] { l }).ToList(),
            });
        }
        else
        {
            EditLine(lineId, l => l with { SerialNumber = serial });
        }
        _serialDismissed.Remove(lineId);
        return Task.FromResult(new LineEditResult(LineEditOutcome.Done, RestLineId: rest));
    }

    /// <summary>Номер не дали (окно закрыто): про эту строку больше не спрашиваем сами.</summary>
    public void SerialDismiss(string lineId) => _serialDismissed.Add(lineId);

    /// <summary>После добавления: новой строке с учётом номера — вопрос.</summary>
    private void AskSerial()
    {
        if (!_serialHost) return;
        var line = Taking.Value.Lines.LastOrDefault(l => Tracked(l) && l.SerialNumber is null && !_serialDismissed.Contains(l.LineId));
        if (line is not null) SerialAsk.Value = line.LineId;
    }
}
