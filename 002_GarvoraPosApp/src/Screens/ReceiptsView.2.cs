/*
 * Shows the sales history as a sheet, plus a nested refund or exchange form for one receipt, and
 * rebuilds the whole body from the model's state on every change. Render reads the current
 * ReceiptsUiState and shows banners, then either the list page or the refund page, depending on
 * whether a refund target is set. The form's inputs (quantity boxes, reason box, payment method,
 * restock choice) are kept in fields across rebuilds while the target's Id stays the same, and
 * they are reset when it changes. Form turns those inputs into a RefundForm, which drives the
 * rendering, and Confirm hands the result to the model. Control handles saved during rendering are
 * later updated in place by UpdateLive.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Threading;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Money;
using Garvora.Pos.Sync;

namespace Garvora.Pos.App.Screens;

public sealed partial class ReceiptsView : UserControl, IPosSheet
{
    /// <summary>
    /// Used to close the sheet and to check whether a cash taking is open before offering exchange.
    /// </summary>
    private readonly PosShell _shell;
    private readonly PosReceiptsModel _model;
    /// <summary>
    /// Cleared and refilled by every Render; the only child content inside the sheet frame.
    /// </summary>
    private readonly StackPanel _body = new StackPanel();

    // Форма возврата: для какого чека собрана и что уже введено.
    private string? _formFor;
    /// <summary>
    /// Quantity boxes keyed by item Idx, reused across renders so typed text and focus survive a
    /// rebuild; emptied only when a different receipt is targeted.
    /// </summary>
    private readonly Dictionary<int, TextBox> _qty = new Dictionary<int, TextBox>();
    /// <summary>
    /// Created once and re-parented on each render, so its text persists for as long as the form is
    /// for the same receipt.
    /// </summary>
    private readonly TextBox _reason;
    /// <summary>
    /// Seeded from RefundForm's DefaultMethod when a form starts, then changed only through
    /// SetMethod.
    /// </summary>
    private ReceiptPayMethod _method;
    /// <summary>
    /// Stays null until the cashier clicks the restock checkbox; it is passed to RefundForm.Of
    /// together with the quantities.
    /// </summary>
    private bool? _restockManual;

    // Точечно обновляемые узлы живой строки формы.
    private CheckBox? _restock;
    private TextBlock? _total;
    private Control? _exceeds;
    private Button? _confirm;
    private WrapPanel? _reasonChips;

    public ReceiptsView(PosShell shell, PosReceiptsModel model)
    {
        _shell = shell;
        _model = model;
        _reason = Ux.Input(Ux.Id("refund-reason"), PosAppStrings.PosRefundReasonPlaceholder, "");
        // Rebuilds the chips on every edit so the highlighted chip follows the text, whether it
        // was typed or set by a chip.
        _reason.TextChanged += (_, _) => RenderReasonChips();
        var close = () => shell.Close(this);
        Content = PosSheet.Frame(PosAppStrings.PosReceiptsHistory, _body, close, "receipts-sheet");
        // Subscribes on Loaded rather than in the constructor and renders immediately, so the view
        // picks up the state as it is when shown.
        Loaded += (_, _) =>
        {
            model.State.Changed += OnState;
            Render();
        };
        // Unsubscribing on Unloaded stops state changes from rebuilding a view that is no longer
        // shown.
        Unloaded += (_, _) => model.State.Changed -= OnState;
    }

    /// <summary>
    /// Each change is queued to the UI thread before the full rebuild, so state raised from another
    /// thread never touches controls directly.
    /// </summary>
    private void OnState(ReceiptsUiState _) => Dispatcher.UIThread.Post(Render);

    // IPosSheet.
    public bool OnBack()
    {
        // On the list page back is not handled here, so false is returned.
        if (_model.State.Value.RefundTarget == null)
        {
            return false;
        }
        _model.CloseRefund(); // возврат — вложенная страница, назад — на список
        return true;
    }

    public bool OnEnter()
    {
        // При пустых полях кнопка недоступна — Enter гасится, чужой диалог не выполняется.
        if (_confirm is not { IsEnabled: true })
        {
            return false;
        }
        Confirm();
        return true;
    }

    private void Render()
    {
        // Captured before clearing, because clearing removes the focused box from the tree; the
        // reused quantity and reason boxes can then be refocused.
        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as TextBox;
        var st = _model.State.Value;
        _body.Children.Clear();
        // Reset so OnEnter finds no button on the list page; RefundPage sets it again.
        _confirm = null;
        // Banners stack in a fixed order (error, success, warning), each with an 8-unit bottom
        // gap.
        if (st.Error is { } err)
        {
            _body.Children.Add(Gap(Ux.Banner(err, BannerTone.Error), 8));
        }
        if (st.Message is { } ok)
        {
            _body.Children.Add(Gap(Ux.Banner(ok, BannerTone.Success), 8));
        }
        if (st.Warning is { } warn)
        {
            _body.Children.Add(Gap(Ux.Banner(warn, BannerTone.Warning), 8));
        }
        if (st.RefundTarget is { } target)
        {
            RefundPage(st, target);
        }
        else
        {
            // Forgetting the form target makes reopening the same receipt start with empty inputs.
            _formFor = null;
            ListPage(st);
        }
        // Refocuses only if the box was re-attached by this render. It is queued at input priority
        // so it runs after the rebuild has finished.
        if (focused != null && focused.Parent != null)
        {
            Dispatcher.UIThread.Post(() => focused.Focus(), DispatcherPriority.Input);
        }
    }

    private void ListPage(ReceiptsUiState st)
    {
        // Незавершённые возвраты: состояние шагов + Продолжить/Удалить.
        if (st.Unfinished.Count > 0)
        {
            UnfinishedRefunds(st);
        }
        var list = st.Receipts;
        // The loading text appears only before any list exists; while reloading, the previous list
        // stays visible.
        if (st.Loading && list == null)
        {
            _body.Children.Add(Ux.Muted(PosAppStrings.PosLoading));
            return;
        }
        if (list == null || list.Count == 0)
        {
            _body.Children.Add(Ux.Muted(PosAppStrings.PosNoReceipts));
            return;
        }
        foreach (var r in list)
        {
            _body.Children.Add(ReceiptRow(r, list, st.Busy));
            _body.Children.Add(Ux.Divider());
        }
    }

    private Control ReceiptRow(Receipt r, IReadOnlyList<Receipt> all, bool busy)
    {
        // Only sale receipts get a refund state and action buttons; RefundStateOf is given the
        // whole list together with the receipt.
        bool sale = r.Type == "sale";
        RefundState? rs = sale ? ReceiptsMath.RefundStateOf(r, all) : null;
        var meta = new StackPanel();
        meta.Children.Add(Ux.Text(PosAppStrings.PosReceiptNumberLabel + " #" + r.Number, "Garvora.Text.Body", Bold: true));
        var parts = new List<string> { IssuedAt(r.IssuedAt) };
        if (!string.IsNullOrWhiteSpace(r.Cashier.Name))
        {
            parts.Add(r.Cashier.Name);
        }
        string? opName = r.Audit?.Operator?.Name;
        if (!string.IsNullOrWhiteSpace(opName))
        {
            parts.Add(opName);
        }
        meta.Children.Add(Ux.Caption(string.Join(" · ", parts)));
        // Явная статусная строка возврата, не только цвет.
        if (rs == RefundState.Partial)
        {
            meta.Children.Add(Ux.Caption(PosAppStrings.PosPartiallyRefunded));
        }
        else if (rs == RefundState.Full)
        {
            meta.Children.Add(Ux.Caption(PosAppStrings.PosFullyRefunded));
        }

        // Negative totals are shown in red.
        var total = Ux.Text(Ux.Price(r.Total, _model.Currency), "Garvora.Text.Body",
            r.Total < 0 ? Ux.Rgb(0xB91C1C) : null);
        var head = Ux.Split(meta, total);

        var row = new StackPanel { Margin = new Avalonia.Thickness(0, 8) };
        row.Children.Add(head);
        // Fully refunded sales get no buttons, and buttons are created disabled while the model is
        // busy.
        if (sale && rs != RefundState.Full)
        {
            var buttons = new List<Control>
            {
                Ux.Button(PosAppStrings.PosRefund, Ux.Id("receipt-refund-" + r.Id),
                    () => _model.OpenRefund(r, RefundMode.Refund), ButtonKind.Normal, !busy)
            };
            // Обмен — только при открытой кассе.
            if (_shell.Taking != null)
            {
                var exchangeButton = Ux.Button(PosAppStrings.PosExchange, Ux.Id("receipt-exchange-" + r.Id),
                    () => _model.OpenRefund(r, RefundMode.Exchange), ButtonKind.Normal, !busy);
                exchangeButton.Margin = new Avalonia.Thickness(8, 0, 0, 0);
                buttons.Add(exchangeButton);
            }
            var actionsRow = Ux.Row(buttons.ToArray());
            actionsRow.Margin = new Avalonia.Thickness(0, 6, 0, 0);
            row.Children.Add(actionsRow);
        }
        // The group carries a per-receipt automation id and the receipt number as its accessible
        // name.
        return Ux.Group("receipt-row-" + r.Id, row, PosAppStrings.PosReceiptNumberLabel + " #" + r.Number);
    }

    private void UnfinishedRefunds(ReceiptsUiState st)
    {
        var body = new StackPanel { Margin = new Avalonia.Thickness(0, 0, 0, 12) };
        body.Children.Add(Ux.Section(PosAppStrings.WinRefundUnfinished));
        foreach (var saga in st.Unfinished)
        {
            var group = new StackPanel { Margin = new Avalonia.Thickness(0, 6, 0, 6) };
            // Prefers the absolute total of the refund receipt when one exists; for example a
            // refund total of -350 shows as 350. Otherwise it uses the saga's own amount.
            double amt = saga.Refund != null ? System.Math.Abs(saga.Refund.Total) : saga.Amount;
            group.Children.Add(Ux.Split(
                Ux.Text(PosAppStrings.PosRefundForReceipt + " #" + (saga.Sale?.Number.ToString(
            System.Globalization.CultureInfo.InvariantCulture) ?? "—"), "Garvora.Text.Body", Bold: true),
                Ux.Text(Ux.Price(amt, _model.Currency), "Garvora.Text.Body", Bold: true)));
            // The registry and fiscal steps are always listed, with cash in between when present,
            // giving a caption such as "dd.MM HH:mm · registry ✓ · fiscal ⏳".
            var phases = new List<string>
            {
                PosAppStrings.WinRefundPhaseRegistry + " " + Mark(saga.Registry),
            };
            // Шаг кассы показываем, только если он не пропущен.
            if (saga.Cash != RefundStep.Skipped)
            {
                phases.Add(PosAppStrings.WinRefundPhaseCash + " " + Mark(saga.Cash));
            }
            phases.Add(PosAppStrings.WinRefundPhaseFiscal + " " + Mark(saga.Fiscal));
            group.Children.Add(Ux.Caption(IssuedAt(saga.CreatedAt) + " · " + string.Join(" · ", phases)));
            var actions = new List<Control>
            {
                Ux.Button(PosAppStrings.WinRefundContinue, Ux.Id("refund-saga-continue-" + saga.Id),
                    () => _ = _model.ContinueRefundAsync(saga), ButtonKind.Primary, !st.Busy)
            };
            // Удалить можно, пока регистрация не принята; после — только продолжить.
            if (!saga.RegistryAccepted)
            {
                var discardButton = Ux.Button(PosAppStrings.WinRefundDiscard, Ux.Id("refund-saga-discard-" + saga.Id),
                    () => _ = _model.DiscardRefundAsync(saga), ButtonKind.Normal, !st.Busy);
                discardButton.Margin = new Avalonia.Thickness(8, 0, 0, 0);
                actions.Add(discardButton);
            }
            var actionsRow = Ux.Row(actions.ToArray());
            actionsRow.Margin = new Avalonia.Thickness(0, 6, 0, 0);
            group.Children.Add(actionsRow);
            body.Children.Add(Ux.Group("refund-saga-" + saga.Id, group, PosAppStrings.WinRefundUnfinished));
            body.Children.Add(Ux.Divider());
        }
        _body.Children.Add(Ux.Group("refund-sagas", body, PosAppStrings.WinRefundUnfinished));
    }

    /// <summary>
    /// Several steps share a mark: Unknown and NeedAttention show "?", Skipped and Pending show
    /// "—", and any unlisted value shows "…".
    /// </summary>
    private static string Mark(RefundStep step) => step switch
    {
        RefundStep.Done => "✓",
        RefundStep.InFlight => "⏳",
        RefundStep.Unknown or RefundStep.NeedAttention => "?",
        RefundStep.Failed => "✕",
        RefundStep.Skipped or RefundStep.Pending => "—",
        _ => "…",
    };

    /// <summary>
    /// Parses with round-trip kind, converts to local time and formats as day.month hours:minutes;
    /// text that fails to parse is shown unchanged.
    /// </summary>
    private static string IssuedAt(string iso)
        => System.DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var t)
            ? t.ToLocalTime().ToString("dd.MM HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            : iso;

    private void RefundPage(ReceiptsUiState st, Receipt target)
    {
        bool exchange = st.RefundMode == RefundMode.Exchange;
        // Comparing by Id keeps inputs across re-renders of the same receipt.
        if (_formFor != target.Id)
        {
            _formFor = target.Id; // другой чек — форма заводится заново
            _qty.Clear();
            _reason.Text = "";
            _restockManual = null;
            // The default method comes from a form built with no quantities and no manual restock
            // choice.
            _method = RefundForm.Of(target, st.Receipts, new Dictionary<int, string>(), null).DefaultMethod;
        }
        // Computed once from the current inputs and used for remaining quantities and the restock
        // default. The refund-all handler captures this instance, so it fills in the remaining
        // amounts as they were at render time.
        var form = Form(target);

        var back = Ux.Button("← " + PosAppStrings.PosBack, null, _model.CloseRefund, ButtonKind.Normal, true);
        var title = Ux.Text(exchange ? PosAppStrings.PosExchange : PosAppStrings.PosRefund,
            "Garvora.Text.Title", Bold: true);
        title.Margin = new Avalonia.Thickness(12, 0, 0, 0);
        title.VerticalAlignment = VerticalAlignment.Center;
        _body.Children.Add(Ux.Row(back, title));
        _body.Children.Add(Ux.Caption(PosAppStrings.PosRefundForReceipt + " #" + target.Number));
        _body.Children.Add(Gap(Ux.Caption(exchange ? PosAppStrings.PosExchangeHint : PosAppStrings.PosRefundHint), 12));
        _body.Children.Add(Ux.Wide(Ux.Button(PosAppStrings.PosRefundFull, Ux.Id("refund-all"), () =>
        {
            // Подставляет весь остаток по каждой позиции.
            foreach (var it in target.Items)
            {
                // Only items that already have a box are filled. Setting Text raises TextChanged,
                // which refreshes the live totals.
                if (_qty.TryGetValue(it.Idx, out var q))
                {
                    q.Text = Qty(form.Remaining.GetValueOrDefault(it.Idx));
                }
            }
        }, ButtonKind.Normal, true), 12));

        foreach (var it in target.Items)
        {
            double soldRem = form.Remaining.GetValueOrDefault(it.Idx);
            // A tolerance absorbs floating-point leftovers; an item with about 1e-10 remaining is
            // treated as fully returned.
            if (soldRem <= 1e-9)
            {
                continue; // полностью возвращённую позицию не предлагаем
            }
            // The TextChanged handler is attached only when the box is created, so repeated
            // renders never stack handlers.
            if (!_qty.TryGetValue(it.Idx, out var box))
            {
                box = Ux.Input(Ux.Id("refund-qty-" + it.Idx), it.Name, "", false, true);
                box.Width = 96;
                box.TextChanged += (_, _) => UpdateLive(target);
                _qty[it.Idx] = box;
            }
            // An Avalonia control can have only one parent, so the box must leave the row built by
            // the previous render.
            Detach(box);
            var desc = new StackPanel();
            desc.Children.Add(Ux.Text(it.Name, "Garvora.Text.Body"));
            var details = new List<string>();
            if (!string.IsNullOrWhiteSpace(it.Options))
            {
                details.Add(it.Options);
            }
            details.Add(Qty(soldRem) + " " + PosAppStrings.PosRefundRemaining);
            details.Add(Ux.Price(it.UnitPrice, _model.Currency));
            desc.Children.Add(Ux.Caption(string.Join(" · ", details)));
            var itemRow = Ux.Split(desc, box);
            itemRow.Margin = new Avalonia.Thickness(0, 4, 0, 4);
            _body.Children.Add(itemRow);
        }

        // Способ возврата денег: наличные или карта.
        _body.Children.Add(Gap(Ux.Section(PosAppStrings.PosRefundMethod), 0, 12));
        // Each option carries its selected flag at build time, so picking one calls SetMethod,
        // which triggers a full re-render.
        _body.Children.Add(Ux.Segmented(Ux.Id("refund-method"), PosAppStrings.PosRefundMethod, new[]
        {
            (PosAppStrings.PosPaymentCash, _method == ReceiptPayMethod.Cash, (System.Action)(() => SetMethod(ReceiptPayMethod.Cash))),
            (PosAppStrings.PosPaymentCard, _method == ReceiptPayMethod.Card, (System.Action)(() => SetMethod(ReceiptPayMethod.Card))),
        }));
        _restock = null;
        if (!exchange)
        {
            // The initial tick comes from the computed form; after a click, the manual value is
            // fed back into every later form.
            var cb = new CheckBox { IsChecked = form.Restock, VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(0, 0, 8, 0) };
            cb.Click += (_, _) => _restockManual = cb.IsChecked == true;
            var tl = Ux.Column(0,
                Ux.Text(PosAppStrings.RefundRestockLabel, "Garvora.Text.Body"),
                Ux.Caption(PosAppStrings.RefundRestockHint));
            var panel = new DockPanel { Margin = new Avalonia.Thickness(0, 8, 0, 0) };
            DockPanel.SetDock(cb, Avalonia.Controls.Dock.Left);
            panel.Children.Add(cb);
            panel.Children.Add(tl);
            AutomationProperties.SetName(cb, PosAppStrings.RefundRestockLabel);
            _body.Children.Add(Ux.Group("refund-restock", panel, PosAppStrings.RefundRestockLabel));
            _restock = cb;
        }

        // Быстрые причины — подставляют текст в поле причины.
        _reasonChips = new WrapPanel { Margin = new Avalonia.Thickness(0, 12, 0, 0) };
        _body.Children.Add(_reasonChips);
        RenderReasonChips();
        _body.Children.Add(Ux.Labeled(PosAppStrings.PosRefundReasonPlaceholder, Detach(_reason)));

        // These handles let UpdateLive change the total, the over-limit warning and the button
        // without rebuilding the page.
        _total = Ux.Text("", "Garvora.Text.Section", Bold: true);
        _body.Children.Add(Gap(Ux.Split(
            Ux.Text(PosAppStrings.PosRefundTotal, "Garvora.Text.Section"),
            Ux.Group("refund-total", _total, PosAppStrings.PosRefundTotal)), 0, 12));
        var warn = Ux.Text(PosAppStrings.PosRefundExceeds, "Garvora.Text.Caption", Ux.Rgb(0xB91C1C), false, true);
        _exceeds = warn;
        _body.Children.Add(warn);
        // While busy the label becomes "…".
        _confirm = Ux.Button(st.Busy ? "…" : (exchange ? PosAppStrings.PosExchangeProceed : PosAppStrings.PosRefundConfirm),
            Ux.Id("refund-confirm"), Confirm, ButtonKind.Primary, true);
        _body.Children.Add(Gap(Ux.Wide(_confirm), 0, 12));

        // Runs last, once every handle it updates has been assigned.
        UpdateLive(target);
    }

    /// <summary>Собирает расчёт формы из введённых количеств и отметки возврата на склад.</summary>
    private RefundForm Form(Receipt target) => RefundForm.Of(target, _model.State.Value.Receipts,
        _qty.ToDictionary(kv => kv.Key, kv => kv.Value.Text ?? ""), _restockManual);

    /// <summary>
    /// Rebuilds the form from the latest state and inputs rather than using the render-time copy,
    /// and silently ignores the call when CanConfirm refuses.
    /// </summary>
    private void Confirm()
    {
        if (_model.State.Value.RefundTarget is not { } target)
        {
            return;
        }
        var form = Form(target);
        if (!form.CanConfirm(_model.State.Value.Busy))
        {
            return;
        }
        bool exchange = _model.State.Value.RefundMode == RefundMode.Exchange;
        // Exchanges pass null for restock, since no checkbox exists in that mode.
        _ = _model.ConfirmRefundAsync(form.Wanted, form.Full, _reason.Text ?? "",
            _method, exchange ? null : form.Restock);
    }

    /// <summary>
    /// A full render is needed because the segmented control only reflects the selection it was
    /// built with; the inputs survive because the form target is unchanged.
    /// </summary>
    private void SetMethod(ReceiptPayMethod m)
    {
        _method = m;
        Render();
    }

    /// <summary>
    /// A chip is highlighted only when the reason text equals its label exactly. Clicking a chip
    /// sets the text, and the resulting TextChanged rebuilds the chips with the new highlight.
    /// </summary>
    private void RenderReasonChips()
    {
        if (_reasonChips == null)
        {
            return;
        }
        _reasonChips.Children.Clear();
        var reasons = new[]
        {
            PosAppStrings.PosReasonCashierError,
            PosAppStrings.PosReasonGuestDecline,
            PosAppStrings.PosReasonDishDefect,
            PosAppStrings.PosReasonLongWait,
            PosAppStrings.PosReasonTestTraining,
        };
        for (int i = 0; i < reasons.Length; i++)
        {
            string label = reasons[i];
            _reasonChips.Children.Add(Ux.Chip(label, _reason.Text == label, null, () =>
            {
                _reason.Text = label;
            }));
        }
    }

    /// <summary>
    /// Values within 1e-9 of a whole number print as integers, so 2.0000000001 becomes "2"; other
    /// values go through CashShiftMath.Round2. Both use invariant culture, so the decimal separator
    /// is a dot.
    /// </summary>
    private static string Qty(double v)
        => System.Math.Abs(v - System.Math.Round(v)) < 1e-9
            ? System.Math.Round(v).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : CashShiftMath.Round2(v).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Снимает элемент с прежнего родителя, чтобы его можно было разместить заново.</summary>
    private static T Detach<T>(T el) where T : Control
    {
        // Only panel parents are handled; a control under any other parent is returned still
        // attached.
        if (el.Parent is Panel p)
        {
            p.Children.Remove(el);
        }
        return el;
    }

    /// <summary>Задаёт вертикальные отступы элемента.</summary>
    private static Control Gap(Control el, double bottom, double top = 0)
    {
        el.Margin = new Avalonia.Thickness(0, top, 0, bottom);
        return el;
    }
}
