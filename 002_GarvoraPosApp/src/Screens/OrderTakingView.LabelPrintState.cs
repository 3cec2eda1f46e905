/*
 * Holds the helpers of the label print dialog: turning unit, category and storage codes into
 * translated text, choosing which products are shown and printed, counting copies, building label
 * data, and drawing a scaled on-screen preview. The product list is narrowed by the category
 * filter and, in the outdated-only scope, by what changed since the last print for that scope.
 * Excluded ids are then removed to give the printable set, which feeds both the label expansion
 * and the planned count. Settings edits go through Change, which calls Rebuild to redraw the
 * editor and refresh the print button.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Service.LabelPrint;
using Garvora.UI.Avalonia.Theming;
using Garvora.UI.Controls;
using Garvora.Print.Label;
using Garvora.Print.Render;
using Garvora.RemoteSession;
using ZXing.QrCode.Internal;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    private sealed partial class LabelPrintDialogState
    {
        /// <summary>
        /// Any unknown unit code falls back to the pieces text, so this never returns null.
        /// </summary>
        internal string Unit(string u) => u switch { "g" => t.UnitG, "kg" => t.UnitKg, "ml" => t.UnitMl,
            "l" => t.UnitL, _ => t.UnitPcs };

        /// <summary>
        /// Unknown category codes give null, unlike Unit, so callers must handle a missing name.
        /// </summary>
        internal string? Category(string c) => c switch { "meat" => t.CatMeat, "fish" => t.CatFish,
            "dairy" => t.CatDairy, "vegetables" => t.CatVegetables, "grocery" => t.CatGrocery,
            "frozen" => t.CatFrozen, "bakery" => t.CatBakery, "beverage" => t.CatBeverage,
            "alcohol" => t.CatAlcohol, "spice" => t.CatSpice, "nonfood" => t.CatNonfood, "other" => t.CatOther,
            _ => null };

        internal string? Storage(string s) => s switch { "frozen" => t.StorageFrozen, "chilled" => t.StorageChilled,
            "cool" => t.StorageCool, "ambient" => t.StorageAmbient, _ => null };

        /// <summary>
        /// An empty filter lets every product through; otherwise the product's family must equal
        /// the filter exactly.
        /// </summary>
        internal bool MatchesFilter(LabelProduct p) => categoryFilter.Length == 0 || Family(p) == categoryFilter;

        /// <summary>
        /// Pairs each product id with its current LineOf value and compares these to the values
        /// recorded for the current scope; null is passed when that scope has no print record.
        /// </summary>
        internal IReadOnlySet<string> ChangedCached() =>
            PosLabelSettingsRules.ChangedSincePrint(products.Select(p => new KeyValuePair<string, double?>(p.Id, LineOf(p))),
                printed.TryGetValue(scope, out var l) ? l : null);

        internal List<LabelProduct> FilteredFamilies()
        {
            var changed = ChangedCached();
            // The changed set is computed once before the query, not once per product.
            return products.Where(p => MatchesFilter(p) && (scope is not SoleOutdatedScope || changed.Contains(p.Id))).ToList();
        }

        /// <summary>
        /// Excluded products stay visible in the filtered list but are left out of everything
        /// printed or counted.
        /// </summary>
        internal List<LabelProduct> PrintableFamilies() =>
            FilteredFamilies().Where(p => !excluded.Contains(p.Id)).ToList();

        /// <summary>
        /// A per-product copy count wins, then the settings default, then 1 when settings are not
        /// loaded.
        /// </summary>
        internal int CopiesOf(string id) => copies.TryGetValue(id, out var c) ? c : settings?.Copies ?? 1;

        /// <summary>
        /// Requires shelfPrices and facts to be loaded with an entry for this product id.
        /// </summary>
        internal PosLabelInput Input(LabelProduct p) =>
            new(p, shelfPrices![p.Id], null, shelf.Tracked(p), facts![p.Id], false);

        /// <summary>
        /// Uses the local time at the moment of the call, so date fields follow the current clock.
        /// </summary>
        internal LabelData ItemData(LabelProduct p) => PosLabelData.Build(Input(p), settings, ctx, DateTime.Now);

        internal IReadOnlyList<LabelData> AllLabels() =>
            PosLabelSheet.Expand(PrintableFamilies().Select(p => (ItemData(p), CopiesOf(p.Id))));

        /// <summary>
        /// Each product counts as at least one label, so copies of 0 and 3 give 1 + 3 = 4.
        /// </summary>
        internal int PlannedCount() => PrintableFamilies().Sum(p => Math.Max(1, CopiesOf(p.Id)));

        internal void Change(Func<PosLabelSettings, PosLabelSettings> f)
        {
            // Edits made before settings load are ignored.
            if (settings is null) return;
            settings = f(settings); Rebuild();
        }

        internal void Rebuild()
        {
            host.Content = Editor();
            // With no settings the button shows a count of 0.
            var n = settings is null ? 0 : PlannedCount(); dialog.PrimaryText = $"🖨\uFE0F {t.PrintAction} ({n.ToString(System.Globalization.CultureInfo.CurrentCulture)})";
            // Printing is blocked while busy, before settings load, or when nothing is planned.
            dialog.IsPrimaryEnabled = settings is not null && !busy && n > 0;
        }

        internal Control Preview(LabelData d, PosLabelSettings s)
        {
            // k is pixels per millimetre, fitting the width into 300 px and capped at 5. A 58 mm
            // label gives 300 / 58 ≈ 5.17, so k = 5. An 80 mm label gives k = 3.75. Widths under
            // 10 mm count as 10.
            var k = Math.Min(5d, 300d / Math.Max(s.WidthMm, 10d));
            var col = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            foreach (var b in PosLabelSheet.Blocks(d, s))
            {
                Control built;
                switch (b.Kind)
                {
                // If the barcode or QR cannot be encoded, the when guard fails and the block falls
                // to the default branch as plain text.
                case LabelBlockKind.Bar when Barcodes.Linear(b.Text, s.Symbology) is { } m: built = BarSvg(m, b.Hri ? b.Text : null, k, b.FontMm); break;
                case LabelBlockKind.Qr when Barcodes.Qr(b.Text, null) is { } q: built = QrSvg(q, b.FontMm * k); break;
                case LabelBlockKind.Prices: built = Prices(b, k); break;
                case LabelBlockKind.Mark: built = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(220, 38, 38)), CornerRadius = new CornerRadius(0.8 * k),
                    Padding = new Thickness(1.5 * k, 0.3 * k),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Child = Block(b.Text, b.FontMm * k, true, Brushes.White, false),
                }; break;
                default:
                    var text = b.Kind == LabelBlockKind.FamilyHeader ? b.Text.ToUpper(System.Globalization.CultureInfo.CurrentCulture) : b.Text;
                    var pxSize = b.FontMm * k; var pxBold = b.Bold; var mutedPreview = false;
                    // Header, under-name, barcode-number and shelf lines are drawn in grey; the
                    // rest are drawn in black.
                    switch (b.Kind) { case LabelBlockKind.FamilyHeader: case LabelBlockKind.UnderName:
                        case LabelBlockKind.Barcode: case LabelBlockKind.Shelf: mutedPreview = true; break; }
                    built = Block(text, pxSize, pxBold, mutedPreview ? new SolidColorBrush(Color.FromRgb(68, 68, 68)) : Brushes.Black,
                        b.Kind == LabelBlockKind.Tariff); break;
                }
                col.Children.Add(built);
            }
            // The frame is the label size in millimetres times k and clips its content, so text
            // that would overflow the label is cut off.
            var frame = new Border
            {
                Width = s.WidthMm * k, Height = s.HeightMm * k, Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(209, 213, 219)), BorderThickness = new Thickness(1),
                Padding = new Thickness(1.5 * k), ClipToBounds = true, Child = col,
            }; AutomationProperties.SetAutomationId(frame, "label-preview");
            return new Border { Background = new SolidColorBrush(Color.FromRgb(243, 244, 246)), Padding = new Thickness(LineRemoveGap), Child = frame, MinHeight = 200 };
        }

        internal Control Prices(LabelBlock b, double k)
        {
            var row = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
            // Needs settings loaded; the struck-through old price never drops below 6 px.
            if (b.Old is { } old) row.Children.Add(new TextBlock { Text = old, FontSize = Math.Max(6d, 3.4 * settings!.FontScale * k),
                Foreground = new SolidColorBrush(Color.FromRgb(85, 85, 85)), TextDecorations = TextDecorations.Strikethrough,
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 1.5 * k, 0) });
            // The asterisk is appended only when the block's Mark flag is set.
            row.Children.Add(Block(b.Text + (b.Mark ? "*" : ""), b.FontMm * k, true, Brushes.Black, false));
            if (b.Per is { } per) row.Children.Add(Block($" {per}", 2.4 * settings!.FontScale * k, true, Brushes.Black, false));
            return row;
        }

        internal Control OffsetCell(string label, string testId, double value, int min, int max, Func<PosLabelSettings, int, PosLabelSettings> apply)
        {
            // The value is shown with up to two decimals in invariant culture. Its key handler
            // lets decimal and numeric keys through, swallows every other key, and commits on
            // Enter.
            var box = Ux.Input(Ux.Id(testId), label, value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), true, false, 3);
            void Apply(bool live)
            {
                // Text that does not parse is ignored. A parsed value goes through IntOfTextBox
                // and is clamped to min..max before Change applies it and redraws.
                if (double.TryParse(((TextBox)box).Text, System.Globalization.CultureInfo.InvariantCulture, out var v)) Change(o => apply(o, Math.Clamp(IntOfTextBox(v), min, max)));
            }
            ((InputElement)box).LostFocus += delegate { Apply(false); };
            ((InputElement)box).KeyDown += delegate(object? s, Avalonia.Input.KeyEventArgs e) { if (DecimalKeys(e) || NumericKeys(e)) return; e.Handled = true; if (e.Key == Avalonia.Input.Key.Enter) Apply(false); };
            return Ux.Labeled(label, box);
        }
    }
}
