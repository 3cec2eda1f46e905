/*
 * Holds the state and rebuild logic behind several order-taking editors: quick-menu tabs, sticky
 * variant choices, web links, comp reasons and the equal split dialog. Each editor keeps its data
 * in fields set by its owner and rebuilds its child controls from scratch in Render, so handlers
 * change a field and then call Render again. Quick-menu saves are versioned: SaveAsync writes only
 * when version differs from saved, and DeferredSave posts a save to the UI thread after a task
 * settles, dropping it if the version has moved on. TrainingDetach removes the training-mode
 * handler once the view leaves the visual tree.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Money;
using Garvora.Pos.Service.QuickMenu;
using Garvora.Pos.Service.Training;
using Garvora.Pos.Service.WebLinks;
using Garvora.Pos.Taking;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    private sealed partial class QuickMenuTabsEditor
    {
        /// <summary>
        /// Rebuilds three areas from current state: the tab chips, the quick tiles of the active
        /// tab, and the category item list filtered by the search query; each area is cleared first
        /// so repeated calls don't duplicate controls.
        /// </summary>
        internal void Render()
        {
            tabRow.Children.Clear();
            for (var i = 0; i < tabs.Count; i++)
            {
                // The for-loop variable is shared across iterations, so without this copy every
                // chip's click handler would select the index left after the loop.
                var index = i;
                var chip = Ux.Chip(
                    $"★{i + 1} · {tabs[i].Count}/24",
                    active == i,
                    Ux.Id($"pos-qm-tab-{i}"),
                    () => { active = index; Render(); });
                chip.Margin = new Thickness(0, 0, 8, 8);
                tabRow.Children.Add(chip);
            }

            // Computed once and reused both for the warning banner and to disable unpicked items
            // further down.
            var full = PosQuickMenuTabs.Full(tabs, active);
            hint.Content = full
                ? Ux.Banner(t.QmMaxReached, BannerTone.Warning, Ux.Id("pos-qm-full-hint"))
                : null;

            tilesBox.Children.Clear();
            tilesBox.Children.Add(Ux.Section("★ " + qt.PickerTitle));
            tilesBox.Children.Add(Ux.Caption(qt.PickerHint));
            // Only rows for which IdOf returns an id are listed as quick tiles here.
            var quick = tabs[active].Where(r => PosQuickTiles.IdOf(r) is not null).ToList();
            if (quick.Count == 0)
            {
                var emptyText = Ux.Muted(qt.PickerEmpty);
                AutomationProperties.SetAutomationId(emptyText, Ux.Id("pos-qm-quick-tiles-empty"));
                tilesBox.Children.Add(emptyText);
            }
            foreach (var row in quick)
            {
                var id = PosQuickTiles.IdOf(row)!;
                // A tile id absent from tiles leaves tile null, and the raw id is shown as the
                // title.
                tiles.TryGetValue(id, out var tile);
                var menuItem = tile is null ? null : view.Ctl.MenuItem(tile.ItemId);
                var title = tile is null
                    ? id
                    : PosQuickTiles.Title(tile, menuItem?.Name ?? tile.ItemId, view.Ctl.QuickTileNames);
                // The quantity suffix appears only above 1, e.g. Quantity 3 turns "title" into
                // "title ×3".
                if (tile is { Quantity: > 1 })
                    title += " ×" + tile.Quantity.ToString(CultureInfo.CurrentCulture);
                // When no menu item is found, because the tile is missing or its item id doesn't
                // resolve, the missing text is shown; otherwise the tile summary, which may be
                // null and then adds no caption.
                var note = menuItem is not null
                    ? tile?.Summary
                    : qt.PickerMissing;
                var labels = Ux.Column(2, Ux.Text(title, "Garvora.Text.Body", null, true, true));
                if (!string.IsNullOrEmpty(note))
                    labels.Children.Add(Ux.Caption(note));

                var row2 = Ux.Split(labels, Ux.Button(
                    qt.PickerRemove,
                    Ux.Id($"pos-qm-quick-tile-remove-{id}"),
                    () => Apply(PosQuickMenuTabs.Remove(tabs, active, row)),
                    ButtonKind.Normal, small: true));
                tilesBox.Children.Add(Ux.Group(Ux.Id($"pos-qm-quick-tile-{id}"), row2));
            }

            list.Children.Clear();
            // Ordinal set of the active tab's ids, used to mark each listed item as picked.
            var in_ = tabs[active].ToHashSet(StringComparer.Ordinal);
            // Both query and names are lowercased with the invariant culture before an ordinal
            // Contains, so matching ignores case; an empty query matches every item.
            var q = query.Trim().ToLowerInvariant();
            var anything = false;

            foreach (var cat in view._ui.Categories)
            {
                var items = cat.Items.Where(i =>
                    q.Length == 0 || i.Name.ToLowerInvariant().Contains(q, StringComparison.Ordinal)).ToList();
                // Categories with no matching items are skipped entirely, header included.
                if (items.Count == 0) continue;
                anything = true;

                list.Children.Add(Ux.Section(cat.Name));
                foreach (var i in items)
                {
                    var picked = in_.Contains(i.Id);
                    var row = Ux.ListItem(
                        (picked ? "☑ " : "☐ ") + i.Name,
                        Ux.Id($"pos-qm-item-{i.Id}"),
                        () =>
                        {
                            // A null result from Toggle leaves the tabs unchanged and nothing is
                            // applied.
                            var next = PosQuickMenuTabs.Toggle(tabs, active, i.Id);
                            if (next is not null) Apply(next);
                        },
                        picked);
                    // When the tab is full, unpicked items are disabled so only removals remain
                    // possible; picked items stay enabled.
                    row.IsEnabled = picked || !full;
                    list.Children.Add(row);
                }
            }

            // Shown when no category had a match, which includes having no categories at all.
            if (!anything) list.Children.Add(Ux.Muted(t.NothingFound));
        }

        internal void OnSearchChanged(object? sender, TextChangedEventArgs e)
        {
            // Null text is treated as an empty query.
            query = search.Text ?? "";
            Render();
        }

        internal async Task SaveAsync()
        {
            // saved is updated before the await, so a second call for the same version during the
            // write returns early; a failed write is not retried for that version.
            var current = version;
            if (current == saved) return;
            saved = current;
            // The lambda captures this local, not the field, so replacing tabs after the await
            // doesn't change what this write sends.
            var snapshot = tabs;
            var result = await view.WriteQuickMenuAsync((_, _) => new QuickMenuEdit(snapshot, null));
            if (result.Kind != QuickMenuSaveKind.Ok)
                view.Session.ShowFlash(t.TileOrderSaveError);
        }
    }

    private sealed class DeferredSave
    {
        public int v;
        public QuickMenuTabsEditor editor;

        /// <summary>
        /// v is the version recorded when the save was scheduled; if editor.version has changed by
        /// the time the posted callback runs, this save is dropped.
        /// </summary>
        internal void OnSettled(Task settled)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (v == editor.version)
                    _ = editor.SaveAsync();
            });
        }
    }

    private sealed class StickyChoicePicker
    {
        public IReadOnlyList<PosStickyChoice> choices;
        public List<PosStickyChoice> extra;
        public IReadOnlyList<PosStickyChoice> picked;
        public WrapPanel chips;
        public UserControl chipsBox;
        public TextBlock none;
        public GarvoraDialog dialog;
        public TextBox custom;

        internal void Render()
        {
            // Starts from the base choices and appends extra and picked entries whose Key is not
            // yet present, so each added key appears once, in first-seen order.
            var all = choices.ToList();
            foreach (var c in extra.Concat(picked))
            {
                if (all.All(x => x.Key != c.Key))
                    all.Add(c);
            }

            chips.Children.Clear();
            foreach (var c in all)
            {
                // Picked state is matched by Key, not by object identity.
                var on = picked.Any(x => x.Key == c.Key);
                var key = string.Concat(c.Key.Select(aff.kiy.kqc));
                var chip = Ux.Chip(c.Label, on, Ux.Id("pos-sticky-variant-choice-" + key), () =>
                {
                    // Rendering again refreshes the chip states and the dialog's primary button.
                    picked = PosStickyVariant.Toggle(picked, c);
                    Render();
                });
                chip.Margin = new Thickness(0, 0, 8, 8);
                chips.Children.Add(chip);
            }

            chipsBox.IsVisible = all.Count > 0;
            none.IsVisible = all.Count == 0;
            // The dialog may be null; when set, confirming requires at least one picked choice.
            if (dialog is not null)
                dialog.IsPrimaryEnabled = picked.Count > 0;
        }

        internal void AddCustom()
        {
            // A null from Custom means the text was rejected; the text box keeps its content and
            // nothing is rendered.
            var c = PosStickyVariant.Custom(custom.Text);
            if (c is null) return;
            if (extra.All(x => x.Key != c.Key))
                extra.Add(c);
            // Toggle is called only when the key is not already picked, so adding an existing
            // custom choice keeps it selected.
            if (picked.All(x => x.Key != c.Key))
                picked = PosStickyVariant.Toggle(picked, c);
            custom.Text = "";
            Render();
        }

        internal void OnCustomKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            // Marked handled so the Enter press goes no further than adding the custom choice.
            e.Handled = true;
            AddCustom();
        }
    }

    private sealed class TrainingDetach
    {
        public PosTrainingMode mode;
        public Action changed;
        public OrderTakingView view;

        internal void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // Unsubscribes the handler, clears the view's reference and removes itself from the
            // detach event.
            mode.Changed -= changed;
            view._trainingChanged = null;
            view.DetachedFromVisualTree -= OnDetached;
        }
    }

    private sealed class WebLinksEditor
    {
        public List<(string Id, string Label, string Url)> rows;
        public List<(string Id, TextBox Label, TextBox Url)> fields;
        public StackPanel linksBox;
        public WebLinksTexts t;

        /// <summary>
        /// Copies the current text box contents back into rows, null text becoming empty; called
        /// before each rebuild because Render recreates the boxes from rows and would otherwise
        /// drop typed edits.
        /// </summary>
        internal void ReadFields() => rows = fields.Select(f => (f.Id, f.Label.Text ?? "", f.Url.Text ?? "")).ToList();

        internal void Render()
        {
            linksBox.Children.Clear();
            fields.Clear();
            foreach (var row in rows)
            {
                var label = Ux.Input(Ux.Id("pos-web-links-edit-label"), t.LinkLabel, row.Label, false, false, 40);
                var url = Ux.Input(Ux.Id("pos-web-links-edit-url"), t.LinkUrl, row.Url, false, false, 2000);
                // Local copy captured by the remove handler so it removes this row by id.
                var id = row.Id;
                fields.Add((id, label, url));
                var remove = Ux.Button(t.RemoveLink, Ux.Id("pos-web-links-remove"),
                    () => { ReadFields(); rows.RemoveAll(x => x.Id == id); Render(); }, ButtonKind.Quiet, small: true);
                linksBox.Children.Add(Ux.Group("pos-web-links-edit-row",
                    Ux.Column(4, label, url, remove)));
            }

            // At 20 rows or more the add button is replaced by a caption with 20 filled in for
            // "n".
            if (rows.Count >= 20)
            {
                linksBox.Children.Add(Ux.Caption(WebLinksTexts.Fill(t.LimitLinks, "n",
                    20.ToString(CultureInfo.CurrentCulture))));
                return;
            }
            linksBox.Children.Add(Ux.Button(t.AddLink, Ux.Id("pos-web-links-add"),
                AddLink,
                ButtonKind.Tonal, small: true));
        }

        internal void AddLink()
        {
            ReadFields();
            rows.Add((PosWebLinks.NewId(), "", "https://"));
            Render();
        }
    }

    private sealed class CompReasonPicker
    {
        public string defaultReason;
        public TextBox reason;
        public ContentControl chips;
        public bool removed;
        public GarvoraDialog dlg;

        internal void RenderChips()
        {
            var row = new WrapPanel();
            // The chip is active when the trimmed reason text equals the default reason; clicking
            // writes the default into the box and rebuilds the chip.
            var chip = Ux.Chip(defaultReason, (reason.Text ?? "").Trim() == defaultReason,
                Ux.Id("pos-comp-item-reason-complimentary"),
                () => { reason.Text = defaultReason; RenderChips(); });
            chip.Margin = new Thickness(0, 0, 6, 6);
            row.Children.Add(chip);
            chips.Content = row;
        }

        internal void OnReasonChanged(object? sender, TextChangedEventArgs e) => RenderChips();

        internal void Remove()
        {
            // The flag is set before closing so that, after the dialog closes with true, the
            // caller can tell removal from a normal confirm.
            removed = true;
            dlg?.RequestClose(true);
        }
    }

    private sealed class EqualSplitContext
    {
        public EqualSplitTexts t;
        public PosEqualSplitPay pay;
    }

    private sealed partial class EqualSplitDialog
    {
        public string action;
        public GarvoraDialog dlg;
        public bool closed;
        public bool lastShown;
        public TextBlock countText;
        public Button minus;
        public Button plus;
        public TextBlock shareText;
        public TextBlock indexText;
        public TextBlock remainingText;
        public TextBlock errorText;
        public StackPanel errorSlot;
        public UserControl error;
        public EqualSplitContext context;
        internal void Decrease() => Step(-1);
        internal void Increase() => Step(+1);

        internal void PayByCard()
        {
            action = "card";
            dlg.RequestClose(true);
        }

        internal void Show(EqualSplitUi ui)
        {
            // Once closed, updates are ignored; if Last differs from the layout's state, the
            // dialog closes with action "relayout" without updating the fields.
            if (closed) return;
            if (ui.Last != lastShown) { action = "relayout"; dlg?.RequestClose(false); return; }
            var share = ui.Share;
            countText.Text = share.Parts.ToString(CultureInfo.CurrentCulture);
            // Minus stays enabled only while Parts exceeds both 2 and the current share index,
            // e.g. Parts 4 and Index 3 allow one step down to 3, after which 3 > 3 fails; plus
            // stops at 30.
            minus.IsEnabled = share.Parts > Math.Max(2, share.Index);
            plus.IsEnabled = share.Parts < 30;
            shareText.Text = Ux.Price(Minor(share.ShareMinor), ui.Currency);
            // Fills "n" with the share index and "total" with the part count, e.g. index 2 of 5
            // parts.
            indexText.Text = EqualSplitTexts.Fill(EqualSplitTexts.Fill(context.t.PartOf, "n",
                share.Index.ToString(CultureInfo.CurrentCulture)), "total",
                share.Parts.ToString(CultureInfo.CurrentCulture));
            remainingText.Text = context.t.Remaining + ": " + Ux.Price(Minor(share.RemainingMinor), ui.Currency);
            errorText.Text = ui.Error ?? "";
            // With no error the slot is emptied; otherwise the error control is added once and
            // reused on later updates.
            if (ui.Error is null) { errorSlot.Children.Clear(); return; }
            if (errorSlot.Children.Count == 0) errorSlot.Children.Add(error);
        }

        internal void Step(int delta)
        {
            // Ignored when the dialog is closed, the state is null or a payment is busy; limits on
            // the part count are applied through the buttons, not here.
            if (closed || context.pay.State.Value is not { Busy: false } ui) return;
            context.pay.Want(ui.Share.Parts + delta, context.t);
        }
    }
}
