/*
 * Builds the label-printing panel from the current label settings and the panel's product state,
 * returning a three-column grid. The left column holds a preview of one sample label, notes about
 * what will print, and the print button. The right column holds the settings controls followed by
 * the product list. Every settings control sends `Update` a lambda that returns a `with` copy of
 * the settings record with one property changed. While `settings` is null, only a loading message
 * is returned.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Service.LabelPrint;
using Garvora.Print.Label;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    private sealed partial class LabelsPanel
    {
        internal Control Build()
        {
            // Copying `settings` into `current` gives the rest of the method one non-null snapshot
            // to read from; until settings exist, the panel shows only the muted loading text.
            if (settings is not { } current)
                return Ux.Muted(t.Loading);

            var fields = current.Fields;
            var toSheet = current.Output == LabelOutput.Sheet;
            var listed = ListedProducts();
            var selected = SelectedProducts();
            var labelCount = TotalLabelCount();
            // `SheetCapacity` returns a triple, and only its third element is used here: the
            // number of labels that fit on one sheet.
            var (_, _, perSheet) = PosLabelSettingsRules.SheetCapacity(current);
            // The style section and the which-price note apply to every template except Warehouse,
            // so both the Price and Shelf templates count as styled.
            var styled = current.Template != LabelTemplate.Warehouse;
            // Promo is not a template of its own. It is the Price template with `PriceTag.Promo`
            // set, so the flag only counts when the template is Price.
            var isPromo = current.Template == LabelTemplate.Price && current.PriceTag.Promo;
            var mm = t.Mm;

            // Left column: preview plus the notes that explain what will print.
            var preview = Ux.Column(6);
            preview.Children.Add(Ux.Section(t.Preview));
            // The preview shows a single label: the first selected product, else the first listed
            // product, else `products[0]`. That last fallback needs `products` to hold at least
            // one item.
            var sample = selected.FirstOrDefault() ?? listed.FirstOrDefault() ?? products[0];
            preview.Children.Add(BuildPreview(ToLabel(sample), current));

            // The width and height use the "0.##" format, which drops trailing zeros. For example,
            // 57.5 × 40 with 12 labels becomes "57.5×40 <mm> · 12 <labels>", using the current
            // culture's decimal separator.
            var summary =
                $"{current.WidthMm.ToString("0.##", CultureInfo.CurrentCulture)}×{current.HeightMm.ToString("0.##", CultureInfo.CurrentCulture)} {mm} · {labelCount} {t.LabelsCount}";
            // The per-sheet count is appended only for sheet output and only when the computed
            // capacity is positive.
            if (toSheet && perSheet > 0)
                summary += " · " + PosPriceTagTexts.Fill(pt.PerSheet, "n", perSheet.ToString(CultureInfo.CurrentCulture));
            preview.Children.Add(Ux.Muted(summary));

            // `cells` is the grid the user asked for. When fewer labels fit than that, a warning
            // appears: for 3 × 8 = 24 requested cells with 21 that fit, the text gets "fit" = 21
            // and "n" = 24.
            var cells = current.Cols * current.Rows;
            if (toSheet && perSheet < cells)
            {
                // `Fill` runs twice on the same template. The first call substitutes the "fit"
                // placeholder, and the second call, at the banner, substitutes "n" in that result.
                var overflow = PosPriceTagTexts.Fill(pt.SheetOverflow, "fit", perSheet.ToString(CultureInfo.CurrentCulture));
                preview.Children.Add(Ux.Banner(
                    PosPriceTagTexts.Fill(overflow, "n", cells.ToString(CultureInfo.CurrentCulture)),
                    BannerTone.Warning, Ux.Id("label-sheet-overflow")));
            }
            // The PDF hint appears only for sheet output. The which-price note appears only when
            // prices are printed on a styled template.
            if (toSheet)
                preview.Children.Add(Ux.Group(Ux.Id("label-pdf-hint"), Ux.Caption(pt.PdfHint), pt.PdfHint));
            if (fields.Price && styled)
                preview.Children.Add(Ux.Group(Ux.Id("label-which-price"), Ux.Caption(pt.WhichPrice), pt.WhichPrice));
            if (current.Output == LabelOutput.Thermal)
                preview.Children.Add(Ux.Banner(t.ThermalAsciiNote, BannerTone.Warning, null));

            // Both counts are taken over all `shelfPrices` entries, not just the listed products.
            // Each note appears only when the price field is enabled and its count is non-zero.
            var overridden = shelfPrices.Values.Count(sp => sp.IsOverride);
            var stale = shelfPrices.Values.Count(sp => sp.IsStale);
            if (fields.Price && overridden > 0)
            {
                preview.Children.Add(Ux.Group(Ux.Id("label-override-note"),
                    Ux.Caption(PosLabelPriceNoteTexts.Fill(cp.LabelsOverrideNote, "n", overridden.ToString(CultureInfo.CurrentCulture))),
                    cp.LabelsOverrideNote));
            }
            if (fields.Price && stale > 0)
            {
                preview.Children.Add(Ux.Banner(
                    PosLabelPriceNoteTexts.Fill(cp.LabelsStaleNote, "n", stale.ToString(CultureInfo.CurrentCulture)),
                    BannerTone.Warning, Ux.Id("label-stale-note")));
            }

            // The tracked-product note counts over all `products`. It is shown only when the
            // expiry field is switched on.
            var tracked = products.Count(IsShelfLifeTracked);
            if (tracked > 0 && fields.Expiry)
            {
                preview.Children.Add(Ux.Group(Ux.Id("sl-label-tracked-note"),
                    Ux.Caption(PosLabelShelfLifeTexts.Fill(sl.BulkTrackedSkipped, "n", tracked.ToString(CultureInfo.CurrentCulture))),
                    sl.BulkTrackedSkipped));
            }

            var print = Ux.Button("🖨\uFE0F " + t.OutputThermal, Ux.Id("label-print-thermal"), PrintLabels,
                ButtonKind.Normal, !busy && labelCount > 0);
            print.HorizontalAlignment = HorizontalAlignment.Left;
            preview.Children.Add(print);
            // An optional status message is shown under the print button whenever `message` is
            // non-null.
            if (message is { } text)
                preview.Children.Add(Ux.Group(Ux.Id("label-message"), Ux.Muted(text), text));

            // Right column: the label settings.
            var options = Ux.Column(10);

            // This table has two Price entries that differ only in the Promo flag. A chip is
            // selected when both the template and `isPromo` match; because `isPromo` is false for
            // other templates, the Warehouse and Shelf chips match with Promo false.
            var templates = new (LabelTemplate Template, bool Promo, string Key, string Label)[]
            {
                (LabelTemplate.Warehouse, false, "warehouse", t.TplWarehouse),
                (LabelTemplate.Price, false, "price", t.TplPrice),
                (LabelTemplate.Price, true, "promo", pt.TplPromo),
                (LabelTemplate.Shelf, false, "shelf", t.TplShelf),
            };
            var templateChips = new List<Control>();
            foreach (var (template, promo, key, label) in templates)
            {
                // Clicking a chip sets `Template` and `PriceTag.Promo` together. As a result,
                // choosing plain Price or any other template clears the promo flag.
                templateChips.Add(Ux.Chip(label, current.Template == template && isPromo == promo,
                    Ux.Id("inv-labels-template-" + key),
                    () => Update(s => s with { Template = template, PriceTag = s.PriceTag with { Promo = promo } })));
            }
            options.Children.Add(Ux.Labeled(t.LabelTemplate, Ux.Wrap(templateChips.ToArray())));

            // There are two output chips, one for sheet and one for thermal. Each click replaces
            // only the `Output` property.
            var outputs = new (LabelOutput Output, string Key, string Label)[]
            {
                (LabelOutput.Sheet, "sheet", t.OutputSheet),
                (LabelOutput.Thermal, "thermal", t.OutputThermal),
            };
            var outputChips = new List<Control>();
            foreach (var (output, key, label) in outputs)
            {
                outputChips.Add(Ux.Chip(label, current.Output == output, Ux.Id("inv-labels-output-" + key),
                    () => Update(s => s with { Output = output })));
            }
            options.Children.Add(Ux.Labeled(t.LabelOutput, Ux.Wrap(outputChips.ToArray())));
            options.Children.Add(Ux.Caption(t.LabelOutputHint));

            var sizes = Ux.Column(4);
            sizes.Children.Add(Ux.Caption(pt.SizeSheet));
            var sheetChips = new List<Control>();
            // Sheet preset chips show their capacity as `Cols * Rows`; a 3 × 7 preset, for
            // example, reads "… · 21" per sheet. Roll presets show only their label. Both kinds
            // call `SelectPreset`.
            foreach (var preset in PosLabelPresets.PriceTag)
            {
                var perPreset = preset.Cols * preset.Rows;
                sheetChips.Add(Ux.Chip(
                    $"{preset.Label} {mm} · {PosPriceTagTexts.Fill(pt.PerSheet, "n", perPreset.ToString(CultureInfo.CurrentCulture))}",
                    current.SizePreset == preset.Id, Ux.Id("inv-labels-size-" + preset.Id),
                    () => SelectPreset(preset)));
            }
            sizes.Children.Add(Ux.Wrap(sheetChips.ToArray()));
            sizes.Children.Add(Ux.Caption(pt.SizeRoll));
            var rollChips = new List<Control>();
            foreach (var preset in PosLabelPresets.Roll)
            {
                rollChips.Add(Ux.Chip(preset.Label, current.SizePreset == preset.Id,
                    Ux.Id("inv-labels-size-" + preset.Id), () => SelectPreset(preset)));
            }
            sizes.Children.Add(Ux.Wrap(rollChips.ToArray()));
            options.Children.Add(Ux.Labeled(t.LabelSize, Ux.Group(Ux.Id("inv-labels-size"), sizes, t.LabelSize)));

            // Free width and height fields appear only when the preset id is the literal "custom".
            // Width is given the range 10–210 and height 10–297, in millimetres.
            if (current.SizePreset == "custom")
            {
                options.Children.Add(Ux.Wrap(new Control[]
                {
                    NumberField(t.Width + " (" + mm + ")", "inv-labels-width", current.WidthMm, 10, 210,
                        (s, v) => s with { WidthMm = v }),
                    NumberField(t.Height + " (" + mm + ")", "inv-labels-height", current.HeightMm, 10, 297,
                        (s, v) => s with { HeightMm = v }),
                }));
            }

            // Page size, grid and spacing controls appear only for sheet output. The page size is
            // stored as the literal string "A4" or "Letter". The range arguments are 1–12 columns,
            // 1–20 rows, 0–30 mm of margin and 0–20 mm of gutter.
            if (toSheet)
            {
                options.Children.Add(Ux.Section(t.SheetLayout));
                var pageChips = new List<Control>();
                foreach (var pageSize in new[] { "A4", "Letter" })
                {
                    pageChips.Add(Ux.Chip(pageSize, current.PageSize == pageSize,
                        Ux.Id("inv-labels-page-size-" + pageSize),
                        () => Update(s => s with { PageSize = pageSize })));
                }
                options.Children.Add(Ux.Labeled(t.PageSize, Ux.Wrap(pageChips.ToArray())));
                options.Children.Add(Ux.Wrap(new Control[]
                {
                    NumberField(t.Columns, "inv-labels-cols", current.Cols, 1, 12, (s, v) => s with { Cols = v }),
                    NumberField(t.Rows, "inv-labels-rows", current.Rows, 1, 20, (s, v) => s with { Rows = v }),
                    NumberField(t.Margins + " (" + mm + ")", "inv-labels-margin", current.MarginMm, 0, 30,
                        (s, v) => s with { MarginMm = v }),
                    NumberField(t.Gutter + " (" + mm + ")", "inv-labels-gutter", current.GutterMm, 0, 20,
                        (s, v) => s with { GutterMm = v }),
                }));
            }

            options.Children.Add(Ux.Section(t.FieldsSection));
            // Each row pairs a key used in the control id, a label, the current flag value, and a
            // function that returns a `LabelFields` copy with that one flag replaced.
            var fieldRows = new (string Key, string Label, bool On, Func<LabelFields, bool, LabelFields> Apply)[]
            {
                ("name", t.FieldName, fields.Name, (f, v) => f with { Name = v }),
                ("price", t.FieldPrice, fields.Price, (f, v) => f with { Price = v }),
                ("barcode", t.FieldBarcode, fields.Barcode, (f, v) => f with { Barcode = v }),
                ("barcodeText", t.FieldBarcodeText, fields.BarcodeText, (f, v) => f with { BarcodeText = v }),
                ("qr", t.FieldQr, fields.Qr, (f, v) => f with { Qr = v }),
                ("unit", t.FieldUnit, fields.Unit, (f, v) => f with { Unit = v }),
                ("category", t.FieldCategory, fields.Category, (f, v) => f with { Category = v }),
                ("storage", t.FieldStorage, fields.Storage, (f, v) => f with { Storage = v }),
                ("expiry", t.FieldExpiry, fields.Expiry, (f, v) => f with { Expiry = v }),
                ("packedDate", t.FieldPacked, fields.PackedDate, (f, v) => f with { PackedDate = v }),
                ("supplier", t.FieldSupplier, fields.Supplier, (f, v) => f with { Supplier = v }),
            };
            var fieldToggles = new List<Control>();
            foreach (var (key, label, on, apply) in fieldRows)
            {
                // The toggle writes `!on`, where `on` is the value captured when this panel was
                // built. It does not re-read `s.Fields`, so each click flips the flag relative to
                // the state that was rendered.
                fieldToggles.Add(Toggle(label, on, Ux.Id("inv-labels-field-" + key),
                    () => Update(s => s with { Fields = apply(s.Fields, !on) })));
            }
            options.Children.Add(Ux.Wrap(fieldToggles.ToArray()));

            // Each symbology chip id uses `LabelWire.Wire` for its suffix, not the display label.
            // Auto uses translated text; the other labels are fixed symbology names.
            var symbologies = new (Symbology Symbology, string Label)[]
            {
                (Symbology.Auto, t.Auto),
                (Symbology.Code128, "CODE128"),
                (Symbology.Ean13, "EAN-13"),
                (Symbology.Ean8, "EAN-8"),
                (Symbology.UpcA, "UPC-A"),
            };
            var symbologyChips = new List<Control>();
            foreach (var (symbology, label) in symbologies)
            {
                symbologyChips.Add(Ux.Chip(label, current.Symbology == symbology,
                    Ux.Id("inv-labels-symbology-" + LabelWire.Wire(symbology)),
                    () => Update(s => s with { Symbology = symbology })));
            }
            options.Children.Add(Ux.Labeled(t.Symbology, Ux.Wrap(symbologyChips.ToArray())));
            options.Children.Add(Toggle(t.AutoInternalBarcode, current.AutoInternalBarcode,
                Ux.Id("inv-labels-auto-internal"), ToggleAutoInternalBarcode));

            // Font scale is a double, so a chip counts as selected when it lies within 0.001 of
            // the stored value. The id is formatted with the invariant culture, so 0.8 always
            // yields "0.8" and never "0,8".
            var scales = new (double Scale, string Label)[] { (0.8, "S"), (1.0, "M"), (1.2, "L"), (1.4, "XL") };
            var scaleChips = new List<Control>();
            foreach (var (scale, label) in scales)
            {
                scaleChips.Add(Ux.Chip(label, Math.Abs(current.FontScale - scale) < 0.001,
                    Ux.Id("inv-labels-font-scale-" + scale.ToString(CultureInfo.InvariantCulture)),
                    () => Update(s => s with { FontScale = scale })));
            }
            options.Children.Add(Ux.Labeled(t.FontScale, Ux.Wrap(scaleChips.ToArray())));

            // Text inputs commit on LostFocus rather than on every keystroke, and null text is
            // stored as an empty string. The promo text box appears only for the promo variant,
            // and cut lines only for sheet output.
            if (styled)
            {
                var style = Ux.Column(6);
                style.Children.Add(Ux.Section(pt.StyleSection));
                if (isPromo)
                {
                    var promoBox = Ux.Input(Ux.Id("price-tag-promo-text"), pt.PromoText, current.PriceTag.PromoText,
                        false, false, 40);
                    promoBox.LostFocus += (_, _) =>
                        Update(s => s with { PriceTag = s.PriceTag with { PromoText = promoBox.Text ?? "" } });
                    style.Children.Add(Ux.Labeled(pt.PromoText, promoBox));
                    style.Children.Add(Ux.Caption(pt.PromoHint));
                }
                style.Children.Add(Toggle(pt.UnitPrice, current.PriceTag.UnitPrice, Ux.Id("inv-labels-unit-price"),
                    ToggleUnitPrice));
                style.Children.Add(Ux.Caption(pt.UnitPriceHint));
                var storeBox = Ux.Input(Ux.Id("price-tag-store-name"), pt.StoreName, current.PriceTag.StoreName,
                    false, false, 60);
                storeBox.LostFocus += (_, _) =>
                    Update(s => s with { PriceTag = s.PriceTag with { StoreName = storeBox.Text ?? "" } });
                style.Children.Add(Ux.Labeled(pt.StoreName, storeBox));
                if (toSheet)
                {
                    style.Children.Add(Toggle(pt.CutLines, current.PriceTag.CutLines, Ux.Id("inv-labels-cut-lines"),
                        ToggleCutLines));
                }
                options.Children.Add(Ux.Group(Ux.Id("price-tag-style"), style, pt.StyleSection));
            }

            // Product list: optional selection filters, then one row per listed product.
            var list = Ux.Column(6);
            // The selection filters appear only when `showSelection` is set. The "all" chip counts
            // products passing `InScope`, and the "changed" chip counts products whose id is in
            // `ChangedProductIds()`.
            if (showSelection)
            {
                var changed = ChangedProductIds();
                var selection = Ux.Column(4);
                var filters = new (bool Changed, string Key, int Count)[]
                {
                    (false, "all", products.Count(InScope)),
                    (true, "changed", products.Count(p => changed.Contains(p.Id))),
                };
                var filterChips = new List<Control>();
                foreach (var (changedOnly, key, count) in filters)
                {
                    // A filter chip is selected when its flag equals `onlyChanged`. Clicking it
                    // passes that same flag to `SetOnlyChanged`.
                    filterChips.Add(Ux.Chip(
                        PosPriceTagTexts.Fill(changedOnly ? pt.FilterChanged : pt.FilterAll, "n",
                            count.ToString(CultureInfo.CurrentCulture)),
                        onlyChanged == changedOnly, Ux.Id("inv-labels-filter-changed-" + key),
                        () => SetOnlyChanged(changedOnly)));
                }
                selection.Children.Add(Ux.Wrap(filterChips.ToArray()));
                if (onlyChanged)
                    selection.Children.Add(Ux.Caption(pt.FilterChangedHint));

                // `OfType<string>` drops products with a null category, and duplicates are removed
                // with ordinal comparison. The category chips appear only when there are at least
                // two distinct categories.
                var categories = products.Select(CategoryOf).OfType<string>().Distinct(StringComparer.Ordinal).ToList();
                if (categories.Count > 1)
                {
                    // The "all categories" chip counts as selected when `categoryFilter` is the
                    // empty string, and clicking it calls `ClearCategoryFilter`.
                    var categoryChips = new List<Control>
                    {
                        Ux.Chip(pt.AllCategories, categoryFilter.Length == 0, Ux.Id("label-category-all"),
                            ClearCategoryFilter),
                    };
                    foreach (var category in categories)
                    {
                        categoryChips.Add(Ux.Chip(CategoryLabel(category), categoryFilter == category,
                            Ux.Id("label-category-" + category), () => SelectCategory(category)));
                    }
                    selection.Children.Add(Ux.Labeled(pt.Category,
                        Ux.Group(Ux.Id("label-category-filter"), Ux.Wrap(categoryChips.ToArray()), pt.Category)));
                }
                list.Children.Add(Ux.Group(Ux.Id("label-selection"), selection, null));
            }

            // With selection enabled, the heading shows the selected count through the template.
            // Otherwise it shows the plain total of `products`.
            var countText = showSelection
                ? PosPriceTagTexts.Fill(pt.SelectedCount, "n", selected.Count.ToString(CultureInfo.CurrentCulture))
                : products.Count.ToString(CultureInfo.CurrentCulture);
            var heading = t.Products + " (" + countText + ")";

            // The default copies box commits on LostFocus. It ignores focus loss once the box is
            // no longer attached to the visual tree. The value is formatted with the invariant
            // culture and passed to `SetDefaultCopies` as raw text.
            var copiesBox = Ux.Input(Ux.Id("inv-labels-copies-default"), t.Copies,
                current.Copies.ToString(CultureInfo.InvariantCulture), true, false, 2);
            copiesBox.Width = 56;
            copiesBox.VerticalAlignment = VerticalAlignment.Top;
            copiesBox.LostFocus += (_, _) => { if (copiesBox.IsAttachedToVisualTree()) SetDefaultCopies(copiesBox.Text); };

            var header = Ux.Wrap(Ux.Section(heading));
            if (showSelection && listed.Count > 0)
            {
                // When every listed product is already included, the button reads "select none"
                // and passes false to `SelectAll`. Otherwise it selects all listed products.
                var all = listed.All(IsIncluded);
                header.Children.Add(Ux.Button(all ? pt.SelectNone : pt.SelectAll, Ux.Id("label-select-all"),
                    () => SelectAll(listed, !all), ButtonKind.Quiet, true));
            }
            list.Children.Add(Ux.Split(header, Ux.Row(Ux.Muted(t.Copies + " "), copiesBox)));

            // The empty-changed message appears only when the changed-only filter leaves nothing
            // listed. The nothing-selected warning appears when some products are listed but every
            // one of them is excluded.
            if (listed.Count == 0 && onlyChanged)
            {
                list.Children.Add(Ux.Group(Ux.Id("price-tags-none-changed"), Ux.Muted(pt.EmptyChanged),
                    pt.EmptyChanged));
            }
            if (showSelection && listed.Count > 0 && selected.Count == 0)
            {
                list.Children.Add(Ux.Banner(pt.NothingSelected, BannerTone.Warning,
                    Ux.Id("price-tags-nothing-selected")));
            }

            var rows = Ux.Column(4);
            foreach (var product in listed)
            {
                var name = product.DisplayName(locale);
                // With selection enabled, each row is a chip prefixed with a ballot-box glyph. The
                // chip is selected while the product id is absent from `excluded`, and clicking it
                // calls `ToggleExcluded`.
                Control pick = showSelection
                    ? Ux.Chip((excluded.Contains(product.Id) ? "☐ " : "☑ ") + name, !excluded.Contains(product.Id),
                        Ux.Id("label-pick-" + product.Id), () => ToggleExcluded(product.Id))
                    : Ux.Text(name, "Garvora.Text.Body", null, false, true);

                var copies = Ux.Input(Ux.Id("inv-labels-copies-" + product.Id), name,
                    CopiesFor(product.Id).ToString(CultureInfo.InvariantCulture), true, false, 2);
                copies.Width = 56;
                // Per-product copies follow the same LostFocus rule as the default box: a detached
                // box writes nothing, and the raw text is handed to `SetCopies`.
                copies.LostFocus += (_, _) => { if (copies.IsAttachedToVisualTree()) SetCopies(product.Id, copies.Text); };

                var right = Ux.Row();
                if (fields.Price)
                {
                    // Prices use two decimals in the invariant culture, followed by the currency
                    // symbol when one is set, so 3.5 becomes "3.50 €". A product with no price
                    // shows the `NoPrice` text.
                    var price = PriceFor(product) is { } value
                        ? value.ToString("F2", CultureInfo.InvariantCulture) + (symbol == null ? "" : " " + symbol)
                        : pt.NoPrice;
                    right.Children.Add(Ux.Group(Ux.Id("label-price-" + product.Id), Ux.Muted(price + "  "), price));
                }
                right.Children.Add(copies);
                right.VerticalAlignment = VerticalAlignment.Center;
                rows.Children.Add(Ux.Split(pick, right));
            }
            list.Children.Add(rows);
            options.Children.Add(list);

            // The grid has two equal star columns with a fixed `LineRemoveGap` spacer between
            // them. The preview goes in column 0, the options and product list in column 2, and
            // column 1 stays empty.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LineRemoveGap) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(preview, 0);
            Grid.SetColumn(options, 2);
            grid.Children.Add(preview);
            grid.Children.Add(options);
            return grid;
        }
    }
}
