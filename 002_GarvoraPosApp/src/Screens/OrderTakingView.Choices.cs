/*
 * Builds the order-taking screen's choice controls (order type, service mode, and the
 * quantity-multiplier and sticky-variant presets) and routes command labels, test ids, facts and
 * runs through a shared list of command handlers. Each choice control asks ChoiceView or
 * ChoiceViewOf for a style and then renders a split button, a sheet, a pinned chip row, or
 * nothing. Picks are passed to Ctl, and the screen is then redrawn through QueueRender or
 * RenderTop. The command context is assembled from shell, session and ticket state and then passed
 * through every handler's Facts in list order.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Pos.App.Ui;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Session;
using Garvora.Pos.Catalog;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Taking;
using Garvora.Pos.Design.Look;
using Garvora.Pos.Design.Texts;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    /// <summary>
    /// Returns null when the style is not "pinned", "split" or "sheet", so the caller shows no
    /// order-type control at all.
    /// </summary>
    Control? OrderTypeChoice()
    {
        var current = TakingScreen.OrderTypeValue(_ui);
        var items = OrderTypeItems(current);
        // When no item is marked selected, the dine-in label is shown as the current choice.
        var selected = (items.FirstOrDefault(i => i.Selected)?.Label)
            ?? PosAppStrings.OrderTypeDineIn;
        var texts = ChoiceTexts;
        // PinnedView splits the item values into pinned chips and a More list, using the look read
        // for this workspace and form factor. Every value it returns must exist in items, because
        // the label lookups below use First.
        var pv = PosChoiceStep2.PinnedView(items.Select(i => i.Value).ToList(),
            PosChoiceStep2.PinnedOf(PosChoiceHost.RawLook(_ui.View.Workspace.Workspace,
                _ui.View.Screen.FormFactor, "orderType")), current);
        var moreCurrent = pv.MoreCurrent != null
            ? items.First(i => i.Value == pv.MoreCurrent).Label : null;
        // PinnedFits is given the pinned labels, the More label, and whether any More items exist.
        // Its result is passed to ChoiceView along with the current label.
        var raw = ChoiceView("orderType", selected,
            PinnedFits(pv.Pinned.Select(v => items.First(i => i.Value == v).Label).ToList(),
                moreCurrent ?? texts.More, pv.More.Count > 0));
        if (raw.Style == "pinned") return PinnedOrderType(items, pv, moreCurrent, current, texts);
        if (raw.Style != "split" && raw.Style != "sheet") return null;
        // The flag argument comes from PosChoiceStyles.IsNonBase, with "dine-in" as the base order
        // type.
        var spec = new PosChoiceSpec(Ux.Id("pos-order-type-toggle"), texts.OrderType, selected,
            PosChoiceStyles.IsNonBase(current, "dine-in"), items)
        {
            CurrentTestId = Ux.Id("pos-order-type-current"),
            MoreTestId = Ux.Id("pos-order-type-more"),
            ListTestId = Ux.Id("pos-order-type-list"),
            ArrowMinDip = ChoiceArrowDip, MinHeight = ChoiceTargetDip,
            Enabled = !_ui.Submitting,
        };
        // Split and Sheet share the same spec, and both send the pick to ChooseOrderType.
        return raw.Style == "split"
            ? PosChoiceButtons.Split(spec, texts, () => false, ChooseOrderType)
            : PosChoiceButtons.Sheet(spec, texts, ChooseOrderType);
    }
    Control PinnedOrderType(List<PosChoiceItem> items, PosChoicePinnedView pv,
        string? moreCurrent, string current, PosChoiceTexts t)
    {
        // The pinned delivery entry uses DeliveryTypeChip when that returns a control. Otherwise
        // it falls back to an ordinary order-type chip, like every other pinned value.
        var pinned = pv.Pinned.Select(v => items.First(i => i.Value == v))
            .Select(i => i.Value == "delivery"
                ? DeliveryTypeChip() ?? OrderTypeChip(i.Label, i.Value, current, i.TestId)
                : OrderTypeChip(i.Label, i.Value, current, i.TestId)).ToList();
        // The More button shows the current type's label when that type sits in the More list, and
        // "More" otherwise. Its flag is set only in that case and only when the type is not
        // dine-in. Its list holds only the pv.More items.
        return PosChoiceButtons.Pinned(new PosChoiceSpec(Ux.Id("pos-order-type-toggle"), t.OrderType,
            moreCurrent ?? t.More, moreCurrent != null && PosChoiceStyles.IsNonBase(current, "dine-in"),
            new List<PosChoiceItem>(items.Where(i => pv.More.Contains(i.Value))))
        {
            // In the pinned layout, the current and more test ids are the same id.
            CurrentTestId = Ux.Id("pos-order-type-more"),
            MoreTestId = Ux.Id("pos-order-type-more"),
            ListTestId = Ux.Id("pos-order-type-list"),
            ArrowMinDip = ChoiceArrowDip, MinHeight = ChoiceTargetDip,
            Enabled = !_ui.Submitting,
        }, t, pinned, moreCurrent, i =>
        { if (i.Value == "delivery")
            { if (Ctl.Taking.Value.IsDeliveryTicket || !Ctl.StartDeliveryTicket(null, null)) return;
                // This line is reached only when the ticket was not already a delivery ticket and
                // StartDeliveryTicket succeeded. Any other picked value is set directly as the
                // order type.
                QueueRender(); EditDeliveryAsync(); }
            else Ctl.ChooseOrderType(i.Value); });
    }
    /// <summary>
    /// The group is returned unchanged unless the order type was switched automatically
    /// (OrderTypeAutoFrom is set) and no target order exists. In that case an undo mark is placed
    /// beside the group in a horizontal WrapPanel.
    /// </summary>
    Control WithAutoTableMark(Control group)
    {
        if (_ui.OrderTypeAutoFrom == null || _ui.TargetOrder != null) return group;
        var items = OrderTypeItems(TakingScreen.OrderTypeValue(_ui));
        var from = items.FirstOrDefault(i => i.Selected)?.Label ?? PosAppStrings.OrderTypeDineIn;
        var mark = PosChoiceButtons.AutoMark(ChoiceTexts, ChoiceTexts.OrderType, from, ChoiceTargetDip,
            () => Ctl.UndoAutoTable());
        return new WrapPanel { Orientation = Orientation.Horizontal, Children = { group, mark } };
    }
    Control? ServiceModeChoice()
    {
        // A value of "table" maps to Table mode, and any other value maps to Counter.
        void Pick(PosChoiceItem h) => SetServiceModeChip(h.Value == "table"
            ? PosServiceMode.Table : PosServiceMode.Counter);
        var table = ServiceMode == PosServiceMode.Table;
        var cur = table ? PosAppStrings.PosModeTable : PosAppStrings.PosModeCounter;
        var raw = ChoiceView("serviceMode", cur);
        if (raw.Style != "split" && raw.Style != "sheet") return null;
        var texts = ChoiceTexts;
        var items = new List<PosChoiceItem> {
            new("table", PosAppStrings.PosModeTable, Ux.Id("pos-service-mode-table"), table),
            new("counter", PosAppStrings.PosModeCounter, Ux.Id("pos-service-mode-counter"), !table) };
        // The flag is true only when the workspace has a non-empty ServiceModeDefault and the
        // current mode differs from it according to IsNonBase.
        var spec = new PosChoiceSpec(Ux.Id("pos-chip-service-mode"), texts.ServiceMode, cur,
            ServiceModeBase() is { } base0 && PosChoiceStyles.IsNonBase(table ? "table" : "counter", base0), items)
        {
            CurrentTestId = Ux.Id("pos-service-mode-current"),
            MoreTestId = Ux.Id("pos-service-mode-more"),
            ListTestId = Ux.Id("pos-service-mode-list"),
            ArrowMinDip = ChoiceArrowDip, MinHeight = ChoiceTargetDip,
            Enabled = !_ui.Submitting,
        };
        return raw.Style == "split"
            ? PosChoiceButtons.Split(spec, texts, () => false, Pick)
            : PosChoiceButtons.Sheet(spec, texts, Pick);
    }
    /// <summary>
    /// An empty default string is treated the same as having no default.
    /// </summary>
    string? ServiceModeBase() =>
        _ui.View.Workspace.Workspace?.ServiceModeDefault is { Length: > 0 } def ? def : null;
    Control? PresetChoice(PosCommandState c)
    {
        // A preset control is built only for the qtyMultiplier and stickyVariant commands, only
        // while the command is enabled, and only in split style.
        if (c.Id is not ("qtyMultiplier" or "stickyVariant") ||
            !c.Enabled || ChoiceViewOf(_ui, c.Id, null).Style != "split") return null;
        var t = ChoiceTexts; var host = ChoiceHost; var tid = CommandTestId(c.Id);
        var tail = c.Id == "qtyMultiplier" ? "pos-qty-multiplier" : "pos-sticky-variant";
        // This local function builds the spec for both presets. The control id is the command test
        // id plus "-choice", and the current part carries the plain command test id.
        PosChoiceSpec Spec(string label, bool armed, IReadOnlyList<PosChoiceItem> items) =>
            new(tid + "-choice", t.GroupName(c.Id), label, armed, items)
            {
                CurrentTestId = tid, MoreTestId = Ux.Id(tail + "-more"), ListTestId = Ux.Id(tail + "-list"),
                ArrowMinDip = ChoiceArrowDip, MinHeight = ChoiceTargetDip,
            };
        Control group;
        if (c.Id == "qtyMultiplier")
        {
            var arm = _qtyArm.Pending;
            // Label priority runs from a pending arm, to the last quantity used (QtyLast 3 gives
            // "✖ ×3"), to the generic quantity text.
            var label = arm is { } qa ? QtyMultiplierLabel()
                : host.QtyLast is { } ql ? $"✖ ×{ql.ToString(System.Globalization.CultureInfo.InvariantCulture)}" : $"✖ {SaleTexts.Qty}";
            var items = new List<PosChoiceItem>();
            // Preset values are written with invariant culture so that int.Parse can read them
            // back on pick. A preset is marked selected when it equals the pending arm.
            foreach (var n in PosQtyMultiplier.Presets)
                items.Add(new PosChoiceItem(n.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    $"×{n}", Ux.Id($"pos-qty-multiplier-pick-{n}"), arm == n));
            items.Add(new PosChoiceItem("other", t.Other, Ux.Id("pos-qty-multiplier-pick-other"), false));
            group = PosChoiceButtons.Split(Spec(label, arm is not null, items), t, () => false,
                i => { if (i.Value == "other") { _ = QtyOtherAsync(host); return; }
                    // Every value except "other" is a preset number, so it parses as an int.
                    var n = int.Parse(i.Value);
                    // The pick is remembered as QtyLast and armed, the top bar is redrawn, and the
                    // multiplier dialog is opened without awaiting it.
                    host.QtyLast = n; _qtyArm.Arm(n); RenderTop(); _ = OpenQtyMultiplierAsync(); });
        }
        else
        {
            var choices = Ctl.StickyChoices();
            var flagged = Ctl.Sticky.Value; var last = Ctl.StickyLast.Value;
            // With flagged variants, the label fills the armed text with their names. Otherwise it
            // shows the last used variants, or the plain command text.
            var label = flagged.Count > 0
                ? "📏 " + PosStickyVariantTexts.Fill(StickyTexts.CmdArmed, "v", PosStickyVariant.Label(flagged))
                : last.Count > 0 ? "📏 " + PosStickyVariant.Label(last) : "📏 " + StickyTexts.Cmd;
            var items = new List<PosChoiceItem>();
            foreach (var ch in choices)
            {
                // Characters other than letters and digits become '-' in the test id, so a key
                // "L/XL" yields "pos-sticky-variant-pick-L-XL".
                var key = new string(ch.Key.Select(x => char.IsLetterOrDigit(x) ? x : '-').ToArray());
                // An entry is marked selected only when exactly one variant is flagged and its key
                // matches.
                items.Add(new PosChoiceItem(ch.Key, ch.Label, Ux.Id($"pos-sticky-variant-pick-{key}"),
                    flagged.Count == 1 && flagged[0].Key == ch.Key));
            }
            items.Add(new PosChoiceItem(OtherKey, t.Other, Ux.Id("pos-sticky-variant-pick-other"), false));
            group = PosChoiceButtons.Split(Spec(label, flagged.Count > 0, items), t, () => false,
                i => { if (i.Value == OtherKey) { _ = StickyVariantAsync(); return; }
                    // If PickStickyVariant refuses the pick, nothing is updated. Otherwise the
                    // host's StickyLast, the grids, the top bar and the tiles are all refreshed.
                    if (!Ctl.PickStickyVariant(i.Value)) return;
                    host.StickyLast = Ctl.StickyLast.Value; host.TakingScreen?.RebuildGrids();
                    RenderTop(); RefreshTiles(); });
        }
        // Adds 6 on the right and bottom to space the preset controls apart.
        group.Margin = new Avalonia.Thickness(0, 0, 6, 6);
        return group;
    }
    /// <summary>A picked order type: delivery opens the delivery details, any other type is set on the ticket.</summary>
    void ChooseOrderType(PosChoiceItem i)
    {
        if (i.Value != "delivery") { Ctl.ChooseOrderType(i.Value); return; }
        if (Ctl.Taking.Value.IsDeliveryTicket || !Ctl.StartDeliveryTicket(null, null)) return;
        QueueRender(); _ = EditDeliveryAsync();
    }
    /// <summary>Tile prices follow the sticky variant: the menu is rebuilt on the next render.</summary>
    void RefreshTiles()
    {
        _menuKey = null;
        QueueRender();
    }
    async Task QtyOtherAsync(PosChoiceHost host)
    {
        // Disarming first means any pending value after the dialog came from the dialog itself.
        // Only that value is stored as QtyLast.
        _qtyArm.Disarm(); await OpenQtyMultiplierAsync();
        if (_qtyArm.Pending is { } pv) host.QtyLast = pv;
        QueueRender();
    }
    bool TableAsButton
    {
        get
        {
            // "sheet" forces a button and "segments" forces segments; any other style falls back
            // to the view's TablePickerButton setting. The style is recorded on every read.
            var raw = ChoiceViewOf(_ui, "table", null);
            PosChoiceHost.Record("table", raw);
            return raw.Style == "sheet" ? true
                : raw.Style == "segments" ? false : _ui.View.TablePickerButton;
        }
    }
    PosCommandContext CommandContext()
    {
        // The base facts come from the shell, shift state, session permissions, network status,
        // options, and the count of handoff orders for the current location.
        var ctx = new PosCommandContext
        {
            Taking = true, Checkout = _shell.Checkout != null,
            ShiftOpen = _shell.Models.Shift.State.Value.HasOpenShift,
            ShiftBusy = _shell.Models.Shift.State.Value.Busy,
            CanHallAdmin = Session.CanHallAdmin, Online = Session.Network.IsOnline(),
            CanSubmit = CanSubmitNow, MoveLinesOption = O.MoveLines, DiscardOption = O.DiscardTicket,
            HandoffCount = OmniOrders.HandoffQueue(Session.Monitor.Orders.Orders, Session.CurrentLocation?.Id).Count,
        };
        var wired = PosScreenCommands.WithTicket(ctx, _ui, ServiceMode);
        // Aggregate passes the context through each handler's Facts in CommandHandlers order.
        // Later handlers therefore see the facts added by earlier ones, starting from the ticket
        // and template facts.
        return CommandHandlers.Aggregate(WithTemplateFacts(wired), (ctx, h) => h.Facts(ctx));
    }
    /// <summary>
    /// The handler list is built once and cached. Its order matters because labels, hints and runs
    /// all take the first handler that answers.
    /// </summary>
    IReadOnlyList<PosCommandHandler> CommandHandlers => _commandHandlers ??= new[]
    { PcCommands(), KeypadCommands(), ArrangeCommands(), ServiceCommands(),
        KitchenPauseCommands(),
        LastCallerCommands(), AdvanceCommands(), MembershipCommands(),
        LayawayCommands(), WaitlistHandler(), HallCommands(),
        LifecycleCommands(), KitchenCommands(), ShiftCommands(), DaySummaryCommandsHandler(),
        ManagerAssistCommandsHandler(), EqualSplitCommands(), QrPayCommands(), BnplCommands(),
        ParcelCommands(), StockReserveCommands(), VisitCommands(), NetworkReturnCommands(),
        SkuCommands(), SerialCommands(),
        SchoolCommands(), TaxFreeCommands(), HotelCommands(), CompCommands(),
        NumpadCommands(), OrderReadyCommands(), StockToolsCommands(), GiftReceiptCommands(),
        LineStaffCommands(), QuickMenuCommands(), LabelPrintCommands(), TrainingCommands(),
        GiftCardLoadCommands(), ReturnCreditCommands(), FreePriceCommands(), PaymentAdjustCommands(),
        PayLinkCommands(), FiscalFirstCommands(), FeatureCommands(), DockCommands(), CustomButtonCommands()
    };
    /// <summary>
    /// Returns the first non-null label among the handlers, or null if none of them knows the id.
    /// </summary>
    string? HandlerLabel(string id) =>
        CommandHandlers.Select(h => h.Label(id)).FirstOrDefault(l => l != null);
    /// <summary>
    /// Handlers without a Hint function yield null here and are skipped.
    /// </summary>
    string? HandlerHint(string id) =>
        CommandHandlers.Select(h => h.Hint?.Invoke(id)).FirstOrDefault(l => l != null);
    /// <summary>
    /// Stops at the first handler whose Run returns true. If no handler claims the id, nothing
    /// runs.
    /// </summary>
    void RunHandler(string id)
    { foreach (var h in CommandHandlers) if (h.Run(id)) return; }
    /// <summary>
    /// Ids outside this fixed table try template labels, then handler labels, and finally fall back
    /// to the raw id.
    /// </summary>
    string CommandLabel(string id) => id switch
    {
        "onlineOrdersOpen" => "🛍 " + PosAppStrings.PosOnlineOrders,
        "readyQueue" => "🛎 " + PosAppStrings.PosOnlineFilterHandoff,
        "reservationsOpen" => "📅 " + PosAppStrings.PosHallTabReservations,
        "xReport" => "📊 " + PosAppStrings.PosXReport,
        "cashIn" => "📥 " + PosAppStrings.PosMovementPayIn,
        "cashOut" => "📤 " + PosAppStrings.PosMovementPayOut,
        "cashDrop" => "🏦 " + PosAppStrings.PosMovementDrop,
        "closeCashShift" => "🔴 " + PosAppStrings.PosCloseShift,
        "switchCashier" => "🪪 " + PosAppStrings.PosPinSwitchTitle,
        "hardware" => "🔌 " + PosAppStrings.AppBridgeSection,
        "offlineQueueStatus" => "📶 " + PosAppStrings.WinCmdStatus,
        "refreshPosData" => "🔄 " + PosAppStrings.ServiceRefreshData,
        "code" => "🔢 " + PosAppStrings.ServiceCodeEntryTitle,
        "newOrder" => "＋ " + PosAppStrings.PosNewOrder,
        "parkTicket" => "🅿\uFE0F " + PosAppStrings.WinCmdPark,
        "receiptsHistory" => "🧾 " + PosAppStrings.PosReceiptsHistory,
        "lastReceipt" => "🧾 " + PosAppStrings.ServiceLastReceipt,
        "receiptSend" => "✉\uFE0F " + ReceiptSendTexts.ForLocale(Session.Locale).Command,
        "refundQuick" => "💸 " + PosAppStrings.PosRefund,
        "giftCardSale" => "🎁 " + PosAppStrings.StoredValueGcSellAction,
        "debtRepay" => "📒 " + PosAppStrings.StoredValueDebtRepayAction,
        "giftCardRedeem" => "🎁 " + PosAppStrings.StoredValueGcPayMethod,
        "debtTender" => "📒 " + PosAppStrings.StoredValueDebtPayMethod,
        "moveLines" => "↔ " + PosAppStrings.MoveLinesOpen,
        "repeatRound" => "🔂 " + PosAppStrings.ServiceRepeatRound,
        "clearTicket" => "🗑 " + PosAppStrings.PosTakingDraftDeleteAction,
        "posWriteoff" => "🗑 " + PosAppStrings.WriteoffCommand,
        "discount" => "% " + SaleTexts.Discount,
        "qtyMultiplier" => QtyMultiplierLabel(),
        "precheck" => "🧾 " + Tw.Precheck,
        "reseat" => "🪑 " + PosAppStrings.BillTransferAction,
        "customerLookup" => CustomerCommandLabel(),
        "customerLast" => CustomerLastLabel(),
        "mixedTender" => "🧮 " + PosMixedTexts.ForLocale(Session.Locale).SplitPayment,
        _ => TemplateCommandLabel(id) ?? HandlerLabel(id) ?? id,
    };
    internal static string CommandTestId(string id)
    {
        // Turns camelCase into kebab case, so "qtyMultiplier" becomes "pos-cmd-qty-multiplier". A
        // leading capital gets no dash.
        string slug = string.Concat(id.Select((ch, i) =>
            char.IsUpper(ch) ? $"{(i > 0 ? "-" : "")}{char.ToLowerInvariant(ch)}" : ch.ToString()));
        return Ux.Id($"pos-cmd-{slug}");
    }
    void RunCommand(string id)
    {
        // When PosBillAutoSave says the command needs it, the bill is saved first and the command
        // runs afterwards as a callback. Otherwise the command runs at once.
        if (PosBillAutoSave.Needs(id, CommandContext()))
            SaveBillThenAsync(() => RunCommandNow(id));
        else RunCommandNow(id);
    }
}
