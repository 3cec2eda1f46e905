/*
 * Builds command handlers and modal dialogs for the order-taking screen. Each PosCommandHandler
 * combines four parts: a facts function that adds flags to a PosCommandContext, a label lookup by
 * command id, a run callback that reports whether it handled the id, and an optional hint that
 * explains why a command is off. The three dialogs are saving a line as a quick tile, editing the
 * quick menu and arming a sticky variant. Each dialog is built from local closures that share
 * mutable locals and repaint their controls in place. Event subscriptions are guarded by flags, so
 * repeated facts calls subscribe once and release on Unloaded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Auth;
using Garvora.Core.Support;
using Garvora.Orders;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Ux = Garvora.Pos.App.Ui.Ux;
using Garvora.Pos.Controller;
using Garvora.Pos.OrderLifecycle;
using Garvora.Pos.Print;
using Garvora.Pos.Service.School;
using Garvora.Pos.Service.PrintQueue;
using Garvora.Pos.Service.QuickMenu;
using Garvora.Pos.Service.WebLinks;
using Garvora.Pos.Service.AdScreen;
using Garvora.Pos.Taking;
using Garvora.Pos.Money.StoreCredit;
using Garvora.Pos.Service;
using Garvora.RemoteSession;
using Garvora.Scan;
using Garvora.Scan.Linux;
using Garvora.UI.Controls;
using Garvora.Sync;
using File = System.IO.File;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView
{
    /// <summary>
    /// The facts lambda runs every time the command context is built. On the first run it
    /// subscribes OnCommandInputs to Sticky.Changed, so commands are re-evaluated when the sticky
    /// selection changes. The _stickyWatch flag blocks duplicate subscriptions, and the Unloaded
    /// handler clears it so a later load subscribes again.
    /// </summary>
    private PosCommandHandler QuickMenuCommands() => new(c =>
        {
            if (!_stickyWatch)
            {
                _stickyWatch = true;
                Ctl.Sticky.Changed += OnCommandInputs;
                Unloaded += (_, _) =>
                {
                    Ctl.Sticky.Changed -= OnCommandInputs;
                    _stickyWatch = false;
                };
            }
            // Both values are read fresh on every facts call. quickMenu.weight is true only when
            // the target line's block is Weight, and the sticky count fact carries count > 0 under
            // a key built from the count.
            var target = QuickTileTarget();
            var count = Ctl.Sticky.Value.Count;
            return c.With("quickMenu.screen", true)
                .With("quickMenu.shown", PosFavorites.BlockShown(_ui.View, "quickMenu"))
                .With("quickMenu.target", target != null)
                .With("quickMenu.weight", PosQuickTileSave.LineBlock(target) == PosQuickTileLineBlock.Weight)
                .With("sticky.screen", true)
                .With("sticky.armed", count > 0)
                .With(PosStickyVariantCommands.Facts.Count(count), count > 0);
        },
        id => id switch
        {
            "quickTileSave" => $"★ {QtTexts.Command}",
            "quickMenuEdit" => $"✎ {QmTexts.QmEditTitle}",
            "stickyVariant" => $"📏 {(Ctl.Sticky.Value is { Count: > 0 } a ? PosStickyVariantTexts.Fill(StickyTexts.CmdArmed, "v", PosStickyVariant.Label(a)) : StickyTexts.Cmd)}",
            _ => null,
        },
        id =>
        {
            // The three quick menu ids always report handled, even when nothing is started, such
            // as quickTileSave with no target line. Any other id returns false so another handler
            // can take it.
            switch (id)
            {
                case "quickTileSave":
                {
                    CloseTicketSheet();
                    var line = QuickTileTarget();
                    // The save is started and discarded, so the palette returns at once and does
                    // not wait for the dialog.
                    if (line != null)
                        _ = SaveQuickTileAsync(line);
                    return true;
                }
                case "quickMenuEdit":
                    CloseTicketSheet();
                    _ = QuickMenuEditAsync();
                    return true;
                case "stickyVariant":
                    // The sticky command toggles: when a variant is armed it clears it, and
                    // otherwise it opens the picker.
                    if (Ctl.Sticky.Value.Count > 0)
                        Ctl.ClearSticky();
                    else
                        _ = StickyVariantAsync();
                    return true;
            }
            return false;
        },
        id => id switch
        {
            "quickTileSave" => PosQuickMenuCommands.WhySave(CommandContext()) switch
            {
                PosQuickMenuCommands.Why.NoSave => QtTexts.CommandNoRight,
                PosQuickMenuCommands.Why.NoLine => QtTexts.CommandNoLine,
                PosQuickMenuCommands.Why.Weight => QtTexts.CommandWeight,
                _ => QuickTileTarget() is { } t ? PosQuickTileSaveTexts.Fill(QtTexts.CommandFor, "name", t.Name) : null,
            },
            "quickMenuEdit" => !Session.CanHallAdmin ? QtTexts.CommandNoRight : null,
            "stickyVariant" => Ctl.Sticky.Value.Count > 0 ? StickyTexts.CmdArmedHint : StickyTexts.CmdHint,
            _ => null,
        });

    /// <summary>
    /// Scans categories in order and returns the id of the first one that contains the item. It
    /// returns null when no category holds it.
    /// </summary>
    private string QuickCategoryOf(string itemId) =>
        _ui.Categories.FirstOrDefault(c => c.Items.Any(i => i.Id == itemId))?.Id;

    /// <summary>
    /// The edit function is handed to QmWriter.SaveAsync unchanged. With no location or no design
    /// key, the result is MenuFailed and the writer is never called. The session design is updated
    /// only for a Written result that carries text, and every other kind is returned as is after
    /// logging.
    /// </summary>
    private async Task<QuickMenuSave> WriteQuickMenuAsync(
        Func<IReadOnlyList<IReadOnlyList<string>>, IReadOnlyDictionary<string, PosQuickTile>, QuickMenuEdit> edit)
    {
        var loc = _ui.Location?.Id;
        // The null check on loc short-circuits, so DesignKeyAsync is never called without a
        // location id.
        var design = loc == null ? null : await Session.DesignKeyAsync(loc, Session.Life);
        if (design == null)
            return new QuickMenuSave(QuickMenuSaveKind.MenuFailed, null, null, null, null, null);
        var result = await QmWriter.SaveAsync(design, loc, edit, Session.Life);
        if (result.Kind == QuickMenuSaveKind.Written && result.Text is { } t)
            await Session.ApplyWrittenDesignAsync(loc, t);
        Session.Log.Info("pos.quickmenu",
            $"write {result.Kind} sections={string.Join(',', result.Sections ?? [])}");
        return result;
    }

    /// <summary>
    /// Builds the quick tile dialog for one ticket line. The locals tab and busy are shared by the
    /// paint and commit closures, which rebuild the tab row and the error area from them.
    /// </summary>
    private async Task QuickTileSaveAsync(TicketLine line)
    {
        var t = QtTexts;
        var tabs = PosQuickTileSave.Tabs(_ui.View.QuickMenuTabs);
        var tab = QuickTabDefault;
        var busy = false;

        // The error holder is neither a tab stop nor focusable, so keyboard navigation passes over
        // it.
        var error = new ContentControl();
        error.IsTabStop = false;
        error.Focusable = false;
        var column = Ux.Column(10);

        var intro = Ux.Caption(PosQuickTileSaveTexts.Fill(t.Intro, "name", line.Name));
        intro.TextWrapping = TextWrapping.Wrap;
        AutomationProperties.SetAutomationId(intro, Ux.Id("pos-quick-tile-save-intro"));
        column.Children.Add(intro);

        var summary = PosQuickTileSave.Summary(line);
        // The summary row is added only when PosQuickTileSave.Summary returns a non-empty string.
        if (summary.Length > 0)
        {
            var s = Ux.Text(summary, "Garvora.Text.Body", null, bold: true, wrap: true);
            AutomationProperties.SetAutomationId(s, Ux.Id("pos-quick-tile-save-summary"));
            column.Children.Add(s);
        }

        var name = Ux.Input(Ux.Id("pos-quick-tile-save-name"), t.NameLabel, "", false, false, 40);
        column.Children.Add(Ux.Labeled(t.NameLabel, name));
        column.Children.Add(Ux.Caption(t.NameHint));

        var tabRow = new WrapPanel();
        var tabFull = new ContentControl();
        tabFull.IsTabStop = false;
        tabFull.Focusable = false;
        column.Children.Add(Ux.Section(t.TabLabel));
        var tabBlock = new UserControl { Content = tabRow };
        tabBlock.IsTabStop = false;
        tabBlock.Focusable = false;
        AutomationProperties.SetAutomationId(tabBlock, Ux.Id("pos-quick-tile-save-tabs"));
        column.Children.Add(tabBlock);
        column.Children.Add(tabFull);

        // The quantity field is prefilled with the clamped line quantity, formatted with the
        // invariant culture so the text does not depend on the user's locale.
        var qty = Ux.Input(Ux.Id("pos-quick-tile-save-qty"), t.QtyLabel,
            PosQuickTiles.ClampQty(line.Quantity).ToString(CultureInfo.InvariantCulture), true, false, 2);
        column.Children.Add(Ux.Labeled(t.QtyLabel, qty));
        column.Children.Add(Ux.Caption(t.QtyHint));

        // The marks note appears only for lines where HasMarks is true.
        if (PosQuickTileSave.HasMarks(line))
        {
            var marks = Ux.Caption(t.MarksNote);
            marks.TextWrapping = TextWrapping.Wrap;
            AutomationProperties.SetAutomationId(marks, Ux.Id("pos-quick-tile-save-marks"));
            column.Children.Add(marks);
        }
        column.Children.Add(error);

        var dialog = new GarvoraDialog { Title = $"★ {t.Title}" };

        // Rebuilds every tab button on each call. idx copies the loop variable so each closure
        // selects its own tab. The current tab's button is disabled, and all of them are disabled
        // while busy. The error area shows Saving while busy, then the translated denial, then
        // nothing, and the primary button is hidden while busy or denied.
        void paint()
        {
            tabRow.Children.Clear();
            for (var i = 0; i < tabs.Count; i++)
            {
                var idx = i;
                var b = Ux.Button(tabs[i].Name,
                    Ux.Id($"pos-quick-tile-save-tab-{tabs[i].Id}"),
                    () => { tab = idx; commit(); }, ButtonKind.Normal);
                b.IsEnabled = !busy && idx != tab;
                tabRow.Children.Add(b);
            }
            var denied = PosQuickTileSave.Denied(Session.CanHallAdmin);
            error.Content = denied is { } d
                ? Ux.Muted(busy ? t.Saving : Ux.Tr(d))
                : (busy ? Ux.Muted(t.Saving) : null);
            dialog.ShowPrimary = !busy && denied == null;
        }

        void commit()
        {
            if (tabs.Count == 0) return;
            // Double modulo wraps any index into range, including negative ones. With 3 tabs, tab
            // -1 becomes ((-1 % 3) + 3) % 3 = 2 and tab 4 becomes 1. With no tabs it returns
            // before this step and skips the repaint.
            tab = ((tab % tabs.Count) + tabs.Count) % tabs.Count;
            paint();
        }

        dialog.Content = new ScrollViewer { Content = column, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = ShortHeight };
        dialog.PrimaryText = t.Save;
        dialog.SecondaryText = t.Cancel;
        dialog.ShowSecondary = true;
        dialog.PrimaryTestId = Ux.Id("pos-quick-tile-save-confirm");
        dialog.SecondaryTestId = Ux.Id("pos-quick-tile-save-cancel");
        // The denial is checked again at the moment of the press instead of relying on the state
        // from the last paint.
        dialog.BeforePrimary = () => !busy && PosQuickTileSave.Denied(Session.CanHallAdmin) == null;

        // The first paint runs before the dialog opens, so the tab buttons, the error text and the
        // primary visibility are already set.
        paint();

        await GarvoraDialogs.ShowAsync(this, dialog.TestId("pos-quick-tile-save-modal"));
    }

    /// <summary>
    /// Builds the quick menu editor. tiles is a list taken from the view's quick tiles when the
    /// dialog opens, and active is the shown tab. Every change goes through markQuery, which clears
    /// the list, bumps version, resets active to the first tab and calls Render.
    /// </summary>
    private async Task QuickMenuEditAsync()
    {
        var t = QmTexts;
        var qt = QtTexts;
        var tabs = PosQuickTileSave.Tabs(_ui.View.QuickMenuTabs);
        var tiles = _ui.View.QuickTiles.Values.ToList();
        var active = QuickTabDefault;
        var version = 0;
        var saved = 0;
        var query = "";

        var tabRow = new WrapPanel();
        var hint = new ContentControl();
        hint.IsTabStop = false;
        hint.Focusable = false;
        var tilesBox = Ux.Column(6);
        var list = Ux.Column(8);

        var search = Ux.Input(Ux.Id("pos-qm-search"), t.SearchPlaceholder, "", false, false, 0);
        // Typing in the search box does the same as markQuery, so any keystroke jumps back to the
        // first tab.
        search.TextChanged += (_, _) => { query = search.Text ?? ""; list.Children.Clear(); version++; active = 0; Render(); };

        var tabBlock = new UserControl { Content = tabRow };
        tabBlock.IsTabStop = false;
        tabBlock.Focusable = false;
        AutomationProperties.SetAutomationId(tabBlock, Ux.Id("pos-qm-tabs"));
        var tilesBlock = new UserControl { Content = tilesBox };
        tilesBlock.IsTabStop = false;
        tilesBlock.Focusable = false;
        AutomationProperties.SetAutomationId(tilesBlock, Ux.Id("pos-qm-quick-tiles"));
        var listBlock = new UserControl();
        listBlock.Content = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 380 };
        listBlock.IsTabStop = false;
        listBlock.Focusable = false;
        AutomationProperties.SetAutomationId(listBlock, Ux.Id("pos-qm-list"));

        void markQuery() { query = search.Text ?? ""; list.Children.Clear(); version++; active = 0; Render(); }

        // Returns null when saving is allowed, and otherwise the translated SaveDenied text.
        string deniedOfSave() => SaveDenied is null ? null : Ux.Tr(SaveDenied);

        void renderTabs()
        {
            tabRow.Children.Clear();
            for (var i = 0; i < tabs.Count; i++)
            {
                var idx = i;
                // A tab click first calls querySafe, which renders with active = 0, and then
                // renders again with the chosen tab.
                var button = Ux.Button(tabs[i].Name,
                    Ux.Id($"pos-qm-tab-{tabs[i].Id}"),
                    () => { querySafe(); active = idx; Render(); }, ButtonKind.Normal);
                // The active tab's button is disabled only when TabCap(count) is at most count.
                // Otherwise every tab button stays enabled.
                if (PosQuickMenuEdit.TabCap(tabs.Count) <= tabs.Count)
                    button.IsEnabled = idx != active;
                tabRow.Children.Add(button);
            }
        }

        void renderQuickTiles(string[][] lines, IDictionary<string, (string Cat, CdnMenuItem Item)>[] index)
        {
            tilesBox.Children.Clear();
            // Always draws PosQuickTiles.Size rows. Slots at or past tiles.Count show a number
            // label and the empty-slot note and get no action buttons.
            for (var i = 0; i < PosQuickTiles.Size; i++)
            {
                var idx = i;
                var has = i < tiles.Count;
                var label = has ? tiles[i].Label : PosQuickTiles.NumberLabel(i);
                var row = Ux.Row();
                AutomationProperties.SetAutomationId(row, Ux.Id($"pos-qm-quick-tile-{idx}"));
                row.Children.Add(Ux.Text($"{idx + 1}. {label}", "Garvora.Text.Body", null,
                    false, true));
                if (has)
                    Ux.SetToken(row.Children[^1], "Garvora.Text.Title");
                if (has)
                {
                    // The up and down buttons pass a step of -1 or +1 to PosQuickMenuMove.Move.
                    // The write result is turned into the name of its Kind by a continuation on
                    // the default scheduler, since the move helper expects a string.
                    var up = Ux.Button("↑", Ux.Id($"pos-qm-quick-up-{idx}"),
                        async () => await PosQuickMenuRun.Run(t.Saving, lines, index, Session.HallProxy, WriteQuickMenuAsync, Session.Log,
                            list.Children, () => PosCommandFacts.WhyQmSave(CommandContext()), AdoptAfterSave, () => markQuery(),
                            async _ => await PosQuickMenuMove.AtomicQuickMove(tiles, PosQuickMenuMove.Move(PosQmListItems.Quick, tiles.Count, idx, -1),
                                edit => WriteQuickMenuAsync(edit).ContinueWith(r => r.Result.Kind.ToString(), TaskScheduler.Default)),
                            () => (It: t, AfterSave: qt, Error: deniedOfSave(), RefreshError: t.Saved)));
                    Ux.SetWidth(up, PosQuickMenuEdit.TileArrow);
                    row.Children.Add(up);
                    var down = Ux.Button("↓", Ux.Id($"pos-qm-quick-down-{idx}"),
                        async () => await PosQuickMenuRun.Run(t.Saving, lines, index, Session.HallProxy, WriteQuickMenuAsync, Session.Log,
                            list.Children, () => PosCommandFacts.WhyQmSave(CommandContext()), AdoptAfterSave, () => markQuery(),
                            async _ => await PosQuickMenuMove.AtomicQuickMove(tiles, PosQuickMenuMove.Move(PosQmListItems.Quick, tiles.Count, idx, 1),
                                edit => WriteQuickMenuAsync(edit).ContinueWith(r => r.Result.Kind.ToString(), TaskScheduler.Default)),
                            () => (It: t, AfterSave: qt, Error: deniedOfSave(), RefreshError: t.Saved)));
                    Ux.SetWidth(down, PosQuickMenuEdit.TileArrow);
                    row.Children.Add(down);
                    // Rename and remove use the same string-returning write wrapper. Remove also
                    // receives the tab list.
                    var rename = Ux.Button(t.Rename, Ux.Id($"pos-qm-quick-rename-{idx}"),
                        () => PosQmQuickEdit.RenameQuickTileAsync(this, tiles, idx, markQuery, t,
                            t => WriteQuickMenuAsync(t).ContinueWith(r => r.Result.Kind.ToString(), TaskScheduler.Default), () => (It: t, AfterSave: qt, Error: deniedOfSave(), RefreshError: t.Saved)));
                    Ux.SetWidth(rename, PosQuickMenuEdit.TileActionWide);
                    row.Children.Add(rename);
                    var remove = Ux.Button(t.Remove, Ux.Id($"pos-qm-quick-remove-{idx}"),
                        async () => await PosQmQuickEdit.RemoveQuickTileAsync(this, tiles, idx, tabs, markQuery, t,
                            t => WriteQuickMenuAsync(t).ContinueWith(r => r.Result.Kind.ToString(), TaskScheduler.Default), () => (It: t, AfterSave: qt, Error: deniedOfSave(), RefreshError: t.Saved)), ButtonKind.Danger);
                    Ux.SetWidth(remove, PosQuickMenuEdit.TileAction);
                    row.Children.Add(remove);
                }
                else
                {
                    row.Children.Add(Ux.Muted(t.EmptySlot));
                    row.Children[^1].VerticalAlignment = VerticalAlignment.Center;
                }
                tilesBox.Children.Add(row);
            }
        }

        // Render reloads the catalog lines and the per-tab item index on every call. It uses the
        // current tile count and the price list of the view's location, so the rows match the
        // latest edits.
        void Render()
        {
            var load = PosQuickMenuCatalog.Load(
                tabs, tiles.Count, _categories, ItemById,
                Session.Catalog.Id(Session.TakingSettings.PriceList(_ui.Location?.Id)));
            string[][] lines = load.Lines;
            IDictionary<string, (string Cat, CdnMenuItem Item)>[] index = load.All;
            renderTabs();
            renderQuickTiles(lines, index);
            // The list is cleared before Build so rows from the previous render do not pile up.
            list.Children.Clear();
            var denied = deniedOfSave();
            // A save denial replaces the list caption. Whether the hint is visible depends on the
            // query and on whether there is any hint content.
            hint.Content = denied is { } d
                ? Ux.Muted(d)
                : Ux.Muted(PosQmListCaption.Of(t, PosQmListModel.Make(query, tabs.Count, Session.TakingSettings.PriceList(_ui.Location?.Id), 0), Session.Catalog.Language));
            hint.IsVisible = PosQmListCaption.Visible(query, hint.Content != null);
            // Build gets three row actions: move, add and add-to-quick. The add action receives
            // the full QuickMenuSave, while move and add-to-quick receive only the Kind name. Move
            // also takes version by reference.
            PosQmList.Build(list.Children, query, tabs, active, lines, index, t, qt,
                async line => await PosQmRowActions.MoveRowAsync(this, line, PosQuickMenuMove.MoveStep, tabs, t,
                    edit => WriteQuickMenuAsync(edit).ContinueWith(r => r.Result.Kind.ToString(), TaskScheduler.Default), () => (It: t, AfterSave: qt, Error: deniedOfSave(), RefreshError: t.Saved), ref version),
                async line => await PosQmRowActions.AddRowAsync(this, line, PosQuickMenuMove.Plan, tabs, t, qt,
                    edit => WriteQuickMenuAsync(edit)),
                async line => await PosQmRowActions.AddToQuickAsync(this, line, tiles.Count, tabs,
                    edit => WriteQuickMenuAsync(edit).ContinueWith(r => r.Result.Kind.ToString(), TaskScheduler.Default), () => (It: t, AfterSave: qt, Error: deniedOfSave(), RefreshError: t.Saved)),
                needMark, onChanged: markQuery);
        }

        void querySafe() => markQuery();

        // Runs after the dialog closes and hands AttachSync a refresh path that clears the list,
        // marks the query and refreshes through AdoptAfterSave.
        void attach() => AttachSync(t.Saved, () => PosQmAttach.Do(
            list.Children, () => hint.Content != null, () => list.Children.Clear(), markQuery,
            () => RefreshAsync(AdoptAfterSave, () => (AfterSave: qt, Error: deniedOfSave(), RefreshError: t.Saved))));

        // A line needs marking when it is markable itself, or when it is already marked and
        // BlockedBy finds a blocking line among all.
        bool needMark(TicketLine line, IReadOnlyList<TicketLine> all)
        {
            var here = PosMarking.Markable(line);
            return here || (line.IsMarked && PosMarking.BlockedBy(all, line.LineId) != null);
        }

        // The first render fills the tabs, tiles and list before the column is built and shown.
        Render();

        var column = Ux.Column(10, tabBlock, hint, tilesBlock, search, listBlock);

        var dialog = new GarvoraDialog { Title = $"★ {t.QmEditTitle}" };
        dialog.Content = column;
        dialog.PrimaryText = t.ApDone;
        dialog.ShowSecondary = false;
        dialog.PrimaryTestId = Ux.Id("pos-qm-done");

        await GarvoraDialogs.ShowAsync(this, dialog.TestId("pos-quick-menu-modal"));
        // attach runs only after ShowAsync returns, that is once the editor has closed.
        attach();
    }

    /// <summary>
    /// Opens the sticky variant picker. Chips come from the controller's choices plus custom
    /// entries added in this dialog. picked is re-read from Ctl.Sticky.Value on each paint so it
    /// follows changes made by chip taps.
    /// </summary>
    private async Task StickyVariantAsync()
    {
        var t = StickyTexts;

        var choices = Ctl.StickyChoices();
        var picked = Ctl.Sticky.Value;
        var extra = new List<PosStickyChoice>();

        var chips = new WrapPanel();
        var chipsBox = new UserControl { Content = chips };
        chipsBox.IsTabStop = false;
        chipsBox.Focusable = false;
        AutomationProperties.SetAutomationId(chipsBox, Ux.Id("pos-sticky-variant-choices"));
        var none = Ux.Muted(t.None);
        none.TextWrapping = TextWrapping.Wrap;
        AutomationProperties.SetAutomationId(none, Ux.Id("pos-sticky-variant-none"));
        var custom = Ux.Input(Ux.Id("pos-sticky-variant-custom"), t.Custom, "", false, false, 40);
        // Enter adds the custom entry, and the key is marked handled so it goes no further.
        custom.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { AddCustom(); e.Handled = true; }
        };

        var body = Ux.Muted(t.Body);
        body.TextWrapping = TextWrapping.Wrap;
        var column = Ux.Column(10,
            body,
            chipsBox,
            none,
            Ux.Labeled(t.Custom, Ux.Split(custom,
                Ux.Button(t.CustomAdd, Ux.Id("pos-sticky-variant-custom-add"),
                    AddCustom, ButtonKind.Normal, grow: true))));

        void paintChips()
        {
            chips.Children.Clear();
            // Both built-in and custom texts are passed through Label before chips are made.
            // Duplicates are not removed.
            var labels = choices.Select(c => c.Text)
                .Concat(extra.Select(c => c.Text))
                .Select(PosStickyVariant.Label)
                .ToList();
            picked = Ctl.Sticky.Value;
            foreach (var text in labels)
            {
                var clean = PosStickyVariant.Label(text);
                // A chip is shown as set when any picked choice has the same normalized label.
                var set = picked.Any(c => PosStickyVariant.Label(c.Text) == clean);
                chips.Children.Add(Ux.Chip(text, set, null,
                    () =>
                    {
                        // The tap compares the combined label of the current selection, ignoring
                        // case. If it matches, the selection is cleared. Otherwise only this
                        // chip's choice is armed and any others are replaced. For example, with
                        // "L" armed, tapping "l" clears it.
                        var cur = PosStickyVariant.Label(Ctl.Sticky.Value.Select(c => c.Text));
                        if (string.Equals(cur, clean, StringComparison.OrdinalIgnoreCase))
                            Ctl.ClearSticky();
                        else
                            Ctl.ArmSticky([new PosStickyChoice { Text = text }]);
                        rePaint();
                    }));
            }
        }

        void rePaint() { paintChips(); QueueRender(); }

        // The custom text is normalized first. An empty result, or one already picked, is ignored.
        // The candidate is appended to the current selection unless an equal choice is already
        // there. If Valid rejects the new set, nothing changes and the input keeps its text.
        void AddCustom()
        {
            var candidate = new PosStickyChoice { Text = PosStickyVariant.Label(custom.Text) };
            if (candidate.Text.Length == 0 || picked.Any(c => PosStickyVariant.Same(c, candidate)))
                return;
            var already = Ctl.Sticky.Value;
            var next = new List<PosStickyChoice>(already);
            if (!next.Any(c => PosStickyVariant.Same(c, candidate))) next.Add(candidate);
            if (!PosStickyVariant.Valid(next)) return;
            // On success the set is armed at once, and the candidate is kept in extra so its chip
            // stays after repaints.
            Ctl.ArmSticky(next);
            extra.Add(candidate);
            custom.Text = "";
            rePaint();
        }

        var dialog = new GarvoraDialog
        {
            Title = $"📏 {t.Title}",
            Content = column,
            PrimaryText = t.Apply,
            SecondaryText = t.Cancel,
            ShowSecondary = true,
            PrimaryTestId = Ux.Id("pos-sticky-variant-apply"),
            SecondaryTestId = Ux.Id("pos-sticky-variant-cancel"),
        };

        rePaint();

        // Chip taps and custom entries arm the controller as they happen, so Cancel keeps them.
        // Confirm re-arms picked only when it is non-empty.
        if (await GarvoraDialogs.ShowAsync(this, dialog.TestId("pos-sticky-variant-modal")) && picked.Count > 0)
            Ctl.ArmSticky(picked);
        // The screen re-renders whichever way the dialog closed.
        QueueRender();
    }

    private PosStoreCreditTexts CreditTexts => PosStoreCreditTexts.ForLocale(Session.Locale);

    private bool ReturnCreditEnabled()
    {
        // Uses the view's location and falls back to the session's current one. With no id the
        // refund option counts as disabled.
        var location = _ui.Location ?? Session.CurrentLocation;
        var id = location?.Id;
        if (id == null) return false;
        return Session.TakingSettings.StoreCreditRefundOf(id);
    }

    private PosCommandHandler ReturnCreditCommands() => new(c => c
            .With("returnCredit.on", true)
            .With("returnCredit.enabled", ReturnCreditEnabled()),
        id => id == "returnCredit" ? $"🎁 {CreditTexts.Command}" : null,
        id =>
        {
            if (id != "returnCredit") return false;
            CloseTicketSheet();
            // The credit flag is set before the receipts screen opens, so it is already there when
            // that screen starts.
            _shell.Models.Receipts.CreditIntent = true;
            _shell.OpenReceipts();
            return true;
        },
        id => id == "returnCredit" && !ReturnCreditEnabled() ? CreditTexts.CommandOff : null);

    private PosSchoolPayModel SchoolPay
    {
        get
        {
            // The model is created on first access and cached in _schoolPay, so
            // SchoolPayView.Attach runs once per view.
            if (_schoolPay != null) return _schoolPay;
            var models = _shell.Models;
            _schoolPay = new PosSchoolPayModel(Session, models.Shift, models.Card, models.Operator);
            SchoolPayView.Attach(_shell, _schoolPay);
            return _schoolPay;
        }
    }

    /// <summary>
    /// Facts come from SchoolFacts. No hint function is given, so the command never explains why it
    /// is off.
    /// </summary>
    private PosCommandHandler SchoolCommands() => new(
        SchoolFacts,
        id => id == "schoolPay" ? $"🎓 {PosSchoolPayTexts.ForLocale(Session.Locale).MenuAction}" : null,
        id =>
        {
            if (id != "schoolPay") return false;
            CloseTicketSheet();
            SchoolPay.Open();
            return true;
        },
        null);

    private PosSerialTexts SerialTexts => PosSerialTexts.ForLocale(Session.Locale);

    /// <summary>
    /// The flag stops duplicate subscriptions. A named handler is used so StopItemCards can remove
    /// itself from Unloaded.
    /// </summary>
    private void WatchItemCards()
    {
        if (_itemCardsWatch) return;
        _itemCardsWatch = true;
        Ctl.ItemCardsRev.Changed += OnCommandInputs;
        Unloaded += StopItemCards;
    }

    /// <summary>
    /// Detaches both handlers and resets the flag, so the next facts call subscribes again.
    /// </summary>
    private void StopItemCards(object? sender, RoutedEventArgs e)
    {
        Unloaded -= StopItemCards;
        Ctl.ItemCardsRev.Changed -= OnCommandInputs;
        _itemCardsWatch = false;
    }

    private PosCommandHandler SerialCommands() => new(c =>
        {
            WatchItemCards();
            // The serial target is resolved from the selected line's id. serial.locked is the
            // inverse of SerialCanEdit.
            return c.With("serial.screen", true)
                .With("serial.target", Ctl.SerialTargetLine(SelectedLine()?.LineId) != null)
                .With("serial.locked", !Ctl.SerialCanEdit);
        },
        id => id == "serialCapture" ? $"#\uFE0F⃣ {SerialTexts.Command}" : null,
        id =>
        {
            if (id != "serialCapture") return false;
            CloseTicketSheet();
            // The target is resolved again at run time. With no target the user gets a flash
            // message, and the command still reports handled. OpenAsync is not awaited.
            var lineId = Ctl.SerialTargetLine(SelectedLine()?.LineId);
            if (lineId != null)
                SerialCaptureView.OpenAsync(this, Session, Ctl, lineId);
            else
                Session.ShowFlash(SerialTexts.BlockedNone);
            return true;
        },
        id => id == "serialCapture"
            ? PosSerialCommands.WhyOff(CommandContext()) switch
            {
                PosSerialCommands.Why.NoLine => SerialTexts.BlockedNone,
                PosSerialCommands.Why.Locked => SerialTexts.BlockedLocked,
                _ => null,
            }
            : null);

    private PosCommandHandler ServiceCommands()
    {
        // The hook is called every time the handler is built, and its own flag keeps the
        // subscription single.
        HookServiceEvents();
        return new PosCommandHandler(ServiceFacts, ServiceLabel, ServiceRun, ServiceHint);
    }

    private void HookServiceEvents()
    {
        if (_serviceHooked) return;
        _serviceHooked = true;
        // Subscribes on Loaded and unsubscribes on Unloaded. If the view is already loaded, it
        // subscribes at once, because that Loaded event has already fired.
        Loaded += (_, _) => Session.PrintFailures.Changed += OnPrintFailuresChanged;
        Unloaded += (_, _) => Session.PrintFailures.Changed -= OnPrintFailuresChanged;
        if (IsLoaded) Session.PrintFailures.Changed += OnPrintFailuresChanged;
    }

    /// <summary>
    /// Moves the re-render onto the UI thread at Background priority.
    /// </summary>
    private void OnPrintFailuresChanged() =>
        Dispatcher.UIThread.Post(QueueRender, DispatcherPriority.Background);

    private PosCommandContext ServiceFacts(PosCommandContext c)
    {
        // Runs before the facts are read, so pq.waiting can use any count that the poll updates.
        MaybePollPrintQueue();
        return c
            .With("pq.on", true)
            .With("pq.bridgeLinked", BridgeKnown)
            .WithCount("pq.waiting", BridgeKnown ? _pqWaiting : 0)
            .WithCount("pq.failed", Session.PrintFailures.Count)
            .With("wl.on", true)
            .With("ad.on", true)
            .With("ad.forbidden", _adForbidden);
    }

    /// <summary>
    /// The label lookup is keyed by command id, and any id not listed returns null.
    /// </summary>
    private string? ServiceLabel(string id) => id switch
    {
        "printQueueOpen" => $"📠 {PrintQueueTexts.ForLocale(Session.Locale).Title}",
        "webLinks" => $"🔗 {WebLinksTexts.ForLocale(Session.Locale).Cmd}",
        "adScreen" => $"🎛\uFE0F {AdScreenTexts.ForLocale(Session.Locale).Command}",
        _ => null,
    };
}
