/*
 * Builds three parts of the order-taking screen: the function pad of command keys for one layout
 * slot, the workspace badge in the header, and the QR payment flow. The QR command asks
 * QrProvidersReady whether it is available. That method answers from a per-location cached
 * provider snapshot, and LoadQrProvidersAsync refreshes the snapshot in the background and queues
 * a re-render when availability flips. Running the command opens the QrPayAsync dialog. It fetches
 * a payment link, shows it as a QR code here and on the customer screen, then polls the order,
 * waiting three seconds between polls, until the bill is covered, closed elsewhere or the dialog
 * is closed. A covered bill is closed through CloseCoveredAsync, and the "take rest" choice hands
 * the remainder to the regular Pay flow after the dialog has closed.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Auth.UI;
using Garvora.Core.Models;
using Garvora.Pos.App.Ui;
using Garvora.Pos.App.Strings;
using Avalonia.Controls.Primitives;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.App.Session;
using Garvora.Pos.Design.Look;
using Garvora.Pos.Design.Model;
using Garvora.Pos.Display;
using Garvora.Pos.Icons;
using Garvora.Pos.Money;
using Garvora.Core.Support;
using Garvora.UI.Controls;
using System.Globalization;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    /// <summary>Нижняя панель функций для слота. null, если панель не в этом слоте или раздел <c>functionPad</c> пуст.</summary>
    private Control? FunctionPad(string slot)
    {
        // Only the slot named by pad.RenderSlot gets a panel; every other slot gets null, so
        // calling this for each slot yields at most one pad.
        if (Scr.Pad is not { } pad || pad.RenderSlot != slot) return null;
        var ctx = CommandContext();
        // The functionPad commands are evaluated against the same context ctx that PadSplit uses
        // below. If none are listed, no empty group is emitted.
        var pad2 = CommandsIn("functionPad", ctx);
        if (pad2.Count == 0) return null;
        // Есть позиции ячеек: разреженная сетка из дизайнера; иначе — плотная UniformGrid.
        var cellSpans = PadSplit(ctx) is { HasSpans: true } sl ? sl.Cells : null;
        // With designer spans, keys go into a Grid at explicit row and column positions. Without
        // them, a UniformGrid fills keys row by row into pad.Cols columns in command order.
        Panel grid = cellSpans != null
            ? PadCellGrid(pad.Cols, cellSpans)
            : new UniformGrid { Columns = pad.Cols };
        foreach (var c in pad2)
        {
            var b = CommandButton(c);
            var cap = CommandLabel(c.Id);
            // A custom button id takes its icon from the design action. The look built from it has
            // no label, so the caption becomes the key text.
            var act = PosCustomButtons.IsId(c.Id) ? DesignNow?.Actions.GetValueOrDefault(c.Id) : null;
            var look = act != null ? new PosPadKeyLook(null, act.Icon) : pad.KeyLook(c.Id);
            var icon = look?.Icon;
            // A positive badge is appended to the text, e.g. Badge 3 gives "label · 3". A badge of
            // zero or less adds nothing.
            var label = (look?.Label ?? cap) + (c.Badge > 0 ? $" · {c.Badge}" : "");
            var tb = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, TextAlignment = Avalonia.Media.TextAlignment.Center };
            // An icon name that PosIcons cannot parse falls back to the plain text block, so an
            // unknown icon never leaves a key without a caption.
            if (icon != null && PosIcons.TryParse(icon, out var glyph))
            {
                var row = PosActionIcon.Row(glyph, tb);
                row.HorizontalAlignment = HorizontalAlignment.Center;
                b.Content = row;
            }
            else
                b.Content = tb;
            // Подсказка и имя для доступности: своя надпись клавиши или имя действия дизайна
            {
                // A key with its own label gets "label — caption" as tooltip and accessible name,
                // so the command name is still announced. Otherwise a design action's accessible
                // name is used only when it differs from the caption, and a key with neither gets
                // no tooltip.
                var ttl = look?.Label is { } gl ? $"{gl} — {cap}" : null;
                if (ttl is not null) { ToolTip.SetTip(b, ttl); AutomationProperties.SetName(b, ttl); }
                else if (act is not null && act.AccessibleName != cap) { ToolTip.SetTip(b, act.AccessibleName); AutomationProperties.SetName(b, act.AccessibleName); }
            }
            Garvora.Pos.App.Ui.Ux.Role(b, "Pos.Button.Key");
            Garvora.Pos.App.Ui.Ux.Res(b, TemplatedControl.FontFamilyProperty, "Pos.Font.Ui");
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Размер клавиши — токенами темы: крупные клавиши или компактные.
            Garvora.Pos.App.Ui.Ux.Res(b, Layoutable.MinHeightProperty, pad.Large ? "Pos.Size.Target" : "Pos.Size.Chip");
            Garvora.Pos.App.Ui.Ux.Res(b, TemplatedControl.FontSizeProperty, pad.Large ? "Pos.FontSize.Body" : "Pos.FontSize.Label");
            b.Padding = new Avalonia.Thickness(8, 4, 8, 4);
            // Explain returns the element actually added to the grid, so grid positions are set on
            // el while the status goes on the button b.
            var el = Explain(c, b);
            // Matched by command id. In the sparse grid, a command with no cell keeps the Grid
            // defaults of row 0 and column 0.
            var cell = cellSpans?.FirstOrDefault(x => x.Id == c.Id);
            if (cell != null)
            {
                // AutomationProperties.ItemStatus = ширина ячейки в колонках.
                Grid.SetRow(el, cell.Row); Grid.SetColumn(el, cell.Col); Grid.SetColumnSpan(el, cell.Span);
                // A cell spanning 2 columns gets "span=2". Single-column cells carry no status.
                if (cell.Span > 1) AutomationProperties.SetItemStatus(b, "span=" + cell.Span.ToString(CultureInfo.InvariantCulture));
            }
            grid.Children.Add(el);
        }
        var group = Garvora.Pos.App.Ui.Ux.Group("pos-function-pad", grid, PosAppStrings.WinFunctionPadName);
        group.Margin = slot == "aboveTicketDock"
            ? new Avalonia.Thickness(0, 0, 0, 4)               // над рядом вкладок: узкий зазор
            : new Avalonia.Thickness(4, 2, 4, 2);              // иной слот
        return group;
    }

    /// <summary>Сетка плавающих плиток: колонки = pad.cols, строки/позиции — из макета.</summary>
    private static Grid PadCellGrid(int cols, IReadOnlyList<PosPadCell> cells)
    {
        var g = new Grid();
        // Math.Max keeps at least one star column even when cols is 0 or negative.
        for (var i = 0; i < Math.Max(1, cols); i++)
            g.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        // The row count is the highest row index plus one. For example, cells in rows 0 and 2 give
        // three Auto rows, and the empty row 1 takes no height.
        var rows = cells.Count == 0 ? 1 : cells.Max(c => c.Row) + 1;
        for (var r = 0; r < rows; r++)
            g.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        return g;
    }

    /// <summary>Смена ширины панели функций: перерисовка откладывается (QueueRender).</summary>
    private void OnPadWidth()
    {
        // Without a pad there is no layout to redo.
        if (_ui.View.Screen.Pad == null) return;
        QueueRender();   // pad.* сменилась — панель перестроится по новой раскладке
    }

    /// <summary>Бейдж текущей зоны в шапке: тап открывает выбор зоны; скрыт, если переключать нечего.</summary>
    private Control? WorkspaceBadge()
    {
        // The badge is hidden unless the workspace can switch and a current workspace exists.
        if (_ui.View.Workspace is not { CanSwitch: true } ws || ws.Workspace is not { } w) return null;
        // The caption is the workspace label with a "▾" marker. Tapping it opens the workspace
        // sheet through the shell.
        var badge = Garvora.Pos.App.Ui.Ux.Button(w.Label + " ▾", Garvora.Pos.App.Ui.Ux.Id("pos-workspace-badge"),
            () => PosWorkspaceSheet.Open(_shell), ButtonKind.Normal, true);
        badge.Margin = new Avalonia.Thickness(10, 0, 0, 0);
        Garvora.Pos.App.Ui.Ux.Role(badge, "Pos.Chip");
        Garvora.Pos.App.Ui.Ux.Res(badge, Layoutable.MinHeightProperty, "Pos.Size.Chip");
        ToolTip.SetTip(badge, PosAppStrings.WinWorkspaceTitle);
        AutomationProperties.SetName(badge, PosAppStrings.WinWorkspaceCurrent(w.Name));
        return badge;
    }

    // -- QR-оплата ---------
    private QrPayTexts Qr => QrPayTexts.ForLocale(Session.Locale);

    //  Команда «Оплата QR» для меню и functionPad: условия полки приходят в контексте
    //  (провайдеры онлайн-оплаты и сумма к оплате).
    private PosCommandHandler QrPayCommands() => new(
        c => c.With("qr.providers", QrProvidersReady()).With("money.due", MoneyDue),
        label: id => id == "qrPay" ? "📱 " + Qr.Command : null,
        run: id =>
        {
            // Only the "qrPay" id is handled here; every other id returns false.
            if (id != "qrPay") return false;
            CloseTicketSheet();
            // The ticket sheet is closed first, then the dialog flow starts and its task is not
            // awaited.
            QrPayAsync();
            return true;
        });

    /// <summary>Есть ли у текущей точки провайдеры онлайн-оплаты. Устаревший снимок (по точке, с TTL)
    /// обновляется в фоне; по факту смены пункт меню перерисовывается.</summary>
    private bool QrProvidersReady()
    {
        // With no current location, QR payment is reported unavailable and no load starts.
        if (Session.CurrentLocation is not { } loc) return false;
        // A snapshot counts only for the same location. After a location change it is a miss, and
        // the answer stays false until the new load finishes.
        var hit = _qrProviders is { } h && h.Loc == loc.Id;
        var busy = hit && _qrProviders!.Value.Busy;
        var fresh = hit && DateTime.UtcNow - _qrProviders!.Value.At <= QrProvidersTtl;
        // A load starts only when none is running, the snapshot is older than QrProvidersTtl or
        // missing, and the network is online. The busy flag stops repeated renders from stacking
        // loads.
        if (!busy && !fresh && Session.Network.IsOnline()) _ = LoadQrProvidersAsync(loc);
        // A stale but non-empty snapshot still answers true while the refresh runs.
        return hit && _qrProviders!.Value.Providers.Count > 0;
    }
    private async Task LoadQrProvidersAsync(LocationInfo loc)
    {
        // The previous list for the same location is kept during loading, so the menu item does
        // not vanish mid-refresh.
        var prev = _qrProviders is { } h && h.Loc == loc.Id ? h.Providers : Array.Empty<string>();
        // The busy flag is set before the first await, so a QrProvidersReady call made meanwhile
        // does not start a second load.
        _qrProviders = (loc.Id, prev, DateTime.UtcNow, true);
        var providers = prev;
        try
        {
            var flag = loc.OnlinePaymentEnabled;
            var st = await Session.Controller.PaymentStatusesAsync(loc.Id, Session.Life);
            providers = QrPayFlow.Providers(flag, st);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // On failure, providers stays equal to prev, so the last known list survives.
            Session.Log.Warn("qr-pay", "провайдеры онлайн-оплаты точки", ex);
        }
        // A render is queued only when availability flips, e.g. from 0 to 2 providers. A change
        // from 1 to 3 does not re-render.
        var changed = (prev.Count > 0) != (providers.Count > 0);
        // The timestamp is refreshed even after a failed load, so the next attempt waits a full
        // TTL.
        _qrProviders = (loc.Id, providers, DateTime.UtcNow, false);
        if (changed) QueueRender();
    }

    /// <summary>Окно оплаты по QR-коду: ссылка на оплату, опрос заказа до покрытия суммы,
    /// закрытие покрытого счёта или переход к обычному расчёту остатка.</summary>
    private async Task QrPayAsync(IReadOnlyList<string>? bnplMethods = null)
    {
        var t = Qr;
        // A non-null bnplMethods switches the dialog to installment texts, which change the title,
        // the scan hint and the link URL.
        var bt = bnplMethods == null ? null : BnplPayTexts.ForLocale(Session.Locale);
        // A ticket never sent has no bill to pay online yet: the cashier is told, as for new lines not sent.
        if (_ui.TargetOrder is not { } order) { Session.ShowFlash(t.Unsent); return; }
        if (QrPayFlow.UnsentNew(_ui)) { Session.ShowFlash(t.Unsent); return; }
        if (!Session.Network.IsOnline()) { Session.ShowFlash(t.Offline); return; }
        // Both checks apply only when the checkout is a PosCheckout. Either one can veto opening
        // the dialog.
        if (_shell.Checkout is PosCheckout guard && !await guard.PayGuardAsync()) return;
        if (_shell.Checkout is PosCheckout fiscal && !await fiscal.FiscalFirstEntryAsync(PrecheckEntry.QrPay, order)) return;
        var ctl = Session.Controller;
        var currency = ctl.QrPayCurrency(order);
        // The first amount comes from the order total. Each successful poll replaces it with the
        // polled due amount.
        var dueText = Ux.Text(Ux.Price(order.TotalAmount, currency), "Garvora.Text.Title", bold: true);
        var due = Ux.Group("pos-qr-pay-due", dueText);
        var status = Toned(Ux.Text(t.Preparing, "Garvora.Text.Body", bold: true), "Pos.InfoText");
        var statusGroup = Ux.Group("pos-qr-pay-status", status);
        var qrHost = new ContentControl { IsTabStop = false, Focusable = false, HorizontalAlignment = HorizontalAlignment.Center };
        var errorText = Toned(Ux.Text("", "Garvora.Text.Body", bold: true), "Pos.DangerText");
        var error = Ux.Group("pos-qr-pay-error", errorText);
        error.IsVisible = false;
        var scanHint = Ux.Caption(bt?.ScanHint ?? t.ScanHint);
        scanHint.TextWrapping = TextWrapping.Wrap;
        GarvoraDialog? dlg = null;
        // The button only sets this flag and closes the dialog. Pay runs after cleanup, once the
        // dialog is gone.
        var takeRestPicked = false; // остаток берётся обычным расчётом после закрытия окна
        var takeRest = Ux.Button(t.TakeRest, Ux.Id("pos-qr-pay-take-rest"), () =>
        {
            takeRestPicked = true;
            dlg?.RequestClose(false);             // окно закроется; после await — так же, как кнопка закрыть
        }, ButtonKind.Normal, true);
        takeRest.IsVisible = false;               // видна только при частичной оплате
        var body = Ux.Column(8, Ux.Caption(t.DueLabel), due,
            error, qrHost, statusGroup, takeRest, scanHint);
        if (bt != null && bnplMethods!.Count > 0)
        {
            // Плановая оплата: перечень доступных методов под суммой.
            var methods = Ux.Group("pos-qr-pay-bnpl",
                Toned(Ux.Text(BnplPayTexts.Fill(bt.MethodsLine, "methods", string.Join(", ", bnplMethods!)), "Garvora.Text.Body", bold: true), "Pos.InfoText"));
            // The installment methods line is placed directly under the due amount.
            body.Children.Insert(body.Children.IndexOf(due) + 1, methods);
        }
        dlg = new GarvoraDialog
        {
            Title = bt?.Title ?? t.Title,   // «Рассрочка» вместо «Оплата QR-кодом»
            Content = body,
            PrimaryText = t.Close,
            PrimaryTestId = Ux.Id("pos-qr-pay-close"),
            ShowSecondary = false,
            CloseTestId = Ux.Id("pos-qr-pay-dismiss"),
        }.TestId("pos-qr-pay-dialog");
        // open turns false when the dialog closes. The continuation runs on the UI context, so the
        // polling loop sees the change between awaits.
        var open = true;
        var shown = GarvoraDialogs.ShowAsync(this, dlg);
        _ = shown.ContinueWith(_ => open = false, TaskScheduler.FromCurrentSynchronizationContext());
        string? closedFlash = null;
        try
        {
            var fresh = await ctl.FetchCanonAsync(order, Session.Life);
            // Collects the ids of online partial payments already on the order before the dialog
            // opened, so QrPayFlow.Of can count only payments made since then. A part with a null
            // id maps to "".
            IReadOnlySet<string> known = new HashSet<string>((fresh?.PosPayment?.Partials ?? new()).Where(QrPay.IsOnlinePart).Select(p => p.Id ?? ""), StringComparer.Ordinal);
            QrPayLink? link = await ctl.QrPayLinkAsync(order, Session.Locale, Session.Life);
            if (bt != null && link != null) link = link with { Url = BnplPay.BillUrl(link.Url) };
            // If the dialog was closed during the fetches, the method leaves at once, and the
            // finally block still releases the customer screen.
            if (!open) return;
            // Without a link, the error is shown and the dialog stays open until the cashier
            // closes it.
            if (link == null) { ShowText(t.LinkError); status.Text = ""; await shown; return; }
            qrHost.Content = QrCode(link.Url, 240);
            var copy = Ux.Button(t.CopyLink, Ux.Id("pos-qr-pay-copy"), () => _ = CopyLinkAsync(link.Url, t), ButtonKind.Normal, outline: true);
            copy.HorizontalAlignment = HorizontalAlignment.Center;
            body.Children.Insert(body.Children.IndexOf(qrHost) + 1, copy);   // после QR — ссылку можно скопировать
            status.Text = t.Waiting;
            await ShowQrOnCustomerScreenAsync(order, link.Url, t);                         // QR и на экране покупателя
            var closing = false;                  // не закрывать счёт второй раз, пока идёт закрытие
            while (open)
            {
                OrderFile? canon = Session.Network.IsOnline()
                    ? await ctl.FetchCanonAsync(order, Session.Life) : null;   // офлайн — ждём сеть, ничего не закрываем
                if (!open) break;
                if (canon == null) { status.Text = t.Offline; }
                else
                {
                    var st = QrPayFlow.Of(canon, currency, known, canon.Status);   // сумма к оплате могла измениться
                    // DueMinor is divided by 100 for display, e.g. 12345 shows as 123.45.
                    dueText.Text = Ux.Price(st.DueMinor / 100d, currency);
                    takeRest.IsVisible = st.Phase == QrPayPhase.Partial;   // кнопка видна при частичной оплате
                    // If the bill was closed elsewhere, polling stops but the dialog remains until
                    // closed, because of the await on shown below.
                    if (st.ClosedElsewhere) { status.Text = t.ClosedElsewhere; break; }
                    status.Text = st.Phase switch
                    {
                        QrPayPhase.Partial => QrPayTexts.Fill(QrPayTexts.Fill(t.Partial, "paid", Ux.Price(st.OnlineSinceOpenMinor / 100d, currency)), "due", Ux.Price(st.DueMinor / 100d, currency)),
                        QrPayPhase.Covered => "✓ " + t.Covered,
                        _ => t.Waiting
                    };
                    // The closing flag keeps a covered bill from being closed twice while a close
                    // is in flight.
                    if (st.Phase == QrPayPhase.Covered && !closing)
                    {
                        closing = true;
                        // On success, the message is kept for after the dialog and the dialog
                        // closes with true. On failure, the error is shown and the next poll
                        // retries.
                        if (await CloseCoveredAsync(order, t) is { } done) { closedFlash = done; dlg.RequestClose(true); break; }
                        ShowText(t.CloseFailed);
                        closing = false;
                    }
                }
                // The delay is tied to Session.Life. Cancelling it throws
                // OperationCanceledException, which is caught below.
                await Task.Delay(3000, Session.Life);
            }
            // Cleanup waits for the dialog itself to finish closing.
            await shown;
        }
        catch (OperationCanceledException) { /* экран закрыли — тик отменён */ }
        catch (Exception ex)
        {
            Session.Log.Error("qr-pay", "окно QR на оплату", ex);
            // The error is shown only while the dialog is still open to display it.
            if (open) ShowText(t.LinkError);
            await shown;
        }
        finally
        {
            dlg.Content = null;
            try
            {
                // A checkout takes back the screen it held. Without one, the customer screen is
                // shown empty.
                if (_shell.Checkout is { } payLeg) payLeg.ReleaseCustomerScreen();
                else if (Session.CustomerScreen != null) Session.CustomerScreen.Show(Array.Empty<string>());
            }
            catch (Exception ex) { Session.Log.Warn("qr-pay", "экран покупателя", ex); }
        }
        // The flash appears after the dialog is gone so it is not hidden behind it.
        if (closedFlash != null) Session.ShowFlash(closedFlash);
        if (takeRestPicked) Pay();                                        // остаток — обычным расчётом
        return;

        async Task CopyLinkAsync(string url, QrPayTexts t)
        {
            try
            {
                // With no top level or clipboard, the copy silently does nothing.
                if (TopLevel.GetTopLevel(this)?.Clipboard is not { } clip) return;
                await clip.SetTextAsync(url);
                Session.ShowFlash(t.LinkCopied);
            }
            catch (Exception ex) { Session.Log.Warn("qr-pay", "ссылка в буфер", ex); }
        }

        void ShowText(string s)
        {
            errorText.Text = s;
            error.IsVisible = true;
        }
    }

    /// <summary>Показывает счёт с QR-кодом оплаты на экране покупателя.</summary>
    private async Task ShowQrOnCustomerScreenAsync(OrderSummary order, string url, QrPayTexts t)
    {
        var pay = _shell.Checkout;
        // With neither a checkout nor a customer screen, there is nothing to show the QR on.
        if (pay == null && Session.CustomerScreen == null) return;
        try
        {
            // A null bill skips the customer display. The cashier dialog still shows the QR.
            if (await Session.Controller.TableBillAsync(order, Session.Life) is not { } bill) return;
            var taking = Session.Controller.Taking.Value;
            var input = BillCustomerScreen.QrPayInput(bill, new BillCustomerScreen.Labels(
                    Discount: "Discount", Service: "Service charge", Delivery: "Delivery", Packaging: "Packaging",
                    Tip: "Tip", Total: "TOTAL", Due: t.DueLabel, DisplayHint: t.DisplayHint),
                url, t.DisplayHint, taking.View.CustomerScreen, taking.View.Workspace.Workspace?.Id, taking.Location?.DisplayName,
                locale: Session.Locale);
            // A checkout holds the screen until QrPayAsync releases it in its finally block.
            if (pay != null) pay.HoldCustomerScreen(input);
            else Session.CustomerScreen!.Show(input);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Session.Log.Warn("qr-pay", "QR на экране покупателя", ex);
        }
    }

    /// <summary>Закрывает счёт, полностью оплаченный онлайн; ответ — что сказать, когда окно закроется (null — не закрыт).</summary>
    private async Task<string?> CloseCoveredAsync(OrderSummary order, QrPayTexts t)
    {
        var ok = false;
        string? refused = null;
        Garvora.Pos.Host.FiscalSaleOutcome? fiscal = null;
        try
        {
            var shift = await Session.Controller.CurrentShiftAsync(order.LocationId, Session.Life);
            // The order is paid with amount 0 and method "online". Shift id and cashier are passed
            // only when a shift exists. The callbacks set ok or refused.
            fiscal = await Session.Controller.PayOrderAsync(new PosPayRequest(order, 0, "online", shift?.Id, shift?.Cashier?.Sub, _shell.Models.Operator.BuildAudit()),
                onDone: () => ok = true, onRefused: r => refused = r, life: Session.Life);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { Session.Log.Error("qr-pay", "закрыть счёт, оплаченный онлайн", ex); }
        // A refusal reason is flashed. Returning null makes the caller show CloseFailed and
        // retry.
        if (refused != null) Session.ShowFlash(refused);
        // Only a successful close notifies the checkout that payment happened outside its sheet.
        if (ok && _shell.Checkout is PosCheckout checkout) checkout.NotifyPaidOutsideSheet();
        // A register receipt that failed is said instead: the sale waits in the unprinted sales.
        return !ok ? null : fiscal is { Ok: false } f ? Session.Controller.Texts.FiscalFailed + ": " + f.Error : "✓ " + t.Covered;
    }

    /// <summary>Квадратный QR-код окна оплаты на белой подложке.</summary>
    private static Control QrCode(string text, double size, string testId = "pos-qr-pay-img")
    {
        var qr = new QrCodeView { Payload = text, Width = size, Height = size };
        // The white padded border keeps the dark modules of the code against a light background
        // whatever the theme.
        var frame = new Border { Background = Avalonia.Media.Brushes.White, Padding = new Avalonia.Thickness(8), CornerRadius = new Avalonia.CornerRadius(8),
            Child = qr };
        return Ux.Group(testId, frame, "QR");
    }
}
