/*
 * Lays out the order-taking body grid, builds the header row, routes desktop keys, starts submit
 * or payment, and runs the customer sheets. PlaceTicket and RenderHead rebuild their parts from
 * scratch on each call, so earlier grid definitions and header children never carry over. OnKey
 * passes each key through a fixed chain of handlers and stops at the first one that claims it. The
 * customer sheet subscribes to the controller's CustomerUi and Taking change events while its
 * dialog is open. On exit, by any path, it unsubscribes, closes the customer state and queues a
 * screen render.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Orders;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Host;
using Garvora.Pos.Controller;
using Garvora.Pos.Scan;
using Garvora.Pos.Taking;
using Garvora.Core.Models;
using Garvora.Sync;
using Garvora.UI.Controls;
using Garvora.UI.Theme;
using Garvora.UI.Components;

namespace Garvora.Pos.App.Screens;

/// <summary>Столы / Быстрый чек: сетка блюд, чек, десктопные хоткеи.</summary>
public sealed partial class OrderTakingView : UserControl
{
    void PlaceTicket(PosTakingLayout lay)
    {
        // Both definition lists are cleared and both children are reset to cell 0,0 first, so no
        // row or column set by an earlier placement survives a switch between side and top
        // layouts.
        _body.ColumnDefinitions.Clear();
        _body.RowDefinitions.Clear();
        // The field stays null unless the AtSide branch sets it below. Code that reads it gets
        // null for any other placement.
        _ticketColumn = null;
        Grid.SetRow(_menuPane, 0);
        Grid.SetRow(_sideBorder, 0);
        Grid.SetColumn(_menuPane, 0);
        Grid.SetColumn(_sideBorder, 0);
        switch (lay.Placement)
        {
            case PosTicketPlacement.AtSide:
                // The rail has a fixed width taken from the layout. The menu column is a single
                // star and takes whatever width is left.
                var rail = new ColumnDefinition { Width = new GridLength(lay.TicketWidth) };
                var flex = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
                // Holds the rail definition object that was added to the grid, not a copy of it.
                _ticketColumn = rail;
                var railLeft = lay.TicketSide == PosTicketSide.Left;
                // A left rail gives columns [rail, flex] with the menu in column 1. A right rail
                // gives [flex, rail] with the menu in column 0.
                _body.ColumnDefinitions.Add(railLeft ? rail : flex);
                _body.ColumnDefinitions.Add(railLeft ? flex : rail);
                Grid.SetColumn(_menuPane, railLeft ? 1 : 0);
                Grid.SetColumn(_sideBorder, railLeft ? 0 : 1);
                // The one-pixel border is drawn on the rail edge that faces the menu: the right
                // edge for a left rail, the left edge for a right rail.
                _sideBorder.BorderThickness = railLeft ? new Thickness(0, 0, 1, 0) : new Thickness(1, 0, 0, 0);
                break;
            case PosTicketPlacement.OnTop:
                // Rows are weighted by the share. A TicketHeightShare of 0.3 gives the menu row
                // 0.7* and the ticket row 0.3*, so the ticket border sits in the second row with a
                // top edge.
                _body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1 - lay.TicketHeightShare, GridUnitType.Star) });
                _body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(lay.TicketHeightShare, GridUnitType.Star) });
                Grid.SetRow(_sideBorder, 1);
                _sideBorder.BorderThickness = new Thickness(0, 1, 0, 0);
                break;
        }
        // Written after placement, so the automation status matches the layout just applied.
        TicketStatus(lay);
    }

    /// <summary>Что вышло — на чеке метка: автомат, тестам — посчитанные числа и сработал ли фоллбэк.</summary>
    void TicketStatus(PosTakingLayout lay) =>
        AutomationProperties.SetItemStatus(_sideBorder,
            $"placement={lay.Placement.ToString().ToLowerInvariant()} side={PosLookCodes.Code(lay.TicketSide)} width={lay.TicketWidth.ToString(System.Globalization.CultureInfo.InvariantCulture)} fallback={(lay.Fallback ? "yes" : "no")}" + GeomStatus(lay));

    /// <summary>
    /// The header is rebuilt whole on each call. It has a lead row (title, optional workspace
    /// badge, offline pill, bridge pill, armed-quantity chip) and a right row of icon buttons, each
    /// gated by its own flags.
    /// </summary>
    void RenderHead()
    {
        // TakingScreen.Title picks among the new-order and add-items texts. The lambda builds the
        // numbered draft-append variant when that one is chosen.
        var inBar = Garvora.Pos.Host.TakingScreen.Title(_ui!, PosAppStrings.PosNewOrder, PosAppStrings.PosAddItems, n => PosAppStrings.PosTakingDraftAppendTitle(n));
        var title = Ux.Title(inBar);
        title.VerticalAlignment = VerticalAlignment.Center;
        title.TextWrapping = TextWrapping.NoWrap;
        var lead = Ux.Row(title);
        if (WorkspaceBadge() is { } badge)
            lead.Children.Add(badge);
        // A null result means no offline pill is shown. Otherwise the text shows the queued count
        // when it is above zero, and the tone is Warning when Offline is set and Busy when it is
        // not.
        var offline = Garvora.Pos.Host.TakingScreen.OfflineIndicator(Session.Network.IsOnline(), Session.SyncStatus.Value.Waiting);
        if (offline is not null)
        {
            var offlinePill = Ux.Pill(offline.Queued > 0 ? PosAppStrings.PosOfflineQueued(offline.Queued) : PosAppStrings.PosOfflineBadge, offline.Offline ? BannerTone.Warning : BannerTone.Busy, "pos-offline-indicator");
            offlinePill.Margin = new Thickness(10, 0, 0, 0);
            lead.Children.Add(offlinePill);
        }
        var feed = Session.Lan.Source.Value;
        if (feed is not null && feed.Bridge)
        {
            // AsOfMs holds Unix milliseconds. They are converted to local time and shown as HH:mm,
            // with a dash when the source gives no time.
            var at = feed.AsOfMs is { } ms ? DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("HH:mm") : "—";
            var pill = Ux.Pill("🖧 " + (feed.Name ?? "—") + " · " + at, feed.CloudReachable ? BannerTone.Info : BannerTone.Busy, "pos-source-bridge");
            pill.Margin = new Thickness(10, 0, 0, 0);
            lead.Children.Add(pill);
        }
        if (ArmedQtyChip() is { } nChip)
            lead.Children.Add(nChip);
        var rightRow = Ux.Row();
        // The table button sits in the header only when the ticket does not draw its own header.
        if (!TicketHeaderInTicket)
        {
            if (TableHeadButton() is { } sw)
                rightRow.Children.Add(sw);
        }
        // The code-entry button is offered only when the view enables the numpad and the screen
        // has no custom layout.
        if (_ui!.View.ShowCodeNumpad && !Scr.HasLayout)
            rightRow.Children.Add(Ux.IconButton("\uF35F", PosAppStrings.ServiceCodeEntryTitle, Ux.Id("pos-code-entry-open"), OpenCodeEntry));
        if (Garvora.Pos.Host.TakingScreen.ShowsMenuPeriod(_ui))
            rightRow.Children.Add(Ux.IconButton("\uF47F", PosAppStrings.ServiceMenuPeriodTitle, Ux.Id("pos-menu-period-open"),
                () => _ = _shell!.Models.MenuPeriod.OpenAsync()));
        if (O.Scan && Scr.Shows("scan"))
            rightRow.Children.Add(Ux.IconButton("\uED14", PosAppStrings.PosScanTitle, Ux.Id("pos-open-scan"), OpenScan));
        if (O.MoveLines && _taking!.MoveLines.CanOpen && !Scr.HasLayout)
            rightRow.Children.Add(Ux.IconButton("\uE8AB", PosAppStrings.MoveLinesOpen, Ux.Id("pos-move-lines-open"),
                () => _ = _taking.MoveLines.OpenAsync()));
        // A pinned search box needs no toggle button, so the toggle appears only for unpinned
        // search that the screen shows.
        if (!SearchPinned && Scr.Shows("search"))
            rightRow.Children.Add(Ux.IconButton("\uE721", PosHotkeys.Titled(PosAppStrings.PosSearch, PosHotkey.Search), null, ToggleSearch));
        if (HotkeysOn)
            rightRow.Children.Add(HotkeysLegendButton());
        var row = Ux.Split(lead, rightRow);
        // When merged, this view's own head and its divider line are hidden and the row goes to
        // the shell. Otherwise the shell's merged slot is emptied, so the row never shows in both
        // places.
        if (HeadMergedNow)
        {
            row.Margin = new Thickness(12, 0, 0, 0);
            _head.Content = null;
            _head.IsVisible = false;
            if (_headLine is not null) _headLine.IsVisible = false;
            _shell!.MergeHead(row);
        }
        else
        {
            if (_shell!.HeadMerged)
                _shell.MergeHead(null);
            _head.IsVisible = true;
            if (_headLine is not null) _headLine.IsVisible = true;
            row.Margin = new Thickness(12, 4, 8, 4);
            _head.Content = row;
        }
    }

    bool HeadMergedNow
    {
        get
        {
            // The window's client size is used when the view is attached to a TopLevel. Before
            // that, the shell's bounds stand in for it.
            var top = TopLevel.GetTopLevel(this);
            return top == null
                ? PosAdaptiveFit.MergedHead(_shell!.Bounds.Width, _shell.Bounds.Height)
                : PosAdaptiveFit.MergedHead(top.ClientSize.Width, top.ClientSize.Height);
        }
    }

    /// <summary>Оверлей сканера.</summary>
    private void OpenScan()
    {
        // Each scanned code is handed to the taking controller's scan handler.
        _shell!.OpenScan(c => _taking!.HandleScanAsync(c));
    }

    void OnKey(object? sender, KeyEventArgs e)
    {
        // While the shell shows any sheet, keys are left to the sheet. _keyTaken is reset per key,
        // and only the keypad and hotkey paths set it back to true.
        if (_shell!.HasSheets) return;
        _keyTaken = false;
        // A reader's Enter ends its scan and nothing else. This handler was added to the shell after the
        // reader's, and a tunnelling key reaches the later handler first.
        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None && _shell.Hid.CompleteOnEnter(null))
        {
            e.Handled = true;
            return;
        }
        var focus = TopLevel.GetTopLevel(_shell)?.FocusManager?.GetFocusedElement();
        var keys = e.KeyModifiers;
        // Escape undoes one level per press, in this order: category pick, arrange mode, armed
        // quantity, then Back. If none of these applies, the key stays unhandled.
        if (e.Key == Key.Escape && keys == KeyModifiers.None)
        {
            if (UnpickCategory()) { e.Handled = true; return; }
            if (DisarmArrange()) { e.Handled = true; return; }
            if (DisarmQty()) { e.Handled = true; return; }
            if (Back()) { e.Handled = true; return; }
            return;
        }
        // CategoryArrangeKey only sees keys pressed without modifiers.
        if (keys == KeyModifiers.None && CategoryArrangeKey(e.Key, focus))
        {
            e.Handled = true;
            return;
        }
        if (KeypadKey(e))
        {
            _keyTaken = e.Handled = true;
            return;
        }
        if (HandleHotkey(e))
        {
            _keyTaken = e.Handled = true;
            return;
        }
        // Up and Down move the highlighted search pick only while the search box has focus. If
        // MoveSearchPick declines, the key falls through to the later checks.
        if ((e.Key == Key.Up || e.Key == Key.Down) && keys == KeyModifiers.None && ReferenceEquals(focus, _search))
        {
            if (MoveSearchPick(e.Key == Key.Down ? 1 : -1))
            {
                e.Handled = true;
                return;
            }
        }
        // A multi-line text box keeps Enter for new lines, and a focused button keeps it to
        // activate itself. Other text boxes also keep it, except the search box.
        if (e.Key == Key.Enter && keys == KeyModifiers.None)
        {
            if (focus is TextBox tb)
            {
                if (tb.AcceptsReturn) return;
            }
            else if (focus is Button) return;
            if (ReferenceEquals(focus, _search))
            {
                // Pending search text is flushed before SearchActive is read. With an active
                // search, Enter takes the pick. Otherwise it falls through to Submit like an Enter
                // pressed with nothing focused.
                FlushSearch();
                if (SearchActive)
                {
                    TakeSearchPick();
                    e.Handled = true;
                    return;
                }
            }
            else if (focus is TextBox)
                return;
            e.Handled = true;
            Submit();
        }
    }

    /// <summary>Cancel: сначала очищает текст поиска, потом подкатегорию.</summary>
    private bool Back()
    {
        // Each call undoes one step and reports whether it did. For example, with "soup" typed in
        // an open unpinned search, the first Escape clears the text and the second closes the
        // search.
        if ((_search.Text ?? "").Length > 0)
        { _search.Text = ""; return true; }
        if (_searchOpen && !SearchPinned)
        { ToggleSearch(); return true; }
        if (SearchPinned && _search.IsFocused)
        { TopLevel.GetTopLevel(this)?.FocusManager?.ClearFocus(); return true; }
        // An empty ActiveId is treated as the top category level, where nothing is left to drill
        // up from.
        if (_area is not null && _area.ActiveId != "")
        {
            // DrillUp gives the parent category plus a flag that SelectCategory takes as its
            // second argument.
            var (parent, exact) = Garvora.Pos.Host.TakingScreen.DrillUp(_area);
            SelectCategory(parent, exact);
            return true;
        }
        return false;
    }

    void Submit()
    {
        // Delivery tickets need at least one line and no submit in progress. The ticket sheet
        // closes only when the delivery data is valid, but SendToCourierAsync is started in both
        // cases.
        if (_ui!.IsDeliveryTicket && _ui.Lines.Count > 0 && !_ui.Submitting)
        {
            if (_ticketSheet is { } ds && _ui.DeliveryValid)
                _shell!.Close(ds);
            _ = SendToCourierAsync();
            return;
        }
        // For other tickets the shared CanSubmit check and the Submitting flag must both allow it
        // before the sheet is closed.
        if (!Garvora.Pos.Host.TakingScreen.CanSubmit(_ui!) || _ui.Submitting) return;
        if (_ticketSheet is { } s)
            _shell!.Close(s);
        // Service modes that send without payment go to the kitchen path. Otherwise the shell's
        // checkout step runs, and the controller submit is used only when the shell has none.
        if (Garvora.Pos.Host.TakingScreen.SendsWithoutPay(_ui, ServiceMode))
        {
            _ = SendToKitchenAsync();
            return;
        }
        if (_shell!.Checkout is { } step)
        {
            step.Checkout();
            return;
        }
        _ = Ctl.SubmitTicketAsync(Session.Life, false, false);
    }

    async System.Threading.Tasks.Task SendToKitchenAsync()
    {
        // The save context is captured before the await, so AfterSharedSave receives the state
        // from before the save. The flash shows only when the save returned an order id.
        var before = SharedSaveContext();
        var result = await SharedSaveSubmitAsync();
        if (result.OrderId is not null)
            Session.ShowFlash(OrdersStrings.FlashSentToKitchen);
        AfterSharedSave(result, before);
    }

    void Pay()
    {
        // Uses the same guard and sheet closing as Submit but always goes to checkout. It does
        // nothing when the shell has no checkout step.
        if (!Garvora.Pos.Host.TakingScreen.CanPay(_ui!)) return;
        if (_ticketSheet is { } s)
            _shell!.Close(s);
        _shell!.Checkout?.Checkout();
    }

    static TextBlock DangerText(string text, string style = "Pos.Text.Body") => Toned(Ux.Text(text, style), "Pos.DangerText");
    static TextBlock Toned(TextBlock t, string brushKey) => Ux.Res(t, TextBlock.ForegroundProperty, brushKey);

    static GarvoraIcon Glyph(string glyph, string sizeKey, string brushKey)
    {
        var g = new GarvoraIcon { Glyph = glyph, VerticalAlignment = VerticalAlignment.Center };
        Ux.Res(g, TextBlock.FontSizeProperty, sizeKey);
        Ux.Res(g, TextBlock.ForegroundProperty, brushKey);
        return g;
    }

    /// <summary>
    /// Starts from an Info pill and overrides its background. When the child is a TextBlock, it
    /// gets accent text, the numeric font and tabular numerals, so all digits take the same width
    /// and changing amounts don't shift.
    /// </summary>
    static Border AccentPill(string text, string testId)
    {
        var p = Ux.Res(Ux.Pill(text, BannerTone.Info, testId), Border.BackgroundProperty, "Pos.Accent");
        if (p.Child is TextBlock t)
        {
            Ux.Res(t, TextBlock.ForegroundProperty, "Pos.OnAccent");
            Ux.Res(t, TextBlock.FontFamilyProperty, "Pos.Font.Numeric");
            t.FontFeatures = GarvoraPosStyles.TabularNumerals;
        }
        return p;
    }

    /// <summary>
    /// Same pattern as AccentPill, but on chip colours and without the numeric font.
    /// </summary>
    static Border NeutralPill(string text, string? testId = null)
    {
        var p = Ux.Res(Ux.Pill(text, BannerTone.Info, testId), Border.BackgroundProperty, "Pos.ChipBg");
        if (p.Child is TextBlock t)
            Ux.Res(t, TextBlock.ForegroundProperty, "Pos.TextSecondary");
        return p;
    }

    /// <summary>
    /// Background, border and text are all moved to the disabled keys and the visual effect is
    /// reset. The same three keys are then passed to Ux.HoldStates.
    /// </summary>
    static void DisabledLook(TemplatedControl b)
    {
        Ux.Res(b, TemplatedControl.BackgroundProperty, "Pos.DisabledBg");
        Ux.Res(b, TemplatedControl.BorderBrushProperty, "Pos.DisabledBorder");
        Ux.Res(b, TemplatedControl.ForegroundProperty, "Pos.DisabledText");
        PosVisual.SetEffect(b, default);
        Ux.HoldStates(b, "Pos.DisabledBg", "Pos.DisabledText", "Pos.DisabledBorder");
    }

    /// <summary>
    /// Looked up on each access, so texts follow the session's current locale.
    /// </summary>
    private PosCustomerTexts CustomerTexts => PosCustomerTexts.ForLocale(Session.Locale);
    /// <summary>Подпись клиента под гостя этого заведения (кафе — «гость»).</summary>
    private string? CustomerTerm => PosTerms.Of(_ui!.Location?.BusinessType)?.Guest;
    /// <summary>
    /// Uses the session operator's Sub when present and falls back to the signed-in user's Sub.
    /// </summary>
    private string? OperatorSub => Session.Operator.Value.Operator?.Sub ?? Session.Me.Value?.Sub;
    /// <summary>
    /// With no customer, this gives the command text filled with the venue's guest term. With a
    /// customer, it gives the name, or the masked phone when the name is blank.
    /// </summary>
    private string CustomerCommandLabel()
    {
        var st = CustomerTexts;
        var c = _ui!.Customer;
        return c is null ? "👤 " + st.Fill(st.Command, CustomerTerm) : "👤 " + (string.IsNullOrWhiteSpace(c.Name) ? PosCustomer.Mask(c.Phone) : c.Name);
    }
    private string CustomerLastLabel() => "↩ " + CustomerTexts.Fill(CustomerTexts.LastCommand, CustomerTerm);

    /// <summary>Подтвердить и привязать последнего клиента.</summary>
    internal async Task AttachLastCustomerAsync()
    {
        // If no last customer exists for this operator, only a flash is shown. Cancelling the
        // confirm dialog returns before anything is attached.
        var st = CustomerTexts;
        var term = CustomerTerm;
        var last = Ctl.LastCustomer(OperatorSub);
        if (last is null) { Session.ShowFlash(st.Fill(st.LastNone, term)); return; }
        var name = string.IsNullOrWhiteSpace(last.Name) ? PosCustomer.Mask(last.Phone) : last.Name;
        var confirm = new GarvoraDialog
        {
            Title = st.Fill(st.LastConfirmTitle, term),
            Content = GarvoraDialogs.Message(st.Fill(st.LastConfirm, term, new Dictionary<string, string> { ["name"] = name })),
            PrimaryText = st.Attach,
            SecondaryText = st.Close,
            PrimaryTestId = Ux.Id("pos-customer-last-confirm"),
            SecondaryTestId = Ux.Id("pos-customer-last-cancel"),
        }.TestId("pos-customer-last-sheet");
        if (!await GarvoraDialogs.ShowAsync(this, confirm)) return;
        // A non-null result from AttachCustomerAsync is flashed in place of the success message.
        var miss = await Ctl.AttachCustomerAsync(last, OperatorSub);
        Session.ShowFlash(miss ?? st.Fill(st.Attached, term, new Dictionary<string, string> { ["name"] = name }));
        QueueRender();
    }

    internal async Task OpenCustomerAsync()
    {
        // The ticket sheet is closed and the controller's customer state opened before any sheet
        // control is built.
        CloseTicketSheet();
        Ctl.OpenCustomer();
        var st = CustomerTexts;
        var term = CustomerTerm;
        var body = new ContentControl();
        var search = Ux.Input(Ux.Id("pos-customer-search"), st.Placeholder, "", false, false, 60);
        var newPhone = Ux.Input(Ux.Id("pos-customer-new-phone"), "+995…", "", false, false, 20);
        var newName = Ux.Input(Ux.Id("pos-customer-new-name"), st.NewName, "", false, false, 80);
        // Set only while SaveCustomer awaits the controller, so a second tap during a save is
        // ignored.
        var busy = false;
        GarvoraDialog? dlg = null;
        var dirHost = new ContentControl();
        var hitsHost = new ContentControl();
        var attachHost = new ContentControl();
        var lockedHost = new ContentControl();
        // The find panel is built once and reused each time RenderBody picks tab 0. Its hosts are
        // refilled in place.
        var findPanel = Ux.Column(6, search, dirHost, hitsHost);
        var newTitle = Ux.Section(st.Fill(st.NewTitle, term));
        newTitle.Margin = new Thickness(0, 10, 0, 0);
        findPanel.Children.Add(newTitle);
        findPanel.Children.Add(newPhone);
        findPanel.Children.Add(newName);
        findPanel.Children.Add(attachHost);
        findPanel.Children.Add(lockedHost);
        var tabsHost = new ContentControl();
        var bodyHost = new ContentControl();
        body.Content = new ScrollViewer { Content = Ux.Column(8, tabsHost, bodyHost), MaxHeight = ShortHeight, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // Typing only forwards text to the controller. The resulting change event is what redraws
        // the sheet through RenderBody.
        search.TextChanged += (_, _) => Ctl.SetCustomerQuery(search.Text);
        newPhone.TextChanged += (_, _) => Ctl.SetCustomerPhone(newPhone.Text);

        void BindSearch()
        {
            search.IsEnabled = true;
            // requery empties both the box and the controller query. The period filter applies
            // only while the query is empty.
            Ux.Watch(dirHost, PosDirectoryScreen.Select(Ctl.CustomerUi.Value, PosAppStrings.PosCustomerDirectoryHead).Bind(
                v => PosDirectoryScreen.Build(v,
                    requery: () => { search.Text = ""; Ctl.SetCustomerQuery(""); },
                    // A tapped hit goes onto the ticket by its phone; the name comes with it from the directory.
                    pick: r => { Ctl.SetCustomerPhone(r.Key); _ = SaveCustomer(null); },
                    filter: Ctl.CustomerUi.Value.Query.Length == 0 ? p => Ctl.FilterCustomerPeriod(p) : null)), this);
        }

        async Task SaveCustomer(string? typedName)
        {
            if (busy) return;
            busy = true;
            var ok = await Ctl.SaveCustomerAsync(typedName);
            // busy is cleared before the result is checked, so a failed save can be retried. On
            // success, the flashed name is read from the fresh Taking value.
            busy = false;
            if (!ok) return;
            var name = Ctl.Taking.Value.Customer is { } c ? (string.IsNullOrWhiteSpace(c.Name) ? PosCustomer.Mask(c.Phone) : c.Name) : "";
            Session.ShowFlash(st.Fill(st.Attached, term, new Dictionary<string, string> { ["name"] = name }));
            QueueRender();
        }

        void AttachButton()
        {
            // Saves with the typed name, while a directory pick passes null and relies on the
            // phone.
            attachHost.Content = TapBar.Build([new TapBarCell
            {
                Label = st.Attach,
                Host = this,
                On = () => SaveCustomer(newName.Text),
            }]);
        }

        void RenderBody()
        {
            // The ticket is read fresh: the screen's snapshot is renewed only by its queued render.
            var ui = Ctl.Taking.Value;
            // The attach button and search show only while no customer is attached. Once one is
            // attached, the directory is cleared and the customer card takes over.
            attachHost.IsVisible = ui.Customer is null;
            if (ui.Customer is null)
            {
                lockedHost.Content = null;
                BindSearch();
                AttachButton();
            }
            else
            {
                dirHost.Content = null;
                var row = ui.Movement;
                var caption = row is null
                    ? st.Fill(st.Title, term)
                    : st.Fill(st.Operations, term, new Dictionary<string, string> { ["n"] = (row.OutOperations + row.LostOperations).ToString() });
                Ux.Watch(lockedHost, PosCustomerCard.Select(ui.Customer, st.Operator, caption).Bind(
                    v => PosCustomerCard.Build(v)), this);
            }
            // Read before the swap below, so a screen render is queued only after the first
            // filling of the tab host.
            var firstTabs = tabsHost.Content is null;
            var title = CustomerCommandLabel();
            // With fewer than two tabs no bar is shown. The active tab's cell has no handler, so
            // tapping it does nothing. Other tabs set the tab, clear the search for tab 0, and
            // queue a render.
            PosSearchOverlay.Swap(tabsHost, PosSearchOverlay.Pane(this, PosSearchTabs.Select(ui.Customer is null ? st.FindTabs : st.CardTabs, ui.Customer is null ? ui.CustomerTab : ui.Customer.Tab2).Bind(v => v.Count < 2 ? null
                : TapBar.Build(v.Group(g => g == v.Active, (g, on) => new TapBarCell
                {
                    Label = (((g == 0) && ui.Customer is null) ? "🔎 " : g == 1 ? PosAppStrings.ClientSelfMovements + " " : PosAppStrings.MoveMotion1) + (g == 1 ? st.Fill(st.Operations, term, new Dictionary<string, string> { ["n"] = (ui.Movement is null ? 0 : ui.Movement.OutOperations + ui.Movement.LostOperations).ToString() }) : Glyph(PosShape.Circle, PosToken.Pos_Scale_Small, "Pos.Cold")!.ToString()) + " " + ((g == 0) && ui.Customer is null ? st.Fill(st.NewTitle, term) : g == 1 ? st.TabMovement : st.SoldTitle) + ((g == 0) && ui.Customer is null ? PosAppStrings.Grid : "") + (g == 1 ? "" : " " + Glyph(PosShape.Filled, PosToken.Pos_Scale_Small, "Pos.Cold")!.ToString()),
                    Host = this,
                    On = on ? null : async () =>
                    {
                        Ctl.SetCustomerTab(g);
                        if (g == 0) search.Text = "";
                        QueueRender();
                    },
                }))),
                style: "Pos.CenterSearch"), title);
            PosSearchOverlay.Swap(bodyHost, PosSearchOverlay.Pane(this,
                (ui.Customer is null ? ui.CustomerTab : ui.Customer?.Tab ?? 0) == 0 ? findPanel
                : ui.Customer is null ? PosDirectoryScreen.Build(ui.CustomerMovement, () => QueueRender(), filter: c => Ctl.FilterCustomerPeriod(c), tabs: [false])
                : PosDirectoryScreen.Build(ui.Customer!.Sold, () => Ctl.ReloadCustomerSold(), _ => {
                    // The returned action is run only after the tab is forced to 2 and a render is
                    // queued.
                    var f = Ctl.SetCustomerSoldFrom(_);
                    ui.Customer!.Tab = 2;
                    QueueRender();
                    f();
                }, false)), title);
            if (firstTabs)
                QueueRender();
        }

        void OnCustomerUi(PosCustomerUi _) => RenderBody();
        void OnTaking(TakingUi _) => RenderBody();

        // Subscribed before the first RenderBody, so changes made while the dialog is open redraw
        // it.
        Ctl.CustomerUi.Changed += OnCustomerUi;
        Ctl.Taking.Changed += OnTaking;
        try
        {
            RenderBody();
            dlg = new GarvoraDialog
            {
                Title = st.Fill(st.Title, term),
                Content = body,
                ShowSecondary = false,
                PrimaryText = st.Close,
                PrimaryTestId = Ux.Id("pos-customer-close"),
            }.TestId("pos-customer-sheet");
            // Waits until the dialog closes. The only button offered is Close, because the
            // secondary button is hidden.
            await GarvoraDialogs.ShowAsync(this, dlg);
        }
        finally
        {
            // Unsubscribing first stops RenderBody from touching hosts of a closed sheet. The
            // closing render then refreshes the ticket.
            Ctl.CustomerUi.Changed -= OnCustomerUi;
            Ctl.Taking.Changed -= OnTaking;
            Ctl.CloseCustomer();
            QueueRender();
        }
    }
}
