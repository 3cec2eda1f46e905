/*
 * Builds and prints a room-charge slip. The automatic path prints only at hotel locations, judged
 * by business type, and at most once per order id across the process. The manual path prints
 * whenever it is called. Both send the built document through the shared print routine.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Garvora.Core.Models;
using Garvora.Pos.Hotel;
using Garvora.Pos.Print;

namespace Garvora.Pos.App.Session;

/// <summary>Слип начисления на номер: что записано на счёт гостя, с местом для подписи.</summary>
public static partial class PosPaperDocs
{
    /// <summary>
    /// Shared by every session in the process and compared ordinally; it is read and written only
    /// under its own lock.
    /// </summary>
    private static readonly HashSet<string> RoomSlipsPrinted = new(System.StringComparer.Ordinal);

    /// <summary>Слип печатается в гостинице (по типу бизнеса точки).</summary>
    public static bool RoomChargeSlipOn(PosSession s, string? locationId) =>
        s.AllLocations.FirstOrDefault(l => l.Id == locationId) is { } loc && RoomCharge.IsHotel(loc.BusinessType);

    public static Task RoomChargeSlipAsync(PosSession s, LocationInfo loc, RoomChargeSlipInput input) =>
        PrintAsync(s, loc.Id, RoomChargeSlipDoc(s, input));

    /// <summary>Слип сам после начисления: один раз на заказ и только там, где слип включён.</summary>
    public static Task AutoRoomChargeSlipAsync(PosSession s, LocationInfo loc, RoomChargeSlipInput input, string orderId)
    {
        if (!RoomChargeSlipOn(s, loc.Id)) return Task.CompletedTask;
        // Add returns false for an id already present, so a repeated charge on the same order
        // returns without printing; the id is recorded before the print starts.
        lock (RoomSlipsPrinted)
            if (!RoomSlipsPrinted.Add(orderId)) return Task.CompletedTask;
        return RoomChargeSlipAsync(s, loc, input);
    }

    private static PrintDocument RoomChargeSlipDoc(PosSession s, RoomChargeSlipInput input)
    {
        var t = FolioSettleTexts.ForLocale(s.Locale);
        var w = new Screens.PosPrintDocsWords(s.Locale);
        var lines = new List<PrintLine> { PrintLine.Of(t.RoomChargeSlip, "center", true) };
        if (!string.IsNullOrWhiteSpace(input.HotelName)) lines.Add(PrintLine.Of(input.HotelName!, "center"));
        lines.Add(PrintLine.Of(System.DateTimeOffset.Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture), "center"));
        lines.Add(PrintLine.Rule);
        // The room row is skipped for an empty room name; the total below is input.Amount, not a
        // sum of the item rows.
        if (input.RoomName.Length > 0) lines.Add(PrintLine.Cols("№", input.RoomName, true));
        lines.Add(PrintLine.Of(input.Folio.Label));
        if (input.OrderNumber is { } no) lines.Add(PrintLine.Cols(w.Order, no));
        lines.Add(PrintLine.Rule);
        // Quantity keeps up to three decimals: 2 prints as ×2, 1.25 as ×1.25.
        foreach (var i in input.Items)
            lines.Add(PrintLine.Cols($"{i.Name} ×{i.Quantity.ToString("0.###", CultureInfo.InvariantCulture)}", Ui.Ux.Price(i.Total, input.Currency)));
        lines.Add(PrintLine.Rule);
        lines.Add(PrintLine.Cols(w.Total, Ui.Ux.Price(input.Amount, input.Currency), true));
        lines.Add(PrintLine.Of(" "));
        lines.Add(PrintLine.Of("______________________"));
        return new PrintDocument(null, lines);
    }
}
