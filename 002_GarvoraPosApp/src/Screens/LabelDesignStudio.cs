/*
 * Edits the label size of one product in a modal dialog: two millimetre inputs start from the
 * saved size or 58×40, template chips copy a template's size into them, and a button stores the
 * typed size as a new location template and redraws the chips. The save gate, the template button
 * and the final catalog write all read the size through the local `Typed` parser, so they share
 * one validated value. Confirming the dialog writes the size to the catalog under the line's item
 * id.
 */
using System.Globalization;
using Avalonia.Controls;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Service.LabelPrint;
using Garvora.UI.Controls;
using Garvora.UI.Localization;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// The label studio of one product: its own label size (saved in the catalog, the location's menu), picked from the
/// location's templates or typed, and the size kept as a new template for the location.
/// </summary>
public static class LabelDesignStudio
{
    /// <summary>Opens the studio over <paramref name="host"/> for the product of line <paramref name="m"/>.</summary>
    public static async Task Open(Control host, TicketLine m, LabelDesignDeps deps,
        Func<string, LabelDimensions, CancellationToken, Task> SaveCatalogProduct, string sourceCategory,
        LabelDimensions? savedDimensions)
    {
        var t = PosLabelPrintTexts.ForLocale(GarvoraLanguage.Current);
        var size = savedDimensions ?? new LabelDimensions(58, 40);
        var width = Ux.Input(Ux.Id("label-design-width"), t.Width + ", " + t.Mm, Mm(size.WidthMm));
        var height = Ux.Input(Ux.Id("label-design-height"), t.Height + ", " + t.Mm, Mm(size.HeightMm));
        var templates = new WrapPanel();
        // Only the count is used, and the caption shows it only when it is above zero.
        var members = deps.Members().Count;

        // Commas become dots, so "58,5" parses as 58.5 under the invariant culture. Both sides
        // must lie in (0, 200], so "0" or "250" yields null.
        LabelDimensions? Typed() =>
            double.TryParse((width.Text ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var w)
            && double.TryParse((height.Text ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var h)
            && w is > 0 and <= 200 && h is > 0 and <= 200
                ? new LabelDimensions(w, h) : null;

        void ShowTemplates()
        {
            // Cleared first so a refresh after saving a template does not duplicate the chips.
            templates.Children.Clear();
            foreach (var tpl in deps.Templates())
            {
                var chip = Ux.Chip(tpl.Name + " · " + Mm(tpl.WidthMm) + "×" + Mm(tpl.HeightMm), false,
                    Ux.Id("label-design-template-" + tpl.Id), () =>
                    {
                        width.Text = Mm(tpl.WidthMm);
                        height.Text = Mm(tpl.HeightMm);
                    });
                chip.Margin = new Avalonia.Thickness(0, 0, 8, 8);
                templates.Children.Add(chip);
            }
        }

        var asTemplate = Ux.Button(t.DesignAsTemplate, Ux.Id("label-design-as-template"), async () =>
        {
            if (Typed() is not { } d) return;
            // The id is the first 8 of the 32 hex digits of a new GUID. The name uses the product
            // name when the source category is empty, e.g. "Cakes 58×40".
            await deps.SaveTemplate(new LabelDesignTemplate(Guid.NewGuid().ToString("N")[..8],
                (sourceCategory.Length > 0 ? sourceCategory : m.Name) + " " + Mm(d.WidthMm) + "×" + Mm(d.HeightMm),
                d.WidthMm, d.HeightMm, null));
            ShowTemplates();
        });
        ShowTemplates();
        var dialog = new GarvoraDialog
        {
            Title = t.DesignTitle + " · " + m.Name,
            PrimaryText = t.DesignSave,
            SecondaryText = t.Cancel,
            Content = Ux.Column(8,
                Ux.Caption(t.DesignFrom.Replace("{name}", sourceCategory, StringComparison.Ordinal)
                           + (members > 0 ? " · " + members + " " + t.LabelsCount : "")),
                Ux.Section(t.DesignTemplates), templates,
                Ux.Row(8, width, height), asTemplate),
        };
        dialog.BeforePrimary = () => Typed() is not null;
        // `Typed` is read again after the dialog closes, so the saved size is whatever the inputs
        // hold at that moment.
        if (await GarvoraDialogs.ShowAsync(host, dialog) && Typed() is { } dims)
            await SaveCatalogProduct(m.ItemId, dims, CancellationToken.None);
    }

    /// <summary>
    /// Whole values print without a decimal point: 58 gives "58" and 40.5 gives "40.5".
    /// </summary>
    private static string Mm(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);
}
