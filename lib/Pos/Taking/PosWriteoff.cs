/*
 * Turns ticket lines into write-off items, then builds a journal record or a receipt-tape act from
 * the cashier's draft. ItemsOf drops companion lines and lines without a positive quantity, and
 * joins option names into one comma-separated string. Record and Blank both read those same items.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Orders.Taking;
using Garvora.Pos.Print;

namespace Garvora.Pos.Taking;

/// <summary>Позиция списания: название, выбранные опции строкой, количество.</summary>
public sealed record PosWriteoffItem(string ItemId, string? VariantId, string ItemName, string? OptionsText, double Quantity);

/// <summary>Что кассир выбрал в окне списания: причина, комментарий, печатать ли акт.</summary>
public sealed record PosWriteoffDraft(string Reason, string Note, bool Print);

/// <summary>Списание позиций чека: причины, позиции из строк чека, запись журнала и акт на бумаге.</summary>
public static class PosWriteoff
{
    /// <summary>Причины списания; первая — выбранная по умолчанию.</summary>
    public static IReadOnlyList<string> Reasons { get; } = ["waste", "spoiled", "broken", "staff", "other"];

    /// <summary>
    /// Up to three decimals with a dot in every culture: 2 gives "2", 0.35 gives "0.35", and
    /// 1.23456 rounds to "1.235".
    /// </summary>
    public static string Qty(double q) => q.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Позиции из строк чека (сопутствующие и пустые не списываются).</summary>
    public static IReadOnlyList<PosWriteoffItem> ItemsOf(IEnumerable<TicketLine> lines) =>
        lines.Where(l => !l.IsCompanion && l.Quantity > 0)
            .Select(l => new PosWriteoffItem(l.ItemId, l.VariantId, l.Name,
                l.OptionNames.Count > 0 ? string.Join(", ", l.OptionNames) : null, l.Quantity))
            .ToList();

    /// <summary>Запись журнала списаний точки.</summary>
    public static JsonObject Record(string locationId, IReadOnlyList<PosWriteoffItem> items, PosWriteoffDraft d, string? bySub, string? byName,
        string? approvedBy, DateTimeOffset at) => new()
    {
        ["locationId"] = locationId, ["reason"] = d.Reason, ["note"] = d.Note.Trim().Length > 0 ? d.Note.Trim() : null,
        ["by"] = bySub, ["byName"] = byName, ["approvedBy"] = approvedBy, ["at"] = at.ToString("O"),
        ["items"] = new JsonArray(items.Select(i => (JsonNode)new JsonObject
        {
            // The quantity goes into the journal as the raw number. Only the printed act formats
            // it through Qty. Options stay null when the line had none.
            ["itemId"] = i.ItemId, ["variantId"] = i.VariantId, ["name"] = i.ItemName, ["options"] = i.OptionsText, ["qty"] = i.Quantity,
        }).ToArray()),
    };

    /// <summary>Акт списания на чековой ленте.</summary>
    public static PrintDocument Blank(string title, string reasonLabel, string reason, IReadOnlyList<PosWriteoffItem> items, string note,
        string? byName, DateTimeOffset at)
    {
        // The act opens with a centred bold title, then the write-off time as local "dd.MM.yyyy
        // HH:mm", then a rule.
        var lines = new List<PrintLine>
        {
            new() { Text = title, Align = "center", Bold = true },
            new() { Text = at.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture), Align = "center" },
            new() { Type = "rule" },
        };
        // Each item becomes a two-column row, for example "Latte (oat milk)" on the left and "× 2"
        // on the right.
        lines.AddRange(items.Select(i => new PrintLine
            { Type = "cols", Left = i.ItemName + (i.OptionsText is { } o ? " (" + o + ")" : ""), Right = "× " + Qty(i.Quantity) }));
        lines.Add(new PrintLine { Type = "rule" });
        // The reason is printed as passed in, after its label, since Blank does no lookup of
        // reason codes itself.
        lines.Add(new PrintLine { Text = reasonLabel + ": " + reason });
        // A note that is only whitespace is left off the act, and a kept note is printed trimmed.
        if (note.Trim().Length > 0) lines.Add(new PrintLine { Text = note.Trim() });
        // The staff name line appears only when a name is known.
        if (byName is not null) lines.Add(new PrintLine { Text = byName });
        return new PrintDocument(null, lines);
    }
}
