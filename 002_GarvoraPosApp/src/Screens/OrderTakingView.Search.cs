/*
 * Drives the order-taking screen's catalog search, category navigation strips, top panel, guest
 * controls, list-layout dish rows and the per-line discount sheet. Typed search text is debounced
 * by `_searchTimer`. `ApplyQuery` stores the query, rebuilds the top panel (which recomputes
 * `_area` from the query and category state), picks the first candidate and re-renders the menu.
 * While the menu renders, `WireSearchPick` records each dish's controls by item id in
 * `_pickTargets`, so `SetSearchPick` can move the accent highlight and `TakeSearchPick` can add
 * the picked dish. `RenderTop` rebuilds the whole top panel on every call, re-parenting the one
 * cached search box and restoring its caret. Category chips go through `SelectCategory`, which
 * re-renders both the top panel and the menu.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Orders.Hall;
using CdnCategory = Garvora.Orders.Hall.CdnCategory;
using CdnMenuItem = Garvora.Orders.Hall.CdnMenuItem;
using Garvora.Pos.App.Session;
using Garvora.Orders;
using Garvora.Orders.Logic;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Comp;
using Garvora.Pos.Taking;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    /// <summary>
    /// Looks up the line, fills a `LineDiscountSheet` with its state and shows it as a dialog. On
    /// apply, it asks for manager approval when the operator's permissions fall short, writes the
    /// comp rule through the controller and logs a risk event. Cancelling, an empty pick, a
    /// declined approval or a vanished line all end with no change.
    /// </summary>
    async Task OpenLineDiscountAsync(string lineId)
    {
        var sheet = new LineDiscountSheet { lineId = lineId };
        // Searches unsent and already-sent lines, so a discount can be set on either; if the line
        // is gone, the sheet never opens.
        var line = _ui.Lines.Concat(_ui.SentLines).FirstOrDefault(sheet.Matches);
        if (line is null) return;
        sheet.st = SaleTexts;
        var more = LineMoreTexts;
        sheet.cur = _ui.Currency;
        sheet.sym = CurrencySymbol(sheet.cur);
        sheet.gross = line.GrossTotal;
        sheet.perm = Session.Operator.Value.Permissions;
        // The starting discount type comes from the line's current discount; the value field is
        // then prefilled as a percent or as an amount to match.
        sheet.type = PosLineMore.WindowType(line.LineDiscount);
        sheet.existing = line.LineDiscount;
        sheet.dlg = null;
        sheet.typeRow = new ContentControl();
        sheet.presetRow = new ContentControl();
        sheet.value = Ux.Input(Ux.Id("pos-line-discount-value"), sheet.st.Discount,
            sheet.ValueText(sheet.type == "pct" ? "pct" : "amount"), false, true, 10);
        sheet.preview = Ux.Text("", "Garvora.Text.Body", null, true, true);
        sheet.overLimit = new ContentControl();
        sheet.reasonRow = new ContentControl();
        sheet.reasonInput = Ux.Input(Ux.Id("pos-line-discount-reason"), sheet.st.DiscountReason,
            sheet.existing?["reason"]?.GetValue<string>() ?? "", false, false, 120);
        var body = Ux.Column(6,
            Ux.Caption(line.Name + " · " + Ux.Price(sheet.gross, sheet.cur)),
            sheet.typeRow,
            sheet.presetRow,
            sheet.value,
            Ux.Group("pos-line-discount-preview", sheet.preview, null),
            sheet.overLimit,
            Ux.Labeled(sheet.st.DiscountReason, sheet.reasonRow),
            sheet.reasonInput);
        sheet.dlg = new GarvoraDialog
        {
            Title = more.LineDiscountTitle,
            Content = body,
            PrimaryText = sheet.st.ApplyLabel,
            SecondaryText = sheet.st.Cancel,
            PrimaryTestId = Ux.Id("pos-line-discount-apply"),
            SecondaryTestId = Ux.Id("pos-line-discount-cancel"),
        }.TestId("pos-line-discount-sheet");
        // Handlers are attached only after every control and the dialog exist, because the sheet's
        // handlers and `Refresh` work on them; `Refresh` fills the type, preset and over-limit
        // rows before the dialog shows.
        sheet.value.TextChanged += sheet.OnValueChanged;
        sheet.reasonInput.TextChanged += sheet.OnReasonChanged;
        sheet.Refresh();
        if (!await GarvoraDialogs.ShowAsync(this, sheet.dlg)) return;
        var picked = sheet.Picked();
        if (picked is null) return;

        ReceiptApproval? approval = null;
        var detail = PosLineMore.Detail(line.Name, picked, sheet.sym);
        // Approval is only requested when the picked discount, measured against the line's gross
        // total, exceeds what the operator's permissions allow; a null approval means the request
        // failed or was refused, and nothing is written.
        if (PosLineMore.NeedsApproval(sheet.perm, picked, sheet.gross))
        {
            approval = TakingApprovals.ToTaking(await _shell.Models.Operator.RequestApprovalAsync(ApprovalKind.Discount, detail));
            if (approval is null) return;
        }
        var result = await Ctl.SetLineCompAsync(sheet.lineId, PosLineMore.Rule(picked), approval, default);
        if (!result.Ok)
        {
            // On failure the controller result is flashed and no risk event is recorded.
            CompFlash(result, CompTexts.CompDone);
            return;
        }
        // A risk event is logged only when a location is known. The order number is sent as an
        // invariant-culture string only when it is positive, otherwise null.
        if (_ui.Location is { } location)
        {
            Ctl.RecordRisk("manual_discount", location.Id, PosLineMore.Damage(picked, sheet.gross), detail,
                _ui.TargetOrder?.OrderId,
                _ui.TargetOrder is { OrderNumber: > 0 } order ? order.OrderNumber.ToString(CultureInfo.InvariantCulture) : null,
                null, approval, 0, null, null);
        }
    }

    /// <summary>
    /// Passes the view's configured list column count and `_tileK` to `PosCatalogLook`, which turns
    /// the width into a column count.
    /// </summary>
    int ListColumnsFor(double width) => PosCatalogLook.ListColumnsFor(width, _ui.View.CatalogListColumns, _tileK);

    PosTileLook Look => WithDesignGeometry(_ui.View).TileLook;

    /// <summary>
    /// Subtracts 24 and the scroll bar allowance from the menu's width, and clamps at zero so an
    /// unmeasured or very narrow menu gives 0, not a negative width.
    /// </summary>
    double MenuGridWidth => Math.Max(0, _menu.Bounds.Width - 24 - MenuScrollBarAllowance);

    /// <summary>
    /// Re-renders only when the column count depends on width: tile layout with a positive
    /// `Look.Columns`, or list layout unless list columns are fixed at exactly 1. Other width
    /// changes leave the menu alone, to avoid needless rebuilds.
    /// </summary>
    void OnMenuWidth()
    {
        if (Look.Columns > 0 && Layout == PosLayout.Tiles)
        {
            RenderMenu();
            return;
        }
        if (Layout == PosLayout.List && _ui.View.CatalogListColumns != 1) RenderMenu();
    }

    /// <summary>
    /// Closing the search also clears its text; `RenderTop` then adds or drops the box, and focus
    /// is only moved when it has opened.
    /// </summary>
    void ToggleSearch()
    {
        _searchOpen = !_searchOpen;
        if (!_searchOpen) _search.Text = "";
        RenderTop();
        if (_searchOpen) FocusSearch();
    }

    /// <summary>
    /// Does nothing when the screen config hides search. When search is pinned, or already open,
    /// the state is left as is and the field is just focused.
    /// </summary>
    void OpenSearch()
    {
        if (!Scr.Shows("search")) return;
        if (!_searchOpen && !SearchPinned)
        {
            _searchOpen = true;
            RenderTop();
        }
        FocusSearch();
    }

    /// <summary>
    /// Posted at Input priority so focus lands after a pending rebuild has attached the box.
    /// `SelectAll` lets new typing replace the old query.
    /// </summary>
    void FocusSearch() => Dispatcher.UIThread.Post(() =>
    {
        _search.Focus();
        _search.SelectAll();
    }, DispatcherPriority.Input);

    /// <summary>
    /// Clearing the field, or leaving only whitespace, applies an empty query at once, without
    /// waiting for the debounce; any other text restarts the timer, since Stop then Start resets
    /// its interval.
    /// </summary>
    void OnSearchInput()
    {
        _searchTimer.Stop();
        if (string.IsNullOrWhiteSpace(_search.Text))
        {
            ApplyQuery("");
            return;
        }
        _searchTimer.Start();
    }

    /// <summary>
    /// An unchanged query is a no-op, which avoids a double render when the timer and `FlushSearch`
    /// both deliver the same text. `RenderTop` must run before the pick is chosen because it
    /// recomputes `_area`, the source of the candidates.
    /// </summary>
    void ApplyQuery(string q)
    {
        if (q == _query) return;
        _query = q;
        RenderTop();
        _searchPick = SearchActive ? SearchCandidates().FirstOrDefault()?.Id : null;
        RenderMenu();
    }

    /// <summary>
    /// The raw text is stored in `_query`, but whitespace-only text counts as no search: "  " is
    /// inactive.
    /// </summary>
    bool SearchActive => _query.Trim().Length > 0;

    /// <summary>
    /// Applies any text still waiting on the debounce timer at once and cancels the timer, so
    /// keyboard navigation always acts on what is in the field.
    /// </summary>
    void FlushSearch()
    {
        var text = _search.Text ?? "";
        if (text == _query) return;
        _searchTimer.Stop();
        ApplyQuery(text);
    }

    /// <summary>
    /// Built once and cached, so the same `_search` box and clear button survive every `RenderTop`.
    /// The clear button is shown only while there is text.
    /// </summary>
    Grid SearchBox
    {
        get
        {
            if (_searchBox is { } built) return built;
            var clear = Ux.IconButton("\uE711", PosAppStrings.PosCancel, Ux.Id("pos-search-clear"), () =>
            {
                _search.Text = "";
                FocusSearch();
            });
            Ux.Res(clear, Layoutable.MinWidthProperty, "Pos.Size.Chip");
            Ux.Res(clear, Layoutable.MinHeightProperty, "Pos.Size.Chip");
            clear.HorizontalAlignment = HorizontalAlignment.Right;
            clear.VerticalAlignment = VerticalAlignment.Center;
            clear.Margin = new Thickness(0, 0, 4, 0);
            // Kept out of the tab order so Tab moves past the search field, not onto its clear
            // button.
            clear.IsTabStop = false;
            clear.IsVisible = !string.IsNullOrEmpty(_search.Text);
            _search.TextChanged += (_, _) => clear.IsVisible = !string.IsNullOrEmpty(_search.Text);
            // `Loaded` can fire again each time the box is re-attached, so `_searchPadded` makes
            // sure the extra 36 of right padding, which keeps text clear of the button, is added
            // only once.
            _search.Loaded += (_, _) =>
            {
                if (_searchPadded) return;
                _searchPadded = true;
                var pad = _search.Padding;
                _search.Padding = new Thickness(pad.Left, pad.Top, pad.Right + 36, pad.Bottom);
            };
            var box = new Grid();
            box.Children.Add(_search);
            box.Children.Add(clear);
            return _searchBox = box;
        }
    }

    /// <summary>
    /// Items from the categories shown for the current query, skipping disabled ones and keeping
    /// one entry per id when a dish appears in several categories; empty when `_area` has not been
    /// computed.
    /// </summary>
    List<CdnMenuItem> SearchCandidates() =>
        (_area?.Shown ?? Array.Empty<CdnCategory>())
            .SelectMany(c => c.Items)
            .Where(i => !TakingScreen.IsDisabled(i, _ui))
            .DistinctBy(i => i.Id)
            .ToList();

    CdnMenuItem? SearchPickItem()
    {
        var items = SearchCandidates();
        // Falls back to the first candidate when the stored pick is no longer in the results.
        return items.FirstOrDefault(i => i.Id == _searchPick) ?? items.FirstOrDefault();
    }

    /// <summary>
    /// Returns false when there is no active search or no candidate, so the caller can handle the
    /// key some other way. With the pick at index 2 of 5, delta +1 gives 3 and delta +10 clamps to
    /// 4; if the pick is missing, it goes to index 0 whatever the delta.
    /// </summary>
    bool MoveSearchPick(int delta)
    {
        FlushSearch();
        if (!SearchActive) return false;
        var items = SearchCandidates();
        if (items.Count == 0) return false;
        var at = items.FindIndex(i => i.Id == _searchPick);
        at = at < 0 ? 0 : Math.Clamp(at + delta, 0, items.Count - 1);
        SetSearchPick(items[at].Id);
        return true;
    }

    /// <summary>
    /// Unmarks every control of the old pick, then marks the new one's and scrolls the first
    /// visible one into view. `_searchPick` is updated even when the new id has no registered
    /// controls.
    /// </summary>
    void SetSearchPick(string id)
    {
        if (_searchPick is { } old && _pickTargets.TryGetValue(old, out var oldTargets))
            foreach (var el in oldTargets) MarkPick(el, false);
        _searchPick = id;
        if (!_pickTargets.TryGetValue(id, out var targets)) return;
        foreach (var el in targets) MarkPick(el, true);
        targets.FirstOrDefault(el => el.IsEffectivelyVisible)?.BringIntoView();
    }

    /// <summary>
    /// Adds the picked dish and clears the text. Refocus is posted for later and skipped when a
    /// sheet is open, such as an options sheet opened by `TapItem`, or when the field is hidden.
    /// </summary>
    bool TakeSearchPick()
    {
        var item = SearchPickItem();
        if (item is null) return false;
        TapItem(item);
        if (!string.IsNullOrEmpty(_search.Text)) _search.Text = "";
        Dispatcher.UIThread.Post(() =>
        {
            if (!_shell.HasSheets && _search.IsEffectivelyVisible) _search.Focus();
        }, DispatcherPriority.Input);
        return true;
    }

    /// <summary>
    /// Registers a control for the dish while a search is active and arranging is off; one dish can
    /// have several controls. Marking at once keeps the highlight across a full menu re-render.
    /// </summary>
    void WireSearchPick(Control b, CdnMenuItem item)
    {
        if (!SearchActive || _arrangeOn) return;
        if (!_pickTargets.TryGetValue(item.Id, out var targets))
            _pickTargets[item.Id] = targets = new List<Control>();
        targets.Add(b);
        if (item.Id == _searchPick) MarkPick(b, true);
    }

    /// <summary>
    /// The highlight is a 3-wide accent border; turning it off clears the local values so the
    /// style's border returns. The help text exposes the pick to UI automation.
    /// </summary>
    static void MarkPick(Control b, bool on)
    {
        if (b is not TemplatedControl t) return;
        if (on)
        {
            Ux.Res(t, TemplatedControl.BorderBrushProperty, "Pos.Accent");
            t.BorderThickness = new Thickness(3);
        }
        else
        {
            t.ClearValue(TemplatedControl.BorderBrushProperty);
            t.ClearValue(TemplatedControl.BorderThicknessProperty);
        }
        AutomationProperties.SetHelpText(t, on ? "search-pick" : "");
    }

    /// <summary>
    /// An empty id means all categories, so subtree mode is only kept for a real category id.
    /// </summary>
    void SelectCategory(string id, bool subtree = false)
    {
        QuickTabClosedByCategory();
        _activeCatId = id;
        _subtree = subtree && id != "";
        RenderTop();
        RenderMenu();
    }

    /// <summary>
    /// Returns null unless the dish-card option is on. The index is cached by reference to
    /// `_ui.Categories`, so it is rebuilt only when a new categories instance arrives, not when the
    /// current one changes in place.
    /// </summary>
    IReadOnlyDictionary<string, string>? SearchIndex()
    {
        if (!O.DishCard) return null;
        if (_searchIndex is { } cached && ReferenceEquals(cached.Item1, _ui.Categories)) return cached.Item2;
        var index = TakingScreen.SearchIndex(_ui, true);
        _searchIndex = (_ui.Categories, index);
        return index;
    }

    void RenderTop()
    {
        RememberCategoryFocus();
        // `Compute` may correct the requested category or subtree flag, so the computed values
        // replace the stored ones before anything is drawn.
        _area = Arranged(TakingScreen.Compute(CategoryOrdered(_ui), NavMode, _activeCatId, _subtree, _query, SearchIndex()));
        _activeCatId = _area.ActiveId;
        _subtree = _area.SubtreeOn;

        var panel = new StackPanel { Margin = new Thickness(8, 4, 8, 0) };
        void Add(Control? c)
        {
            if (c != null) panel.Children.Add(c);
        }

        Add(TrainingBanner());
        Add(MenuTopRow());
        Add(FunctionPad("aboveCatalog"));
        Add(ItemInfoBanner());
        Add(ArrangeBanner());
        if (TablePickerOn && !TableAsButton && !TicketHeaderInTicket) panel.Children.Add(TablePicker());
        if (TabNameOn && !WebTicketOrder) panel.Children.Add(TabNameField());
        if (TakingScreen.OrderTypeOn(_ui, O) && Scr.Shows("orderType")) panel.Children.Add(OrderTypePicker());
        Add(PreorderBanner());
        Add(StaleBanner());
        Add(ForeignBanner());

        var guestCount = TakingScreen.GuestCountOn(_ui, O, ServiceMode);
        var guestBar = TakingScreen.GuestBarOn(_ui, O, ServiceMode);
        if ((guestCount || guestBar) && !TicketHeaderInTicket)
            panel.Children.Add(GuestControls(guestCount, guestBar ? _ui.GuestBarCount : 0));

        if (Scr.Shows("search") && !SearchInPanel && (_searchOpen || O.SearchAlwaysVisible))
        {
            var box = SearchBox;
            // Moving the box to a new parent drops its focus, so the caret is saved here and
            // restored after the panel is swapped in.
            if (_search.IsKeyboardFocusWithin) _searchRefocus = _search.CaretIndex;
            (box.Parent as Panel)?.Children.Remove(box);
            box.HorizontalAlignment = HorizontalAlignment.Stretch;
            box.Margin = new Thickness(4);
            panel.Children.Add(box);
        }

        if (_area.ShowTrail) panel.Children.Add(TrailBar(_area));

        var blocks = new List<(string Id, Control Row)>(2);
        // The strip kind is forced to None when the screen config hides the category strip.
        var strip = TakingMenuPanel.Shows(_ui.View, Scr, "categoryStrip") ? _area.Strip : CategoryStripKind.None;
        Control? stripRow = strip switch
        {
            CategoryStripKind.Flat => FlatStrip(_area.FlatCategoryId),
            CategoryStripKind.Levels => LevelStrip(_area),
            _ => null,
        };
        if (stripRow != null) blocks.Add(("categoryStrip", stripRow));
        if (QuickMenuRow() is { } quick) blocks.Add(("quickMenu", quick));
        // The order of the category strip and quick menu comes from the screen config, not from
        // their order in `blocks`.
        foreach (var id in PosScreenBlocks.Arrange(Scr, blocks.Select(b => b.Id)))
            panel.Children.Add(blocks.First(b => b.Id == id).Row);

        Add(FunctionPad("belowCategories"));

        if (_ui.Error is { } error)
        {
            var text = DangerText(error, "Pos.Text.Body");
            text.Margin = new Thickness(4, 4, 4, 2);
            panel.Children.Add(text);
        }

        // Only after a send failed (its error shows above); hidden while a submit is in flight.
        if (_ui.UnsentCount > 0 && !_ui.Submitting && _ui.Error is not null)
        {
            var note = DangerText(PosAppStrings.PosTakingDraftUnsent(_ui.UnsentCount), "Pos.Text.Body");
            note.VerticalAlignment = VerticalAlignment.Center;
            var retry = Ux.Button(PosAppStrings.PosTakingRetry, Ux.Id("pos-draft-retry"), Submit, ButtonKind.Normal, true);
            panel.Children.Add(Ux.Split(Ux.Group("pos-draft-unsent", note, note.Text), retry));
        }

        if (_ui.MenuCachedAtMs is { } cachedAt)
        {
            // A non-positive timestamp gets the label without a time; otherwise the cache time is
            // shown as local HH:mm.
            var label = cachedAt <= 0
                ? PosAppStrings.PosTakingMenuFromCacheNoTime
                : PosAppStrings.PosTakingMenuFromCache(DateTimeOffset.FromUnixTimeMilliseconds(cachedAt).ToLocalTime()
                    .ToString("HH:mm", CultureInfo.InvariantCulture));
            var caption = Ux.Caption(label);
            caption.Margin = new Thickness(4, 2, 4, 2);
            panel.Children.Add(Ux.Group("pos-menu-cached", caption, label));
        }

        _top.Content = panel;
        _menuNumpad.Content = NumpadBlock("menuBlocks");
        if (_searchRefocus is { } caret)
        {
            _searchRefocus = null;
            _search.Focus();
            // The caret is clamped to the current text length, since the text may have changed
            // since it was saved.
            _search.CaretIndex = Math.Min(caret, (_search.Text ?? "").Length);
        }
    }

    static ScrollViewer HScroll(Control content) => new()
    {
        Content = content,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Margin = new Thickness(0, 2, 0, 2),
    };

    /// <summary>Guest count stepper and per-guest chips.</summary>
    private Control GuestControls(bool showCount, int barCount)
    {
        StackPanel row = Ux.Row();
        if (showCount)
        {
            // With no guest count set, minus is disabled (null > 0 is false), plus treats it as 0
            // and is enabled up to 98, and the label shows "—".
            int? n = _ui.Guests;
            Button minus = Ux.Button("−", Ux.Id("pos-guest-minus"),
                () => Ctl.SetGuests(TakingScreen.GuestsMinus(_ui.Guests)),
                ButtonKind.Normal, n > 0);
            AutomationName(minus, PosAppStrings.PosTakingGuestsFewer);
            minus.MinWidth = 48;
            Button plus = Ux.Button("+", Ux.Id("pos-guest-plus"),
                () => Ctl.SetGuests(TakingScreen.GuestsPlus(_ui.Guests)),
                ButtonKind.Normal, n.GetValueOrDefault() < 99);
            AutomationName(plus, PosAppStrings.PosTakingGuestsMore);
            plus.MinWidth = 48;
            var value = Ux.Text(PosAppStrings.PosTakingGuestsLabel(n?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "—"),
                "Garvora.Text.Body", null, true, true);
            value.VerticalAlignment = VerticalAlignment.Center;
            value.Margin = new Thickness(10, 0, 10, 0);
            Border pill = new()
            {
                Child = Ux.Row(minus, value, plus),
                CornerRadius = new CornerRadius(24),
                Padding = new Thickness(2),
                Margin = new Thickness(0, 0, 8, 0),
            };
            pill.Res<Border>(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
            row.Children.Add(Ux.Group("pos-guest-count", pill, value.Text));
        }
        // The per-guest bar appears only with at least two guests; chip 0 stands for all guests.
        if (barCount >= 2)
        {
            StackPanel chips = Ux.Row(
                Ux.Chip(PosAppStrings.PosTakingGuestAll, _ui.ActiveGuestNo == 0,
                    Ux.Id("pos-guest-chip-0"), () => Ctl.SelectGuest(0)));
            for (int g = 1; g <= barCount; g++)
            {
                // Copied per iteration so each chip's click handler keeps its own guest number,
                // not the shared loop variable.
                int gn = g;
                var chip = Ux.Chip(PosAppStrings.PosTakingGuestChip(gn), _ui.ActiveGuestNo == gn,
                    Ux.Id("pos-guest-chip-" + gn), () => Ctl.SelectGuest(gn));
                // Touch-sized chip height.
                chip.MinHeight = 48;
                chips.Children.Add(chip);
            }
            row.Children.Add(Ux.Group("pos-guest-bar", HScroll(chips)));
        }
        return row;
    }

    private static void AutomationName(Control o, string name) =>
        AutomationProperties.SetName(o, name);

    private Control FlatStrip(string? selectedId)
    {
        // The "all" chip is selected when no category is; tapping a selected category chip again
        // returns to all.
        var row = Ux.Row(Ux.Chip(PosAppStrings.PosAllCategories, selectedId == null,
            Ux.Id("pos-cat-all"), () => SelectCategory("", false)));
        foreach (CdnCategory c in CategoryOrdered(_ui).Categories)
        {
            string id = c.Id;
            AddCategoryChip(row, id, c.Name, Ux.Chip(c.Name, selectedId == id, Ux.Id("pos-cat-" + c.Id),
                () => SelectCategory(selectedId == id ? "" : id, false)));
        }
        QuickStripChips(row);
        return HScroll(row);
    }

    /// <summary>Drill stripe: ⬅ Back + breadcrumb while inside a level.</summary>
    private Control LevelStrip(TakingMenuArea a)
    {
        // An empty level id means the root, where no back button or breadcrumbs are drawn.
        string level = a.Nav.LevelIdFor(a.Tree, a.ActiveId);
        var row = Ux.Row();
        if (level != "")
        {
            string up = TakingScreen.StripUp(a);
            row.Children.Add(StripButton("⬅", PosAppStrings.PosCategoryNavBack,
                Ux.Id("pos-category-strip-up"), () => SelectCategory(up, false)));
            foreach (CdnCategory c in a.Nav.Trail(a.Tree, level))
            {
                string id = c.Id;
                row.Children.Add(Ux.Chip(c.Name, a.ActiveId == id && !a.SubtreeOn,
                    Ux.Id("pos-category-crumb-" + c.Id), () => SelectCategory(id, false)));
            }
        }
        // Inside a level, "all" means the whole subtree;
        // at the top "all" means the whole menu.
        bool atRoot = level == "";
        // At the root "all" selects the empty id; inside a level it selects that level with
        // subtree on, and is shown as selected exactly when subtree mode is on.
        row.Children.Add(Ux.Chip(atRoot ? PosAppStrings.PosAllCategories
                : PosAppStrings.PosCategoryNavAll,
            atRoot ? a.ActiveId == "" : a.SubtreeOn,
            Ux.Id("pos-cat-all"), () => SelectCategory(atRoot ? "" : level, !atRoot)));
        foreach (CdnCategory c in a.Nav.Children(level))
        {
            string id = c.Id;
            // Categories with children get a trailing " ›" to show that they drill down.
            AddCategoryChip(row, id, c.Name, Ux.Chip(a.Nav.HasChildren(id) ? c.Name + " ›" : c.Name,
                a.ActiveId == id && !a.SubtreeOn,
                Ux.Id("pos-cat-" + c.Id), () => SelectCategory(id, false)));
        }
        QuickStripChips(row);
        return Ux.Group("pos-category-strip", HScroll(row));
    }

    /// <summary>Tiles-mode breadcrumb: ⬅ Up, Back to All, then the ancestor path
    /// up to and including the active category.</summary>
    private Control TrailBar(TakingMenuArea a)
    {
        var area = a;
        StackPanel row = Ux.Row(
            StripButton("⬅", PosAppStrings.PosCategoryNavBack, Ux.Id("pos-category-trail-up"),
                () =>
                {
                    // `DrillUp` gives both the target category and whether subtree mode should
                    // stay on.
                    var (id, sub) = TakingScreen.DrillUp(area);
                    SelectCategory(id, sub);
                }),
            Ux.Chip(PosAppStrings.PosAllCategories, false, Ux.Id("pos-category-trail-root"),
                () => SelectCategory("", false)));
        foreach (CdnCategory c in a.Nav.Trail(a.Tree, a.ActiveId))
        {
            string id = c.Id;
            row.Children.Add(Ux.Chip(c.Name, a.ActiveId == id && !a.SubtreeOn,
                Ux.Id("pos-category-crumb-" + c.Id), () => SelectCategory(id, false)));
        }
        // Subtree mode: a selected, inert "all" chip.
        if (a.SubtreeOn)
            row.Children.Add(Ux.Chip(PosAppStrings.PosCategoryNavAll, true,
                Ux.Id("pos-category-trail-subtree"), () => { }));
        return Ux.Group("pos-category-trail", HScroll(row));
    }

    /// <summary>Icon button for the nav strips.</summary>
    private static Button StripButton(string label, string name, string testId, Action onClick)
    {
        // Minimum sizes of 40 by 48 keep these buttons touch-sized.
        Button b = Ux.Button(label, testId, onClick);
        AutomationName(b, name);
        b.MinHeight = 40;
        b.MinWidth = 48;
        b.Margin = new Thickness(0, 0, 6, 6);
        return b;
    }

    /// <summary>List-layout row: name with a stoplist or has-options hint, the
    /// price, and − / N / + steppers once a plain dish is on the ticket; a tap
    /// opens Item Options.</summary>
    private Button ItemRow(CdnMenuItem item, double ticketQty)
    {
        // Stop-listed dishes are still drawn and still call `TapItem`, but dimmed to 0.6 opacity
        // with a red caption.
        bool stop = TakingScreen.IsDisabled(item);
        bool plain = TakingScreen.IsPlain(item);
        StackPanel left = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 8, 4) };
        left.Children.Add(Ux.Text(item.Name, "Garvora.Text.Body", null, true, true));
        if (stop)
            left.Children.Add(Ux.Text(PosAppStrings.PosStoplist, "Garvora.Text.Caption",
                Ux.Rgb(0xDC2626, 1), false, true));
        else if (!plain)
            left.Children.Add(Ux.Caption(PosAppStrings.PosHasOptions));
        var priceArea = Ux.Text(Ux.Price(item.Price, _ui.Currency), "Garvora.Text.Body",
            null, true, false);
        priceArea.VerticalAlignment = VerticalAlignment.Center;
        StackPanel trail = Ux.Row(priceArea);
        // The stepper appears only for plain dishes already on the ticket; other dishes on the
        // ticket get a quantity badge.
        if (ticketQty > 0 && plain)
        {
            // "−" / N / "+" stepper.
            Button minus = StepButton("−", PosAppStrings.PosCancel, () =>
            {
                // `MinusLineId` chooses which ticket line loses one; when it finds none, the tap
                // does nothing.
                string? lid = TakingScreen.MinusLineId(_ui.Lines, item.Id);
                if (lid != null)
                    Ctl.ChangeLineQty(lid, -1);
            });
            var num = Ux.Text(QtyFormat.FormatQty(ticketQty), "Garvora.Text.Title", null, false, false);
            num.MinWidth = 22;
            num.TextAlignment = TextAlignment.Center;
            num.VerticalAlignment = VerticalAlignment.Center;
            num.Res<TextBlock>(TextBlock.ForegroundProperty, "Garvora.Brand.Brand.Brush");
            Button plus = StepButton("+", PosAppStrings.PosAddToTicket, () => TapItem(item));
            var card = Ux.Group("menu-item-stepper-" + item.Id, Ux.Row(minus, num, plus), item.Name);
            card.Margin = new Thickness(4, 0, 0, 0);
            trail.Children.Add(card);
        }
        else if (ticketQty > 0)
        {
            // Not a plain dish: show the added quantity as a pill.
            Border pill = Ux.Pill("×" + QtyFormat.FormatQty(ticketQty), 0xFF2563EB, "menu-item-badge-" + item.Id);
            pill.Margin = new Thickness(8, 0, 8, 0);
            trail.Children.Add(pill);
        }
        Button b = Ux.CardButton(Ux.Split(left, trail), Ux.Id("menu-item-" + item.Id), item.Name,
            () => TapItem(item));
        // The row's padding is adjusted only when the card button's content is a `Border`.
        if (b.Content is Border rowCard)
            rowCard.Padding = new Thickness(12, 4, 4, 4);
        b.MinHeight = 56;
        b.Margin = new Thickness(0, 2, 0, 2);
        if (stop)
            b.Opacity = 0.6;
        WireDishCard(b, item);
        return b;
    }
}
