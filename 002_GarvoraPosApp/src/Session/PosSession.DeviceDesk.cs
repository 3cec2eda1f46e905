using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Garvora.Device;
using Garvora.Orders.Bill;
using Garvora.Pos.Money.GiftReceipt;
using Garvora.Pos.Print;

namespace Garvora.Pos.App.Session;

/// <summary>Что подключено к кассе: сканер (по мосту его не видно — считается, что его нет, пока не сказано иное).</summary>
public sealed record PosPeripherals(bool HasScanner);

/// <summary>Принтер документа точки: точка и принтер, выбранный для неё на этой кассе (null — принтер чеков моста).</summary>
public sealed record PosPrintTarget(string LocationId, string? DeviceId);

public sealed partial class PosSession
{
    private PosDeviceDesk? _device;

    /// <summary>Устройства кассы для документов с экрана: подключённое, принтер точки, шапка точки.</summary>
    public PosDeviceDesk Device => _device ??= new PosDeviceDesk(this);

    /// <summary>Ключ запомненного выбора принтера документов точки.</summary>
    public string StickyKey(string locationId) => "receipt:" + locationId;
}

public sealed class PosDeviceDesk(PosSession session)
{
    public Garvora.Device.StateCell<PosPeripherals> Peripherals { get; } = new(new PosPeripherals(false));

    /// <summary>Принтер по ключу выбора (<see cref="PosSession.StickyKey"/>); точка неизвестна — null.</summary>
    public Task<PosPrintTarget?> Resolve(string stickyKey)
    {
        var loc = stickyKey.StartsWith("receipt:", System.StringComparison.Ordinal) ? stickyKey["receipt:".Length..] : "";
        if (session.AllLocations.All(l => l.Id != loc)) return Task.FromResult<PosPrintTarget?>(null);
        return Task.FromResult<PosPrintTarget?>(new PosPrintTarget(loc, session.Prefs.DevicePrinter(loc).Receipt?.DeviceId));
    }

    /// <summary>Документ с шапкой точки: название и адрес сверху (валюта — для сумм, которые в нём будут).</summary>
    public PrintDocument LocationTo(PrintDocument doc, string locationId, string currency)
    {
        if (session.AllLocations.FirstOrDefault(l => l.Id == locationId) is not { } loc) return doc;
        var head = new List<PrintLine> { PrintLine.Of(loc.DisplayName, "center", true) };
        if (!string.IsNullOrWhiteSpace(loc.Address)) head.Add(PrintLine.Of(loc.Address!, "center"));
        return doc with { Lines = [.. head, .. doc.Lines] };
    }
}

/// <summary>Итог печати подарочного чека.</summary>
public readonly record struct GiftReceiptPrinted(PrintOutcomeKind Kind, string? Error);

/// <summary>Подарочный чек на бумагу: без цен, позиции с количеством, код продажи и срок обмена.</summary>
public static class GiftReceiptPrint
{
    public static async Task<GiftReceiptPrinted> Run(PosSession s, string? output, PosPrintTarget target,
        System.Func<PrintDocument, PrintDocument> locate, System.Func<string, PosGiftReceiptPrefs> prefsFor,
        IReadOnlyList<GiftReceiptSlip> slips, string? daysText)
    {
        if (slips.Count == 0) return new(PrintOutcomeKind.Failed, null);
        var prefs = prefsFor(s.Locale);
        var t = PosGiftReceiptTexts.ForLocale(prefs.Locale);
        var days = PosGiftReceipt.DaysOf(daysText) ?? prefs.ExchangeDays;
        var result = new GiftReceiptPrinted(PrintOutcomeKind.Ok, null);
        foreach (var slip in slips)
        {
            var lines = new List<PrintLine>
            {
                PrintLine.Of(t.Title, "center", true),
                PrintLine.Of(PosGiftReceiptTexts.Fill(t.ReceiptLine, "number", slip.Sale.Number.ToString(CultureInfo.InvariantCulture)), "center"),
                PrintLine.Rule,
            };
            foreach (var l in slip.Lines)
                lines.Add(PrintLine.Cols(l.Name, "×" + l.Qty.ToString("0.###", CultureInfo.InvariantCulture)));
            lines.Add(PrintLine.Rule);
            if (PosGiftReceipt.ExchangeUntil(slip.Sale.IssuedAt, days) is { } until)
                lines.Add(PrintLine.Of(PosGiftReceiptTexts.Fill(t.DaysUntil, "date", until.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)), "center"));
            if (slip.Code.Length > 0)
                lines.Add(new PrintLine { Type = "barcode", Code = slip.Code, Symbology = "code128", Align = "center" });
            var doc = locate(new PrintDocument(null, lines));
            var outcome = await s.SlipPrinter.PrintAsync(target.LocationId, doc, SlipPrinter.NewOpId(), s.PrecheckText(prefs.Locale), s.Life);
            result = outcome switch
            {
                PrecheckOutcome.Failed f => new(PrintOutcomeKind.Failed, f.Reason),
                PrecheckOutcome.Queued => new(PrintOutcomeKind.Queued, null),
                _ => result,
            };
            if (result.Kind == PrintOutcomeKind.Failed) break;
        }
        if (result.Error is { } error) s.ShowFlash(error);
        return result;
    }
}
