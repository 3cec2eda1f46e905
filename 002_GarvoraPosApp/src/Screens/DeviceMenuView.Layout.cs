/*
 * Rebuilds the menu body on each render and carries focus, caret and scroll across the rebuild. It
 * also lays out the device settings block. Render first records where focus sits, then clears the
 * column and adds the operations, the optional service rows, the settings, the sign-out area and
 * the version line in a fixed order. After that it restores focus on a posted callback and runs
 * any scroll request queued by a toggle or jump chip. Most controls are new on every pass, but the
 * bridge block, the printer block and the support block are kept on the instance and re-added.
 * One-shot fields (_focusAfterRender, _scrollToAfterRender, _focusSettingsFirst) pass a request
 * from a click into the next render.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garvora.Orders.Bill;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Icons;
using Garvora.Pos.Taking;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using Garvora.UI.Strings;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// The device menu's panel: how the render rebuilds it, how focus and scroll survive the
/// rebuild, and the device settings block.
/// </summary>
public sealed partial class DeviceMenuView
{
    /// <summary>
    /// The printer block is cached between renders, together with the location it was built for, so
    /// its inner state lasts until the location changes.
    /// </summary>
    private DevicePrinterView? _printerBlock;
    private string? _printerBlockLocation;

    private void Render()
    {
        var s = _shell.Session;
        var m = _shell.Models;
        var texts = SectionTexts.For(s.Locale);
        // Focus is captured before the clear. After the clear, the focused control is detached and
        // its ancestors can no longer be walked.
        var (focusAfterRender, keepFocusIndex, keepCaret) = FocusedIn();
        _col.Children.Clear();

        // The update notice goes first so it sits above the Operations header.
        UpdateAvailableNotice();
        var operations = Ux.Section(texts.Operations).TestId("pos-menu-operations");
        operations.Margin = new(0, 0, 0, 6);
        _col.Children.Add(operations);

        // New order appears only while a taking exists. AskedItem asks for confirmation first; on
        // yes the menu closes and then NewTicket runs.
        if (_shell.Taking is { } newOrderTaking)
            _col.Children.Add(AskedItem(PosAppStrings.PosNewOrder, Ux.Id("pos-menu-new-order"),
                () => OrderTakingView.ConfirmNewOrderAsync(this, s), newOrderTaking.NewTicket, ButtonKind.Primary));
        // With no operator, the row offers the PIN switch. The reset row below is added only when
        // an operator is set.
        var op = s.Operator.Value.Operator;
        _col.Children.Add(Item(op is not null ? PosAppStrings.PosOperatorChipLabel(op.Name) : PosAppStrings.PosPinSwitchTitle,
            Ux.Id("switch-operator"), m.Operator.OpenSwitch));
        if (op is not null)
            _col.Children.Add(Item(PosAppStrings.PosOperatorReset, null, m.Operator.Reset));
        // Item routes the action through Leave, so the menu closes before the print starts. The
        // returned task is discarded.
        _col.Children.Add(Item(PosAppStrings.ServiceLastReceipt, Ux.Id("pos-last-receipt"),
            () => _ = m.Receipts.PrintLastAsync(), icon: PosIconName.Print));
        // The shift state is read once per render. Its Changed event re-renders the menu, so the
        // chip keeps up with opening and closing a shift.
        var shiftOpen = m.Shift.State.Value.HasOpenShift;
        _col.Children.Add(Item(PosAppStrings.PosShiftManagement + " · "
            + (shiftOpen ? PosAppStrings.PosShiftOpenedAt : PosAppStrings.PosShiftClosedChip),
            Ux.Id("open-cash-shift"), () => _shell.OpenCashShift(false)));
        _col.Children.Add(Item(PosAppStrings.PosReceiptsHistory, Ux.Id("open-receipts"),
            _shell.OpenReceipts));
        _col.Children.Add(Item(PrintDocsTexts.MenuEntry, Ux.Id("pos-menu-print-docs"),
            () => PrintDocsView.Open(_shell, null), icon: PosIconName.Print));
        // Open bills are offered only when the taking is a PosTaking, which gives the label its
        // table context.
        if (_shell.Taking is PosTaking table) _col.Children.Add(Item(OpenBillsView.MenuLabel(table),
            Ux.Id("open-open-bills"), _shell.OpenOpenBills));

        // Outstanding online orders: their own screen, not a submode of the order.
        _col.Children.Add(Item(PosAppStrings.PosOnlineOrders, Ux.Id("open-online-orders"), () => _shell.OpenOnlineOrders(true), icon: PosIconName.Delivery));
        // The workspace this terminal wears.
        if (PosWorkspaceSheet.Current(_shell) is { Item2.Workspace: { } workspace })
            _col.Children.Add(Item(PosAppStrings.WinWorkspaceCurrent(workspace.Name), Ux.Id("pos-menu-workspace"),
                () => PosWorkspaceSheet.Open(_shell), icon: PosIconName.Palette));

        // Service corrections hide behind an expander: fiscal and gift operations and the
        // small service actions are not everyday taps.
        _col.Children.Add(SectionToggle(texts.MoreOperations, "pos-menu-more-ops", _moreOpen, () => _moreOpen = !_moreOpen));
        // Collapsed rows are not built at all, so ById cannot find them until the section is
        // opened.
        if (_moreOpen)
        {
            _col.Children.Add(Item(PosAppStrings.ServiceKktCopy, Ux.Id("pos-kkt-copy"),
                () => _ = m.Receipts.PrintKktCopyAsync(), icon: PosIconName.Print));
            _col.Children.Add(Item(PosFiscalOpsTexts.For(s.Locale).Title, Ux.Id("open-fiscal-ops"), _shell.OpenFiscalOps, icon: PosIconName.Fiscal));
            _col.Children.Add(Item(PosAppStrings.ServiceTipsBtn, Ux.Id("pos-tips-declare"),
                _shell.OpenTipDeclare, icon: PosIconName.Info));
            _col.Children.Add(Item(PosAppStrings.ServiceShiftChangeBtn, Ux.Id("pos-shift-change"),
                _shell.OpenShiftChange, icon: PosIconName.Swap));
            _col.Children.Add(Item(PosAppStrings.StoredValueDebtRepayAction, Ux.Id("open-debt-repay"),
                () => _ = m.Standalone.OpenDebtRepayAsync()));
            _col.Children.Add(Item(PosAppStrings.StoredValueGcSellAction, Ux.Id("open-gc-sale"),
                () => _ = m.Standalone.OpenGiftCardSaleAsync(), icon: PosIconName.Gift));
            if (s.CanHallAdmin)
                _col.Children.Add(Item(PosAppStrings.PosHallPanelTitle, Ux.Id("open-hall-panel"),
                    _shell.OpenHall, icon: PosIconName.Scan));
            if (m.StationSet.Visible)
                _col.Children.Add(Item(PosAppStrings.WinStationSetTitle, Ux.Id("pos-kds-station-set"),
                    _shell.OpenStationSet, icon: PosIconName.Kanban));
        }

        // The device settings toggle sits in the header, beside sign-out.
        var deviceSettingsToggle = SectionToggle(texts.DeviceSettings, "pos-menu-device-settings", _settingsOpen, () =>
        {
            // Opening the settings also asks the next render to focus the first settings control.
            // Closing them clears that request.
            _settingsOpen = !_settingsOpen;
            _focusSettingsFirst = _settingsOpen;
        });
        deviceSettingsToggle.Margin = new(0);
        deviceSettingsToggle.VerticalAlignment = VerticalAlignment.Center;
        // The toggle takes the tap-target height from the theme resource, to line up with sign-out
        // in the same header row.
        Ux.Res(deviceSettingsToggle, MinHeightProperty, "Pos.Size.Target");
        // The toggle's text is replaced by a wrapping TextBlock, so a long label wraps in the
        // header column instead of pushing sign-out away.
        deviceSettingsToggle.Content = new TextBlock
        {
            Text = (_settingsOpen ? "▾ " : "▸ ") + texts.DeviceSettings,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The toggle lives in the header slot, outside _col, so the column clear does not remove
        // it. Each render replaces the slot's child.
        _settingsSlot.Child = deviceSettingsToggle;
        // The header is kept so a device-settings scroll request can target it. The toggle itself
        // sits outside the scrolled column.
        Control? settingsHeader = null;
        if (_settingsOpen)
        {
            settingsHeader = Ux.Section(texts.DeviceSettings);
            settingsHeader.Margin = new(0, 12, 0, 6);
            _col.Children.Add(settingsHeader);
            DeviceSettings(s);
        }
        var workstationLock = Item(PosWorkstationLockSheet.MenuLabel(_shell.Window.Workstation), Ux.Id("pos-menu-workstation-lock"),
            () => PosWorkstationLockSheet.Open(_shell), icon: PosIconName.Lock);
        workstationLock.Margin = new(0, 12, 0, 2);
        _col.Children.Add(workstationLock);
        // The diagnostic log of this device, on its own row.
        var supportLog = Item(PosAppStrings.DiagSelfAction, Ux.Id("pos-menu-support-log"),
            () => SupportDiagSelfView.Open(_shell), icon: PosIconName.Support);
        supportLog.Margin = new(0, 12, 0, 2);
        _col.Children.Add(supportLog);
        // The support block is created once in the constructor and re-added on each render; the
        // column clear only detaches it.
        if (_support is not null)
        {
            _support.Margin = new(0, 12, 0, 0);
            _col.Children.Add(_support);
        }

        // Forgetting this device: a second press confirms.
        var forgetHint = Ux.Muted(PosAppStrings.WinPosForgetMeHint);
        // The hint and the confirm button start hidden. The first press reveals them, and the next
        // render hides them again because both are rebuilt.
        forgetHint.IsVisible = false;
        var forgetConfirm = Ux.Button(PosAppStrings.WinPosForgetMeConfirm, Ux.Id("pos-menu-forget-me-confirm"),
            async () =>
            {
                // Both questions run before Close, so cancelling either one leaves the menu open.
                if (!await WorkstationExitAllowedAsync()) return;
                if (!await LeaveAllowedAsync()) return;
                Close();
                await _shell.Window.ForgetMeAndSignOutAsync();
            }, ButtonKind.Danger);
        forgetConfirm.HorizontalAlignment = HorizontalAlignment.Left;
        forgetConfirm.IsVisible = false;
        // Forget-me only reveals the confirmation; nothing is cleared by this press.
        var forgetButton = Ux.Button(PosAppStrings.WinPosForgetMe, Ux.Id("pos-menu-forget-me"),
            () => { forgetHint.IsVisible = true; forgetConfirm.IsVisible = true; });
        forgetButton.HorizontalAlignment = HorizontalAlignment.Left;
        forgetButton.Margin = new(0, 16, 0, 4);
        _col.Children.Add(forgetButton);
        _col.Children.Add(forgetHint);
        _col.Children.Add(forgetConfirm);
        // Who is signed in, with the role when there is one.
        var me = s.Me.Value;
        // The signed-in user's name is shown, with " · role" added only when the role is not
        // blank.
        if (me is not null)
            _col.Children.Add(Ux.Muted(me.Name + (string.IsNullOrWhiteSpace(me.Role) ? "" : " · " + me.Role)));

        // The update check row comes after the account lines, near the end of the sheet.
        UpdateSection();

        // Repeated taps on the version line are counted by the design mode; its hint shows here.
        var diag = Ux.Caption("");
        // The tap caption stays hidden until TapVersion returns a line. Its AutomationId is set
        // directly, so it can be found in either state.
        diag.IsVisible = false;
        AutomationProperties.SetAutomationId(diag, "pos-dm-safe-taps");
        var versionTap = Ux.Button(PosWindow.AppTitle + " " + Program.Version, Ux.Id("pos-menu-app-version"), () =>
        {
            // TapVersion returns a line to show and whether to open. Opening closes the menu;
            // otherwise a null line hides the caption again.
            var (line, open) = _shell.Design.TapVersion();
            if (open) Close();
            else { diag.Text = line ?? ""; diag.IsVisible = line is not null; }
        }, ButtonKind.Quiet);
        versionTap.HorizontalAlignment = HorizontalAlignment.Left;
        _col.Children.Add(versionTap);
        _col.Children.Add(diag);

        // After settings open, the scale choice's site chip is focused. It is the first control
        // LookSection adds at the top of the settings.
        if (_focusSettingsFirst && _settingsOpen) _focusAfterRender = "pos-ui-scale-toggle-site";
        // The flag is cleared on every pass, so it affects only the render right after the toggle.
        _focusSettingsFirst = false;

        // An explicit request from a toggle or setter beats the focus recorded before the clear.
        // Both are looked up by AutomationId in the rebuilt tree.
        var target = _focusAfterRender is { } fit ? ById(fit) : focusAfterRender is { } retained ? ById(retained) : null;
        if (_focusAfterRender is not null) keepFocusIndex = -1; // a requested focus is the whole element, not a part of it
        _focusAfterRender = null;
        // The recorded index picks the same button inside the named group again. For example,
        // index 2 in a group of three chips focuses the third. If the rebuilt group is shorter,
        // ElementAtOrDefault gives null and no focus is set.
        if (target is not null && keepFocusIndex >= 0)
            target = Focusables(target).ElementAtOrDefault(keepFocusIndex);
        if (target is not null)
        {
            var restore = target;
            // This is posted so it runs after the current pass. By then another render may have
            // detached the target, or it may be hidden, and the check below drops the attempt in
            // either case.
            Dispatcher.UIThread.Post(() =>
            {
                if (!restore.IsAttachedToVisualTree() || !restore.IsEffectivelyVisible || FocusIsElsewhere()) return;
                // Focusing walks the target into view; keep the scroll where it was.
                var scroll = _col.FindAncestorOfType<ScrollViewer>();
                var scrolled = scroll?.Offset;
                restore.Focus();
                // Only the vertical position matters here, but the whole offset is put back.
                if (scroll is not null && scrolled is { } offset) scroll.Offset = offset;
                // The caret is clamped to the rebuilt text. For example, caret 8 with the text
                // "12" becomes 2.
                if (restore is TextBox box && keepCaret is { } caret)
                    box.CaretIndex = Math.Min(caret, (box.Text ?? "").Length);
            });
        }

        // A scroll requested for the next pass runs after the content has laid out. For the
        // device settings the panel's own header is the target.
        if (_scrollToAfterRender is { } scrollRow)
        {
            // The request is cleared before use, so each request scrolls once.
            _scrollToAfterRender = null;
            // When the settings are closed, settingsHeader is null and nothing scrolls.
            var anchor = scrollRow == "pos-menu-device-settings" ? settingsHeader : ById(scrollRow);
            if (anchor is not null) ScrollToTop(anchor);
        }
    }

    /// <summary>The focused control in this window, if any.</summary>
    private Control? Focused() =>
        TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Control;

    /// <summary>
    /// Whether focus sits somewhere other than this menu. Restoring focus only fires on a
    /// delay, and by then the admin may have opened something (a confirm dialog): pulling focus
    /// back out from under it would be wrong.
    /// </summary>
    private bool FocusIsElsewhere() =>
        Focused() is { } f && f is not TopLevel && f.IsAttachedToVisualTree() && f != this && !this.IsVisualAncestorOf(f);

    /// <summary>
    /// Where focus sits among this menu's own focusables, as <c>(&lt;AutomationId of the nearest
    /// named ancestor&gt;, the focused control's index among its focusables, the caret)</c>. The
    /// index keeps a row of buttons on the same button; the caret travels with a text box.
    /// </summary>
    private (string? Id, int Index, int? Caret) FocusedIn()
    {
        // If focus is outside the menu, nothing is retained, so the render will not pull focus
        // back in.
        if (Focused() is not { } focus || !this.IsVisualAncestorOf(focus)) return (null, -1, null);
        // The walk goes from the focused control upward. The first ancestor with a non-empty
        // AutomationId names the place to return to.
        foreach (var node in focus.GetSelfAndVisualAncestors().OfType<Control>())
        {
            // Stopping at this view keeps ids from the surrounding window out of the result.
            if (node == this) break;
            // When the focused control carries the id itself, the index is -1, meaning the whole
            // element. Otherwise it is the control's position among the named node's focusables,
            // for example 1 for the second chip of an unnamed chip strip inside a named group.
            if (AutomationProperties.GetAutomationId(node) is { Length: > 0 } id)
                return (id, node == focus ? -1 : Focusables(node).IndexOf(focus), (focus as TextBox)?.CaretIndex);
        }
        return (null, -1, null);
    }

    /// <summary>
    /// Buttons (ToggleButton chips included, as they derive from Button) and text boxes, in logical
    /// order. The same method records the index and looks it up again, so positions match when the
    /// rebuilt group has the same shape.
    /// </summary>
    private static List<Control> Focusables(Control root) =>
        root.GetLogicalDescendants().OfType<Control>().Where(c => c is Button or TextBox).ToList();

    /// <summary>The rendered control with this AutomationId.</summary>
    private Control? ById(string id) =>
        this.GetLogicalDescendants().OfType<Control>().FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == id);

    /// <summary>
    /// Scrolls the sheet so the target sits at its top. Queued at Loaded so it runs after
    /// the content has laid out.
    /// </summary>
    private void ScrollToTop(Control target) => Dispatcher.UIThread.Post(() =>
    {
        // The scroll is dropped if there is no ScrollViewer, or if the target has left the tree or
        // is not inside the column.
        var scroll = _col.FindAncestorOfType<ScrollViewer>();
        if (scroll is null || !target.IsAttachedToVisualTree() || !_col.IsVisualAncestorOf(target)) return;
        // The target's top is translated into the column's coordinates. A null result, when no
        // common visual root exists, skips the scroll.
        if (target.TranslatePoint(new(0, 0), _col) is not { } point) return;
        // Negative positions are clamped to 0. For example, a target at Y = 640 sets the vertical
        // offset to 640 and leaves X alone.
        scroll.Offset = scroll.Offset.WithY(Math.Max(0, point.Y));
    }, DispatcherPriority.Loaded);

    /// <summary>
    /// The settings are laid out in a fixed order: look, jump chips, catalog view, service mode,
    /// category navigation, work, screen, customer screen, register name, bridge, printer, long
    /// press, autonomy, theme and language. Jump targets are registered as their blocks are added.
    /// </summary>
    private void DeviceSettings(PosSession s)
    {
        var prefs = s.Prefs;
        LookSection(prefs);
        // Targets are cleared before the chips are built and refilled further down. The chips look
        // a target up only when tapped, so by then every block is registered.
        _jumpTargets.Clear();
        // Jump chips to the blocks further down the long settings list.
        var jumps = new WrapPanel { Margin = new(0, 6, 0, 2) };
        // Each chip scrolls its block to the top of the sheet. A block that is missing from the
        // dictionary makes the tap do nothing.
        void Jump(string block, string label)
        {
            var chip = Ux.Button("↓ " + label, Ux.Id("pos-menu-settings-jump-" + block), () =>
            {
                if (_jumpTargets.TryGetValue(block, out var top)) ScrollToTop(top);
            }, ButtonKind.Tonal);
            // On a touch theme the chips get the full tap-target height.
            if (_shell.Window.AppTheme.Touch) Ux.Res(chip, MinHeightProperty, "Pos.Size.Target");
            chip.Margin = new(0, 0, 6, 6);
            jumps.Children.Add(chip);
        }
        Jump("dmScreen", PosAppStrings.WinScreenSizeTitle);
        Jump("dmBridge", PosAppStrings.AppBridgeSection);
        Jump("dmDevicePrinter", PosPrintRoutingTexts.For(s.Locale).DeviceTitle);
        Jump("dmTheme", PosThemeStrings.For(GarvoraLanguage.Current).Title);
        _col.Children.Add(Ux.Group("pos-menu-settings-jumps", jumps, SectionTexts.For(s.Locale).DeviceSettings));

        // Catalog view: list or tiles.
        _col.Children.Add(Ux.Section(PosAppStrings.PosViewLabel));
        // Picking the site chip passes null, which puts the pref back to following the site.
        _col.Children.Add(SiteChoice(PosAppStrings.PosViewLabel, "pos-view-toggle", "pos-view-toggle-site",
            "pos-view-toggle-source", prefs.CatalogViewChoice,
            [(PosLayout.List, PosAppStrings.PosViewList, "pos-view-toggle-list"), (PosLayout.Tiles, PosAppStrings.PosViewTiles, "pos-view-toggle-tiles")],
            v => SetView(() => prefs.LayoutChoice = v)));

        // Service mode — table or counter.
        _col.Children.Add(Ux.Section(PosAppStrings.PosModeLabel));
        _col.Children.Add(SiteChoice(PosAppStrings.PosModeLabel, "pos-mode-toggle", "pos-mode-toggle-site",
            "pos-mode-toggle-source", prefs.ServiceModeResolved,
            [(PosServiceMode.Table, PosAppStrings.PosModeTable, "pos-mode-toggle-table"), (PosServiceMode.Counter, PosAppStrings.PosModeCounter, "pos-mode-toggle-counter")],
            v => SetView(() => prefs.ServiceModeChoice = v)));

        // Category navigation — an always visible strip or drill-down.
        _col.Children.Add(Ux.Section(PosAppStrings.PosCategoryNavLabel));
        _col.Children.Add(SiteChoice(PosAppStrings.PosCategoryNavLabel, "pos-category-nav-toggle", "pos-category-nav-toggle-site",
            "pos-category-nav-toggle-source", prefs.CategoryNavChoiceResolved,
            [(PosCategoryNavMode.Strip, PosAppStrings.PosCategoryNavStrip, "pos-category-nav-toggle-strip"),
             (PosCategoryNavMode.Drill, PosAppStrings.PosCategoryNavDrill, "pos-category-nav-toggle-drilldown")],
            v => SetView(() => prefs.CategoryNavChoice = v)));

        WorkSection(prefs);
        ScreenSection(s);
        CustomerScreenSection(prefs);

        _col.Children.Add(Ux.Section(PosAppStrings.PosRegisterNameLabel));
        _col.Children.Add(RegisterName(s));

        // The bridge block is built once and reused, so its view keeps its state across renders.
        // It is still registered again as a jump target after the clear.
        _bridgeBlock ??= Ux.Group("pos-menu-bridge",
            Ux.Column(4, Ux.Section(PosAppStrings.AppBridgeSection), new BridgeSettingsView(s.Bridge)),
            PosAppStrings.AppBridgeSection);
        _jumpTargets["dmBridge"] = _bridgeBlock;
        _col.Children.Add(_bridgeBlock);

        // The printer block is kept between renders and rebuilt only when the location changes.
        var locationId = s.CurrentLocation?.Id ?? s.Prefs.ShiftLocationId;
        // The printer block is rebuilt only on a first render or when the resolved location
        // differs from the one it was built for.
        if (_printerBlock is null || _printerBlockLocation != locationId)
        {
            _printerBlock = new DevicePrinterView(s, locationId);
            _printerBlockLocation = locationId;
        }
        _jumpTargets["dmDevicePrinter"] = _printerBlock;
        _col.Children.Add(_printerBlock);

        // The till's own pref: the session's print-docs model (and its manager approval) stays for the print sheet.
        _col.Children.Add(Ux.Section(PrintDocsTexts.LongPress));
        // Each half sets the pref and re-renders, so the lit chip follows the stored value.
        _col.Children.Add(Segmented(Ux.Id("pos-print-docs-longpress-toggle"), PrintDocsTexts.LongPress,
        [
            (UiStrings.Yes, s.Prefs.PrintDocsLongPress, () => { s.Prefs.PrintDocsLongPress = true; Render(); }),
            (UiStrings.No, !s.Prefs.PrintDocsLongPress, () => { s.Prefs.PrintDocsLongPress = false; Render(); }),
        ]));
        var longPressHint = Ux.Caption(PrintDocsTexts.LongPressHint);
        longPressHint.TextWrapping = TextWrapping.Wrap;
        _col.Children.Add(longPressHint);

        // The autonomy entry appears only when the session has an autonomy station.
        if (s.Autonomy.Station is not null)
            _col.Children.Add(Item(PosAppStrings.AutonomyMenuEntry, Ux.Id("open-autonomy"),
                _shell.OpenAutonomy));

        // The theme section is rebuilt on each pass and becomes the "dmTheme" jump target.
        var theme = ThemeSection();
        _jumpTargets["dmTheme"] = theme;
        _col.Children.Add(theme);
        _col.Children.Add(Appearance());
    }

    /// <summary>The menu's section titles in the device's language.</summary>
    internal sealed record SectionTexts(string Operations, string MoreOperations, string DeviceSettings)
    {
        /// <summary>
        /// The table is keyed by lower-case two-letter language codes. English is the fallback and
        /// is not in the table.
        /// </summary>
        private static readonly Dictionary<string, SectionTexts> Locales = new()
        {
            ["ru"] = new("Операции", "Ещё операции", "Настройки устройства"),
            ["ka"] = new("ოპერაციები", "მეტი ოპერაცია", "მოწყობილობის პარამეტრები"),
            ["tr"] = new("İşlemler", "Diğer işlemler", "Cihaz ayarları"),
            ["es"] = new("Operaciones", "Más operaciones", "Ajustes del dispositivo"),
            ["pt"] = new("Operações", "Mais operações", "Configurações do dispositivo"),
            ["de"] = new("Vorgänge", "Weitere Vorgänge", "Geräteeinstellungen"),
            ["fr"] = new("Opérations", "Autres opérations", "Réglages de l’appareil"),
            ["it"] = new("Operazioni", "Altre operazioni", "Impostazioni del dispositivo"),
            ["pl"] = new("Operacje", "Więcej operacji", "Ustawienia urządzenia"),
            ["uk"] = new("Операції", "Інші операції", "Налаштування пристрою"),
            ["hy"] = new("Գործողություններ", "Այլ գործողություններ", "Սարքի կարգավորումներ"),
            ["az"] = new("Əməliyyatlar", "Digər əməliyyatlar", "Cihaz ayarları"),
            ["kk"] = new("Операциялар", "Басқа операциялар", "Құрылғы баптаулары"),
            ["zh"] = new("操作", "更多操作", "设备设置"),
            ["ar"] = new("العمليات", "عمليات أخرى", "إعدادات الجهاز"),
        };

        private static readonly SectionTexts En = new("Operations", "More operations", "Device settings");

        public static SectionTexts For(string lang)
        {
            // A null locale becomes empty and falls through to English.
            var code = (lang ?? "").ToLowerInvariant();
            // A region suffix after '-' or '_' is cut off. For example, "pt-BR" becomes "pt", and
            // "DE_at" becomes "de".
            var cut = code.IndexOfAny(['-', '_']);
            if (cut >= 0) code = code.Substring(0, cut);
            // The code "ge" is mapped to "ka", so it finds the "ka" entry.
            if (code == "ge") code = "ka";
            return Locales.TryGetValue(code, out var texts) ? texts : En;
        }
    }
}
