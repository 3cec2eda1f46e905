/*
 * Holds the label-printing pane of the order-taking screen, plus small state objects for the
 * layaway and cancel-order dialogs. LabelsPaneState owns the current settings, the excluded ids,
 * per-product copy counts and the busy flag. It prints either an HTML sheet opened in a browser or
 * one thermal document per label sent to the slip printer. On success it records each product's
 * price as printed. Each small handler class keeps a LabelsEditorScope or the state, and sends a
 * settings transform to Patch. That transform is created once through `??=` and then reused, and
 * it reads its captured fields or text box at the moment Patch runs it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Garvora.Core.Support;
using Garvora.Orders.Bill;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Controller;
using Garvora.Pos.Money.Layaway;
using Garvora.Pos.OrderLifecycle;
using Garvora.Pos.Service.LabelPrint;
using Garvora.Print.Label;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    private sealed partial class LabelsPaneState
    {
        public bool IsTracked(LabelProduct p) => shelf.Tracked(p);
        /// <summary>
        /// Starts the thermal run without awaiting it. Its result reaches the user only through
        /// message and the Render calls inside PrintThermalAsync.
        /// </summary>
        public void PrintToPrinter() => PrintThermalAsync();
        /// <summary>
        /// Patch receives a function of the current settings. The nested `with` copies PriceTag so
        /// that only the one flag flips.
        /// </summary>
        public void ToggleAutoInternalBarcode() => Patch(x => x with { AutoInternalBarcode = !x.AutoInternalBarcode });
        public void ToggleUnitPrice() => Patch(x => x with { PriceTag = x.PriceTag with { UnitPrice = !x.PriceTag.UnitPrice } });
        public void ToggleCutLines() => Patch(x => x with { PriceTag = x.PriceTag with { CutLines = !x.PriceTag.CutLines } });
        /// <summary>
        /// An empty string is how the cleared filter is stored here. CategoryChoice may instead
        /// store any string, including null.
        /// </summary>
        public void ClearCategoryFilter() { categoryFilter = ""; Render(); }
        /// <summary>
        /// excluded holds the ids the user deselected, so a product counts as included until its id
        /// is added there.
        /// </summary>
        public bool IsIncluded(LabelProduct p) => !excluded.Contains(p.Id);
        /// <summary>
        /// Persists the settings alone, passing null where MarkPrinted passes the printed record.
        /// </summary>
        public void SaveSettings()
        {
            if (settings is { } solved)
                store!.SaveAsync(settings, null);
        }
        /// <summary>
        /// Records only products with a finite price. For example, A at 12.5 and B with no price
        /// gives newly = {A: 12.5}, while NaN or infinity is also skipped. The map is merged for
        /// the current scope, and the settings are saved together with the new record.
        /// </summary>
        public void MarkPrinted(IEnumerable<LabelProduct> done)
        {
            if (settings is not { } solved) return;
            // Ordinal comparison, so ids match only when their characters match exactly.
            var newly = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var p in done) { var px = PriceOf(p); if (px is { } x && double.IsFinite(x)) newly[p.Id] = x; }
            printed = PosLabelSettingsRules.MarkPrinted(printed, scope, newly);
            store!.SaveAsync(solved, printed);
        }
        /// <summary>
        /// Returns true only when the sheet was written and the browser accepted the file URI. A
        /// missing settings object, a run in progress, an empty label list, a refused browser or a
        /// file error all return false.
        /// </summary>
        public async Task<bool> PrintSheetAsync()
        {
            if (settings is not { } solved || busy) return false;
            var done = LabelsToPrint();
            if (done.Count == 0) return false;
            // Written to the user's temp folder under a local-time stamp with one-second
            // resolution.
            var path = Path.Combine(Path.GetTempPath(), $"garvora-labels-{DateTime.Now:yyyyMMdd-HHmmss}.html");
            try
            {
                // The session's Life token cancels the write, and cancellation is not caught
                // below.
                await File.WriteAllTextAsync(path, PosLabelSheet.SheetHtml(done, solved, t.PrintLabels), owner.Session.Life);
                // AbsoluteUri turns the local path into a file: URI the browser can open.
                var to = new Uri(path).AbsoluteUri;
                if (!owner.OpenInBrowser(to))
                {
                    // Never marked: an operator who misses the blocked tab re-opens
                    // the same sheet instead of finding every label already struck.
                    SaveSettings();
                    message = t.PopupBlocked;
                    owner.Session.ShowFlash(PosAppStrings.WinDesignBrowserFailed(to));
                    Render();
                    return false;
                }
                // Marks products rather than the label list in done, which may repeat a product
                // for its copies.
                MarkPrinted(ProductsToPrint());
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                owner.Session.Log.Warn("label-print", $"офисная печать: {e.GetType().Name}");
                message = t.PopupBlocked;
                Render();
                return false;
            }
        }
        /// <summary>
        /// Needs a location, whose id selects the printer target. Each label is sent on its own, so
        /// a failure affects one label and the rest are still attempted.
        /// </summary>
        public async Task PrintThermalAsync()
        {
#pragma warning disable CA1031 // a failed print is reported in the pane, not thrown
            if (settings is not { } solved || busy || location == null) return;
            var done = LabelsToPrint();
            if (done.Count == 0) return;
            // busy is raised and rendered before the first send, so PrintSheetAsync and a second
            // thermal run return early until the finally block clears it.
            busy = true;
            message = null;
            Render();
            var success = 0;
            var failed = 0;
            // One batch id for the whole run; each label's operation id is derived from it.
            var batch = Guid.NewGuid().ToString("N")[..8];
            try
            {
                for (var i = 0; i < done.Count; i++)
                {
                    var document = PosLabelSheet.ThermalDocument(done[i], solved);
                    var op = PosLabelSheet.OpId(batch, i);
                    // Only PrecheckOutcome.Failed counts as a failure; every other outcome counts
                    // as success.
                    if (await owner.Session.SlipPrinter.PrintAsync(location.Id, document, op, owner.Session.PrecheckText(), owner.Session.Life) is PrecheckOutcome.Failed)
                        failed++;
                    else
                        success++;
                }
                // With 3 successes and 1 failure the text is "PrintedLabels: 3 · Failed: 1". With
                // no failures the part after the dot is left out.
                message = $"{t.PrintedLabels}: {success}{(failed > 0 ? $" · {t.Failed}: {failed}" : "")}";
                // Marks only when every label succeeded. A partial or empty run just saves
                // settings, so all its products stay unmarked and can be printed again.
                if (success > 0 && failed == 0) MarkPrinted(ProductsToPrint()); else SaveSettings();
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                message = e.Message;
            }
            finally
            {
                busy = false;
                Render();
            }
#pragma warning restore CA1031
        }
        /// <summary>
        /// Returns false at once while the sheet prints in the background. The dialog closes later,
        /// through RequestClose(true), only if PrintSheetAsync reports success.
        /// </summary>
        public bool PrintSheetAndClose()
        {
            _ = PrintSheetThenCloseAsync();
            return false;
        }
        public async Task PrintSheetThenCloseAsync()
        {
            if (await PrintSheetAsync()) dialog.RequestClose(true);
        }
    }
    /// <summary>
    /// Flips one field: apply gets the current Fields and the opposite of on, which records the
    /// field's state when the toggle was built.
    /// </summary>
    private sealed class FieldToggle
    {
        public Func<LabelFields, bool, LabelFields>? apply;
        public bool on;
        public LabelsEditorScope? scope;
        public Func<PosLabelSettings, PosLabelSettings>? patch;
        public void Toggle() => scope!.state!.Patch(patch ??= Apply);
        public PosLabelSettings Apply(PosLabelSettings x) => x with { Fields = apply!(x.Fields, !on) };
    }
    private sealed class SymbologyChoice
    {
        public Symbology sym;
        public LabelsEditorScope? scope;
        public Func<PosLabelSettings, PosLabelSettings>? patch;
        public void Choose() => scope!.state!.Patch(patch ??= Apply);
        public PosLabelSettings Apply(PosLabelSettings x) => x with { Symbology = sym };
    }
    private sealed class FontScaleChoice
    {
        public double v;
        public LabelsEditorScope? scope;
        public Func<PosLabelSettings, PosLabelSettings>? patch;
        public void Choose() => scope!.state!.Patch(patch ??= Apply);
        public PosLabelSettings Apply(PosLabelSettings x) => x with { FontScale = v };
    }
    /// <summary>
    /// Commits the store name when the box loses focus, and a null Text is stored as an empty
    /// string.
    /// </summary>
    private sealed class StoreNameEdit
    {
        public TextBox? storeBox;
        public LabelsEditorScope? scope;
        public Func<PosLabelSettings, PosLabelSettings>? patch;
        public void OnLostFocus(object? a, FocusChangedEventArgs b) => scope!.state!.Patch(patch ??= Apply);
        public PosLabelSettings Apply(PosLabelSettings x) => x with { PriceTag = x.PriceTag with { StoreName = storeBox!.Text ?? "" } };
    }
    /// <summary>
    /// Has no scope of its own and reaches the pane state through storeEdit, so storeEdit must be
    /// wired before focus can leave the box.
    /// </summary>
    private sealed class PromoTextEdit
    {
        public TextBox? promoBox;
        public StoreNameEdit? storeEdit;
        public Func<PosLabelSettings, PosLabelSettings>? patch;
        public void OnLostFocus(object? a, FocusChangedEventArgs b) => storeEdit!.scope!.state!.Patch(patch ??= Apply);
        public PosLabelSettings Apply(PosLabelSettings x) => x with { PriceTag = x.PriceTag with { PromoText = promoBox!.Text ?? "" } };
    }
    /// <summary>
    /// ch is the set of changed product ids. A product passes only if the pane lists it and its id
    /// is in that set.
    /// </summary>
    private sealed class ChangedFilter
    {
        public IReadOnlySet<string>? ch;
        public LabelsEditorScope? scope;
        public Func<LabelProduct, bool>? predicate;
        public bool IsListedAndChanged(LabelProduct p) => scope!.state!.IsListed(p) && ch!.Contains(p.Id);
    }
    /// <summary>
    /// Sets the pane's only-changed flag to the stored value, then re-renders so the list reflects
    /// it.
    /// </summary>
    private sealed class OnlyChangedToggle
    {
        public bool changed;
        public ChangedFilter? filter;
        public void Apply() { filter!.scope!.state!.onlyChanged = changed; filter.scope.state.Render(); }
    }
    private sealed class CategoryChoice
    {
        public string? c;
        public ChangedFilter? filter;
        public void Apply() { filter!.scope!.state!.categoryFilter = c; filter.scope.state.Render(); }
    }
    /// <summary>
    /// When all is true every listed product is added to excluded, and when false every listed
    /// product is removed from it. Products outside listed keep their current state.
    /// </summary>
    private sealed class SelectAll
    {
        public bool all;
        public LabelsEditorScope? scope;
        public void Apply()
        {
            foreach (var product in scope!.listed!)
            {
                if (all) scope.state!.excluded.Add(product.Id);
                else scope.state!.excluded.Remove(product.Id);
            }
            scope.state!.Render();
        }
    }
    /// <summary>
    /// Remove returns false when the id was absent, and only then is it added, so each call flips
    /// the product between excluded and included.
    /// </summary>
    private sealed class ProductToggle
    {
        public LabelProduct? p;
        public LabelsEditorScope? scope;
        public void Toggle()
        {
            if (!scope!.state!.excluded.Remove(p!.Id)) scope.state.excluded.Add(p.Id);
            scope.state.Render();
        }
    }
    /// <summary>
    /// When onlyChanged is off, every listed product is shown. When it is on, a listed product must
    /// also be in ch.
    /// </summary>
    private sealed class VisibleFilter
    {
        public IReadOnlySet<string>? ch;
        public LabelsPaneState? state;
        public bool IsShown(LabelProduct p) => state!.IsListed(p) && (!state.onlyChanged || ch!.Contains(p.Id));
    }
    private sealed class CopiesEdit
    {
        public TextBox? cnt;
        public ProductToggle? product;
        /// <summary>
        /// Stores this product's copy count, as ClampInt derives it from the text with bounds 1 and
        /// 99, then re-renders.
        /// </summary>
        public void OnLostFocus(object? a, FocusChangedEventArgs b) { product!.scope!.state!.copies[product.p!.Id] = PosLabelSettingsRules.ClampInt(cnt!.Text, 1, 99); product.scope.state.Render(); }
    }
    /// <summary>
    /// Edits one bounded integer setting. Losing focus and pressing Enter apply the same ClampInt
    /// result through apply, each with its own cached delegate.
    /// </summary>
    private sealed class RangeEdit
    {
        public Func<PosLabelSettings, int, PosLabelSettings>? apply;
        public TextBox? box;
        public int min;
        public int max;
        public LabelsPaneState? state;
        public Func<PosLabelSettings, PosLabelSettings>? lostFocusPatch;
        public Func<PosLabelSettings, PosLabelSettings>? enterPatch;
        public void OnLostFocus(object? a, FocusChangedEventArgs b) => state!.Patch(lostFocusPatch ??= ApplyOnLostFocus);
        public PosLabelSettings ApplyOnLostFocus(PosLabelSettings s) => apply!(s, PosLabelSettingsRules.ClampInt(box!.Text, min, max));
        public void OnKeyDown(object? a, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            // Marking Enter handled keeps the key from travelling further once the value is
            // committed.
            e.Handled = true;
            state!.Patch(enterPatch ??= ApplyOnEnter);
        }
        public PosLabelSettings ApplyOnEnter(PosLabelSettings s) => apply!(s, PosLabelSettingsRules.ClampInt(box!.Text, min, max));
    }
    /// <summary>
    /// Shared by the editor handlers: state is the pane, and listed is the product list that
    /// SelectAll walks.
    /// </summary>
    private sealed class LabelsEditorScope
    {
        public TextBox? copiesBox;
        public List<LabelProduct>? listed;
        public LabelsPaneState? state;
        public Func<PosLabelSettings, PosLabelSettings>? copiesPatch;
        public void OnCopiesLostFocus(object? a, FocusChangedEventArgs b) => state!.Patch(copiesPatch ??= SetCopies);
        public PosLabelSettings SetCopies(PosLabelSettings x) => x with { Copies = PosLabelSettingsRules.ClampInt(copiesBox!.Text, 1, 99) };
    }
    private sealed class KindChoice
    {
        public LabelTemplate? tpl;
        public bool isPromo;
        public LabelsEditorScope? scope;
        public Func<PosLabelSettings, PosLabelSettings>? patch;
        public void Choose() => scope!.state!.Patch(patch ??= Apply);
        /// <summary>
        /// The choice is left to ChooseKind, which also receives the pane's promo placeholder text.
        /// </summary>
        public PosLabelSettings Apply(PosLabelSettings x) => PosLabelSettingsRules.ChooseKind(x, tpl!, isPromo, scope!.state!.pt.PromoTextPlaceholder);
    }
    private sealed class OutputChoice
    {
        public LabelOutput o;
        public LabelsEditorScope? scope;
        public Func<PosLabelSettings, PosLabelSettings>? patch;
        public void Choose() => scope!.state!.Patch(patch ??= Apply);
        public PosLabelSettings Apply(PosLabelSettings x) => x with { Output = o };
    }
    private sealed class SizeChoice
    {
        public LabelSizePreset p;
        public LabelsEditorScope? scope;
        public Func<PosLabelSettings, PosLabelSettings>? patch;
        public void Choose() => scope!.state!.Patch(patch ??= Apply);
        /// <summary>
        /// Like SizePresetChoice, this applies a preset by its id through ChooseSize.
        /// </summary>
        public PosLabelSettings Apply(PosLabelSettings x) => PosLabelSettingsRules.ChooseSize(x, p.Id);
    }
    private sealed class SizePresetChoice
    {
        public LabelSizePreset p;
        public LabelsEditorScope? scope;
        public Func<PosLabelSettings, PosLabelSettings>? patch;
        public void Choose() => scope!.state!.Patch(patch ??= Apply);
        public PosLabelSettings Apply(PosLabelSettings x) => PosLabelSettingsRules.ChooseSize(x, p.Id);
    }
    private sealed class PageSizeChoice
    {
        public string? ps;
        public LabelsEditorScope? scope;
        public Func<PosLabelSettings, PosLabelSettings>? patch;
        public void Choose() => scope!.state!.Patch(patch ??= Apply);
        /// <summary>
        /// ps may be null, and it is stored as given.
        /// </summary>
        public PosLabelSettings Apply(PosLabelSettings x) => x with { PageSize = ps };
    }
    private sealed class PayMethodChips
    {
        public ContentControl? host;
        public PosLayawayTexts t;
        public Func<string>? get;
        public string? cashId;
        public Action<string>? set;
        public string? cardId;
        /// <summary>
        /// Replaces the host content with two chips, each shown as selected when get returns its
        /// key. A click stores "cash" or "card" through set and rebuilds the row.
        /// </summary>
        public void Render()
        {
            host!.Content = Ux.Row(
                Ux.Chip(t.Cash, get!() == "cash", cashId, delegate { set!("cash"); Render(); }),
                Ux.Chip(t.Card, get!() == "card", cardId, delegate { set!("card"); Render(); }));
        }
    }
    /// <summary>
    /// Collects the layaway dialog's result: action names what the user chose, and the caller reads
    /// it after the dialog closes.
    /// </summary>
    private sealed class LayawayDialogState
    {
        public string? action;
        public GarvoraDialog? dlg;
        public string? payMethod;
        public long payMinor;
        public TextBox? payAmount;
        public LayawayMoney money;
        public TextBlock? error;
        public PosLayawayTexts t;
        public LayawayState st;
        public TextBox? newUntil;
        public PosLayaway lay;
        public string? today;
        /// <summary>
        /// The chosen action is recorded before the close request, which always passes false. If
        /// dlg is null, action is still set.
        /// </summary>
        public void Close(string a)
        {
            action = a;
            dlg?.RequestClose(false);
        }
        public void BackToList() => Close("list");
        public string? GetPayMethod() => payMethod;
        public void SetPayMethod(string m) => payMethod = m;
        /// <summary>
        /// Checks the amount against the remaining balance first, and only a valid amount leads to
        /// the fiscal-readiness check. Either problem shows its text and keeps the dialog open.
        /// </summary>
        public void Pay()
        {
            payMinor = PosLayaways.ParseMinor(payAmount!.Text);
            var problem = PosLayaways.ValidatePayment(payMinor, money.RemainingMinor);
            if (problem != LayawayError.None)
            {
                ShowLayError(error!, PosLayaways.ErrorText(t, problem));
                return;
            }
            if (!st.FiscalReady)
            {
                ShowLayError(error!, t.HintRuNoPrepay);
                return;
            }
            Close("pay");
        }
        public void ChangeUntil()
        {
            // Trimmed, so an entry that differs only by spaces counts as the current date.
            var until = (newUntil!.Text ?? "").Trim();
            // An unchanged date returns quietly, with no error shown and no close.
            if (until == lay.Until) return;
            var problem = PosLayaways.ValidateUntil(until, today);
            if (problem != LayawayError.None)
            {
                ShowLayError(error!, PosLayaways.ErrorText(t, problem));
                return;
            }
            Close("until");
        }
        public void Cancel() => Close("cancel");
    }
    private sealed partial class CancelReasonState
    {
        public ContentControl? chips;
        public PosLifecycleTexts t;
        public string? picked;
        public TextBox? reason;
        public TextBlock? error;
        /// <summary>
        /// Builds the segmented control from the lifecycle's cancel-reason chips, mapping each
        /// through ReasonChip.
        /// </summary>
        public void RenderChips()
        {
            chips!.Content = Ux.Segmented(Ux.Id("pos-cancel-order-reasons"), t.ReasonLabel,
                [.. PosOrderLifecycle.CancelReasonChips(t).Select(ReasonChip)]);
        }
    }
}
