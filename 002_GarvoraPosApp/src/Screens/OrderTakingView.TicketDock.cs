using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Taking;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace Garvora.Pos.App.Screens;

/// <summary>The cashier working screen ("Taking").</summary>
public sealed partial class OrderTakingView : UserControl
{
    /// <summary>Runs a ticket-dock recipe id. sendKitchen saves the bill and
    /// sends its new lines to the kitchen; cash/card take payment with their method; billQr shows the QR;
    /// any other id is not handled here.</summary>
    private bool RunDockCommand(string id)
    {
        switch (id)
        {
            case "sendKitchen":
                // As the save key: the sent notice flashes once the cloud has the order.
                CloseTicketSheet();
                if (CanSubmitNow) _ = SendToKitchenAsync();
                return true;
            case "billQr":
                // The ticket sheet closes before the dialog opens, so the QR is not shown over it.
                CloseTicketSheet();
                // This is fire-and-forget, and the dock key returns at once.
                _ = ShowBillQrAsync();
                return true;
            case "payCash":
            case "payCard":
                PayMethod(PosTicketDock.MethodOf(id));
                return true;
            default:
                return false;
        }
    }

    /// <summary>The two collect-money keys, shared by the surface and the
    /// dock: cash, and card through the terminal.</summary>
    private void PayMethod(string method)
    {
        var checkout = _shell.Checkout;
        // With no checkout there is nothing to pay through, so the key does nothing.
        if (checkout is null)
        {
            return;
        }

        // Modes that send without paying gate on CanPay, and the others on CanSubmitNow. This
        // matches PayMoreEnabled.
        if (TakingScreen.SendsWithoutPay(_ui, ServiceMode)
                ? !TakingScreen.CanPay(_ui)
                : !CanSubmitNow)
        {
            return;
        }

        // Pay sends it too and goes back to the map, cash or card alike.
        CloseTicketSheet();
        ArmTicketTip();
        if (method == "card")
        {
            // The card terminal is armed before checkout starts with the card method.
            PaymentView.ArmCardTerminal();
        }

        checkout.CheckoutWith(method);
    }

    /// <summary>"Pay more" — the surface button and the dock's. Where the mode
    /// sends without paying it goes through `Pay`; otherwise it keeps `Submit`.</summary>
    private void PayMore()
    {
        ArmTicketTip();
        if (TakingScreen.SendsWithoutPay(_ui, ServiceMode))
        {
            Pay();
        }
        else
        {
            Submit();
        }
    }

    private bool PayMoreEnabled =>
        TakingScreen.SendsWithoutPay(_ui, ServiceMode) ? TakingScreen.CanPay(_ui) : CanSubmitNow;

    private PosTicketDockPlan DockPlan(PosCommandContext ctx) =>
        PosTicketDock.Plan(Scr, ctx, _ui.IsDeliveryTicket);

    /// <summary>The tonal "pay more" key of the dock, with the pay id when
    /// the send key stays or the mode sends without paying, else the send id.</summary>
    private Button PayMoreButton(bool keepSend)
    {
        // The pay id is used when the send key also shows or the mode sends without paying.
        // Otherwise the key submits.
        var id = keepSend || TakingScreen.SendsWithoutPay(_ui, ServiceMode) ? "taking-pay" : "taking-send";
        var button = Ux.Button("▾", Ux.Id(id), PayMore, ButtonKind.Tonal, PayMoreEnabled);
        AutomationProperties.SetName(button, DockTexts.PayMore);
        ToolTip.SetTip(button, DockTexts.PayMore);
        button.MinWidth = 56;
        DockKeySize(button);
        return button;
    }

    /// <summary>The ticket dock's register keys share one size: the critical
    /// height floor, title type, and the compact key height when there is one.</summary>
    private void DockKeySize(Button b)
    {
        Ux.Res(b, Layoutable.MinHeightProperty, "Pos.Size.Critical");
        Ux.Res(b, TemplatedControl.FontSizeProperty, "Pos.FontSize.Title");
        if (CompactKeyHeight() is { } height)
        {
            b.MinHeight = height;
        }

        b.VerticalAlignment = VerticalAlignment.Stretch;
    }

    /// <summary>One row of the ticket dock: the left cluster, and the send key
    /// beside it when it stays. With money keys in the plan the payment group
    /// goes below; otherwise the pay-more key sits on the right.</summary>
    private Control DockRow(Control left, Button send, PosTicketDockPlan plan, PosCommandContext ctx)
    {
        // The send key stays only when the submit kind isn't Pay and the plan hasn't replaced it.
        // This same flag decides the pay-more id below.
        var solid = TakingScreen.SubmitKindOf(_ui, ServiceMode) != SubmitKind.Pay && !plan.SendReplaced;
        if (solid)
        {
            // A send that stays prints the docs on hold.
            WirePrintDocsHold(send, "sendKitchen");
        }

        if (plan.HasMoney)
        {
            return Ux.Column(0, solid ? Ux.Split(left, send) : left, MoneyGroup(plan, ctx, solid));
        }

        return Ux.Split(left, solid ? Ux.Row(send, PayMoreButton(solid)) : PayMoreButton(solid));
    }

    private Control MoneyGroup(PosTicketDockPlan plan, PosCommandContext ctx, bool keepSend)
    {
        var grid = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        var col = 0;
        foreach (var id in plan.MoneyGroup)
        {
            // The pay-more key sizes to its content, while the other money keys share the
            // remaining width equally.
            if (id == "payButton")
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            }
            else
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            }

            Control cell;
            if (id == "payButton")
            {
                cell = PayMoreButton(keepSend);
            }
            else
            {
                // A command with no state from the screen commands is shown disabled, not omitted.
                var state = PosScreenCommands.State(id, ctx) ??
                    new PosCommandState(id, false, 0);
                var button = Ux.Button(DockCommandLabel(id), CommandTestId(id), () => RunCommand(id),
                    id == "payCash" ? ButtonKind.Tonal : ButtonKind.HeroTonal,
                    state.Enabled);
                DockKeySize(button);
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
                // FitLabel must run before DockFace, which may replace the content it sets.
                // DockFace keeps this fitted label whenever the face is unchanged.
                FitLabel(button, DockCommandLabel(id));
                button.HorizontalContentAlignment = HorizontalAlignment.Center;
                DockFace(button, id);
                cell = Explain(state, button);
            }

            // There is no gap before the first cell and 6 between the rest.
            cell.Margin = new Thickness(col == 0 ? 0 : 6, 0, 0, 0);
            Grid.SetColumn(cell, col++);
            grid.Children.Add(cell);
        }

        return Ux.Group("pos-dock-money", grid);
    }

    /// <summary>Applies the design's face to a dock key when it differs from
    /// the built-in label: icon or glyph with the face's label, its height,
    /// accessible name and tooltip.</summary>
    private void DockFace(Button b, string id)
    {
        var custom = FaceOf(id, "ticketBar");
        if (custom is null)
        {
            return;
        }

        var (glyph, rendered) = PosDesignHost.SplitGlyph(DockCommandLabel(id));
        // When the face's label matches the rendered one, the built-in content, height and name
        // stay as they are.
        if (!PosDesignHost.Changed(custom, rendered))
        {
            return;
        }

        var icon = FaceIcon(custom);
        var text = new TextBlock
        {
            Text = icon is null && glyph is not null ? $"{glyph} {custom.Label}" : custom.Label
        };
        b.Content = new Viewbox
        {
            Stretch = Avalonia.Media.Stretch.Uniform,
            StretchDirection = Avalonia.Media.StretchDirection.DownOnly,
            Child = icon is { } face ? PosActionIcon.Row(face, text) : text
        };
        if (!custom.Metrics.Today)
        {
            // If the resource is missing or not a double, the floor falls to 0.
            var critical = this.TryFindResource("Pos.Size.Critical", out var res) && res is double size ? size : 0.0;
            // The largest of the three wins. For example, critical 64, compact 72 and face 56 give
            // 72.
            b.MinHeight = Math.Max(Math.Max(critical, CompactKeyHeight() ?? 0), custom.Metrics.Height);
        }

        AutomationProperties.SetName(b, custom.AccessibleName);
        if (custom.Tooltip is not null)
        {
            ToolTip.SetTip(b, custom.AccessibleName);
        }

        AutomationProperties.SetItemStatus(b, PosDesignHost.ItemStatus(custom, icon is not null, rendered));
    }

    /// <summary>Fit the label into the key: one line, scaled down (never up)
    /// to the key's width.</summary>
    private static void FitLabel(Button b, string label)
    {
        b.Content = new Viewbox
        {
            Stretch = Avalonia.Media.Stretch.Uniform,
            StretchDirection = Avalonia.Media.StretchDirection.DownOnly,
            Child = new TextBlock { Text = label }
        };
        AutomationProperties.SetName(b, label);
    }

    /// <summary>"Show bill + QR" — the bill's number and its lookup QR. The QR
    /// carries the order id alone. No ticket yet — flash instead.</summary>
    private async Task ShowBillQrAsync()
    {
        var owner = _ui.TargetOrder;
        // A missing order, or an id that yields no payload, both count as "no ticket".
        if (owner is null || PosBillQr.Payload(owner.OrderId) is not { } payload)
        {
            Session.ShowFlash(AutoSaveTexts.NoLines);
            return;
        }

        var texts = DockTexts;
        var number = Ux.Text(PosBillQr.Number(owner.OrderNumber, owner.OrderId), "Pos.Text.Total");
        number.HorizontalAlignment = HorizontalAlignment.Center;
        var hint = Ux.Text(texts.QrHint, "Garvora.Text.Body", wrap: true);
        hint.TextAlignment = TextAlignment.Center;
        hint.MaxWidth = 360;
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        var code = QrCode(payload, 300, "pos-bill-qr-code");
        code.HorizontalAlignment = HorizontalAlignment.Center;
        var body = Ux.Column(10,
            code,
            // The number, to correlate the QR with the printed bill.
            Ux.Group("pos-bill-qr-order", number, number.Text),
            hint);
        var dialog = new GarvoraDialog
        {
            Title = texts.QrTitle,
            Content = body,
            PrimaryText = texts.QrDone,
            ShowSecondary = false,
            PrimaryTestId = Ux.Id("pos-bill-qr-close")
        }.TestId("pos-bill-qr-dialog");
        await GarvoraDialogs.ShowAsync(this, dialog);
    }

    /// <summary>The header's table label is a button opening the table
    /// picker only in Salon mode, when the header shows the table, on a new
    /// ticket and with tables to pick from; an open ticket's table is shown,
    /// not picked. The chevron is the affordance.</summary>
    private bool TablePickerOn =>
        ServiceMode == PosServiceMode.Salon && Scr.Shows("table") && _ui.TargetOrder is null &&
        _ui.AvailableTables.Count > 0;

    private Control TableHeadButton()
    {
        // The header gets no button unless the label is meant as a button and the picker
        // conditions hold.
        if (!TableAsButton || !TablePickerOn)
        {
            return null!;
        }

        var table = _ui.Table;
        var b = Ux.Button(
            table is not null
                ? $"🪑 {table.Name} ▾"
                : $"🪑 {PosAppStrings.BillTableLabel} ▾",
            Ux.Id("pos-table-button"), () => _ = PickTableAsync());
        b.MinHeight = 48;
        b.VerticalAlignment = VerticalAlignment.Center;
        b.Margin = new Thickness(0, 0, 8, 0);
        return b;
    }

    /// <summary>Opens the live table picker (TablePickView) as a sheet.
    /// The hall starts loading the current location's floors when it holds
    /// another location's, or none yet. A successful table move closes the
    /// sheet.</summary>
    private Task PickTableAsync()
    {
        var hall = Session.Hall;
        var locId = _ui.Location?.Id;
        // The hall loads when it holds another location, or this location with no floorplan and no
        // load already running, so an in-flight load is not started twice.
        if (locId is not null &&
            (hall.State.Value.LocationId != locId ||
             (hall.State.Value.Floorplan is null && !hall.State.Value.Loading)))
        {
            _ = hall.OpenAsync(locId, Session.Life);
        }

        // The picker host (.Pickers) serves the sheet: floor, open bills, prices, the pick and the close; it
        // follows the hall and the order list only while the sheet is shown.
        var p = new TablePickHost(this) { hall = hall };
        var view = new TablePickView(new TablePickView.Host(p.floor, p.openBills, p.price, p.lineCount, p.hasTarget,
            p.tableId, p.onPick, p.close, Session.Locale));
        p.view = view;
        view.AttachedToVisualTree += p.attached;
        view.DetachedFromVisualTree += p.detached;
        _shell.Open(view, "table-pick", SheetPlacement.Center, 920);
        return Task.CompletedTask;
    }

    // Shared-terminal handling of another waiter's open ticket.
    private PosSharedTerminalTexts ForeignTexts => PosSharedTerminalTexts.ForLocale(Session.Locale);

    /// <summary>Wires the controller's foreign-ticket hooks: the signed-in
    /// operator's base role and approve grant, and the refusal flash.</summary>
    private void WireForeign()
    {
        Ctl.ForeignContext = () =>
        {
            var op = Session.Operator.Value;
            return (PosForeignTable.ApproachWaiter(op.Operator?.Sub, op.Operator?.Role),
                op.Permissions?.CanApprove ?? false);
        };
        Ctl.ForeignRefusedFlash = waiter =>
            Session.ShowFlash(PosForeignTable.Fill(ForeignTexts.ForeignView, waiter));
    }

    /// <summary>The operator's inputs changed: re-render an open ticket when
    /// the shared terminal is on.</summary>
    private void OnForeignInputs(OperatorUiState _)
    {
        // Input changes re-render only when they can affect a ticket's foreign state.
        if (_ui.TargetOrder is not null && _ui.View.MenuExtras.SharedTerminal.On)
        {
            QueueRender();
        }
    }

    /// <summary>The banner of another waiter's open ticket: whose ticket this
    /// is, plus — for a verified approver on a gated ticket — the unlock
    /// button; null on a free ticket. Asks for the PIN when the controller
    /// says so.</summary>
    private Control? ForeignBanner()
    {
        // The hooks are reassigned on each banner build. Their lambdas read Session at call time,
        // so they always use the current operator.
        WireForeign();
        var v = Ctl.ForeignVerdict;
        var owner = _ui.TargetOrder;
        if (v == PosForeignVerdict.None || owner is null)
        {
            return null;
        }

        var access = Ctl.ForeignAccess;
        if (access == PosForeignAccess.Ask)
        {
            // This is fire-and-forget on every render while the controller asks. The guard in
            // ForeignAskAsync is what keeps repeated renders from stacking dialogs.
            _ = ForeignAskAsync();
        }

        // Every access state but the first shows the locked warning banner;
        // the first shows the informational lead.
        var t = ForeignTexts;
        var surface = access != default;
        var caption = Ux.Text(PosForeignTable.Fill(surface ? t.ForeignView : t.ForeignLead, owner.WaiterName),
            "Garvora.Text.Body", wrap: true);
        caption.VerticalAlignment = VerticalAlignment.Center;
        var inner = new DockPanel { LastChildFill = true };
        // Unlock is offered only on the warning banner, for a gated ticket, once access is
        // Verified.
        if (surface && v == PosForeignVerdict.Gate && access == PosForeignAccess.Verified)
        {
            var unlock = Ux.Button(t.ForeignUnlock, Ux.Id("pos-foreign-table-unlock"),
                () => ForeignAskAsync(true));
            unlock.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(unlock, Dock.Right);
            inner.Children.Add(unlock);
        }

        var lock_ = Ux.Text(surface ? "🔒" : "👤", "Garvora.Text.Body");
        lock_.Margin = new Thickness(0, 0, 8, 0);
        lock_.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(lock_, Dock.Left);
        inner.Children.Add(lock_);
        inner.Children.Add(caption);
        var banner = new Avalonia.Controls.Border { Child = inner, Margin = new Thickness(4, 4, 4, 2) };
        banner.Pos(surface ? "Pos.Banner.Warning" : "Pos.Banner.Info");
        var key = surface ? "pos-foreign-table-view" : "pos-foreign-table-lead";
        return Ux.Group(key, banner, caption.Text);
    }

    /// <summary>Asks for an approver PIN, at most once at a time per foreign
    /// key; without force only while the controller asks.</summary>
    private async Task ForeignAskAsync(bool force = false)
    {
        var key = Ctl.ForeignKey;
        // An empty key means there is no foreign ticket to ask about. Matching _foreignAsking
        // keeps a second PIN dialog from opening while one for the same key is still pending.
        if (key.Length == 0 || _foreignAsking == key || (!force && Ctl.ForeignAccess != PosForeignAccess.Ask))
        {
            return;
        }

        _foreignAsking = key;
        try
        {
            var waiter = _ui.TargetOrder?.WaiterName;
            var receipt = await _shell.Models.Operator.RequestApprovalAsync(
                ApprovalKind.ActionPin, PosForeignTable.Fill(ForeignTexts.ForeignPinHint, waiter));
            Ctl.ForeignAnswered(key, TakingApprovals.ToTaking(receipt), Session.Operator.Value.Operator?.Name);
        }
        finally
        {
            // This runs even when the approval request throws, so a later ask is never blocked and
            // the banner re-renders with whatever the controller now holds.
            _foreignAsking = "";
            QueueRender();
        }
    }

    private PosTakingLayout TakingLayoutFor(PosTakingGeometry geometry, double w, double h) =>
        PosWebLayouts.ForTaking(geometry, w, h,
            PosWebLayoutEnv.Of(Session.ScreenSize, Session.ScreenProbe, _shell.Window.AppTheme.Touch, w, h),
            _lay?.Placement);

    /// <summary>The ticket header density for the current layout.</summary>
    private PosTicketHeaderDensity HeaderDensityNow =>
        PosWebLayouts.HeaderDensity(_lay?.Kind ?? PosWebLayoutKind.TabletWide,
            _lay?.TicketCompact ?? false,
            HeaderMode == PosTicketHeaderMode.Monitor);

    private bool HeaderGuestsInline =>
        PosWebLayouts.GuestsInline(HeaderDensityNow, TicketDockWidth);

    /// <summary>Whether the status sits inline in the ticket head at the
    /// current header density.</summary>
    private bool HeaderStatusInline =>
        PosWebLayouts.StatusInline(HeaderDensityNow);

    /// <summary>The menu column's CURRENT width: the recipe-built grid ones
    /// after a touch rebuild, the laid-out pane before one.</summary>
    private double MenuWidthNow =>
        _lay?.MenuWidth is { } w && w > 0 ? w : _menuPane.Bounds.Width;

    /// <summary>Which menu-bar buttons go icon-only: labels give way to the
    /// grid in a narrow menu column, decided per command and width.</summary>
    private void MenuBarIconOnly(Control el, PosCommandState c)
    {
        // Commands that keep their label at this width are left untouched.
        if (PosWebLayouts.MenuBarLabel(c.Id, MenuWidthNow))
        {
            return;
        }

        // A button may be wrapped in a Border (e.g. with a badge): the label
        // lives on the button inside it.
        if (el is not Button b)
        {
            b = (el as Border)?.Child as Button ?? null!;
        }

        // Only plain-string content is swapped. After a swap the content is the icon string, so a
        // rerun finds icon == full and stops, which makes this repeatable.
        if (b?.Content is not string full)
        {
            return;
        }

        var label = CommandLabel(c.Id);
        var icon = PosWebLayouts.MenuBarIcon(c.Id, label, c.Badge);
        if (icon == full)
        {
            return;
        }

        b.Content = icon;
        ToolTip.SetTip(b, full);
        AutomationProperties.SetName(b, full);
        // This keeps an icon-only key wide enough to hit.
        b.MinWidth = 48;
    }

    private string GeomStatus(PosTakingLayout lay)
    {
        // The invariant culture keeps the status text the same under every locale. For example, a
        // width of 1280.4 prints as "1280".
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        return $" view={Math.Round(Bounds.Width).ToString(inv)}x{Math.Round(Bounds.Height).ToString(inv)}" +
            $" menu={Math.Round(lay.MenuWidth).ToString(inv)}" +
            $" compact={(lay.TicketCompact ? "yes" : "no")}" +
            $" touch={(_shell.Window.AppTheme.Touch ? "yes" : "no")}";
    }

    /// <summary>Whether anything this geometry/density decision is made from
    /// (compact, the header inline rules, the dock labels) changed since the
    /// last call.</summary>
    private bool GeomKeyChanged(PosTakingLayout lay)
    {
        // Inline rules use the ticket's own width when it is docked, and the whole view's width
        // when it is placed elsewhere.
        var width = lay.Placement == PosTicketPlacement.Dock ? lay.TicketWidth : Bounds.Width;
        var density = PosWebLayouts.HeaderDensity(lay.Kind, lay.TicketCompact,
            HeaderMode == PosTicketHeaderMode.Monitor);
        var key = (lay.TicketCompact,
            PosWebLayouts.GuestsInline(density, width),
            PosTicketBlocks.DockLabels(width, _shell.Window.AppTheme.Touch),
            PosWebLayouts.StatusInline(density));
        // The first call only records the key and reports no change, because there is nothing to
        // compare against yet. After that, any differing field counts: for example, (false, true,
        // x, true) followed by (true, true, x, true) returns true.
        var changed = _geomKey is { } prev && prev != key;
        _geomKey = key;
        return changed;
    }
}
