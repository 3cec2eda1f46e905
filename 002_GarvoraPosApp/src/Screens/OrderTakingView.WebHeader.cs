/*
 * Builds the web-style parts of the order-taking screen: the bottom dock, with a total row above
 * the SEND / PAY / arrow action row, and the ticket header bar with its details toggle, guest
 * chips, open-bill and online-order buttons, upsell fold, order name field and table button. Each
 * builder reads the current state from _ui and returns a new control tree, so a change shows only
 * after RenderTicket runs, as the toggle and fold handlers do after flipping _headerMore or
 * _upsellOpen. HeaderRowIds splits chip ids into a status row and a guest row, and
 * HeaderStatusRow, HeaderGuestItems and HeaderMoreBlock turn those ids into controls.
 * OrderStatusWeb maps order status strings to localized words, and any status it does not list
 * reads as new.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Garvora.Pos.Design.Look;
using Garvora.Pos.Paper;
using Garvora.Pos.Service.Upsell;
using Garvora.Pos.Taking;



namespace Garvora.Pos.App.Screens;
public sealed partial class OrderTakingView : UserControl
{
    #region Properties

    // Web ticket dock: one total row above the SEND / PAY action row, PAY a two-line
    // label (title + amount) with a small arrow beside it.
    private Control WebDock()
    {
        global::Garvora.Pos.Taking.PosTicketBlockTexts b = Tb;
        // While a submit is in flight the label switches to the sending text, and the button is
        // enabled only when CanSubmitNow holds at build time.
        Button send = Ux.Button(_ui.Submitting ? PosAppStrings.PosTakingSending : b.Save, Ux.Id("taking-send"), Submit,
            ButtonKind.Normal, enabled: CanSubmitNow);
        DockKeySize(send); send.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Only an enabled SEND gets the heavier primary-coloured border, so a pressable button
        // stands out from a disabled one.
        if (CanSubmitNow) { Ux.Res(send, TemplatedControl.BorderBrushProperty, "Pos.TextPrimary"); send.BorderThickness = new Thickness(2); }
        WirePrintDocsHold(send, "sendKitchen");
        // PAY label carries the method icon + total inline so the amount is glanceable.
        double payAmt = _ui.Subtotal - _ui.CheckDiscountAmount + _ui.ServiceFeeAmount + _ui.DeliveryFeeAmount;
        // The amount is subtotal minus check discount plus service and delivery fees; for example
        // 20.00 - 2.00 + 1.50 + 0 gives 19.50. This one-line text becomes the accessible name
        // below once the visible content is replaced.
        string payPlain = "💳 " + b.Pay + " " + Ux.Price(payAmt, _ui.Currency);
        // The click handler runs ArmTicketTip before Pay, and TakingScreen.CanPay decides from the
        // current state whether PAY is enabled.
        Button pay = Ux.Button(payPlain, Ux.Id("taking-pay"), () => { ArmTicketTip(); Pay(); },
            ButtonKind.Critical, enabled: global::Garvora.Pos.Host.TakingScreen.CanPay(_ui));
        DockKeySize(pay); pay.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The plain text given to Ux.Button is swapped for a two-part label holding the title and
        // the amount. The same label object is handed to DockActionsRowWeb at the end.
        var payLabel = new DockPayLabel("💳 " + b.Pay, Ux.Price(payAmt, _ui.Currency));
        pay.Content = payLabel;
        Ux.Res(pay, TemplatedControl.FontSizeProperty, "Pos.FontSize.Body");
        pay.Padding = new Thickness(8, 4, 8, 4);
        // Content is now a control rather than a string, so the accessible name is set from the
        // plain text to keep both title and amount available to assistive tools.
        AutomationProperties.SetName(pay, payPlain);
        // The arrow uses the same handler and the same enabled rule as PAY.
        Button split = Ux.Button("▾", Ux.Id("taking-pay-more"), () => { ArmTicketTip(); Pay(); },
            ButtonKind.Tonal, enabled: global::Garvora.Pos.Host.TakingScreen.CanPay(_ui));
        AutomationProperties.SetName(split, DockTexts.PayMore);
        ToolTip.SetTip(split, DockTexts.PayMore);
        // The width is the larger of 36 and the look's arrow minimum; an ArrowMinDip of 44 gives
        // 44, and one of 30 gives 36.
        DockKeySize(split); split.MinWidth = Math.Max(36, PosChoiceStyles.ArrowMinDip(LookInput));
        split.Padding = new Thickness(6, 0, 6, 0);
        split.Margin = new Thickness(8, 0, 0, 0);
        // PAY fills the row (star column); only the arrow stays small.
        var actions = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // Only the arrow needs an explicit column. PAY stays in the default column 0, the star
        // column, so it takes the width the arrow leaves.
        Grid.SetColumn(split, 1);
        actions.Children.Add(pay);
        actions.Children.Add(split);
        return Ux.Group("pos-dock-web", Ux.Column(0, TotalRowWeb(), DockActionsRowWeb(send, actions, payLabel)), null);
    }
    /// <summary>
    /// The web dock applies only when the screen has a layout and the dock plan for the current
    /// command context picks it; the &amp;&amp; short-circuits, so no plan is built without a
    /// layout.
    /// </summary>
    private bool WebDockNow => Scr.HasLayout && WebDockOn(DockPlan(CommandContext()));

    /// <summary>
    /// An absolute ticket column width is used as it is. Star or auto widths fall back to the
    /// view's own rendered width.
    /// </summary>
    private double TicketDockWidth => _ticketColumn is { Width: { IsAbsolute: true } w } ? w.Value : Bounds.Width;
    /// <summary>
    /// Whether dock buttons show labels depends on that width and on the touch flag of the window
    /// theme.
    /// </summary>
    private bool TicketBarLabels => PosTicketBlocks.DockLabels(TicketDockWidth, _shell.Window.AppTheme.Touch);

    private void IconOnlyCommand(Control el, PosCommandState c)
    {
        // Accepts a button or a Border wrapping one; anything else leaves b null, and the next
        // check returns.
        Button? b = el as Button ?? (el as global::Avalonia.Controls.Border)?.Child as Button;
        // Only a button whose content is a plain string can be shortened, and full keeps that
        // string.
        if (b is not { Content: string full }) { return; }
        string icon = PosTicketBlocks.IconOnly(full);
        // When IconOnly returns the text unchanged there is nothing to strip, so the button keeps
        // its label.
        if (icon == full) { return; }
        b.Content = icon;
        string name = AutomationProperties.GetName(b);
        // An existing non-empty accessible name that differs from the text wins, so the tooltip
        // and name keep the richer description.
        if (name is { Length: > 0 } && name != full) { full = name; }
        // An existing tooltip is left in place; only a missing one is filled.
        if (ToolTip.GetTip(b) is null) { ToolTip.SetTip(b, full); }
        AutomationProperties.SetName(b, full);
        b.MinWidth = 48;  // big hit area
    }

    private bool TicketHeaderInTicket => global::Garvora.Pos.Host.TakingScreen.TicketHeaderInTicket(_ui.View);

    /// <summary>
    /// Null means no header block inside the ticket, which is what the caller gets whenever the
    /// header does not belong there.
    /// </summary>
    private Control? TicketHeaderBlock()
        => TicketHeaderInTicket ? TicketHeaderFull() : null;

    /// <summary>Table button for the ticket strip: <see cref="TableHeadButton"/> with zero
    /// margin so the strip border is the only visual chrome.</summary>
    private Control? TicketTableButton()
    {
        // A null from TableHeadButton passes straight through, so callers must handle no table
        // button.
        Control? t = TableHeadButton();
        if (t is null) { return null; }
        t.Margin = new Thickness(0);
        return t;
    }

    /// <summary>
    /// The texts are looked up again from the session locale on each read, so a locale change shows
    /// on the next render.
    /// </summary>
    private global::Garvora.Pos.Taking.PosTicketWebTexts Tw => PosTicketWebTexts.ForLocale(Session.Locale);

    /// <summary>
    /// The mode is read from the view's appearance JSON.
    /// </summary>
    private PosTicketHeaderMode HeaderMode =>
        PosTicketWeb.HeaderMode(_ui.View.AppearanceJson);

    // Web ticket header: one fixed bar with the details toggle, guest chips, open-bill
    // buttons, upsell fold, order name and table button; other header modes use the
    // flow layout.
    private Control TicketHeaderWeb()
    {
        global::Garvora.Pos.Taking.PosTicketWebTexts tw = Tw;
        PosTicketHeaderMode mode = HeaderMode;
        // Every mode except FixedBarWrap goes to the flow layout, so the rest of the method builds
        // only the fixed bar.
        if (mode != PosTicketHeaderMode.FixedBarWrap)
        {
            return TicketHeaderFlow(tw, mode);
        }
        var stack = new StackPanel();
        bool fixedBar = mode == PosTicketHeaderMode.FixedBarWrap;
        bool statusInline = !fixedBar && HeaderStatusInline;
        bool guestsInline = !fixedBar && HeaderGuestsInline;
        // Guests ride the bar's right edge only when they are inline and the status row is not.
        bool guestsAtBarRight = guestsInline && !statusInline;
        if (statusInline)
        {
            Control? statusRow = HeaderStatusRow();
            if (statusRow is not null) stack.Children.Add(statusRow);
        }
        // With LastChildFill, the final child, either the table button or a blank Border, takes
        // whatever width the docked items leave.
        var fixedBar2 = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 2, 0, 6) };
        // ⋯ FIRST in Dock order so it claims the bar's right edge.
        if (PosTicketWeb.HeaderToggle(mode))
        {
            // When guests are inline the order badge comes before ⋯. A click flips _headerMore and
            // re-renders, and the button is tonal while details are open.
            Button moreFixed = Ux.Button(
                guestsInline ? OrderBadgeWeb(tw) + " ⋯" : "⋯",
                Ux.Id("pos-ticket-details-toggle"),
                () => { _headerMore = !_headerMore; RenderTicket(); },
                _headerMore ? ButtonKind.Tonal : ButtonKind.Ghost, enabled: true);
            // The label names what the next click does: hide while open, show while closed.
            string moreFixedLabel = _headerMore ? tw.DetailsHide : tw.DetailsShow;
            AutomationProperties.SetName(moreFixed, moreFixedLabel);
            // No flat "More" text next to the toggle — icon + tooltip.
            ToolTip.SetTip(moreFixed, moreFixedLabel);
            moreFixed.MinWidth = 48;
            moreFixed.MinHeight = 48;
            moreFixed.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(moreFixed, Dock.Right);
            fixedBar2.Children.Add(moreFixed);
        }
        if (guestsAtBarRight)
        {
            // These are docked right after the toggle, so in DockPanel order they sit just to its
            // left.
            var guests = HeaderGuestItems(tw);
            if (guests is { Count: > 0 })
            {
                var guestRow = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center
                };
                foreach (Control guest in guests)
                {
                    guest.Margin = new Thickness(6, 0, 0, 0);
                    guestRow.Children.Add(guest);
                }
                var guestGroup = Ux.Group("pos-ticket-header-guests", guestRow);
                DockPanel.SetDock(guestGroup, Dock.Right);
                fixedBar2.Children.Add(guestGroup);
            }
        }
        // Open-bill controls appear only when the view enables open orders, and each further
        // right-docked button lands left of the ones added before it.
        if (PosTicketWeb.OpenOrdersOn(_ui.View))
        {
            // Online-order button before the open-bill button when it belongs in this row.
            if (PosTicketWeb.OnlineOrdersInRow(
                    _ui.View, fixedBar || HeaderGuestsInline, _headerMore))
            {
                Control onlineBtn = OnlineOrdersHeadButton(tw);
                DockPanel.SetDock(onlineBtn, Dock.Right);
                fixedBar2.Children.Add(onlineBtn);
            }
            // Open-bill button with its count badge.
            Control openBillBtn = OpenOrdersHeadButton(tw);
            DockPanel.SetDock(openBillBtn, Dock.Right);
            fixedBar2.Children.Add(openBillBtn);
        }
        // The fold button appears only for a positive fold count. A click flips _upsellOpen and
        // re-renders, and the button is tonal while the upsell is open.
        if (_upsellFoldCount > 0)
        {
            Button upsellFold = Ux.Button(PosTicketWeb.UpsellFoldLabel(_upsellFoldCount),
                Ux.Id("pos-upsell-fold"),
                () => { _upsellOpen = !_upsellOpen; RenderTicket(); },
                _upsellOpen ? ButtonKind.Tonal : ButtonKind.Ghost, enabled: true);
            ToolTip.SetTip(upsellFold,
                UpsellTexts.ForLocale(Session.Locale).Title);
            upsellFold.MinHeight = 48;
            upsellFold.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(upsellFold, Dock.Right);
            fixedBar2.Children.Add(upsellFold);
        }
        if (PosTicketWeb.TabNameInHeader(_ui, ServiceMode))
        {
            // Order name field beside the table, compact so the table button keeps its width.
            Control tabName = TabNameField();
            // A fixed width of 144 with a 6 right margin leaves the rest of the bar to the table
            // button, which fills last.
            tabName.Width = 144;
            tabName.Margin = new Thickness(0, 0, 6, 0);
            tabName.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(tabName, Dock.Left);
            fixedBar2.Children.Add(tabName);
        }
        // The table button needs the view's permission plus either table-as-button mode or a
        // targeted order. As the last child it fills the remaining width.
        if (PosTicketWeb.TableButtonOn(_ui, ServiceMode) && (TableAsButton || _ui.TargetOrder is not null))
            fixedBar2.Children.Add(TableHeadWeb(tw));
        else
            fixedBar2.Children.Add(new Border());  // keep ⋯ at the right edge
        stack.Children.Add(Ux.Group("pos-ticket-context-row1", fixedBar2));
        // A separate picker row replaces the table button when the picker is on and the table is
        // not shown as a button.
        if (TablePickerOn && !TableAsButton) stack.Children.Add(TablePicker());
        // Inline guests that are not on the bar get their own wrapped row under it.
        if (guestsInline && !guestsAtBarRight)
        {
            var inlineGuests = HeaderGuestItems(tw);
            if (inlineGuests is { Count: > 0 })
                stack.Children.Add(HeaderWrap("pos-ticket-header-guests", inlineGuests));
        }
        // The negated inline flags keep the details block from repeating the status and guest rows
        // already shown above it.
        if (PosTicketWeb.HeaderMoreShown(mode, _headerMore))
        {
            Control? headerMore = HeaderMoreBlock(tw, !statusInline, !guestsInline);
            if (headerMore is not null) stack.Children.Add(headerMore);
        }
        // Guest assign bar, when there is one.
        Control? guestBar = GuestAssignBar();
        if (guestBar is not null) stack.Children.Add(guestBar);
        return Ux.Group("pos-ticket-header", stack);
    }

    // Table button on the web header bar: picks a table for a new ticket, reseats an
    // existing order; accent colours once a table is set.
    private Control TableHeadWeb(global::Garvora.Pos.Taking.PosTicketWebTexts tw)
    {
        // With no targeted order a click picks a table; otherwise it reseats that order. Neither
        // async call is awaited, so the handler returns at once.
        Button tableBtn = Ux.Button("🪑 " + PosTicketWeb.TableLabel(_ui, tw), Ux.Id("pos-table-button"),
            () =>
            {
                if (_ui.TargetOrder is null) { PickTableAsync(); return; }
                OpenReseatAsync();
            }, ButtonKind.Normal, enabled: true);
        tableBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        tableBtn.HorizontalContentAlignment = HorizontalAlignment.Left;
        tableBtn.MinHeight = 48;
        ToolTip.SetTip(tableBtn, tw.PickTable);
        // Accent colours mark that a table is already set.
        if (_ui.Table is not null)
        {
            Ux.Res(tableBtn, TemplatedControl.BackgroundProperty, "Pos.AccentSoft");
            Ux.Res(tableBtn, TemplatedControl.ForegroundProperty, "Pos.OnAccentSoft");
        }
        return tableBtn;
    }

    // Open-bill button with a count badge of the open bills at this location.
    private Control OpenOrdersHeadButton(global::Garvora.Pos.Taking.PosTicketWebTexts tw)
    {
        // Passes the current location's id, or null when no location is set, and shows how many
        // bills come back.
        int open = Ctl.OpenBills(_ui.Location?.Id).Count;
        Button ordBtn = Ux.Button("📋", Ux.Id("pos-open-orders-button"),
            () => { CloseTicketSheet(); _shell.OpenOpenBills(); }, ButtonKind.Normal, enabled: true);
        AutomationProperties.SetName(ordBtn, tw.OpenOrders);
        ToolTip.SetTip(ordBtn, tw.OpenOrders);
        ordBtn.MinWidth = 48;
        ordBtn.MinHeight = 48;
        // A Grid lets the badge overlay the button in the same cell.
        var wrap = new Grid { Margin = new Thickness(6, 0, 0, 0) };
        wrap.Children.Add(ordBtn);
        // The badge appears only for a positive count. With 3 open bills it shows 3 at the
        // top-right, pushed 6 outward by the negative margin, and ignores hit testing so taps
        // reach the button.
        if (open > 0)
        {
            var badge = new Border
            {
                Child = new TextBlock
                {
                    Text = open.ToString(CultureInfo.InvariantCulture),
                    FontSize = 11, FontWeight = FontWeight.Bold, Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center
                },
                Background = new SolidColorBrush(global::Avalonia.Media.Color.FromRgb(0x25, 0x63, 0xEB)),
                CornerRadius = new CornerRadius(10), MinWidth = 20, Height = 20,
                Padding = new Thickness(4, 1, 4, 0), HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, -6, -6, 0),
                IsHitTestVisible = false
            };
            AutomationProperties.SetAutomationId(badge, "pos-open-orders-count");
            wrap.Children.Add(badge);
        }
        return wrap;
    }

    /// <summary>
    /// Header chip ids split into the status row and the guest row, together with the
    /// shift-tasks and table-timer chips.
    /// </summary>
    private (IReadOnlyList<string> Row1, IReadOnlyList<string> Row2, Control? Tasks, Control? Timer) HeaderRowIds()
    {
        // Chip facts, in order: whether the session may administer the hall, whether a customer is
        // set, whether the scheduled time is non-blank, and whether the order type is delivery.
        var chips = new PosPcCommands.ChipFacts(Session.CanHallAdmin, _ui.Customer is not null,
            !string.IsNullOrWhiteSpace(_ui.ScheduledFor), _ui.OrderType == "delivery");
        IReadOnlyList<string> chipIds = PosPcCommands.Chips(_ui.View, chips);
        Control? tasks = ShiftTasksChip();
        Control? timer = TableTimerChip();
        // The guest count chip is available only when TakingScreen allows it for this order and
        // service mode and the screen also shows guestCount.
        bool guestAvailable = global::Garvora.Pos.Host.TakingScreen.GuestCountOn(_ui, O, ServiceMode)
            && Scr.Shows("guestCount");
        (IReadOnlyList<string> row1, IReadOnlyList<string> row2) = PosTicketWeb.HeaderRows(
            Scr, chipIds, tasks is not null, guestAvailable, timer is not null);
        return (row1, row2, tasks, timer);
    }

    /// <summary>
    /// HeaderRowIds runs again here, so the chips are rebuilt on every call.
    /// </summary>
    private Control? HeaderStatusRow()
    {
        (IReadOnlyList<string> row1, IReadOnlyList<string> _, Control? tasks, Control? _) = HeaderRowIds();
        var list = new List<Control>();
        foreach (string id in row1)
        {
            // The shiftTasks id stands for the prebuilt tasks chip and is skipped when there is
            // none. Other ids go through HeaderChip, and a null result is dropped.
            if (id == "shiftTasks") { if (tasks is not null) list.Add(tasks); continue; }
            if (HeaderChip(id) is { } el) list.Add(el);
        }
        // Returns null rather than an empty wrap, so callers can skip the row.
        return list.Count > 0 ? HeaderWrap("pos-ticket-header-chips", list) : null;
    }

    private List<Control>? HeaderGuestItems(Garvora.Pos.Taking.PosTicketWebTexts tw)
    {
        (_, IReadOnlyList<string> row2, _, Control? timer) = HeaderRowIds();
        var list = new List<Control>();
        foreach (string id in row2)
        {
            // guestCount and tableTimer map to their own chips, every other id goes to HeaderChip,
            // and nulls are dropped.
            Control? el =
                id == "guestCount" ? GuestChip(tw) :
                id == "tableTimer" ? timer :
                HeaderChip(id);
            if (el is not null) list.Add(el);
        }
        // The guest language chip always follows the row ids when present.
        Control? guestLang = GuestLangChip(tw);
        if (guestLang is not null) list.Add(guestLang);
        // New order for this table, in the same column as the guest count.
        if (_ui.TargetOrder is not null)
        {
            // The quick new-order button appears only while an order is targeted, and it starts a
            // fresh ticket through _taking.
            Button newOrder = Ux.Button("🆕 " + tw.NewOrderAction, Ux.Id("pos-new-order-quick"),
                () => { _taking.NewTicket(); }, ButtonKind.Primary, enabled: true);
            newOrder.MinHeight = 48;
            list.Add(newOrder);
        }
        // A list is always returned, possibly empty, so callers check Count rather than null.
        return list;
    }

    /// <summary>Short seated-bill face mark = the order's status word (no icons).</summary>
    private string OrderBadgeWeb(Garvora.Pos.Taking.PosTicketWebTexts tw)
    {
        // With no targeted order the new-order badge is shown; otherwise the order's status word.
        if (_ui.TargetOrder is not { } o) return tw.NewOrderBadge;
        return OrderStatusWeb(o.Status);
    }

    // ⋯ more block: optional status and guest rows, then the bill details.
    private Control? HeaderMoreBlock(Garvora.Pos.Taking.PosTicketWebTexts tw, bool withStatus = true, bool withGuests = true)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
        if (withStatus)
        {
            Control? statusRow = HeaderStatusRow();
            if (statusRow is not null) stack.Children.Add(statusRow);
        }
        if (withGuests)
        {
            var guests = HeaderGuestItems(tw);
            if (guests is { Count: > 0 })
                stack.Children.Add(HeaderWrap("pos-ticket-header-guests", guests));
        }
        // Bill details last: one label / value row each.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(0, 2, 0, 0) };
        // Each detail becomes one Auto-height row, with the muted label in column 0 and the value
        // in the star column; three details fill rows 0 to 2.
        System.Collections.Generic.IReadOnlyList<(string Label, string Value)> rows
            = global::Garvora.Pos.Taking.PosTicketWeb.Details(_ui, tw, OrderStatusWeb);
        for (int i = 0; i < rows.Count; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var label = Ux.Muted(rows[i].Label);
            label.Margin = new Thickness(0, 1, 12, 1);
            Grid.SetRow(label, i);
            var value = Ux.Text(rows[i].Value, "Garvora.Text.Body", null, true, true);
            Grid.SetRow(value, i);
            Grid.SetColumn(value, 1);
            grid.Children.Add(label);
            grid.Children.Add(value);
        }
        var box = new Border { Child = grid, Padding = new Thickness(12, 6), CornerRadius = new CornerRadius(8) };
        Ux.Res(box, Border.BackgroundProperty, "Pos.BgSurfaceAlt");
        stack.Children.Add(Ux.Group("pos-ticket-details", box));
        return Ux.Group("pos-ticket-more", stack);
    }

    /// <summary>
    /// Only the listed status strings get their own word. Anything else, including an unexpected
    /// value, shows the new-order status.
    /// </summary>
    private static string OrderStatusWeb(string status) => status switch
    {
        "in_progress" => OrdersStrings.StatusInProgress,
        "ready" => OrdersStrings.StatusReady,
        "awaiting_pickup" => OrdersStrings.StatusAwaitingPickup,
        "delivering" => OrdersStrings.StatusDelivering,
        "completed" => OrdersStrings.StatusCompleted,
        "paid" => OrdersStrings.StatusPaid,
        "cancelled" => OrdersStrings.StatusCancelled,
        _ => OrdersStrings.StatusNew
    };

    #endregion

}
