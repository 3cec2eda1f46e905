namespace Garvora.Pos.App.Screens;

using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Pos.App.Design.Blocks;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Garvora.Pos.OrderLifecycle;
using Garvora.Pos.Taking;
using Garvora.UI.Controls;
using Garvora.UI.Theme;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using static Garvora.Pos.Catalog.PosTakingLayouts;

/// <summary>The order-taking screen — the order editor: a menu and the running ticket,
/// either beside it or above it.</summary>
public sealed partial class OrderTakingView : UserControl
{
    /// <summary>The screen with its function pad fitted to the width it has and to the
    /// commands available now. The fit is cached until the screen, the available width or
    /// whether the pad yields its rows changes.</summary>
    private PosScreenView Scr
    {
        get
        {
            var screen = _ui.View.Screen;
            var pad = screen.Pad;
            if (pad == null) return screen;
            var width = PadWidth(pad.RenderSlot);
            // A short window that is not wide always yields the pad's rows; otherwise the
            // shared rule decides.
            var yields = (!_wide && Bounds.Height is > 0 and < 480) || PadYieldsRows(pad);
            // The cached fit is reused only for the same screen instance, the same pad width and
            // the same yields flag. A new screen object with equal contents is fitted again.
            if (_scrFit is { } m && ReferenceEquals(m.View, screen) && m.Width == width && m.Wide == yields) return m.Fit;
            // These are the function-pad command ids available in the current context, compared
            // ordinally. Their count sizes the pad, and the set's Contains decides which keys the
            // fitted screen keeps.
            var cmds = PosScreenCommands.Zone(screen, "functionPad", CommandContext()).Select(c => c.Id).ToHashSet(StringComparer.Ordinal);
            // A screen with no form factor is fitted as a cash screen.
            var fpad = PosAdaptiveFit.FitPad(pad, cmds.Count, width,
                screen.FormFactor ?? PosFormFactor.Cash, Gap);
            var fit = screen.WithPad(fpad, cmds.Contains, fitChrome: yields);
            _scrFit = (screen, width, yields, fit);
            return fit;
        }
    }

    /// <summary>The columns this screen gives a pad with the "pad" properties <paramref name="pad"/>, as
    /// <see cref="Scr"/> fits it; null before the screen is laid out.</summary>
    internal int? PadColsFit(System.Text.Json.Nodes.JsonObject pad)
    {
        var p = PosFunctionPad.From(new System.Text.Json.Nodes.JsonObject { ["pad"] = pad.DeepClone() })!;
        var width = PadWidth(p.RenderSlot);
        return width > 0 ? PosAdaptiveFit.FitPad(p, 1, width, _ui.View.Screen.FormFactor ?? PosFormFactor.Cash, Gap).Cols : null;
    }

    /// <summary>Height of the ticket column beside the menu, falling back to the view's own
    /// height before the column is measured; zero when the ticket is not beside.</summary>
    private double TicketColumnHeight =>
        TicketBeside ? (_sideBorder.Bounds.Height > 0 ? _sideBorder.Bounds.Height : Bounds.Height) : 0;

    /// <summary>True when the touch pad sits above the ticket dock <b>and</b> its strip costs
    /// the ticket rows for the current size class.</summary>
    private bool PadYieldsRows(PosFunctionPad pad) =>
        _shell.Window.AppTheme.Touch
        && pad.RenderSlot == "aboveTicketDock"
        && PosAdaptiveFit.PadCostsTicketRows(TicketColumnHeight, pad, Session.ScreenSize.Class);

    /// <summary>True when the ticket is beside the menu and the current layout makes it
    /// compact, i.e. exactly when <see cref="CompactKeyHeight" /> is non-null for a known
    /// screen density.</summary>
    private bool TicketCompactNow => TicketBeside && _lay is { TicketCompact: true };

    /// <summary>Compact key height for the screen's density, or null when the ticket is not
    /// compact or the density is unknown.</summary>
    private double? CompactKeyHeight()
    {
        // Null when the ticket is not compact or the screen's dips per millimetre are unknown.
        if (!(TicketCompactNow && Session.ScreenDipPerMm is { } dpm)) return null;
        // The per-theme Pos.Size.Critical token is the target height; the constants are
        // only the unthemed fallback.
        var target = this.TryFindResource("Pos.Size.Critical", out var v) && v is double d ? d
            : (_shell.Window.AppTheme.Touch ? 72.0 : 48.0);
        return PosAdaptiveFit.CompactKeyHeight(dpm, target);
    }

    /// <summary>Re-evaluate whether the pad yields the ticket rows (pad presence, compact-ness,
    /// size class, touch theme) and schedule one re-render if the result actually flipped.</summary>
    private void CheckRowsFit()
    {
        var pad = _ui.View.Screen.Pad;
        // The tuple compares by value. Any change in yielding, compactness or screen size id
        // counts as a flip.
        var fit = (pad != null && PadYieldsRows(pad), TicketCompactNow, Session.ScreenSize.Id);
        if (_rowsFit == fit) return;
        // A null previous state means this is the first evaluation.
        var first = _rowsFit is null;
        _rowsFit = fit;
        // The first evaluation only records the state; a later change re-renders.
        if (!first) QueueRender();
    }

    /// <summary>The width the touch fn-pad fills: above the ticket dock it takes the ticket
    /// column when the ticket is beside, otherwise the menu column; less the zone padding.</summary>
    private double PadWidth(string slot)
    {
        var side = TicketBeside ? _sideBorder.Bounds.Width : 0;
        // Above the ticket dock, the pad takes the ticket column when the ticket is beside and the
        // whole view width otherwise. In any other slot it takes the menu column, which is the
        // view width minus the ticket column.
        var column = slot == "aboveTicketDock" ? (TicketBeside ? side : Bounds.Width) : Bounds.Width - side;
        // The pad fills its column less 24 of zone padding, rounded down. For example, a
        // 400.7-wide ticket column gives a 376-wide pad.
        return Math.Floor(column - 24.0);
    }

    /// <summary>
    /// The restyle is queued on the UI thread rather than run inside the theme event.
    /// </summary>
    private void OnUiTheme(object sender, EventArgs e) => Dispatcher.UIThread.Post(ApplyScreenStyle);

    /// <summary>Per-screen structural features. Intentionally empty.</summary>
    private static void ApplyScreenStyle() { }

    /// <summary>The view as the design editor sees it (<see cref="PosDesignGeometryRules" />).</summary>
    private static PosViewSettings WithDesignGeometry(PosViewSettings view) =>
        PosDesignGeometryRules.WithDesign(view);

    /// <summary>The geometry the screen would use now, from the saved preferences over the
    /// design geometry.</summary>
    internal PosTakingGeometry DesignGeometryNow() =>
        Session.Prefs.TakingGeometry(WithDesignGeometry(Ctl.Taking.Value.View).Geometry);

    /// <summary>Which rule forced a non-maximal grid for the current window — the design
    /// editor shows it per canvas.</summary>
    internal string DesignAutoReason()
    {
        var g = DesignGeometryNow();
        var look = Ctl.Taking.Value.View.TileLook;
        var scale = TokenScale(g.UiScale);
        return PosDesignGeometryRules.AutoReason(g, Bounds.Width, Bounds.Height,
            look.MinTileWidth(scale) + look.Gap);
    }

    /// <summary>The actual controls hosting catalog blocks.</summary>
    internal IEnumerable<(string Block, Control Host)> DesignBlockHosts()
    {
        yield return ("catalogGrid", _menu);
    }

    private PosTemplateCommandTexts Tpl => PosTemplateCommandTexts.ForLocale(Session.Locale);
    private PosKitchenMsgTexts KmTexts => PosKitchenMsgTexts.ForLocale(Session.Locale);

    /// <summary>Layer the live facts the template commands need onto a screen context —
    /// the counts/flags only the models know, so visibility and execute share one snapshot.</summary>
    private PosCommandContext WithTemplateFacts(PosCommandContext c) => c with
    {
        OpenBillsCount = Ctl.OpenBills(_ui.Location?.Id).Count,
        TipAfterOpen = _shell.Models.TipAfter.State.Value.Target != null,
        FastCheckout = _ui.View.Screen.Shows("fastCheckout")
                       && PosScreenCatalog.Element("fastCheckout") is { } el
                       && _ui.View.ScreenFlags.On(el),
    };

    /// <summary>
    /// Ids other than the template commands have no label and give null.
    /// </summary>
    private string TemplateCommandLabel(string id) => id switch
    {
        "openOrders" => "📂 " + OrdersStrings.OpenBillsTitle,
        "fastCheckout" => "⚡ " + PosAppStrings.PosPaymentCash + " · " + PosAppStrings.CashTenderExact,
        "repeat" => "↻ " + Tpl.Repeat,
        "printReceipt" => "🖨 " + Tpl.PrintReceipt,
        "stopList" => "🛑 " + Tpl.StopList,
        "fireCourse" => "⏭ " + PosTemplateCommandLabels.FireCourseLabel(Tpl, PosFireCourse.Next(PosFireCourse.OrderLines(_ui))),
        "splitBill" => "🧾 " + Tpl.SplitBill,
        "kitchenMsg" => "💬 " + KmTexts.Command,
        "tipAfter" => "＋ " + PosAppStrings.TipAfterOpen,
        _ => null,
    };

    /// <summary>Run a template command by id (hotkey or template tile). False when the id
    /// belongs to a widget command the widget itself executes.</summary>
    internal bool RunTemplateCommand(string id)
    {
        // Commands that open another sheet or dialog close the ticket sheet first. Repeat, fast
        // checkout and fire course leave it open. The async commands are started without being
        // awaited, so true comes back as soon as they begin.
        switch (id)
        {
            case "openOrders": CloseTicketSheet(); _shell.OpenOpenBills(); return true;
            case "fastCheckout": PayKey("cash"); return true;
            case "repeat": RepeatLine(); return true;
            case "printReceipt": CloseTicketSheet(); _ = PrintReceiptCommandAsync(); return true;
            case "stopList": CloseTicketSheet(); OpenStopList(); return true;
            case "fireCourse": _ = FireNextCourseAsync(); return true;
            case "splitBill": CloseTicketSheet(); _ = ShowSplitBillAsync(); return true;
            case "kitchenMsg": CloseTicketSheet(); _ = OpenKitchenMsgAsync(); return true;
            case "tipAfter": CloseTicketSheet(); _shell.Models.TipAfter.OpenSheet(); return true;
            default: return false;
        }
    }

    /// <summary>Repeat the focused or latest line.</summary>
    private void RepeatLine()
    {
        var block = Ctl.RepeatLine(_selectedLineId);
        // A flash appears only when the repeat comes back with a block.
        if (block is { } b) Session.ShowFlash(PosRepeatLine.BlockText(Tpl, b));
    }

    /// <summary>
    /// With no lines and no target order there is no bill to print, so the last receipt is printed
    /// again.
    /// </summary>
    private Task PrintReceiptCommandAsync() =>
        _ui.Lines.Count == 0 && _ui.TargetOrder == null
            ? _shell.Models.Receipts.PrintLastAsync()
            : PrintTableBillAsync(pick: false);

    private async Task FireNextCourseAsync()
    {
        var next = PosFireCourse.Next(PosFireCourse.OrderLines(_ui));
        // When no next course exists, the command flashes instead of calling the controller.
        if (next is null)
        {
            Session.ShowFlash(Tpl.FireCourseNone);
            return;
        }
        var result = await Ctl.FireCourseAsync(next, Session.Life);
        // A null result produces no flash. Failures flash the returned error, or the generic stop
        // error when it is blank.
        if (result is null) return;
        Session.ShowFlash(result.Success
            ? Tpl.FireCourseLines.Replace("{n}", next.LineIds.Count.ToString(CultureInfo.CurrentCulture))
            : (string.IsNullOrWhiteSpace(result.Error) ? Tpl.StopToastError : result.Error));
    }

    /// <summary>The split-bill dialog: one row per guest with what is left for them to pay, a
    /// pre-check and, while something is left, a pay button.</summary>
    private async Task ShowSplitBillAsync()
    {
        // A ticket not yet sent has no guests' bills: the cashier is told so rather than the tap doing nothing.
        if (_ui.TargetOrder is not { } order) { Session.ShowFlash(Eq.Unsent); return; }
        var st = PosSplitBillTexts.ForLocale(Session.Locale);
        var guests = await _shell.Models.GuestPay.LeftAsync(order);
        var panel = Ux.Column(4);
        Func<Task> after = null;
        var dlg = new GarvoraDialog
        {
            Title = Tpl.SplitBill, Content = panel,
            PrimaryText = PosAppStrings.PosCancel, ShowSecondary = false,
        }.TestId("pos-split-bill");
        // With no guests, only the placeholder row is shown, and the shared caption further down
        // is skipped.
        if (guests.Count == 0)
            panel.Children.Add(Ux.Group("pos-split-bill-no-guests", Ux.Text(st.NoGuests, "Garvora.Text.Body"), null));
        foreach (var row in guests)
        {
            var no = row.GuestNo;
            var labels = Ux.Column(0,
                Ux.Text(PosAppStrings.ServiceGuestBillBanner(no.ToString(CultureInfo.CurrentCulture)), "Garvora.Text.Body", null, true),
                Ux.Caption(row.Total > 0 ? Ux.Price(row.Total, _ui.Currency) : PosAppStrings.BillPaid));
            var actions = Ux.Row(
                Ux.Button("🧾", Ux.Id($"pos-split-bill-precheck-{no}"),
                    () => Session.Life.Track(PrintBillAsync(no)), ButtonKind.Normal));
            // A guest who has paid their whole part has nothing left to pay: no pay key.
            if (row.Total > 0)
                actions.Children.Add(Ux.Button(PosAppStrings.ServiceGuestPay, Ux.Id($"pos-split-bill-pay-{no}"),
                    () => { after = () => PayGuestAsync(no); dlg.RequestClose(false); }, ButtonKind.Primary));
            panel.Children.Add(Ux.Group($"pos-split-bill-guest-{no}", Ux.Split(labels, actions), null));
            panel.Children.Add(Ux.Divider());
        }
        if (guests.Count > 0)
        {
            var shared = Ux.Caption(st.Shared);
            shared.Margin = new Thickness(0, 8, 0, 0);
            panel.Children.Add(shared);
        }
        await GarvoraDialogs.ShowAsync(this, dlg);
        if (after != null) await after();
    }

    /// <summary>The kitchen-message dialog for the current order: template chips, free text
    /// up to the length limit, and the history with who read each message and when.</summary>
    private async Task OpenKitchenMsgAsync()
    {
        var st = KmTexts;
        if (!PosKitchenMsgs.Available(_ui) || _ui.TargetOrder is not { } order
            || _ui.Location is not { } loc)
        {
            Session.ShowFlash(st.CommandNoOrder);
            return;
        }

        var templates = await KitchenMsgTemplatesAsync(loc.Id, st.DefaultTemplates);
        var history = await Ctl.KitchenMsgsAsync(Session.Life);

        var text = Ux.Input(Ux.Id("pos-kitchen-msg-text"), st.TextPlaceholder, "", false, false, PosKitchenMsg.MaxLength);
        var counter = Ux.Caption("");
        var dlg = new GarvoraDialog
        {
            Title = st.Title + " · " + st.OrderN.Replace("{n}", order.OrderNumber.ToString(CultureInfo.CurrentCulture))
                + (string.IsNullOrWhiteSpace(order.QrCodeName) ? "" : " · " + order.QrCodeName),
            PrimaryText = st.Send, SecondaryText = st.Close,
            PrimaryTestId = Ux.Id("pos-kitchen-msg-send"),
            SecondaryTestId = Ux.Id("pos-kitchen-msg-close"),
            IsPrimaryEnabled = false,
        }.TestId("pos-kitchen-msg");

        void Refresh()
        {
            // Null text counts as length 0.
            var n = (text.Text ?? "").Length;
            counter.Text = $"{n}/{PosKitchenMsg.MaxLength}";
            // Send is enabled only while the current text passes the same validation the chips
            // use.
            dlg.IsPrimaryEnabled = PosKitchenMsgs.Validated(KmTexts, text.Text) is Ok<string>;
        }
        text.TextChanged += (_, _) => Refresh();

        var panel = Ux.Column(6);
        if (templates.Count > 0)
        {
            panel.Children.Add(Ux.Caption(st.Templates));
            var chips = new WrapPanel();
            for (var i = 0; i < templates.Count; i++)
            {
                var t = templates[i];
                var chip = Ux.Chip(t, false, Ux.Id($"pos-kitchen-msg-template-{i}"), () =>
                {
                    // A template that fails validation is ignored. One that passes replaces the
                    // text with its validated form and puts the caret at its end.
                    if (PosKitchenMsgs.Validated(KmTexts, t) is not Ok<string> v) return;
                    text.Text = v.Text; text.CaretIndex = v.Text.Length; Refresh();
                });
                chip.Margin = new Thickness(0, 0, 6, 6);
                chips.Children.Add(chip);
            }
            panel.Children.Add(Ux.Group("pos-kitchen-msg-templates", chips, null));
        }
        panel.Children.Add(text);
        panel.Children.Add(counter);

        panel.Children.Add(Ux.Section(st.History));
        if (history.Count == 0)
            panel.Children.Add(Ux.Group("pos-kitchen-msg-history-empty",
                Ux.Caption(st.HistoryEmpty), null));
        foreach (var m in history)
        {
            var when = KitchenMsgTime(m.At);
            var read = m.ReadAt is null
                ? st.Unread
                : m.ReadBy is { } who ? st.ReadBy.Replace("{who}", who).Replace("{t}", KitchenMsgTime(m.ReadAt))
                : st.Read.Replace("{t}", KitchenMsgTime(m.ReadAt));
            panel.Children.Add(Ux.Group("pos-kitchen-msg-history-" + m.Id, Ux.Column(0,
                Ux.Text(m.Text, "Garvora.Text.Body"),
                Ux.Caption(when + (m.ByName is null ? "" : " · " + m.ByName) + " · " + read)), null));
        }

        dlg.Content = panel;
        // This initial call sets the counter to 0 and disables Send, because no text change fires
        // for the empty starting text.
        Refresh();
        // Focus is taken on Loaded, once the input is in the visual tree.
        dlg.Loaded += (_, _) => text.Focus();
        // A false result means the dialog was closed without sending, and nothing is sent.
        if (!await GarvoraDialogs.ShowAsync(this, dlg)) return;

        // The text is read after the dialog closes, so it is what was in the box when Send was
        // pressed.
        var sent = await Ctl.SendKitchenMsgAsync(text.Text ?? "", Session.Life);
        Session.ShowFlash(sent is not null ? st.Sent : st.SendError);
    }

    /// <summary>
    /// A timestamp without an offset is read as UTC and shown in local time as HH:mm, so 14:05 UTC
    /// appears as 15:05 at UTC+1. A string that does not parse is shown unchanged.
    /// </summary>
    private static string KitchenMsgTime(string iso) =>
        DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t)
            ? t.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture) : iso;

    private async Task<IReadOnlyList<string>> KitchenMsgTemplatesAsync(
        string locationId, IReadOnlyList<string> defaults)
    {
        // Any failure other than cancellation falls back to the default templates, and
        // cancellation propagates. Without an owner id, storage is never read.
        try
        {
            var ownerId = await Session.Auth.Sessions.CurrentOwnerIdAsync(Session.Life);
            if (string.IsNullOrWhiteSpace(ownerId)) return defaults;
            var doc = System.Text.Json.Nodes.JsonNode.Parse(
                await Session.Storage.DownloadTextAsync(
                    Session.Auth.Sessions.Brand.DataBucket,
                    PosKitchenMsgs.TemplatesPath(ownerId, locationId), Session.Life));
            return PosKitchenMsgs.Effective(PosKitchenMsgs.Templates(doc), defaults);
        }
        catch (Exception e) when (e is not OperationCanceledException) { return defaults; }
    }

    /// <summary>Open the stop-list sheet on the right (520 wide). Closing it resets the
    /// sheet state and drops the reference to it.</summary>
    private void OpenStopList()
    {
        _stopUi = _stopUi.Opened();
        PosStopListSheet sheet = null;
        // The sheet is declared before construction so its close callback can compare against
        // itself. A close from an older sheet must not clear the reference to a newer one.
        sheet = new PosStopListSheet(_shell, Tpl,
            () => Ctl.Taking.Value.Categories, () => _stopUi, SetStopFromList,
            () => { _stopUi = _stopUi.Closed(); if (ReferenceEquals(_stopSheet, sheet)) _stopSheet = null; },
            StopListPrint(), Session.Locale);
        _stopSheet = sheet;
        _shell.Open(sheet, "pos-stop-list", SheetPlacement.Right, 520);
    }

    /// <summary>The sheet's print action, or null when there is no location or the stop-list
    /// document is off for it.</summary>
    private Action StopListPrint()
    {
        var loc = _ui.Location?.Id;
        // With a null or empty location id, or with the stop-list document off, the sheet gets no
        // print action.
        if (loc is null or not { Length: > 0 } || !PosPaperDocs.StopListOn(Session, loc)) return null;
        // The location id is captured when the sheet opens, while the categories are read when
        // print is tapped.
        return () => _ = PosPaperDocs.StopListAsync(Session, loc, Ctl.Taking.Value.Categories);
    }

    /// <summary>Stop/restore from the list sheet, one dish at a time. While one is busy other
    /// taps are ignored; a failure leaves the row in place.</summary>
    private async void SetStopFromList(PosStopRow row, PosStopMode mode)
    {
        // This runs one stop or restore at a time. A tap while another dish is busy is dropped,
        // not queued.
        if (_stopUi.BusyItemId != null) return;
        _stopUi = _stopUi.Started(row.Item.Id);
        _stopSheet?.Refresh();
        string err;
        try { err = await StopFromListAsync(row, mode); }
        catch (Exception e) when (e is not OperationCanceledException) { err = e.Message; }
        // Finished gets null after a success that has already flashed, or the failure message. It
        // returns the next sheet state and an optional flash.
        var (model, flash) = _stopUi.Finished(err);
        _stopUi = model;
        if (flash != null) Session.ShowFlash(flash);
        _stopSheet?.Refresh();
    }

    /// <summary>On success flashes the message and returns null; on failure returns the
    /// message to the caller.</summary>
    private async Task<string> StopFromListAsync(PosStopRow row, PosStopMode mode)
    {
        // On success the flash is shown here and null is returned, so the caller's Finished sees
        // no error.
        var (applied, message) = await StopCoreAsync(row.Item, mode);
        if (applied) Session.ShowFlash(message);
        return applied ? null : message;
    }

    /// <summary>The ★ favorite dock: a few favorites of the first quick-menu tab that has
    /// any, in a horizontal scroller.</summary>
    private Control FavoriteDockRow()
    {
        if (!PosFavorites.BlockShown(_ui.View, "favoriteDock")) return null;
        var (tab, items) = PosFavorites.Dock(
            _ui.View.QuickMenuTabs, PosFavorites.Resolver(_ui.Categories), 6,
            _ui.View.QuickTiles, Ctl.QuickTileNames);
        // A negative tab means no quick-menu tab had favorites, and the dock is then omitted.
        if (tab < 0 || items.Count == 0) return null;
        // The tab index is zero-based and the caption is one-based, so tab 0 is shown as 1.
        var caption = Ux.Caption(Tpl.Favorites.Replace("{n}", (tab + 1).ToString(CultureInfo.CurrentCulture)));
        return Ux.Group("pos-favorite-dock", Ux.Column(2, caption,
            FavoriteButtons(items, key => Ux.Id("pos-favorite-dock-item-" + key))), null);
    }

    /// <summary>Horizontal favorite-dish buttons; unavailable ones are disabled with a tip.</summary>
    private ScrollViewer FavoriteButtons(
        IReadOnlyList<PosFavoriteItem> items, Func<string, string> testId)
    {
        var row = Ux.Row();
        foreach (var f in items)
        {
            var item = f.Item;
            // A favorite is enabled only when it is available and the taking screen does not
            // disable its item.
            var enabled = f.Available && !TakingScreen.IsDisabled(item, _ui);
            // Quick-menu tiles show their authored face and add the tile; dish favorites keep
            // the item name and add the single item.
            var faceText = f.Tile != null ? "★ " + f.Title + (f.Subtitle.Length > 0 ? "\n" + f.Subtitle : "") : "★ " + item.Name;
            var btn = Ux.Button(faceText, testId(f.Key),
                () => { if (f.TileId is { } tileId) TapQuickTile(item, tileId); else TapItem(item); }, ButtonKind.Normal, enabled);
            btn.Margin = new Thickness(0, 0, 6, 4);
            btn.Padding = new Thickness(10, 4, 10, 4);
            // Avalonia hides tooltips on disabled controls unless ShowOnDisabled is set.
            if (!enabled) { ToolTip.SetTip(btn, Tpl.Unavailable); ToolTip.SetShowOnDisabled(btn, true); }
            row.Children.Add(btn);
        }
        return HScroll(row);
    }
}
