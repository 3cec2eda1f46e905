using System.IO;
using Avalonia.Controls;
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Pos.Inventory.Movement;
using Garvora.Pos.Service.LabelPrint;
using Garvora.Pos.App.Ui;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView
{
    /// <summary>A caption line (the membership plan cards).</summary>
    private static TextBlock Caption(string text) => Ux.Caption(text);

    /// <summary>The question mark beside a queue row: a required one in the danger color, an optional one muted.</summary>
    private static TextBlock Question(QuestionKind kind)
    {
        var mark = Ux.Text("?", "Garvora.Text.Caption", bold: kind == QuestionKind.Required, wrap: false);
        mark.Res(TextBlock.ForegroundProperty, kind == QuestionKind.Required ? "Pos.DangerText" : "Pos.TextSecondary");
        return mark;
    }

    private InventoryMovementJournal? _movements;

    /// <summary>The till's stock-movement journal (labels printed on goods), sent to the owner's cloud data.</summary>
    private InventoryMovementJournal Journal() => _movements ??= new InventoryMovementJournal(
        Path.Combine(Session.DataRoot, "inventory-movements.json"), Session.Storage,
        () => Session.Auth.Sessions.Brand.DataBucket, ct => Session.Auth.Sessions.CurrentOwnerIdAsync(ct),
        () => (_ui.Location ?? Session.CurrentLocation)?.Id);

    /// <summary>The location's menu products a label design can apply to (every item of its categories).</summary>
    private static IReadOnlyList<LabelProduct> ResolveMembers(LocationInfo? location, IReadOnlyList<CdnCategory> categories) =>
        location is null ? [] : categories.SelectMany(c => c.Items.Select(i => new LabelProduct(i.Id, i.Name, i.Price,
                i.Unit ?? (i.SoldByWeight == true ? "kg" : "pcs"), i.SoldByWeight == true,
                string.IsNullOrWhiteSpace(i.Barcode) ? null : i.Barcode.Trim(), i.PosCode, c.Name)))
            .DistinctBy(p => p.Id).ToList();
}
