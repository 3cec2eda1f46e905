using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Bill;
using Garvora.Pos.Print;
using Garvora.Print.Bridge;

namespace Garvora.Pos.App.Session;

/// <summary>
/// The guest's paper (pre-check) at a location: its template as this till prints it, its languages, who issues it,
/// the pay QR, tip hints, and printing it on the chosen printer or by role.
/// </summary>
public static class PosGuestPaper
{
    /// <summary>The location a template was taken for, so refining it reads that location's levels.</summary>
    private static readonly ConditionalWeakTable<PrintDocEffective, string> LocationOf = new();
    private static readonly Dictionary<(string Location, string Kind), PrintDocEffective> Loaded = new();

    /// <summary>The order's channel as the templates name it: its order type, dine-in without one.</summary>
    public static string Channel(OrderSummary order) => string.IsNullOrWhiteSpace(order.OrderType) ? "dine-in" : order.OrderType;

    /// <summary>
    /// The template of <paramref name="kind"/> at the location: as last read from its levels, else the catalogue's.
    /// Null — the catalogue has no such document.
    /// </summary>
    public static PrintDocEffective? Applied(PosSession s, string kind, string locationId, string? channel)
    {
        PrintDocEffective? doc;
        lock (Loaded)
            doc = Loaded.GetValueOrDefault((locationId, kind))
                  ?? (PosPrintDocCatalog.Current.Def(kind) is { } def ? PrintDocEffective.Of(def, new Dictionary<PrintDocLevel, JsonObject>()) : null);
        if (doc is not null) LocationOf.AddOrUpdate(doc, locationId);
        return doc;
    }

    /// <summary>
    /// The template with the owner's, the location's and this till's levels read now (kept for the next
    /// <see cref="Applied"/>); unreadable levels leave it as it was.
    /// </summary>
    public static async Task<PrintDocEffective?> WithCapsAsync(PosSession s, PrintDocEffective? doc, PrinterTarget? target, CancellationToken ct)
    {
        if (doc is null || !LocationOf.TryGetValue(doc, out var locationId)) return doc;
        try
        {
            var owner = await s.Auth.Sessions.CurrentOwnerIdAsync(ct);
            if (string.IsNullOrWhiteSpace(owner)) return doc;
            var layers = new PrintDocLayers(s.Storage, s.Auth.Sessions.Brand.DataBucket, owner, locationId, s.DeviceId);
            if (await layers.EffectiveAsync(doc.Def.Kind, ct) is not { } fresh) return doc;
            lock (Loaded) Loaded[(locationId, doc.Def.Kind)] = fresh;
            LocationOf.AddOrUpdate(fresh, locationId);
            return fresh;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            s.Log.Warn("bill", "шаблон пречека", e);
            return doc;
        }
    }

    /// <summary>
    /// The paper's languages: the location's (or the till's, as the template says) and, when the template asks for the
    /// guest's, the location's first guest language that differs.
    /// </summary>
    public static ReceiptLangs Langs(PosSession s, OrderSummary order, PrintDocEffective? doc)
    {
        var location = s.AllLocations.FirstOrDefault(l => l.Id == order.LocationId);
        var lang = doc?.Lang;
        var primary = lang?.Primary == "ui" || location?.Language is not { Length: > 0 } own ? s.Locale : own;
        var second = lang?.Second == "guest"
            ? location?.GuestLanguages.FirstOrDefault(g => !string.Equals(g, primary, StringComparison.OrdinalIgnoreCase))
            : null;
        return new ReceiptLangs(primary, second);
    }

    /// <summary>Who issues the paper: the location's name and, when the template keeps the block, its address.</summary>
    public static GuestPaperBranding Branding(PosSession s, string locationId, PrintDocEffective? doc)
    {
        var location = s.AllLocations.FirstOrDefault(l => l.Id == locationId);
        return new GuestPaperBranding(location?.DisplayName ?? locationId, doc?.Block("address") != false ? location?.Address : null);
    }

    /// <summary>The order's pay link for a QR on the paper, when the template keeps the block; null — none.</summary>
    public static async Task<string?> PayQrAsync(PosSession s, OrderSummary order, GuestPaperBranding branding, ReceiptLangs langs)
    {
        var doc = Applied(s, "pos.precheck", order.LocationId, Channel(order));
        if (doc?.Block("payQr", false) != true) return null;
        try { return (await s.Controller.QrPayLinkAsync(order, langs.Primary, s.Life))?.Url; }
        catch (HttpRequestException e) { s.Log.Warn("bill", "ссылка оплаты для пречека", e); return null; }
    }

    /// <summary>The location's tip presets (percent) for the tip hint; none — no hint.</summary>
    public static IReadOnlyList<double>? TipPresets(PosSession s, string locationId) =>
        s.AllLocations.FirstOrDefault(l => l.Id == locationId)?.TipPresets;

    /// <summary>
    /// Prints the paper as many times as its template sets: on the chosen printer (or the register's tape) through the
    /// bridge, or by role on the till's receipt printer. A paper that did not come out stays in the print failures under
    /// its key, for a repeat.
    /// </summary>
    public static async Task<PrecheckOutcome> PrintAsync(PosSession s, PrintDocEffective? doc, string locationId,
        PrintDocument printed, string opId, PrecheckTexts texts, string purpose, PrinterTarget? target, CancellationToken ct)
    {
        if (target is null) return await s.SlipPrinter.PrintAsync(locationId, printed.Copies(doc?.Copies ?? 1), opId, texts, ct);
        var link = await s.Bridge.DeviceLinkAsync(ct, false);
        if (!link.Reachable) return s.SlipPrinter.Failures.Add(opId, locationId, printed, "offline", texts.NoPrinter);
        var body = new JsonObject
        {
            ["printer"] = target.DeviceId, ["role"] = target.Fiscal ? "fiscal" : null, ["operationId"] = opId, ["purpose"] = purpose,
            ["copies"] = doc?.Copies ?? 1, ["text"] = printed.ToText(),
        };
        return await link.Send("POST", "/print", body.ToJsonString(), TimeSpan.FromSeconds(15), ct) switch
        {
            BridgeHttpReply.Answered { Status: 202 } => Done(new PrecheckOutcome.Queued()),
            BridgeHttpReply.Answered { Status: >= 200 and < 300 } => Done(target.Fiscal ? new PrecheckOutcome.Fiscal() : new PrecheckOutcome.Printed()),
            BridgeHttpReply.Answered fail => s.SlipPrinter.Failures.Add(opId, locationId, printed, "printer", $"{texts.PrinterError}: {fail.Status}"),
            BridgeHttpReply.NoAnswer none => s.SlipPrinter.Failures.Add(opId, locationId, printed, "offline", $"{texts.NoPrinter}: {none.Reason}"),
            _ => s.SlipPrinter.Failures.Add(opId, locationId, printed, "offline", texts.NoPrinter),
        };

        PrecheckOutcome Done(PrecheckOutcome o)
        {
            s.SlipPrinter.Failures.Dismiss(opId);
            return o;
        }
    }
}

/// <summary>A bill being printed: while one is, the till counts as busy.</summary>
public static class PosPrintTouch
{
    private static int _active;

    /// <summary>A print is going on.</summary>
    public static bool Active => Volatile.Read(ref _active) > 0;

    public static IDisposable Begin()
    {
        Interlocked.Increment(ref _active);
        return new Touch();
    }

    private sealed class Touch : IDisposable
    {
        private int _done;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) == 0) Interlocked.Decrement(ref _active);
        }
    }
}
