/*
 * Builds the content of the label-print window. BuildLabelPrintSheet copies the window's state and
 * callbacks into a fresh LabelsPanel, and that panel's Build renders it. LabelsPanel's helpers
 * narrow the products by category and by the changed-only filter, put the selected product first,
 * and count the labels to print. Every settings edit goes through Update to the onScheme callback,
 * and the panel shows the new settings only once the caller builds the sheet again.
 * PlanSchemeAsync stores the printed record and the shelf-life rules one after the other.
 * SchemeLabel formats a template name with its size, and BuildPreview draws one label at screen
 * scale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Garvora.Orders.Taking;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Service.LabelPrint;
using Garvora.Print.Render;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

// Лист окна «Этикетки» (OpenLabelPrintAsync): панель LabelsPanel (.LabelsPanel строит её разметку) над состоянием окна.
public sealed partial class OrderTakingView : UserControl
{
    /// <summary>Лист окна этикеток: образец, шаблон точки, товары с копиями. Правка шаблона уходит в
    /// <paramref name="onScheme"/> (сохранение для точки и перечитывание), копии товара — в <paramref name="copies"/>,
    /// образец — этикетка <paramref name="preview"/> (строка чека с её весом), если это выбранный товар.
    /// Названия шаблонов (<paramref name="schemeLabel"/>), копии кнопками (<paramref name="onInc"/>,
    /// <paramref name="onDec"/>, <paramref name="onType"/>), сроки годности (<paramref name="onShelf"/>) и дизайн
    /// этикетки товара (<paramref name="onEdit"/>, <paramref name="onDeleteDesign"/>) этот лист не показывает.</summary>
    private Control BuildLabelPrintSheet(PosLabelPrintTexts t, PosLabelSettings? settings, IReadOnlyList<LabelProduct> products,
        Dictionary<string, int> copies, HashSet<string> excluded, string? message, bool busy, Func<LabelJob, bool> printed,
        Func<LabelProduct, string> labelGetter, string? selected, Action<LabelProduct> onSelect,
        IReadOnlyDictionary<string, PriceTagCatalogFacts> facts, PosShelfLifeRules shelf, Action<PosShelfLifeRules> onShelf,
        Func<PosLabelSettings, string> schemeLabel, Func<PosLabelSettings, Task> onScheme, LabelJob? preview,
        bool showSelection, bool onlyChanged, Action<bool> onOnlyChanged, string categoryFilter, Action<string> onCategory,
        Action<LabelProduct> onInc, Action<LabelProduct> onDec, Action<LabelProduct> onType, Action<LabelProduct> onToggle,
        Action<TicketLine> onEdit, Action<TicketLine> onDeleteDesign, Func<Task> onPrint)
    {
        // The locale is read once so that all four text tables and the product names come from the
        // same language.
        var locale = Session.Locale;
        // An empty currency leaves symbol null, so prices show without a symbol. Facts become
        // ShelfPrice entries keyed by ordinal product id.
        return new LabelsPanel
        {
            owner = this, settings = settings, t = t, pt = PosPriceTagTexts.ForLocale(locale),
            cp = PosLabelPriceNoteTexts.ForLocale(locale), sl = PosLabelShelfLifeTexts.ForLocale(locale),
            locale = locale, symbol = string.IsNullOrEmpty(_ui.Currency) ? null : LabelMoney.Symbol(_ui.Currency),
            products = products, copies = copies, excluded = excluded, message = message, busy = busy,
            printed = printed, selectedId = selected, onSelect = onSelect, preview = preview,
            shelfPrices = facts.ToDictionary(x => x.Key, x => new ShelfPrice(x.Value.Product), StringComparer.Ordinal),
            shelf = shelf, onScheme = onScheme, showSelection = showSelection, onlyChanged = onlyChanged,
            onOnlyChanged = onOnlyChanged, categoryFilter = categoryFilter, onCategory = onCategory, onToggle = onToggle,
            onPrint = onPrint,
        }.Build();
    }

    /// <summary>Шаблон выбран в окне: сохраняется для точки вместе с учётом напечатанного и сроками годности (по
    /// очереди: оба пишут один файл точки).</summary>
    private static async Task PlanSchemeAsync(PosLabelStore store, PosShelfLifeRules shelf, PosLabelSettings scheme,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, double>> printed, CancellationToken ct)
    {
        // If this first save throws, the shelf-life rules are not saved.
        await store.SavePrintedAsync(new PosLabelSettingsDoc(printed, scheme), ct);
        await store.SaveShelfLifeAsync(shelf, ct);
    }

    /// <summary>Название шаблона: вид и размер, например «Ценник · 58×40 мм».</summary>
    private string SchemeLabel(PosLabelSettings s)
    {
        var t = PosLabelPrintTexts.ForLocale(Session.Locale);
        // Any template other than Warehouse or Shelf takes the price-tag name.
        var kind = s.Template switch
        {
            LabelTemplate.Warehouse => t.TplWarehouse,
            LabelTemplate.Shelf => t.TplShelf,
            _ => t.TplPrice,
        };
        // "0.##" in the current culture turns 58 into "58" and 37.5 into "37.5" or "37,5".
        return $"{kind} · {s.WidthMm.ToString("0.##", CultureInfo.CurrentCulture)}×{s.HeightMm.ToString("0.##", CultureInfo.CurrentCulture)} {t.Mm}";
    }

    /// <summary>Закрывает окно после сделанного (печать прошла).</summary>
    private static void Dismiss(GarvoraDialog dialog) => dialog.RequestClose(true);

    /// <summary>Содержимое вопроса «сколько копий» для товара.</summary>
    private static class CopiesDialog
    {
        /// <summary>
        /// The caller owns the box and reads its text after the dialog closes.
        /// </summary>
        internal static Control Build(string name, TextBox box, PosLabelPrintTexts t) =>
            Ux.Column(8, Ux.Section(name), Ux.Labeled(t.Copies, box));
    }

    private sealed partial class LabelsPanel
    {
        /// <summary>
        /// Gives ChangedProductIds access to the view's ticket lines.
        /// </summary>
        internal OrderTakingView owner = null!;
        internal PosLabelSettings? settings;
        internal PosLabelPrintTexts t = null!;
        internal PosPriceTagTexts pt = null!;
        internal PosLabelPriceNoteTexts cp = null!;
        internal PosLabelShelfLifeTexts sl = null!;
        internal string locale = "";
        internal string? symbol;
        internal IReadOnlyList<LabelProduct> products = [];
        /// <summary>
        /// Shared with the caller, so SetCopies writes per-product counts straight into it.
        /// </summary>
        internal Dictionary<string, int> copies = null!;
        /// <summary>
        /// Read here only; changes go out through onToggle.
        /// </summary>
        internal HashSet<string> excluded = null!;
        internal string? message;
        internal bool busy;
        internal Func<LabelJob, bool> printed = null!;
        internal string? selectedId;
        internal LabelJob? preview;
        internal Action<LabelProduct> onSelect = null!;
        internal IReadOnlyDictionary<string, ShelfPrice> shelfPrices = null!;
        internal PosShelfLifeRules shelf = PosShelfLifeRules.Off;
        internal Func<PosLabelSettings, Task> onScheme = null!;
        internal bool showSelection;
        internal bool onlyChanged;
        internal Action<bool> onOnlyChanged = null!;
        /// <summary>
        /// An empty string means no category filter.
        /// </summary>
        internal string categoryFilter = "";
        internal Action<string> onCategory = null!;
        internal Action<LabelProduct> onToggle = null!;
        internal Func<Task> onPrint = null!;

        /// <summary>
        /// Equality on strings is ordinal. While a filter is set, products with a null category are
        /// hidden.
        /// </summary>
        private bool InScope(LabelProduct p) => categoryFilter.Length == 0 || CategoryOf(p) == categoryFilter;

        /// <summary>Товары под фильтрами (категория, «только изменившиеся»).</summary>
        private List<LabelProduct> ListedProducts()
        {
            // The changed set is computed once per call, not once per product.
            var changed = onlyChanged ? ChangedProductIds() : null;
            return products.Where(p => InScope(p) && (changed is null || changed.Contains(p.Id))).ToList();
        }

        /// <summary>Выбранный в окне товар первым (он в образце), дальше — включённые из списка.</summary>
        private List<LabelProduct> SelectedProducts() =>
            ListedProducts().Where(IsIncluded).OrderBy(p => p.Id == selectedId ? 0 : 1).ToList();

        /// <summary>
        /// Per-product copies are summed, then multiplied by the sheet-wide copies, which is at
        /// least 1. For example, copies of 3 and 1 with settings.Copies = 2 gives (3 + 1) × 2 = 8.
        /// Null settings, zero or a negative value all multiply by 1.
        /// </summary>
        private int TotalLabelCount() =>
            SelectedProducts().Sum(p => CopiesFor(p.Id)) * Math.Max(1, settings?.Copies ?? 1);

        /// <summary>Товары, этикетку строки которых по её нынешней цене здесь ещё не печатали.</summary>
        private IReadOnlySet<string> ChangedProductIds() =>
            products.Where(p => owner._ui.Lines.Where(l => l.ItemId == p.Id)
                    .Any(l => !printed(new LabelJob(p, l, ToLabel(p), 1))))
                .Select(p => p.Id).ToHashSet(StringComparer.Ordinal);

        /// <summary>Этикетка товара: у товара образца — этикетка его строки (с весом и суммой), иначе по цене меню.</summary>
        private LabelData ToLabel(LabelProduct p) => preview is { } job && job.Product.Id == p.Id
            ? job.Data
            : PosLabelData.Build(new PosLabelInput(p, null, null), settings ?? new PosLabelSettings(), symbol);

        /// <summary>
        /// With the default PosShelfLifeRules.Off, the result depends on that object's own rule.
        /// </summary>
        private bool IsShelfLifeTracked(LabelProduct p) => shelf.Tracked(p);

        /// <summary>
        /// When a shelf price entry exists, its value replaces the product's menu price.
        /// </summary>
        private double? PriceFor(LabelProduct p) => shelfPrices.TryGetValue(p.Id, out var sp) ? sp.Value : p.Price;

        private static string? CategoryOf(LabelProduct p) => p.Category;

        private static string CategoryLabel(string category) => category;

        /// <summary>
        /// A product is included by default; only ids in excluded are left out.
        /// </summary>
        private bool IsIncluded(LabelProduct p) => !excluded.Contains(p.Id);

        /// <summary>
        /// Goes through PosLabelPrintBoard, so an id missing from the dictionary gets that method's
        /// default count.
        /// </summary>
        private int CopiesFor(string id) => PosLabelPrintBoard.CopyCount(copies, id);

        private void Update(Func<PosLabelSettings, PosLabelSettings> change)
        {
            // Edits made before settings load are dropped. The save task is not awaited, so Update
            // returns before it finishes.
            if (settings is { } s) _ = onScheme(change(s));
        }

        /// <summary>
        /// One change sets the size and the grid together. Roll presets switch output to thermal,
        /// and every other preset switches it to sheet.
        /// </summary>
        private void SelectPreset(LabelSizePreset p) => Update(s => s with
        {
            SizePreset = p.Id, WidthMm = p.WidthMm, HeightMm = p.HeightMm, Cols = p.Cols, Rows = p.Rows,
            Output = PosLabelPresets.Roll.Contains(p) ? LabelOutput.Thermal : LabelOutput.Sheet,
        });

        /// <summary>
        /// Each toggle flips the value in the settings passed in by Update, not the value that was
        /// rendered.
        /// </summary>
        private void ToggleAutoInternalBarcode() => Update(s => s with { AutoInternalBarcode = !s.AutoInternalBarcode });

        private void ToggleUnitPrice() => Update(s => s with { PriceTag = s.PriceTag with { UnitPrice = !s.PriceTag.UnitPrice } });

        private void ToggleCutLines() => Update(s => s with { PriceTag = s.PriceTag with { CutLines = !s.PriceTag.CutLines } });

        /// <summary>
        /// A parsed value below 1 becomes 1.
        /// </summary>
        private void SetDefaultCopies(string? text) =>
            Update(s => s with { Copies = Math.Max(1, PosLabelPrintBoard.ParseCopies(text)) });

        /// <summary>Копии товара из поля; товар становится образцом (окно перерисовывается).</summary>
        private void SetCopies(string id, string? text)
        {
            // The parsed count is stored without the lower bound that SetDefaultCopies applies.
            // onSelect then makes this product the preview.
            copies[id] = PosLabelPrintBoard.ParseCopies(text);
            if (products.FirstOrDefault(p => p.Id == id) is { } p) onSelect(p);
        }

        private void ToggleExcluded(string id)
        {
            // An id with no matching product is ignored.
            if (products.FirstOrDefault(p => p.Id == id) is { } p) onToggle(p);
        }

        private void SelectAll(List<LabelProduct> listed, bool include)
        {
            // onToggle flips state, so only products not already in the target state are passed.
            // For example, selecting all with 1 of 3 listed excluded makes one call.
            foreach (var p in listed.Where(p => IsIncluded(p) != include)) onToggle(p);
        }

        private void SetOnlyChanged(bool v) => onOnlyChanged(v);

        private void SelectCategory(string category) => onCategory(category);

        private void ClearCategoryFilter() => onCategory("");

        /// <summary>
        /// The print task is discarded; busy and message reach the panel only through the next
        /// build.
        /// </summary>
        private void PrintLabels() => _ = onPrint();

        private static Control Toggle(string label, bool on, string testId, Action toggle) =>
            Ux.CheckBox(label, on, testId, toggle);

        /// <summary>Числовое поле шаблона: набранное в пределах [min, max] применяется, когда поле теряет фокус.</summary>
        private Control NumberField<T>(string label, string testId, T value, int min, int max,
            Func<PosLabelSettings, T, PosLabelSettings> apply) where T : INumber<T>
        {
            // The current value is shown with the invariant culture, so a decimal point is always
            // used.
            var box = Ux.Input(Ux.Id(testId), label, value.ToString("0.##", CultureInfo.InvariantCulture), false, true, 5);
            box.Width = 72;
            box.LostFocus += (_, _) =>
            {
                // A comma is replaced so "37,5" parses as 37.5. The value is clamped, then
                // truncated for integer fields: Cols 15.9 with max 12 becomes 12, and 7.9 becomes
                // 7. Unparsable text changes nothing.
                if (double.TryParse(box.Text?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                    Update(s => apply(s, T.CreateTruncating(Math.Clamp(v, min, max))));
            };
            return Ux.Labeled(label, box);
        }

        /// <summary>Образец этикетки в масштабе (до 5 точек на мм): блоки сверху вниз, код — растром.</summary>
        private Control BuildPreview(LabelData d, PosLabelSettings s)
        {
            // k is pixels per millimetre: 300 pixels across the label width, capped at 5. A 50 mm
            // label gives 6, capped to 5; a 100 mm label gives 3.
            var k = Math.Min(5d, 300d / Math.Max(s.WidthMm, 10d));
            var col = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            foreach (var b in PosLabelSheet.Blocks(d, s))
            {
                // A bar block whose text Linear cannot encode falls through and renders as plain
                // text.
                if (b.Kind == LabelBlockKind.Bar && Barcodes.Linear(b.Text, d.CodeSymbology) is { } modules)
                {
                    using var png = new MemoryStream(Barcodes.Png(modules, 2, 60));
                    // Bars are 10 mm tall, with about 0.33 mm per module, capped at the label
                    // width minus 3 mm. For example, 95 modules give 31.35 mm.
                    col.Children.Add(new Image { Source = new Bitmap(png), Height = 10 * k, Stretch = Stretch.Fill,
                        Width = Math.Min(s.WidthMm - 3, modules.Length * 0.33) * k });
                    // The human-readable code is drawn under the bars only when the block asks for
                    // it and code text exists.
                    if (b.Hri && d.CodeText is { } hri)
                        col.Children.Add(new TextBlock { Text = hri, FontSize = b.FontMm * k, HorizontalAlignment = HorizontalAlignment.Center });
                    // Skips the text rendering below so a barcode block does not also draw its raw
                    // text.
                    continue;
                }
                // Fonts never go below 6 so small sizes stay readable. A per-unit suffix is added
                // after " / ".
                col.Children.Add(new TextBlock
                {
                    Text = b.Text + (b.Per is { } per ? " / " + per : ""), FontSize = Math.Max(6d, b.FontMm * k),
                    FontWeight = b.Bold ? FontWeight.Bold : FontWeight.Normal, Foreground = Brushes.Black,
                    TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center,
                });
            }
            // The frame has the label's scaled size, and ClipToBounds cuts off overflowing content
            // instead of growing the preview.
            var frame = new Border
            {
                Width = s.WidthMm * k, Height = s.HeightMm * k, Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(209, 213, 219)), BorderThickness = new Thickness(1),
                Padding = new Thickness(1.5 * k), ClipToBounds = true, Child = col,
            };
            // Lets UI automation find the preview frame.
            AutomationProperties.SetAutomationId(frame, "label-preview");
            // The grey backdrop padded by LineRemoveGap sets the white label apart from the panel.
            return new Border { Background = new SolidColorBrush(Color.FromRgb(243, 244, 246)), Padding = new Thickness(LineRemoveGap), Child = frame };
        }
    }
}
