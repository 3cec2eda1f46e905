using System.Text.Json.Nodes;
using Garvora.Print.Bridge;
using Garvora.Pos.Service.LabelPrint;
using Garvora.Print.Render;

namespace Garvora.Pos.Print.Client;

/// <summary>
/// Печать этикеток на принтер этикеток через мост (POST /print/label): размер этикетки, её текст, код (символика и
/// данные) и код растром PNG (8 точек на мм). Каждая копия — своё задание со своим ключом операции.
/// </summary>
public sealed class RasterDevicePrinter
{
    public const string LabelPrinter = "printer-label";
    private readonly Func<CancellationToken, bool, Task<BridgeLink>> _link;
    private readonly Func<string?> _printer;

    /// <param name="printer">Принтер этикеток (id устройства моста); null — принтер этикеток моста.</param>
    public RasterDevicePrinter(Func<CancellationToken, bool, Task<BridgeLink>> link, Func<string?> printer)
    {
        _link = link;
        _printer = printer;
    }

    /// <summary>Принтер этикеток кассы: мост из настроек печати сеанса, принтер — выбранный владельцем.</summary>
    public RasterDevicePrinter(PosPrintSettings settings, Func<string?> printer, Func<string> bucket)
        : this(settings.Link, printer)
    {
    }

    /// <summary>Печатает копии задания по его шаблону, с новым ключом операции; ответ — сколько копий принял мост.</summary>
    public Task<int> PrintAsync(LabelJob job, CancellationToken ct) =>
        PrintAsync(job, job.Settings ?? new PosLabelSettings(), Guid.NewGuid().ToString("N"), ct);

    /// <summary>Печатает копии задания; ответ — сколько копий принял мост.</summary>
    public async Task<int> PrintAsync(LabelJob job, PosLabelSettings settings, string opId, CancellationToken ct)
    {
        var link = await _link(ct, false);
        if (!link.Reachable) return 0;
        var body = new JsonObject
        {
            ["printer"] = _printer() ?? LabelPrinter,
            ["widthMm"] = settings.WidthMm,
            ["heightMm"] = settings.HeightMm,
            ["text"] = PosLabelSheet.ThermalDocument(job.Data, settings).ToText(),
        };
        if (job.Data.Code is { } code)
        {
            var sym = job.Data.CodeSymbology == Symbology.Auto ? Symbology.Code128 : job.Data.CodeSymbology;
            body["barcode"] = new JsonObject { ["symbology"] = LabelWire.Wire(sym), ["data"] = code };
            if (Barcodes.Linear(code, sym) is { } modules)
                body["png"] = Convert.ToBase64String(Barcodes.Png(modules, 2, (int)(settings.HeightMm * 8 / 3)));
        }
        var printed = 0;
        for (var i = 0; i < job.Copies; i++)
        {
            body["operationId"] = job.Copies == 1 ? opId : $"{opId}-{i + 1}";
            if (await link.Send("POST", "/print/label", body.ToJsonString(), TimeSpan.FromSeconds(15), ct)
                is BridgeHttpReply.Answered { Status: >= 200 and < 300 })
                printed++;
        }
        return printed;
    }
}
