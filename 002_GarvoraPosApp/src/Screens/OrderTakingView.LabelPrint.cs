/*
 * Adds kitchen, combo, label-print and layaway commands to the order-taking screen. Kitchen setup
 * is cached with a time limit and refreshed in the background, so command facts never wait on
 * storage. The label sheet keeps all its state in locals that closures capture, and each change
 * rebuilds the sheet through render. Printing runs a stepper over the planned jobs, then journals
 * the print, remembers what was printed and saves it. Layaway opening is guarded against re-entry
 * and loops between the ticket and list tabs; a deposit waits for the model's Done event through a
 * task source held in _layWait.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.UI.Controls;
using Garvora.Print.Label;
using Garvora.Pos;
using Garvora.Pos.App.Ui;
using Garvora.Pos.App.Session;
using Garvora.Pos.Money.Advance;
using Garvora.Pos.Controller;
using Garvora.Pos.Print.Client;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Layaway;
using Garvora.Pos.Catalog;
using Garvora.Pos.OrderLifecycle;
using Garvora.Pos.OrderKitchen;
using Garvora.Pos.App.Strings;
using Garvora.Pos.Service.LabelPrint;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.Inventory.Movement;
using Garvora.Pos.Taking;
using Garvora.Pos.Taking.Reorder;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    /// <summary>
    /// Adds the kitchen.screen flag to the context, then hands PosKitchenCommands the UI state, the
    /// cached kitchen setup and whether a combo target line exists. Reading KitchenSetup here may
    /// start a background reload.
    /// </summary>
    private PosCommandContext KitchenFacts(PosCommandContext c) =>
        PosKitchenCommands.WithFacts(c.With("kitchen.screen", true), _ui, KitchenSetup(),
            ComboTarget() is not null);

    /// <summary>
    /// Never waits: it returns whatever is cached and, if needed, starts a fire-and-forget load
    /// whose result only later calls see. The first call returns PosKitchenSetup.None.
    /// </summary>
    private PosKitchenSetup KitchenSetup()
    {
        // False when nothing is cached yet or the cached entry is older than KitchenTtl.
        var fresh = _kitchen is { } k && DateTime.UtcNow - k.At <= KitchenTtl;
        // The Pending check stops loads from stacking: a new load starts only when none is running
        // and the cache is missing or stale.
        if ((_kitchen?.Pending != true) && !fresh)
            _ = LoadKitchenSetupAsync();
        return _kitchen?.Setup ?? PosKitchenSetup.None;
    }

    /// <summary>
    /// Keeps the previous setup as the fallback. The locally stored text is parsed first, and a
    /// download replaces it when the device is online. If either step throws, whatever was parsed
    /// before the failure is kept.
    /// </summary>
    private async Task LoadKitchenSetupAsync()
    {
        var prev = _kitchen?.Setup ?? PosKitchenSetup.None;
        // Pending is set before the first await, so KitchenSetup calls made during the load do not
        // start a second one.
        _kitchen = (prev, _kitchen?.At ?? DateTime.MinValue, true);
        var next = prev;
        try
        {
            var bucket = Session.Auth.Sessions.Brand.DataBucket;
            var path = PosViewSettingsRepository.KdsPath(
                await Session.Auth.Sessions.CurrentOwnerIdAsync(Session.Life));
            var peeked = Session.Storage.PeekText(bucket, path);
            if (peeked is not null)
                next = PosKitchenSetup.Parse(peeked);
            if (Session.Network.IsOnline())
                next = PosKitchenSetup.Parse(
                    await Session.Storage.DownloadTextAsync(bucket, path, Session.Life));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Session.Log.Warn("kitchen", "kds-settings для «Срочно»: " + ex.Message);
        }
        catch (OperationCanceledException) { }

        // The timestamp is set even after a failure, so a failed load also counts as fresh until
        // KitchenTtl passes. This avoids a retry on every render.
        _kitchen = (next, DateTime.UtcNow, false);
        // A re-render is queued only when the Connected answer for the current location flips.
        // Other changes show up on the next render that happens anyway.
        if (next.Connected(_ui.Location?.Id) != prev.Connected(_ui.Location?.Id))
            QueueRender();
    }

    // Комбо открывают на выбранной строке; без выбора — на последней.
    private TicketLine? ComboTarget() =>
        PosComboConfigure.TargetLine(_ui, SelectedLine()?.LineId,
            id => Ctl.MenuItem(id));

    /// <summary>
    /// Returns null for ids it does not own. The ✓ suffix mirrors _ui.KitchenRush at the time the
    /// label is built.
    /// </summary>
    private string? KitchenLabel(string id) => id switch
    {
        // 🔥 и ✓ видны сразу: состояние кнопки не надо открывать.
        "rush" => "🔥 " + Kit.Rush + (_ui.KitchenRush ? " ✓" : ""),
        "kitchenReprint" => "🔁 " + Kit.Reprint,
        "comboConfigure" => "🍔 " + Kit.Combo,
        _ => null,
    };

    // Почему кнопка выключена, а не просто серая.
    private string? KitchenHint(string id) => id switch
    {
        "kitchenReprint" => PosKitchenReprint.WhyOff(_ui) is
            PosKitchenReprint.Why.NotPaid or PosKitchenReprint.Why.NotSent
            ? null : Kit.ReprintNone,
        "comboConfigure" =>
            ComboTarget() is null ? Kit.ComboNoLine : null,
        _ => null,
    };

    /// <summary>
    /// A true result means the id was handled. The ticket sheet is closed before the async flows
    /// start, so their dialogs do not open over it. Those tasks are not awaited.
    /// </summary>
    private bool KitchenRun(string id)
    {
        switch (id)
        {
            case "rush":
                Ctl.ToggleKitchenRush();
                return true;
            case "kitchenReprint":
                CloseTicketSheet();
                _ = RepeatToKitchenAsync();
                return true;
            case "comboConfigure":
                CloseTicketSheet();
                _ = ConfigureComboAsync();
                return true;
            default:
                return false;
        }
    }

    // Ещё раз на кухню.
    private async Task RepeatToKitchenAsync()
    {
        // The texts are captured once, so every message from this run uses the same text set.
        var t = Kit;
        // Without a target order there is nothing to send again, and the method quietly returns.
        if (_ui.TargetOrder is not { } sent) return;
        // Повтор на кухню — печать второй копии: финансово значимое
        // действие.
        if (PosKitchenReprint.NeedsPin(Session.Operator.Value.Permissions
                ?.ReprintNeedsApproval)
            && await _shell.Models.Operator.RequestApprovalAsync(
                   ApprovalKind.Print,
                   $"🔁 #{sent.OrderNumber}") is null)
            return;
        // Runs with CancellationToken.None, so the reprint is not tied to Session.Life.
        var outcome = await Ctl.RepeatTicketToKitchenAsync(CancellationToken.None);
        // Synced and Queued both count as done. Blocked shows its detail or the generic failure
        // text. Failed adds a non-empty detail in parentheses, e.g. ReprintFailed + " (timeout)".
        // Any other outcome shows no flash.
        var message = outcome.Outcome switch
        {
            LifecycleOutcome.Synced or LifecycleOutcome.Queued => t.ReprintDone,
            LifecycleOutcome.Blocked => outcome.Detail ?? t.ReprintFailed,
            LifecycleOutcome.Failed => outcome.Detail is { Length: > 0 } d
                ? $"{t.ReprintFailed} ({d})" : t.ReprintFailed,
            _ => null,
        };
        if (message is not null) Session.ShowFlash(message);
    }

    /// <summary>
    /// Adds a new combo from the menu, so no existing selections are passed (null). A null result
    /// means the dialog was cancelled and no line is added.
    /// </summary>
    private void OnComboAddRequested(CdnMenuItem item)
    {
        Dispatcher.UIThread.InvokeAsync(
            async () =>
            {
                var sels = await ComboConfigureView.ShowAsync(this, item, null,
                    await Ctl.ComboBlocksAsync(CancellationToken.None),
                    ComboName, _ui.Currency, Kit);
                if (sels is not null) Ctl.AddComboLine(item, sels);
            });
    }

    /// <summary>
    /// Edits the combo on an existing line, chosen by ComboTarget.
    /// </summary>
    private async Task ConfigureComboAsync()
    {
        var line = ComboTarget();
        // Needs both a target line and a menu item that still exists for it; otherwise it flashes
        // ComboNoLine.
        if (line is null || Ctl.MenuItem(line.ItemId) is not { } item)
        {
            Session.ShowFlash(Kit.ComboNoLine);
            return;
        }
        // Lines that cannot be edited are refused before the dialog opens.
        if (!PosComboConfigure.Editable(_ui, line))
        {
            Session.ShowFlash(Kit.ComboSent);
            return;
        }
        var sels = await ComboConfigureView.ShowAsync(
            this, item, line.ComboSelections,
            await Ctl.ComboBlocksAsync(CancellationToken.None),
            ComboName, _ui.Currency, Kit);
        // A false result from SetComboSelections is reported with the same ComboSent text as the
        // check before the dialog.
        if (sels is not null && !Ctl.SetComboSelections(line.LineId, sels))
            Session.ShowFlash(Kit.ComboSent);
    }

    /// <summary>
    /// Falls back to the raw item id when the menu item is missing or its name is empty.
    /// </summary>
    private string ComboName(string itemId) =>
        Ctl.MenuItem(itemId)?.Name is { Length: > 0 } n ? n : itemId;

    /// <summary>
    /// Built on each access, so it follows the current Session.Locale.
    /// </summary>
    private PosLabelCommandTexts LpCmdTexts =>
        PosLabelCommandTexts.ForLocale(Session.Locale);

    /// <summary>
    /// The four delegates are the context flag, the label, the run action and the hint. The hint
    /// gives LabelsEmpty only for labelPrint when the ticket has no lines.
    /// </summary>
    private PosCommandHandler LabelPrintCommands()
    {
        return new PosCommandHandler(
            c => c.With("labelPrint.on", true),
            id => id == "labelPrint" ? "🏷️ " + LpCmdTexts.Labels : null,
            id =>
            {
                if (id != "labelPrint") return false;
                CloseTicketSheet();
                _ = OpenLabelPrintAsync();
                return true;
            },
            id => id == "labelPrint"
                  && !_ui.Lines.Any() ? LpCmdTexts.LabelsEmpty : null);
    }

    /// <summary>Источник этикеток с ресурса магазина; подменяется в тесте (без сессии).</summary>
    internal Func<PosLabelStore>? LabelStoreOverride { get; set; }

    /// <summary>
    /// A test override wins. Otherwise a new store is built on each call. Its bucket, owner and
    /// location delegates are read when the store uses them; the location prefers _ui.Location over
    /// the session's current one.
    /// </summary>
    private PosLabelStore LabelStore() => LabelStoreOverride?.Invoke()
        ?? new PosLabelStore(Session.Storage, () => Session.Auth.Sessions.Brand.DataBucket,
            async ct => await Session.Auth.Sessions.CurrentOwnerIdAsync(ct),
            () => (_ui.Location ?? Session.CurrentLocation)?.Id);

    /// <summary>Пункт меню строки чека; нет — на печать она не годится.</summary>
    private static (CdnMenuItem? Item, CdnCategory? Category) LabelMenuEntry(
        IReadOnlyList<CdnCategory> categories, string itemId)
    {
        // A null or empty id finds nothing. Categories are scanned in order, and the first item
        // whose id matches wins, together with its category.
        if (string.IsNullOrEmpty(itemId)) return (null, null);
        foreach (var cat in categories)
            foreach (var it in cat.Items)
                if (it.Id == itemId) return (it, cat);
        return (null, null);
    }

    /// <summary>
    /// The dialog is shown before the label document loads. Until then settings is null, so Jobs,
    /// Preview and the print action all do nothing.
    /// </summary>
    private async Task OpenLabelPrintAsync()
    {
        var ct = LpCmdTexts;
        // One (item, variant) pair per ticket line; duplicate lines stay in the list.
        var needed = _ui.Lines.Select(l => (l.ItemId, l.VariantId)).ToList();
        if (needed.Count == 0) { Session.ShowFlash(ct.LabelsEmpty); return; }
        var store = LabelStore();
        IReadOnlyList<LabelProduct> products;
        // A load failure gets its own flash (LabelsLoadFailed) instead of LabelsNoStock.
        // Cancellation is not caught and propagates.
        try { products = await store.TicketProductsAsync(needed, Session.Life); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Не вышло — так и сказать, а не «нечего печатать».
            Session.Log.Warn("label-print", "справочник склада: " + ex.GetType().Name);
            Session.ShowFlash(ct.LabelsLoadFailed);
            return;
        }
        if (products.Count == 0) { Session.ShowFlash(ct.LabelsNoStock); return; }

        var locale = Session.Locale;
        var t = PosLabelPrintTexts.ForLocale(locale);
        var pt = PosPriceTagTexts.ForLocale(locale);
        var cp = PosLabelPriceNoteTexts.ForLocale(locale);
        var sl = PosLabelShelfLifeTexts.ForLocale(locale);
        var location = _ui.Location ?? Session.CurrentLocation;
        IReadOnlyList<CdnCategory> categories = _ui.Categories;
        // The symbol stays null when the ticket has no currency.
        var symbol = string.IsNullOrEmpty(_ui.Currency) ? null : LabelMoney.Symbol(_ui.Currency);
        // The scope key comes from the location and is passed when printed counts are remembered
        // and when bulk copies are computed.
        var scope = PosLabelSettingsRules.ScopeKey(location?.Id);
        PosLabelSettings? settings = null;
        // Maps product id to bucket key to a number that is compared with
        // PosLabelPrintBoard.MinimumSize. It stays empty until the stored document loads.
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, double>> printed =
            new Dictionary<string, IReadOnlyDictionary<string, double>>();
        PosShelfLifeRules shelf = PosShelfLifeRules.Off;
        // Copies and exclusions are keyed by product id with ordinal comparison, the same as
        // shelfPrices and facts.
        var copies = new Dictionary<string, int>(StringComparer.Ordinal);
        var excluded = new HashSet<string>(StringComparer.Ordinal);
        var onlyChanged = false;
        var categoryFilter = "";
        var busy = false; string? message = null;
        // Product ids must be distinct, because ToDictionary throws on a duplicate key.
        var shelfPrices = products.ToDictionary(p => p.Id, p => new ShelfPrice(p),
            StringComparer.Ordinal);
        var facts = products.ToDictionary(p => p.Id, p => new PriceTagCatalogFacts(p),
            StringComparer.Ordinal);
        var ctx = new PosLabelContext(symbol, locale, c => cp.ModLine(c),
            c => PosModifierResolution.NameFor(categories, c),
            c => PosModifierResolution.PriceFor(categories, c),
            null,
            new PriceTagWords(pt.PerKg, pt.Per100g, pt.PerL));
        // The selection controls are shown only when there is more than one product.
        var showSelection = products.Count > 1;

        // Returns null while settings is unloaded or a print is running. This disables both the
        // preview and a second print.
        IReadOnlyList<LabelJob>? Jobs()
        {
            if (settings is null || busy) return null;
            return PosLabelPrintBoard.PlannedJobs(settings,
                PosLabelPricing.ForLines(_ui.Lines, facts),
                PosLabelPrintBoard.BulkCopies(copies, products, onlyChanged,
                    excluded, printed, scope));
        }

        // Only host.Content is swapped on each render; the dialog keeps host as its content.
        var host = new ContentControl { IsTabStop = false, Focusable = false };
        var dialog = new GarvoraDialog
        {
            Title = "🏷️ " + t.PrintLabels, PrimaryText = "🖨️ " + t.PrintAction,
            SecondaryText = t.Cancel,
            PrimaryTestId = Ux.Id("label-print-sheet"),
            SecondaryTestId = Ux.Id("label-modal-close"),
        };
        // The primary button prints only while no message is shown; the print closes the sheet when it is done.
        Func<Task>? printNow = null;
        // Returning false keeps the dialog open on the primary button. printNow is assigned during
        // the first render at 441, before the dialog is shown. Any non-null message, including the
        // Printing status, blocks the print.
        dialog.BeforePrimary = () => { if (message is null) _ = printNow!(); return false; };
        // The box is prefilled with the current count in invariant digits. Cancelling returns null
        // and leaves the count unchanged; entered text goes through ParseCopies.
        async Task EditCopiesAsync(LabelProduct p)
        {
            var box = new TextBox
            {
                Text = PosLabelPrintBoard.CopyCount(copies, p.Id).ToString(CultureInfo.InvariantCulture),
            };
            if (await GarvoraDialogs.AskTextAsync(this,
                    CopiesDialog.Build(p.Name, box, t), box, t.TextOk, t.Cancel)
                is { } copiesText)
            {
                copies[p.Id] = PosLabelPrintBoard.ParseCopies(copiesText);
                render();
            }
        }

        // Null until the user picks a product, so Preview stays null until then.
        LabelProduct? selected = null;
        // Null without settings or a preset. A layout without presets is passed straight to
        // ExtrasFor, and only when selection is shown. Otherwise items are resolved against the
        // categories.
        List<PaidModifier>? EffectiveRun()
        {
            if (settings is null || string.IsNullOrEmpty(settings.Preset)) return null;
            if (_ui.Layout is not { Presets: { } presets })
                return PosLabelPrintBoard.ExtrasFor(settings, showSelection ? _ui.Layout : null);
            return PosLabelPrintBoard.ExtrasFor(settings,
                items => PosLayoutEditRows.ResolvedFromItems(items, categories),
                showSelection ? _ui.Layout : null, presets);
        }

        // Uses the planned job for the selected product, or the first planned job when that
        // product has none.
        LabelJob? Preview() => Jobs() is { Count: > 0 } planned && selected is not null
            ? PosLabelPrintBoard.Preview(
                planned.FirstOrDefault(j => j.Product.Id == selected.Id) ?? planned[0],
                settings!, ctx, EffectiveRun()) : null;

        // Rebuilds the whole sheet from the captured locals and re-attaches every callback, which
        // in turn calls render again.
        void render()
        {
            var preview = Preview();
            // Message from PosLabelPreview.Message comes first. A message already in place is kept
            // ahead of StopMessage, so the Printing status survives renders made by progress
            // steps.
            message = PosLabelPreview.Message(settings, _ui.Layout,
                             PosLabelPrintBoard.ShiftsLaterJobs(settings, preview, EffectiveRun()),
                             Ux.Price, symbol, t)
                      ?? message ?? PosLabelPreview.StopMessage(preview, t);
            // Лист собирается заново (и после сохранения шаблона, когда в нём уже набирают): поле или кнопка в фокусе
            // снова в фокусе в новом листе, у поля — с тем же выделением, чтобы набранное дальше легло в него.
            var focused = TopLevel.GetTopLevel(host)?.FocusManager?.GetFocusedElement() as Control;
            // The focused control is remembered by its automation id, and only when it sits inside
            // host.
            var was = focused is not null && host.IsVisualAncestorOf(focused) ? AutomationProperties.GetAutomationId(focused) : null;
            // The caret range is kept only for a text box; other controls use (0, 0).
            var (from, to) = focused is TextBox typed ? (typed.SelectionStart, typed.SelectionEnd) : (0, 0);
            host.Content = BuildLabelPrintSheet(
                t, settings, products, copies, excluded, message, busy,
                k => printed.TryGetValue(k.Product.Id, out var prod)
                    && prod.TryGetValue(ctx.BucketKey(k.Line), out var d)
                    && d >= PosLabelPrintBoard.MinimumSize,
                labelGetter: PosItemFacts.DisplayLabel, selected: selected?.Id,
                onSelect: p =>
                {
                    selected = p;
                    render();
                },
                facts: facts, shelf: shelf, onShelf: v =>
                {
                    // The sheet always takes the new value. It is saved, without waiting, only
                    // outside draft mode.
                    shelf = v;
                    if (!_ui.DraftMode)
                        _ = store.SaveShelfLifeAsync(v, Session.Life);
                    render();
                },
                schemeLabel: SchemeLabel, onScheme: async p =>
                {
                    // The sheet takes the new settings at once, so «Печать» pressed while they save prints with them.
                    settings = p;
                    await PlanSchemeAsync(store, shelf, p, printed, Session.Life);
                    settings = await store.LoadSettingsAsync(Session.Life);
                    render();
                }, preview: preview,
                showSelection: showSelection, onlyChanged: onlyChanged, onOnlyChanged: v =>
                {
                    onlyChanged = v;
                    render();
                }, categoryFilter: categoryFilter, onCategory: v =>
                {
                    categoryFilter = v;
                    render();
                }, onInc: p =>
                {
                    // No upper limit is applied here, unlike the clamped decrement below.
                    copies[p.Id] = PosLabelPrintBoard.CopyCount(copies, p.Id) + 1;
                    render();
                }, onDec: p =>
                {
                    var c = PosLabelPrintBoard.CopyCount(copies, p.Id);
                    // Clamp keeps the decrement in range, e.g. from 0 it does not simply store -1.
                    copies[p.Id] = PosLabelPrintBoard.Clamp(c - 1);
                    render();
                }, onType: p => _ = EditCopiesAsync(p), onToggle: p =>
                {
                    PosLabelPrintBoard.Toggle(excluded, p.Id);
                    render();
                }, onEdit: m => LabelDesignStudio.Open(host, m, new LabelDesignDeps(
                    () => ResolveMembers(location, categories),
                    () => []) { Templates = () => store.Templates(categories),
                    SaveTemplate = async tpl => await store.SaveTemplateAsync(tpl, Session.Life) },
                    SaveCatalogProduct: store.SaveCatalogProductAsync,
                    sourceCategory: LabelMenuEntry(categories,
                                        m.ItemId).Category?.Name ?? "",
                    savedDimensions: LabelMenuEntry(categories,
                                        m.ItemId).Item?.LabelDimensions),
                onDeleteDesign: m => _ = store.RemoveProductDimensionsAsync(
                    m.ItemId, Session.Life),
                onPrint: printNow = async () =>
                {
                    // With nothing planned it returns before busy is set, so the sheet is
                    // unchanged.
                    if (Jobs() is not { Count: > 0 } jobs) return;
                    // busy makes Jobs return null, and the non-null message blocks BeforePrimary,
                    // so a second press cannot start another run.
                    busy = true; message = t.Printing; render();
                    var printer = new RasterDevicePrinter(Session.Settings,
                        () => Session.Auth.Sessions.OwnerSettings.GarvoraLabelPrinter,
                        () => Session.Auth.Sessions.Brand.DataBucket);
                    // An empty owner id is turned into null for the retry queue and the guard
                    // store.
                    var ownerId = await Session.Auth.Sessions.CurrentOwnerIdAsync(Session.Life) is { Length: > 0 } id
                        ? id : null;
                    // The stepper gets device status, a retry queue and a guard store. Its cancel
                    // predicate always returns false, and it runs with CancellationToken.None.
                    await new PosLabelPrintStepper(new GarvoraApiDeviceStatusSource(
                            new LabelDeviceTransport(Session.Settings,
                                () => Session.Auth.Sessions.OwnerSettings.GarvoraLabelPrinter,
                                () => Session.Auth.Sessions.Brand.DataBucket)),
                            new PrintRetryQueue(Session.Settings, () => ownerId),
                            new PosNoLabelGuardStore(Session.Storage,
                                Session.Auth.Sessions.Brand.DataBucket,
                                () => ownerId))
                        .RunAsync(jobs, p => printer.PrintAsync(p, Session.Life),
                                () => false, CancellationToken.None,
                                step =>
                                {
                                    // Progress is not rendered while the session reports a return
                                    // from background.
                                    if (Session.ReturnedFromBackground) return;
                                    var progress = new PosLabelProgress(jobs.Count,
                                        step.Done, step.Succeeded, step.State);
                                    message = PosPrintStepTexts.Status(progress, t,
                                        step.NextRetry);
                                    render();
                                });
                    // After the stepper returns, the jobs are journaled, added to printed, and
                    // saved together with the current settings, in that order.
                    await InventoryMovementJournal.RecordPrintedAsync(Journal(), jobs,
                        ctx, Session.Life);
                    foreach (var job in jobs)
                        PosLabelPrintBoard.Remember(
                            printed, job, ctx, scope);
                    await store.SavePrintedAsync(
                        new PosLabelSettingsDoc(printed, settings?.Settings), Session.Life);
                    // Clears busy and the status message, then closes the dialog.
                    busy = false; message = null; Dismiss(dialog);
                });
            // Focus is restored once the rebuilt tree exists, at Input priority. It targets the
            // first focusable control with non-zero width and the same automation id, and a text
            // box also gets its old caret range back.
            if (was is not null)
                Dispatcher.UIThread.Post(() =>
                {
                    if (host.GetVisualDescendants().OfType<Control>().FirstOrDefault(c => c.Focusable && c.Bounds.Width > 0
                            && AutomationProperties.GetAutomationId(c) == was) is not { } again) return;
                    again.Focus();
                    if (again is TextBox box) (box.SelectionStart, box.SelectionEnd) = (from, to);
                }, DispatcherPriority.Input);
        }

        // The first render fills host and assigns printNow before the dialog is shown.
        render();
        dialog.Content = Scrolled(host, 520);
        // The show task is held, not awaited, so the document and shelf life load while the sheet
        // is already visible.
        var shown = GarvoraDialogs.ShowAsync(this, dialog.TestId("label-modal"));
        var doc = await store.LoadAsync(Session.Life);
        shelf = await store.ShelfLifeAsync(Session.Life);
        printed = doc.Printed;
        settings = doc.Settings;
        render();
        await shown;
        // After the dialog closes, abandoned journal entries are finalized without waiting.
        _ = InventoryMovementJournal.FinalizeAbandonedAsync(Journal());
    }

    // ----- Отложенные заказы ------------------------------------------------

    private PosLayawayModel Lay
    {
        // The model is created lazily once.
        get
        {
            if (_layModel is not null) return _layModel;
            _layModel = new PosLayawayModel(Session, _shell.Models.Shift, _shell.Models.Card,
                _shell.Models.Operator);
            // The Done event is posted to the UI thread and completes the deposit currently
            // waiting, if any. TrySetResult does not throw when the task is already completed.
            _layModel.Done += d => Dispatcher.UIThread.Post(() => _layWait?.TrySetResult(d));
            return _layModel;
        }
    }

    /// <summary>
    /// Same four-part handler pattern as the label commands, minus the hint.
    /// </summary>
    private PosCommandHandler LayawayCommands() =>
        new(c => c.With("layaway.on", true),
            id => id == "layaway"
                ? "📦 " + PosLayawayTexts.ForLocale(Session.Locale).Command : null,
            id =>
            {
                if (id != "layaway") return false;
                CloseTicketSheet();
                _ = OpenLayawayAsync();
                return true;
            });

    private bool LayawayRu => PosAdvances.Visible(_ui.Location?.Country);

    private string LayMoney(double major) => Ux.Price(major, _ui.Currency);

    private string LayDay(string day) => PosLayaways.FormatDay(day, Session.Locale);

    /// <summary>
    /// The _layOpen flag and Lay.Busy block a second window. Errors other than cancellation are
    /// logged and flashed as ErrSave, and the flag is cleared in every case.
    /// </summary>
    private async Task OpenLayawayAsync(OrderSummary? only = null)
    {
        if (_layOpen || Lay.Busy) return;
        _layOpen = true;
        try
        {
            await RunLayawayAsync(only);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Session.Log.Error("layaway", "окно отложенного", ex);
            Session.ShowFlash(Lay.T.ErrSave);
        }
        finally { _layOpen = false; }
    }

    /// <summary>
    /// Loops between two tabs. target is a one-shot explicit order, cleared after each use.
    /// </summary>
    private async Task RunLayawayAsync(OrderSummary? only)
    {
        var t = Lay.T;
        var tab = "ticket";
        OrderSummary? target = only;
        while (true)
        {
            if (tab == "list")
            {
                // Closing the list ends the flow. A chosen order is opened for taking and becomes
                // the next target; otherwise the ticket tab falls back to the current order.
                if (await LayawayListAsync() is not { } named) return;
                if (named.Order is { } chosen)
                {
                    _taking.OpenOrder(chosen);
                    target = chosen;
                }
                tab = "ticket";
                continue;
            }

            // An explicit target comes first. Otherwise the current target order is used, but not
            // while new lines are added to it.
            var order = target ?? (_ui.TargetOrder is { } t2 && (!_ui.DraftMode || _ui.Lines.Count == 0) ? t2 : null);
            // Cleared so that only an "again" result re-targets the same order.
            target = null;
            if (order is null)
            {
                // Example: in draft mode with two new lines and no usable order, ErrSave is
                // flashed and the flow ends. With no lines it goes to the list.
                if (_ui.Lines.Count > 0) { Session.ShowFlash(t.ErrSave); return; }
                tab = "list";
                continue;
            }

            Session.ShowFlash(PosAdvanceTexts.ForLocale(Session.Locale).Loading);
            var prepared = await Ctl.PrepareLayawayAsync(order, LayawayRu, Session.Life);
            // AdvanceUnavailable shows the offline reason from the advance texts. Any other block,
            // or a missing state, shows the offline badge.
            if (prepared.Block != LayawayBlock.None || prepared.State is not { } st)
            {
                Session.ShowFlash(prepared.Block == LayawayBlock.AdvanceUnavailable
                    ? PosAdvanceTexts.ForLocale(Session.Locale).Why(AdvanceBlock.Offline)
                    : PosAppStrings.PosOfflineBadge);
                return;
            }

            // An active layaway opens the management view; otherwise a new one is created.
            var next = st.Active is not null
                ? await LayawayManageAsync(st)
                : await LayawayNewAsync(st);
            // "list" switches tab, "again" prepares the same order again, and anything else ends
            // the loop.
            switch (next)
            {
                case "list": tab = "list"; break;
                case "again": target = order; break;
                default: return; // отменено
            }
        }
    }

    /// <summary>Две вкладки под карточкой: «Текущий» (чек) и «Отложенных» с
    /// числом.</summary>
    private Control LayawayTabs(string selected, int listCount, bool ticketEnabled,
        Action toTicket, Action toList)
    {
        // Clicking the tab that is already selected does nothing. The list tab shows the count
        // only when it is above zero, e.g. "TabList (3)".
        var t = Lay.T;
        var ticket = Ux.Chip(t.TabTicket, selected == "ticket",
            Ux.Id("pos-layaway-tab-ticket"), () =>
            {
                if (selected != "ticket") toTicket();
            });
        // Only the ticket tab can be disabled.
        ticket.IsEnabled = ticketEnabled;
        var list = Ux.Chip(listCount > 0 ? $"{t.TabList} ({listCount})" : t.TabList,
            selected == "list", Ux.Id("pos-layaway-tab-list"), () =>
            {
                if (selected != "list") toList();
            });
        return Ux.Row(ticket, list);
    }

    /// <summary>Срез актуальных строк.</summary>
    private IReadOnlyList<LayawayListRow> LayawayRows() =>
        PosLayaways.ActiveList(Ctl.OpenBills(_ui.Location?.Id));

    /// <summary>
    /// Starts hidden and wrapping, and shows only after ShowLayError sets text.
    /// </summary>
    private static TextBlock LayError()
    {
        var t = Toned(Ux.Caption(""), "Pos.DangerText");
        t.TextWrapping = TextWrapping.Wrap;
        t.IsVisible = false;
        AutomationProperties.SetAutomationId(t, Ux.Id("pos-layaway-error"));
        return t;
    }

    private static void ShowLayError(TextBlock error, string text)
    {
        error.Text = text;
        // Null or empty text hides the error again.
        error.IsVisible = !string.IsNullOrEmpty(text);
    }

    // Способ взноса.
    private ContentControl LayawayMethod(string cashId, string cardId,
        Func<string> get, Action<string> set)
    {
        // The caller owns the chosen method through get and set. Each click stores the value and
        // rebuilds both buttons, so the highlight follows get().
        var t = Lay.T;
        var host = new ContentControl { IsTabStop = false, Focusable = false };
        void rebuild()
        {
            var cash = Ux.Action(t.MethodCash, null, () => { set("cash"); rebuild(); }, cashId);
            var card = Ux.Action(t.MethodCard, null, () => { set("card"); rebuild(); }, cardId);
            var popular = "Pos.BackgroundSecondary";
            Buttons.SetBackground(cash, get() == "cash" ? GarvoraUi.PrimaryTokenKey : popular);
            Buttons.SetBackground(card, get() == "card" ? GarvoraUi.PrimaryTokenKey : popular);
            host.Content = Ux.Row(cash, card);
        }
        rebuild();
        return host;
    }

    /// <summary>
    /// Registers the waiter before DepositAsync, so a Done event raised during the deposit still
    /// completes it.
    /// </summary>
    private async Task<LayawayDepositDone?> LayawayDepositAsync(
        LayawayState st, PosLayaway lay, bool created,
        long amountMinor, string method, string shiftId)
    {
        // Continuations run asynchronously, so code awaiting the task does not run inside the
        // TrySetResult call made from the posted Done handler.
        var wait = new TaskCompletionSource<LayawayDepositDone>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _layWait = wait;
        try
        {
            // Ошибка взноса — остаёмся в окне.
            if (!await Lay.DepositAsync(st, lay, created, amountMinor, method, shiftId))
                return null;
            // The finally block then clears _layWait, so later Done events find no waiter.
            return await wait.Task;
        }
        finally { _layWait = null; }
    }
}
