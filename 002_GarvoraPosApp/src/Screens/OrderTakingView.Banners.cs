using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Garvora.Core.Config;
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Orders.State;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Garvora.Pos.OrderLifecycle;
using Garvora.Pos.Paper;
using Garvora.Pos.Taking;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// The order-taking interface: the item grid on the left, the running bill on
/// the right, and — on a touch screen — the numpad. Reads the taking state and
/// turns taps into <see cref="PosOrderController"/> calls; layout reflects,
/// logic stays in the controller.
/// </summary>
public sealed partial class OrderTakingView : UserControl
{
    /// <summary>The order name, in its own header field (so it never pushes the
    /// running total in the bill bar off screen). Built once; its handler writes
    /// the controller, so a re-render refreshing the text doesn't loop.</summary>
    Control TabNameField()
    {
        if (_tabName is null)
        {
            _tabName = Ux.Input(Ux.Id("pos-hall-tab-name-input"),
                PosAppStrings.ServiceTabNamePlaceholder, "", maxLength: 60);
            _tabName.TextChanged += (_, _) =>
            {
                // Set only around the programmatic write below, so syncing the field from state
                // does not echo back into the controller.
                if (_syncingTab) return;
                var t = _tabName.Text ?? "";
                // An emptied field clears the name (null) rather than storing an empty string.
                Ctl.SetTabName(t.Length > 0 ? t : null);
            };
        }
        var tab = _tabName;
        var current = _ui.TabName ?? "";
        // The text is never overwritten while the field holds keyboard focus, so a re-render
        // cannot clobber an edit in progress or move the caret.
        if (!tab.IsKeyboardFocusWithin && (tab.Text ?? "") != current)
        {
            _syncingTab = true;
            tab.Text = current;
            _syncingTab = false;
        }
        var focused = tab.IsKeyboardFocusWithin;
        // A control can have only one parent, and this field is reused across renders, so it is
        // detached from the previous panel before being returned. Focus is read first because
        // removing the field drops it.
        if (tab.Parent is Panel from) from.Children.Remove(tab);
        tab.HorizontalAlignment = HorizontalAlignment.Stretch;
        tab.Margin = new Avalonia.Thickness(4, 2, 4, 2);
        if (focused)
            Dispatcher.UIThread.Post(() => tab.Focus(), DispatcherPriority.Input);
        return tab;
    }

    /// <summary>The banner for a bill loaded from a reservation — who booked it and
    /// when. Nothing prints on save: the fiscal action is Release, printing the bill
    /// and marking it delivered when the guest arrives.</summary>
    Control? PreorderBanner()
    {
        // No banner unless the preorder banner is due and a preorder is loaded.
        if (!ReservationPreorder.BannerVisible(_ui) || _ui.Preorder is not { } po) return null;
        var who = string.IsNullOrWhiteSpace(po.Reservation.Name)
            ? "—"
            : po.Reservation.Name;
        // A scheduled time on the bill wins over the reservation start. A null result gives the
        // no-time wording.
        var ws = ReservationPreorder.BannerTime(_ui.ScheduledFor ?? po.Reservation.Start,
            DateTimeOffset.Now, TimeZoneInfo.Local);
        var text = ws is null ? PosAppStrings.PreorderBannerNoTime(who) : PosAppStrings.PreorderBanner(who, ws);
        var stack = new StackPanel();
        stack.Children.Add(Toned(Ux.Text(text, "Garvora.Text.Body", wrap: true), "Pos.WarningText"));
        var buttons = new List<Button>();
        // Save is offered only for a bill that does not exist yet and has at least one line.
        if (_ui.TargetOrder is null && _ui.Lines.Count > 0)
            buttons.Add(Ux.Button(PosAppStrings.PreorderSave, Ux.Id("pos-preorder-save"),
                () => SavePreorder(), ButtonKind.Primary, enabled: !_ui.Submitting));
        if (_ui.PreorderCanRelease)
            buttons.Add(Ux.Button(PosAppStrings.PreorderRelease, Ux.Id("pos-preorder-release"),
                () => Ctl.ReleasePreorder(false), ButtonKind.Normal, enabled: !_ui.Submitting));
        if (buttons.Count > 0)
        {
            // Every button after the first gets a left gap. The first stays flush.
            for (var i = 1; i < buttons.Count; i++)
                buttons[i].Margin = new Avalonia.Thickness(6, 0, 0, 0);
            var row = Ux.Row(buttons.ToArray());
            row.Margin = new Avalonia.Thickness(0, 6, 0, 0);
            stack.Children.Add(row);
        }

        var banner = new Border { Child = stack, Margin = new Avalonia.Thickness(4, 4, 4, 2) };
        banner.Pos("Pos.Banner.Warning");
        return Ux.Group("pos-preorder-banner", banner, text);
    }

    async void SavePreorder()
    {
        var res = await Ctl.SubmitTicketAsync(Session.Life);
        // A flash appears only when the submit produced an order id.
        if (res.OrderId is not null)
            Session.ShowFlash(PosAppStrings.PreorderSaved);
    }

    /// <summary>The bills left orphaned at this location: a tab abandoned without
    /// paying or closing, older than the configured threshold.</summary>
    Control? StaleBanner()
    {
        var hours = _ui.View.StaleBillHours;
        // A threshold of zero or less turns the stale-bill banner off.
        if (hours <= 0) return null;
        // The bill currently on screen is excluded so it is never flagged as abandoned. Now is
        // given in UTC milliseconds.
        var stale = PosStaleBills.ForLocation(Session.Monitor.Orders.Orders, _ui.Location?.Id,
            hours, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), _ui.TargetOrder?.OrderId);
        var ids = stale.Select(b => b.Order.OrderId).ToList();
        // Hiding is kept as a key of this exact id list and checked against the current list on
        // each render.
        if (stale.Count == 0 || PosStaleBills.Hidden(_staleHiddenKey, ids)) return null;
        // The texts treat the first entry as the oldest bill, and both the label and the Open
        // button use it.
        var first = stale[0];
        var tab = PosStaleBills.Label(first.Order);
        var stack = new StackPanel();
        stack.Children.Add(Toned(Ux.Text(
            stale.Count == 1
                ? PosAppStrings.ServiceStaleOne(tab, first.Hours)
                : PosAppStrings.ServiceStaleMany(stale.Count, hours),
            "Garvora.Text.Body", wrap: true), "Pos.WarningText"));
        if (stale.Count > 1)
            stack.Children.Add(Ux.Caption(PosAppStrings.ServiceStaleOldest(tab, first.Hours)));
        stack.Children.Add(Ux.Caption(PosAppStrings.ServiceStaleHint));
        var open = Ux.Button(PosAppStrings.ServiceStaleOpen, Ux.Id("pos-stale-bills-open"),
            () => OpenStale(first.Order), enabled: !_ui.Submitting);
        var hide = Ux.Button(PosAppStrings.ServiceStaleHide, Ux.Id("pos-stale-bills-hide"),
            () => { _staleHiddenKey = PosStaleBills.Key(ids); QueueRender(); });
        hide.Margin = new Avalonia.Thickness(6, 0, 0, 0);
        var row = Ux.Row(open, hide);
        row.Margin = new Avalonia.Thickness(0, 6, 0, 0);
        stack.Children.Add(row);
        var banner = new Border { Child = stack, Margin = new Avalonia.Thickness(4, 4, 4, 2) };
        banner.Pos("Pos.Banner.Warning");
        return Ux.Group("pos-stale-bills", banner, PosAppStrings.ServiceStaleHint);
    }

    /// <summary>The order-type chooser, marked when the table was picked automatically.</summary>
    Control OrderTypePicker() => WithAutoTableMark(OrderTypeGroup());

    /// <summary>A locked pill when the order type is fixed; otherwise the host's
    /// choice, or the dine-in / pickup / delivery / custom chips.</summary>
    Control OrderTypeGroup()
    {
        // A locked order type shows a read-only pill instead of chips.
        if (_ui.OrderTypeLocked)
        {
            var pill = Ux.Pill(TakingScreen.LockedOrderTypeLabel(_ui, PosAppStrings.OrderTypeDelivery),
                BannerTone.Info, Ux.Id("pos-order-type-locked"));
            pill.HorizontalAlignment = HorizontalAlignment.Left;
            pill.Margin = new Avalonia.Thickness(4, 2, 4, 2);
            return pill;
        }
        var choice = OrderTypeChoice();
        // A host-provided chooser replaces the built-in chips entirely.
        if (choice is not null) return choice;
        var current = TakingScreen.OrderTypeValue(_ui);
        var row = Ux.Row(
            OrderTypeChip(PosAppStrings.OrderTypeDineIn, "dine-in", current, Ux.Id("pos-order-type-dine-in")),
            OrderTypeChip(PosAppStrings.OrderTypePickup, "pickup", current, Ux.Id("pos-order-type-pickup")));
        var delivery = DeliveryTypeChip();
        if (delivery is not null) row.Children.Add(delivery);
        foreach (var type in TakingScreen.OrderTypeChoices(_ui))
            row.Children.Add(OrderTypeChip(type.Name, PosOrderTypes.ChoiceValue(type.Base, type), current,
                Ux.Id("pos-order-type-custom-" + type.Id)));
        return Ux.Group("pos-order-type-toggle", HScroll(row), null);
    }

    Control OrderTypeChip(string label, string value, string current, string testId)
    {
        var chip = Ux.Chip(label, current == value, testId, () => Ctl.ChooseOrderType(value));
        // Keeps chips at a touch-sized height.
        chip.MinHeight = 48;
        chip.IsEnabled = !_ui.Submitting;
        return chip;
    }

    /// <summary>Switch to an abandoned bill so a new order can be taken on it.</summary>
    void OpenStale(OrderSummary o) =>
        Ctl.StartAddItems(o, patchPreorder: null);

    /// <summary>
    /// Re-renders on order changes only while the stale banner is enabled.
    /// </summary>
    void OnStaleInputs(OrdersUi _) { if (_ui.View.StaleBillHours > 0) QueueRender(); }

    /// <summary>The kitchen-consolidated print; null = the printer prints every bill.</summary>
    PosSharedTerminal? SharedCfg => _ui.View.MenuExtras.SharedTerminal;
    /// <summary>Table service enables both the shared-save plan and the service-mode
    /// what-prints mapping (a takeaway app never consolidates).</summary>
    bool SharedTableMode => ServiceMode == PosServiceMode.Table;

    (string? table, int? number) SharedSaveContext() =>
        (_ui.Table?.Name, _ui.TargetOrder?.OrderNumber);

    async Task<SubmitResult> SharedSaveSubmitAsync()
    {
        // Stored on the field because the after-save step reads the plan.
        _sharedPlan = PosSharedSave.PlanOf(SharedCfg, SharedTableMode);
        // The hold has to cover the save → print handoff, so the consolidated copy
        // and the stations' prints don't both go out for one send.
        var kitchen = Session.KitchenPrint;
        // The hold is released in the finally, so an early return, a queued save or an exception
        // never leaves kitchen printing held.
        if (_sharedPlan.Ask) kitchen?.HoldAsk(true);
        try
        {
            // When the plan does not keep the order, the bill is parked instead of saved.
            if (!_sharedPlan.KeepOrder) return await _taking.Host.ParkAsync(Session.Life);
            var bill = await _taking.Host.SaveBillAsync(Session.Life);
            switch (bill.Kind)
            {
            case BillSaveKind.Saved:
                return new SubmitResult(bill.Bill!.OrderId, false);
            // A queued save returns no order id, so the after-save step skips the prompt and
            // FinishSharedSave for it.
            case BillSaveKind.Queued:
                Session.ShowFlash(AutoSaveTexts.Queued);
                return SubmitResult.None;
            default:
                return SubmitResult.None;
            }
        }
        finally { if (_sharedPlan.Ask) kitchen?.HoldAsk(false); }
    }

    void AfterSharedSave(SubmitResult res, (string? table, int? number) before)
    {
        if (res.OrderId is null) return; // save failed — nothing printed
        var after = PosSharedSave.After(SharedCfg, SharedTableMode, true);
        // The copy matters because the prompt is awaited without blocking. By the time it
        // resolves, the field may hold another save's plan.
        var plan = _sharedPlan; // captured now — the prompt resolves after the controller reset it
        // With a prompt, the finish step waits until the dialog closes. Without one, it runs at
        // once.
        if (plan.Ask) _ = SharedAskAsync(res.OrderId, () => FinishSharedSave(before, after, res.OrderId));
        else FinishSharedSave(before, after, res.OrderId);
    }

    /// <summary>The per-save prompt about the shared ticket. Precheck is enabled only
    /// when this save's bill is the one on screen. OK is an acknowledgement, never a
    /// print, so a forgotten dialog cannot duplicate the host's copy.</summary>
    async Task SharedAskAsync(string orderId, Action finish)
    {
        var t = PosSharedTerminalTexts.ForLocale(Session.Locale);
        // The buttons only record the choice and close the dialog. The network call runs after the
        // dialog is gone.
        Func<Task>? run = null; // captured pick
        var body = Ux.Column(6);
        var dlg = new GarvoraDialog
        {
            Title = "🖨 " + t.AskTitle,
            Content = body,
            PrimaryText = t.AskNone,
            PrimaryTestId = Ux.Id("pos-shared-ask-none"),
            ShowSecondary = false,
        }.TestId("pos-shared-ask");
        body.Children.Add(Ux.Caption(t.AskHint));
        body.Children.Add(Ux.Button(t.AskChanges, Ux.Id("pos-shared-ask-changes"), () =>
        {
            run = () => Ui.Kitchen.PosKitchenClient.SendRequestAsync(
                Session.Auth, Session.KitchenPrint?.CurrentBaseUrl, orderId,
                "server-amendment");
            dlg.Close(BaseDialog.PrimaryAction);
        }, ButtonKind.Primary));
        body.Children.Add(Ux.Caption(t.WholeOrder));
        // Precheck is offered only when the saved order is the one on screen. Ids are compared
        // case-insensitively.
        var live = _ui.TargetOrder is { } tgt
            && string.Equals(tgt.OrderId, orderId, StringComparison.OrdinalIgnoreCase);
        body.Children.Add(Ux.Button(t.PrecheckGuest, Ux.Id("pos-shared-ask-precheck"), () =>
        {
            run = () => PosKitchenPrecheck.PrecheckAsync(Session.Auth, orderId!);
            dlg.Close(BaseDialog.PrimaryAction);
        }, enabled: live));
        await GarvoraDialogs.ShowAsync(this, dlg);
        // The finally runs whether or not a choice was made and even if the send throws, so the
        // asked state is always dropped and the finish step always runs.
        try { if (run is not null) await run(); }
        finally
        {
            // No answer was picked → it is the dismissal.
            Session.KitchenPrint?.DropAsked(orderId);
            finish();
        }
    }

    /// <summary>True when the tap is taken by the sku path (the item has a sku
    /// matrix), so the add/edit/config chooser is skipped.</summary>
    bool SkuTapIntercept(CdnMenuItem item)
    {
        if (!_ui.View.MenuExtras.SkuPickOnTap) return false;
        // Items sold by weight and items without a sku matrix keep the ordinary tap path.
        if (item.SoldByWeight == true || !Ctl.HasSkuMatrix(item.Id)) return false;
        // Fire-and-forget. Returning true claims the tap before the fetch finishes, so the
        // caller's chooser never opens for this item.
        _ = SkuTapAsync(item);
        return true;
    }

    /// <summary>Start the sku-matrix fetch the instant the screen settles, so the
    /// first tap has it in hand.</summary>
    void WarmSkuTap() { if (_ui.View.MenuExtras.SkuPickOnTap) Ctl.HasSkuMatrix(""); }

    /// <summary>Fetch the item's sku matrix and auto-add the single choice or open
    /// the picker; otherwise the ordinary options dialog.</summary>
    async Task SkuTapAsync(CdnMenuItem item)
    {
        var pick = await Ctl.SkuPickDataAsync(item.Id, Session.Life);
        // A missing pick falls back to the options dialog, the same as the default mode.
        switch (pick is null ? PosSkuTapMode.Options : PosSkuPick.TapMode(pick.Item, pickOnTap: true, editing: false))
        {
        case PosSkuTapMode.Single:
            // Single mode adds the only choice with no picker shown.
            AddSku(item, pick!.Choices[0]);
            break;
        case PosSkuTapMode.Pick:
            await SkuPickView.ShowAsync(this, pick!, null, _ui.Currency, SkuTexts, Ctl,
                c => { AddSku(item, c); return Task.FromResult<string?>(null); });
            break;
        default:
            Ctl.OpenItemOptions(item); // no sku path → the options dialog
            break;
        }
    }

    /// <summary>Append a one-off line carrying the chosen sku variant, name and price.</summary>
    void AddSku(CdnMenuItem item, PosSkuChoice c) => Ctl.AddLine(item, NoVariants,
        Array.Empty<string>(), 1, false, null, false, new ScanSku(c.VariantId,
        string.IsNullOrEmpty(c.Label) ? null : c.Label, c.Price));

    /// <summary>The headquarters stoplist writer for manual per-item stops, built
    /// once; its reads are closures over the current session.</summary>
    PosItemStopWriter StopWriter => _stopWriter ??= new PosItemStopWriter(Session.Storage,
        () => Session.Auth.Sessions.Brand.DataBucket,
        ct => Session.Auth.Sessions.CurrentOwnerIdAsync(ct),
        () => Session.Auth.Sessions.Brand.Circuit == BrandCircuit.Mined);

    /// <summary>A hall admin gets a menu on the tile (open, stop, stop for today or
    /// unstop); everyone else opens the item straight away.</summary>
    void OpenTileMenu(Control tile, CdnMenuItem item, Action<CdnMenuItem> open)
    {
        // Stop writes need a location id, so without a location, as for non-admins, the item
        // simply opens.
        if (!Session.CanHallAdmin || _ui.Location is null)
        {
            open(item);
            return;
        }
        var menu = new ContextMenu();
        AutomationProperties.SetAutomationId(menu, "pos-tile-menu");
        menu.Items.Add(Item(O.DishCard ? PosAppStrings.PosTakingDishInfo : PosAppStrings.ServiceItemEditTitle,
            "pos-tile-open", () => open(item)));
        menu.Items.Add(new Separator());
        // A stopped item offers only unstop. An active item offers stop and stop-for-today.
        if (item.Stoplist)
        {
            menu.Items.Add(Item("↩ " + PosAppStrings.ServiceItemUnstop, "pos-tile-unstop",
                () => _ = StopAsync(item, PosStopMode.Unstop)));
        }
        else
        {
            menu.Items.Add(Item("⛔ " + PosAppStrings.ServiceItemStop, "pos-tile-stop",
                () => _ = StopAsync(item, PosStopMode.Stop)));
            menu.Items.Add(Item(PosAppStrings.ServiceItemStopToday, "pos-tile-stop-today",
                () => _ = StopAsync(item, PosStopMode.StopToday)));
        }

        static MenuItem Item(string header, string testId, Action onClick)
        {
            var entry = new MenuItem { Header = header };
            AutomationProperties.SetAutomationId(entry, testId);
            entry.Click += (_, _) => onClick();
            return entry;
        }

        menu.Open(tile);
    }

    async Task StopAsync(CdnMenuItem item, PosStopMode mode)
    {
        var (_, message) = await StopCoreAsync(item, mode);
        if (message.Length > 0) Session.ShowFlash(message);
    }

    /// <summary>Write the stop to headquarters, patch the local menu and record the
    /// edit; returns whether it took and the message to show.</summary>
    async Task<(bool ok, string message)> StopCoreAsync(CdnMenuItem item, PosStopMode mode)
    {
        var loc = _ui.Location;
        // An empty message makes StopAsync show no flash.
        if (loc is null) return (false, "");
        if (!StopWriter.Writable) return (false, PosAppStrings.ServiceItemStopUnsupported);
        // Checked before the write so an offline till reports at once instead of waiting on a
        // failed call.
        if (!Session.Network.IsOnline()) return (false, PosAppStrings.ServiceItemEditOffline);
        var (write, detail) = await StopWriter.SetAsync(item.Id, PosItemStop.CategoryOf(_ui, item.Id),
            loc.Id, mode, loc.PointRules?.Timezone, Session.Life);
        switch (write)
        {
        case PosStopWrite.Written:
            // Both Stop and StopToday count as stopped for the local menu.
            var stop = mode != PosStopMode.Unstop;
            // The local menu is patched only after headquarters confirms the write, so the screen
            // never shows a stop that was not saved.
            Ctl.Taking.Update(t => PosItemStop.PatchMenu(t, item.Id, stop));
            var name = Session.Operator.Value.Operator?.Name;
            // The operator name is appended to the risk detail only when present.
            var by = name is { Length: > 0 } ? " · PIN: " + name : "";
            Ctl.RecordRisk("menu_item_edit", loc.Id, 0, PosItemStop.RiskDetail(item.Name, mode, detail) + by);
            return (true, stop
                ? PosAppStrings.ServiceItemStopSaved(item.Name)
                : PosAppStrings.ServiceItemUnstopSaved(item.Name));
        case PosStopWrite.Offline:
            return (false, PosAppStrings.ServiceItemEditOffline);
        case PosStopWrite.Unsupported:
            return (false, PosAppStrings.ServiceItemStopUnsupported);
        default:
            return (false, PosAppStrings.ServiceItemStopFailed);
        }
    }
}
