/*
 * Shows the receipt history sheet. It has a filtered, row-recycling receipt list, a refund or
 * exchange form for one chosen receipt, a separate form for refunds without a receipt, and rows
 * for unfinished refund sagas and payment-adjust debts. State changes from PosReceiptsModel and
 * RefundNoReceiptFlow are posted to the UI thread. There Render picks one page in priority order:
 * no-receipt form, then list, then refund form or empty page. Text boxes are created once, kept in
 * fields or dictionaries, then detached and re-added on each rebuild, so typed text and focus
 * survive. Subscriptions live between Loaded and Unloaded, and the scanner is claimed only while
 * the no-receipt form is open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.Media;
using Garvora.Core.Platform;
using Garvora.Core.Support;
using Garvora.Auth;
using Garvora.Orders.Hall;
using Garvora.Orders.Pay;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Scan;
using Garvora.Pos.App.Strings;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Money;
using Garvora.Pos.Money.PaymentAdjust;
using Garvora.Pos.Money.NetworkReturn;
using Garvora.Pos.Money.StoreCredit;
using Garvora.Pos.Money.GiftReceipt;
using Garvora.Pos.Scan;
using Garvora.Pos.Sync;
using Garvora.Sync;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// История чеков и возврат. Прежде, если прозрачный движок сдачи сам провёл возврат, ККТ не
/// получал чек: он попадал в офлайн-очередь и печатался только при переподключении. Теперь
/// каждый возврат ведётся через <see cref="RefundSaga"/>, каждый шаг идемпотентен, а
/// незавершённые возвраты видны на экране и продолжаются.
/// </summary>
public sealed partial class ReceiptsView : UserControl, IPosSheet
{
    /// <summary>
    /// Supplies the session, scanner claims, the order-taking view and the dialog-open flag; the
    /// sheet's close button goes through shell.Close(this).
    /// </summary>
    private readonly PosShell _shell;
    /// <summary>
    /// Owns the receipts state, the saved filter, the refund target and every refund operation; the
    /// view reads State and calls methods, and installs its own dialog callbacks into it in the
    /// constructor.
    /// </summary>
    private readonly PosReceiptsModel _model;
    /// <summary>
    /// Root of the sheet content; every page clears and refills it, except the list page, which
    /// keeps its three reusable panels attached between renders.
    /// </summary>
    private readonly StackPanel _body = new();

    // Черновик возврата для открытого чека. Ключуется на id, чтобы переоткрытие под
    // другой чек не подтянуло прошлые отметки.
    private string? _formFor;
    /// <summary>
    /// Quantity boxes keyed by the receipt item's Idx, created lazily by RefundPage and kept across
    /// renders so typed values survive the rebuild after each saga step.
    /// </summary>
    private readonly Dictionary<int, TextBox> _qty = [];
    private readonly TextBox _reason;
    /// <summary>
    /// Refund method of the open draft; taken from the form's default when a new target opens, and
    /// possibly switched to Giftcard by CreditFormOpened.
    /// </summary>
    private ReceiptPayMethod _method;
    /// <summary>
    /// Null until the cashier clicks the restock box; after that the clicked value overrides the
    /// form's own restock decision inside Form().
    /// </summary>
    private bool? _restockManual;
    /// <summary>
    /// Set by RefundPage only outside exchange mode; null otherwise.
    /// </summary>
    private CheckBox? _restock;
    /// <summary>
    /// These three are recreated on every RefundPage pass; _total starts empty and UpdateLive fills
    /// it.
    /// </summary>
    private TextBlock? _total;
    private Control? _exceeds;
    /// <summary>
    /// Non-null only while a refund form is drawn; OnEnter confirms only when it exists and is
    /// enabled, and Render clears it first.
    /// </summary>
    private Button? _confirm;
    /// <summary>
    /// Null until the first refund page, so RenderReasonChips does nothing when the reason box
    /// changes outside that page.
    /// </summary>
    private WrapPanel? _reasonChips;

    /// <summary>
    /// Row-recycling list panel fed by five callbacks: create a cell, bind a receipt to a cell, a
    /// change signature, a layout shape key and a height estimate for that shape.
    /// </summary>
    private readonly ReceiptsListPanel _rows;
    /// <summary>
    /// The receipts list instance the lookups below were built from; Reindex compares by reference
    /// and skips the work when it is the same list.
    /// </summary>
    private IReadOnlyList<Receipt>? _indexed;
    /// <summary>
    /// Coalesces keystroke-driven refreshes: while true, a RenderList is already posted and further
    /// requests add nothing.
    /// </summary>
    private bool _listQueued;
    /// <summary>
    /// Key of the last filter bar build; Render rebuilds the bar only when FiltersKey returns
    /// something different.
    /// </summary>
    private string? _filtersKey;
    /// <summary>
    /// True while _body holds the list page's panels; every other page clears it, so the next list
    /// render reattaches _top, the filter bar and the list.
    /// </summary>
    private bool _listShown;
    /// <summary>
    /// The four text filters are built once from the saved filter and moved into the current filter
    /// bar with Detach on each rebuild.
    /// </summary>
    private readonly TextBox _search;
    private readonly TextBox _table;
    private readonly TextBox _item;
    private readonly TextBox _last4;
    /// <summary>
    /// Whether the extra filters panel is expanded; it starts open when the saved filter already
    /// has extra criteria.
    /// </summary>
    private bool _moreOpen;
    /// <summary>
    /// Both are recreated by RenderFilters and updated in place by RenderList; null before the
    /// first filter bar build.
    /// </summary>
    private TextBlock? _count;
    private Button? _moreBtn;
    private readonly StackPanel _filterBar = new();
    private readonly StackPanel _list = new();
    /// <summary>
    /// Lookups rebuilt by Reindex: receipt by id (first one wins for a duplicate id), refund
    /// receipts grouped by the sale id they refund, and a cache of computed refund state per sale
    /// id.
    /// </summary>
    private Dictionary<string, Receipt> _byId = new(StringComparer.Ordinal);
    private Dictionary<string, List<Receipt>> _refundsOf = new(StringComparer.Ordinal);
    private Dictionary<string, RefundState> _refundState = new(StringComparer.Ordinal);

    /// <summary>
    /// Wires the no-receipt flow and its boxes, installs the confirmation, refund question and
    /// credit dialogs into the model, builds filter boxes from the saved filter and frames the
    /// sheet; the first Render waits for Loaded.
    /// </summary>
    public ReceiptsView(PosShell shell, PosReceiptsModel model)
    {
        _shell = shell;
        _model = model;
        // Must come before the boxes below, whose labels come from the flow's texts; FreePorts
        // hands it session values as lambdas read at call time.
        _free = new RefundNoReceiptFlow(FreePorts(shell, model));
        RefundNoReceiptTexts texts = _free.T;
        _freeSearch = Ux.Input(Ux.Id("refund-free-search"), texts.SearchLabel);
        // Each keystroke edits the flow's form; when the query already equals the text, the same
        // form instance is returned, so writing back an identical value creates no new form.
        _freeSearch.TextChanged += (_, _) =>
        {
            string q = _freeSearch.Text ?? "";
            _free.Edit(f => f.Query == q ? f : f with { Query = q });
        };
        _freeReason = Ux.Input(Ux.Id("refund-reason"), texts.Reason);
        _freeReason.TextChanged += (_, _) =>
        {
            string r = _freeReason.Text ?? "";
            _free.Edit(f => f.Reason == r ? f : f with { Reason = r });
        };
        // Подтверждения — через общий диалог оболочки.
        _model.AskConfirm = (title, message, ok) =>
        {
            GarvoraDialog dialog = new GarvoraDialog
            {
                Title = title,
                Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 460 },
                PrimaryText = ok,
                SecondaryText = PosAppStrings.PosCancel,
                IsDestructive = true,
                PrimaryTestId = Ux.Id("refund-sv-confirm"),
            };
            return GarvoraDialogs.ShowAsync(this, dialog);
        };
        // AskRefundAsync is publicly settable, so this default can be replaced; both refund paths
        // await it before submitting.
        AskRefundAsync = ShowRefundAskAsync;
        // ShowCreditIssuedAsync marshals onto the UI thread itself, so the model may call it from
        // any thread.
        _model.ShowCreditIssued = ShowCreditIssuedAsync;
        _reason = Ux.Input(Ux.Id("refund-reason"), PosAppStrings.PosRefundReasonPlaceholder);
        // Chips highlight by exact text match, so they are redrawn on every reason edit, typed or
        // picked.
        _reason.TextChanged += (_, _) => RenderReasonChips();
        // The saved filter seeds every box and the initial open state of the extra panel.
        ReceiptFilter saved = model.Filter;
        _moreOpen = saved.ExtraCount > 0;
        _search = FilterInput("pos-receipts-search", PosAppStrings.ServiceReceiptsSearch, saved.Query, (f, v) => f with { Query = v });
        _table = FilterInput("pos-receipts-table", PosAppStrings.ServiceReceiptsTable, saved.Table, (f, v) => f with { Table = v });
        _item = FilterInput("pos-receipts-item", PosAppStrings.ServiceReceiptsItem, saved.Item, (f, v) => f with { Item = v });
        // The last-four box takes digits only, at most four of them.
        _last4 = FilterInput("pos-receipts-last4", PosAppStrings.ServiceReceiptsLast4, saved.Last4, (f, v) => f with { Last4 = v }, true, 4);
        _rows = new(
            CreateRow,
            BindRow,
            RowSignature,
            RowShape,
            RowEstimate);

        // The frame scrolls the whole body; its close action asks the shell to close this sheet.
        Content = PosSheet.Frame(PosAppStrings.PosReceiptsHistory, _body, () => shell.Close(this), "receipts-sheet", scrolls: true);

        // Subscribing on Loaded and rendering at once also picks up any state change made while
        // the control was out of the tree.
        Loaded += (_, _) =>
        {
            model.State.Changed += OnState;
            _free.State.Changed += OnFreeState;
            Render();
        };
        // Handlers are removed so an unloaded view no longer rebuilds on model changes.
        Unloaded += (_, _) =>
        {
            model.State.Changed -= OnState;
            _free.State.Changed -= OnFreeState;
        };
    }

    /// <summary>
    /// Changes may arrive off the UI thread; the posted Render reads the current value, so the
    /// argument is ignored.
    /// </summary>
    private void OnState(ReceiptsUiState _) => Dispatcher.UIThread.Post(Render);

    /// <summary>
    /// Rebuilds only when the form's shape changed. Otherwise FreeLive patches boxes, total and the
    /// confirm button in place. For example, typing 2 in a quantity box changes QtyText but not the
    /// shape string, so the caret is not lost.
    /// </summary>
    private void OnFreeState(RefundNoReceiptUi _)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (FreeShape(_free.State.Value) != _freeShape) Render();
            else FreeLive();
        });
    }

    /// <summary>
    /// Returns true when it closed something: first the no-receipt form, then the refund form;
    /// false means neither was open.
    /// </summary>
    public bool OnBack()
    {
        // Сначала окно возврата без чека: это оно перекрывает всё, а лист «Чеки» остаётся
        // позади, и Esc обязан закрыть ровно верхний слой.
        if (_free.State.Value.Form is not null)
        {
            _free.Close();
            return true;
        }
        if (_model.State.Value.RefundTarget is null)
            return false;
        _model.CloseRefund();
        return true;
    }

    /// <summary>
    /// Enter во время сканирования. Без ловушки PosShell перехватывал его и дёргал кнопку
    /// закрытия листа: пара сброса/Enter в сканере коробочного комплекта закрывала оболочку.
    /// </summary>
    public bool OnEnter()
    {
        // In the no-receipt form, Enter in a non-empty search box scans its text as a code;
        // elsewhere it submits when confirm is enabled. The form case always returns true, so the
        // key is consumed.
        NoReceiptRefundForm? fp = _free.State.Value.Form;
        if (fp is not null)
        {
            if (_freeSearch.IsKeyboardFocusWithin && fp.Query.Trim().Length > 0)
                _free.Scan(fp.Query);
            else if (_freeConfirm is { IsEnabled: true })
                SubmitFreeAsync();
            return true;
        }
        // On the refund form, Enter acts only like a click on an existing, enabled confirm button.
        if (_confirm is not { IsEnabled: true })
            return false;
        Confirm();
        return true;
    }

    /// <summary>
    /// Blocks dismissing only while the no-receipt form is busy; no form, or an idle form, allows
    /// it.
    /// </summary>
    public bool CanDismiss => (_free.State.Value.Form is not { Busy: true });

    /// <summary>
    /// Gives the scanner back and, when a no-receipt refund saga has started but the window closes
    /// before it ends, logs the refund id and which of the cash and fiscal steps are done.
    /// </summary>
    public void OnClosed()
    {
        ClaimFreeScans(false);
        if (_free.State.Value.Form?.Progress is { } left)
            _shell.Session.Log.Warn("receipts", $"возврат без чека {left.Refund.Id}: окно закрыто до выплаты/ККТ (cash={left.CashDone}, fiscal={left.FiscalDone})");
    }

    // -- отрисовка ------------------------------------------------------------

    private void Render()
    {
        // Фокус поля причины или количества живёт между перерисовками вместе с объектом бокса:
        // после каждого шага саги экран собирается заново, и без этого поле падало в никуда.
        Control? focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Control;
        // One snapshot of the model state drives the whole pass.
        ReceiptsUiState st = _model.State.Value;
        // Старый «Подтвердить» больше не жив: любой шаг исчезает целиком, и без этого
        // последующий Enter щёлкал бы пустую ссылку.
        _confirm = null;
        // The no-receipt confirm and total go too; FreePage sets them again if that page is drawn,
        // and FreeLive ignores them while null.
        _freeConfirm = null;
        _freeTotal = null;
        RefundNoReceiptUi free = _free.State.Value;
        // Stores the shape this pass was built for; OnFreeState compares the next state against
        // it.
        _freeShape = FreeShape(free);
        // Holds the scanner claim exactly while the no-receipt form is open.
        ClaimFreeScans(free.Form is not null);
        if (free.Form is null)
        {
            // Boxes of a closed form are dropped, so the next form starts with new boxes seeded
            // from its own lines.
            ClearFreeBoxes();
        }
        // Page priority: the no-receipt form overlays everything; then the list when there is no
        // refund target and at least one receipt; otherwise the refund form or the empty or
        // loading page.
        if (free.Form is not null)
        {
            _listShown = false;
            _body.Children.Clear();
            FreePage(free.Form);
        }
        else if (st.RefundTarget is null && st.Receipts is { Count: > 0 } receipts)
        {
            _formFor = null;
            // The three list panels are reattached only on entering the list page, so the filter
            // boxes and rows panel keep their place between renders of the same page.
            if (!_listShown)
            {
                _body.Children.Clear();
                _body.Children.Add(Detach(_top));
                _body.Children.Add(Detach(_filterBar));
                _body.Children.Add(Detach(_list));
                _listShown = true;
            }
            // The head panel is refilled on every pass: no-receipt entry, banners, unfinished
            // sagas and payment-adjust debts.
            _top.Children.Clear();
            FreeEntry(_top);
            Banners(_top, st);
            if (st.Unfinished.Count > 0) UnfinishedRefunds(st, _top);
            PaymentAdjustDebts(st, _top);
            // Switching from Today to Week changes the key, so the bar is rebuilt; a state change
            // that leaves period, dates, pay mode and chips alone keeps the existing bar.
            if (FiltersKey(receipts) != _filtersKey)
                RenderFilters(receipts);
            RenderList(st);
        }
        else
        {
            _listShown = false;
            _body.Children.Clear();
            // Banners go straight into _body here, above the refund form or the empty message.
            Banners(_body, st);

            Receipt? target = st.RefundTarget;
            if (target is not null)
            {
                RefundPage(st, target);
            }
            else
            {
                _formFor = null;
                ListPage(st);
            }
        }
        // Restore focus only if the focused box is still parented, which means it was a reused box
        // that this pass re-attached. The Input-priority post runs after the rebuild, and the
        // top-level check skips a control that has left the visual tree. A dialog opened meanwhile
        // (the store credit's code) keeps the focus.
        if (focused is not null && focused.Parent is not null)
            Dispatcher.UIThread.Post(() =>
            {
                if (TopLevel.GetTopLevel(focused) is not null && !focused.IsFocused && !_shell.DialogOpen)
                    focused.Focus();
            }, DispatcherPriority.Input);
    }

    /// <summary>Баннеры листа истории; общие и для списка, и для формы возврата.</summary>
    private static void Banners(Panel into, ReceiptsUiState st)
    {
        if (st.Error is { } err)
            into.Children.Add(Gap(Ux.Banner(err, BannerTone.Error), 8));
        if (st.Message is { } msg)
            into.Children.Add(Gap(Ux.Banner(msg, BannerTone.Success), 8));
        if (st.Warning is { } warn)
            into.Children.Add(Gap(Ux.Banner(warn, BannerTone.Warning), 8));
    }

    /// <summary>
    /// Drawn when there is no target and no receipts; it shows the loading text only while loading
    /// with no list yet, otherwise the no-receipts text, also for an empty list.
    /// </summary>
    private void ListPage(ReceiptsUiState st)
    {
        FreeEntry(_body);
        if (st.Unfinished.Count > 0) UnfinishedRefunds(st, _body);
        PaymentAdjustDebts(st, _body);
        _body.Children.Add(Ux.Muted(st.Loading && st.Receipts is null ? PosAppStrings.PosLoading : PosAppStrings.PosNoReceipts));
    }

    /// <summary>
    /// Filters the full list with the model's filter and hands the result to the rows panel; with
    /// no receipt list at all both the list and the rows are emptied.
    /// </summary>
    private void RenderList(ReceiptsUiState st)
    {
        if (st.Receipts is not { } all)
        {
            _list.Children.Clear();
            _rows.SetItems([]);
            return;
        }
        // Reindex runs before SetItems because row signatures and binding read the refund-state
        // lookups.
        Reindex(all);
        ReceiptFilter filter = _model.Filter;
        IReadOnlyList<Receipt> filtered = ReceiptSearch.Filter(all, filter);
        // The count caption shows only while a filter is active, e.g. 12 shown out of 40 receipts;
        // otherwise it is blank.
        if (_count is not null)
            _count.Text = filter.Active ? PosAppStrings.ServiceReceiptsShownOf(filtered.Count, all.Count) : "";
        if (_moreBtn is not null)
            _moreBtn.Content = MoreLabel(filter);
        // With no matches, the rows panel is emptied and replaced by a message and a reset button.
        if (filtered.Count == 0)
        {
            _rows.SetItems([]);
            _list.Children.Clear();
            _list.Children.Add(Ux.Group("pos-receipts-empty", Ux.Muted(PosAppStrings.ServiceReceiptsNoMatches), PosAppStrings.ServiceReceiptsNoMatches));
            _list.Children.Add(Ux.Button(PosAppStrings.ServiceReceiptsReset, Ux.Id("pos-receipts-reset"), ResetFilter));
            return;
        }
        // Панель строк кладётся в список один раз.
        if (_list.Children.Count != 1 || !ReferenceEquals(_list.Children[0], _rows))
        {
            _list.Children.Clear();
            _list.Children.Add(Detach(_rows));
        }
        _rows.SetItems(filtered);
    }

    /// <summary>
    /// Background priority lets pending input run first; the queued refresh is skipped if a refund
    /// form opened in the meantime.
    /// </summary>
    private void ScheduleList()
    {
        if (_listQueued)
            return;
        _listQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            _listQueued = false;
            var st = _model.State.Value;
            if (st.RefundTarget is null)
                RenderList(st);
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Builds the lookups once per distinct list instance. Only receipts of type refund with an
    /// OriginalReceiptId are grouped, keyed by that id. The refund-state cache is replaced because
    /// its entries belong to the old instances.
    /// </summary>
    private void Reindex(IReadOnlyList<Receipt> receipts)
    {
        if (ReferenceEquals(receipts, _indexed))
            return;
        Dictionary<string, Receipt> byId = new(receipts.Count, StringComparer.Ordinal);
        Dictionary<string, List<Receipt>> refunds = new(StringComparer.Ordinal);
        foreach (Receipt r in receipts)
        {
            // TryAdd keeps the first receipt for a duplicate id.
            byId.TryAdd(r.Id, r);
            if (r.Type != "refund") continue;
            string? original = r.OriginalReceiptId;
            if (original is null) continue;
            if (!refunds.TryGetValue(original, out List<Receipt>? list))
                refunds[original] = list = [];
            list.Add(r);
        }
        _byId = byId;
        _refundsOf = refunds;
        _refundState = new(StringComparer.Ordinal);
        _indexed = receipts;
    }

    /// <summary>Строка привязана к экземпляру, который раздала последняя загрузка сессии; по id берётся актуальный.</summary>
    private Receipt Fresh(Receipt r) => _byId.TryGetValue(r.Id, out Receipt? fresh) ? fresh : r;

    /// <summary>
    /// Null for anything but a sale. A result is read from and written to the cache only when the
    /// receipt is the very instance held in _byId, so a stale instance is computed afresh and never
    /// fills the cache.
    /// </summary>
    private RefundState? RefundOf(Receipt r)
    {
        if (r.Type != "sale") return null;
        if (ReferenceEquals(_byId.GetValueOrDefault(r.Id), r) && _refundState.TryGetValue(r.Id, out RefundState cached))
            return cached;
        // A sale without refund receipts is computed against an empty list.
        RefundState computed = ReceiptsMath.RefundStateOf(r,
            _refundsOf.TryGetValue(r.Id, out List<Receipt>? refunds) ? refunds : []);
        if (ReferenceEquals(_byId.GetValueOrDefault(r.Id), r))
            _refundState[r.Id] = computed;
        return computed;
    }

    /// <summary>
    /// The row view is reachable through the cell's Tag, which BindRow casts back.
    /// </summary>
    private Control CreateRow() => new ReceiptRowView(this).Cell;

    private static void BindRow(Control cell, Receipt receipt) => ((ReceiptRowView)cell.Tag!).Bind(receipt);

    /// <summary>
    /// Joins every value a bound row shows or gates a button on. These are number, type, time,
    /// names, table, total in round-trip form, currency, refund state, busy flag, taking presence,
    /// loyalty and send eligibility, adjustment count and adjust visibility. A change in any of
    /// them changes the string.
    /// </summary>
    private string RowSignature(Receipt r) => string.Join('|',
        r.Number.ToString(CultureInfo.InvariantCulture),
        r.Type,
        r.IssuedAt,
        r.Cashier.Name ?? "",
        r.Audit?.Operator?.Name ?? "",
        r.TableLabel ?? "",
        r.Total.ToString("R", CultureInfo.InvariantCulture),
        _model.Currency,
        RefundOf(r)?.ToString() ?? "-",
        _model.State.Value.Busy ? "1" : "0",
        _shell.Taking is null ? "0" : "1",
        _model.CanClaimLoyalty(r) ? "1" : "0",
        Garvora.Pos.Money.ReceiptSendRules.Sendable(r) ? "s" : "-",
        r.PaymentAdjustments.Count.ToString(CultureInfo.InvariantCulture),
        _shell.TakingView?.PaymentAdjustVisible == true ? "a" : "-");

    /// <summary>
    /// Groups rows by layout: non-sales, plain sales, and partly or fully refunded sales that carry
    /// the extra refund caption.
    /// </summary>
    private string RowShape(Receipt r) => r.Type != "sale" ? "other"
        : RefundOf(r) switch { RefundState.Partial => "sale-partial", RefundState.Full => "sale-full", _ => "sale" };

    /// <summary>
    /// Refunded sales are estimated at 130 against 110 for other shapes, leaving room for the
    /// refund caption line.
    /// </summary>
    private static double RowEstimate(string shape) => shape is "sale-partial" or "sale-full" ? 130 : 110;

    // -- фильтры и период -----------------------------------------------------

    private TextBox FilterInput(string testId, string label, string text, Func<ReceiptFilter, string, ReceiptFilter> apply, bool digits = false, int maxLength = 0)
    {
        TextBox box = Ux.Input(Ux.Id(testId), label, text, digits, false, maxLength);
        box.TextChanged += (_, _) =>
        {
            _model.Filter = apply(_model.Filter, box.Text ?? "");
            // Текст уже напечатан в поле, перерисовка сбрасывала бы курсор.
            ScheduleList();
        };
        return box;
    }

    /// <summary>
    /// Covers only what the filter bar draws: period, custom dates, pay mode, discount chip, panel
    /// state and the pay modes present. Text filters are left out, so typing in them never rebuilds
    /// the bar.
    /// </summary>
    private string FiltersKey(IReadOnlyList<Receipt> receipts)
    {
        ReceiptFilter f = _model.Filter;
        return string.Join('|',
            ReceiptSearch.Id(f.Period),
            f.From?.ToString("O", CultureInfo.InvariantCulture) ?? "",
            f.To?.ToString("O", CultureInfo.InvariantCulture) ?? "",
            f.Pay,
            f.Discount ? "1" : "0",
            _moreOpen ? "1" : "0",
            string.Join(",", ReceiptSearch.PayModes(receipts, f.Pay)));
    }

    /// <summary>
    /// Stores the key before building so the next Render treats this bar as current, then rebuilds
    /// every chip and group; the text boxes are reused through Detach.
    /// </summary>
    private void RenderFilters(IReadOnlyList<Receipt> receipts)
    {
        ReceiptFilter f = _model.Filter;
        _filtersKey = FiltersKey(receipts);
        _filterBar.Children.Clear();
        _filterBar.Children.Add(Ux.Labeled(PosAppStrings.ServiceReceiptsSearch, Detach(_search)));

        WrapPanel periodChips = new();
        foreach (ReceiptPeriod p in ReceiptSearch.Periods)
            periodChips.Children.Add(Ux.Chip(PeriodLabel(p), f.Period == p,
                Ux.Id("pos-receipts-period-" + ReceiptSearch.Id(p)),
                () => Pick(_model.Filter with { Period = p })));
        _filterBar.Children.Add(Ux.Group("pos-receipts-period", periodChips, PosAppStrings.CashShiftHistoryPeriod));
        _count = Ux.Caption("");
        _filterBar.Children.Add(Ux.Group("pos-receipts-count", _count));
        // Date pickers appear only for the custom range period.
        if (f.Period == ReceiptPeriod.CustomRange)
            _filterBar.Children.Add(Ux.Group("pos-receipts-custom-dates", Ux.Row(
                DateField("pos-receipts-from", PosAppStrings.ServiceReceiptsFrom, f.From, d => _model.Filter with { From = d }),
                DateField("pos-receipts-to", PosAppStrings.ServiceReceiptsTo, f.To, d => _model.Filter with { To = d }))));

        // Toggling the panel redraws the bar and then the list, so the count caption and button on
        // the new bar get their text.
        _moreBtn = Ux.Button(MoreLabel(f), Ux.Id("pos-receipts-more"), () =>
        {
            _moreOpen = !_moreOpen;
            RenderFilters(_model.State.Value.Receipts ?? []);
            RenderList(_model.State.Value);
        });
        _filterBar.Children.Add(_moreBtn);
        // A collapsed panel ends the bar here.
        if (!_moreOpen) return;

        StackPanel extra = new();
        WrapPanel payChips = new();
        // The any-payment chip clears the mode; clicking the already selected mode chip clears it
        // as well.
        payChips.Children.Add(Ux.Chip(PosAppStrings.ServiceReceiptsAnyPayment, f.Pay.Length == 0, Ux.Id("pos-receipts-pay-any"), () => Pick(_model.Filter with { Pay = "" })));
        foreach (string mode in ReceiptSearch.PayModes(receipts, f.Pay))
            payChips.Children.Add(Ux.Chip(PayLabel(mode), f.Pay == mode, Ux.Id("pos-receipts-pay-" + mode),
                () => Pick(_model.Filter with { Pay = _model.Filter.Pay == mode ? "" : mode })));
        extra.Children.Add(Ux.Caption(PosAppStrings.ServiceReceiptsPayment));
        extra.Children.Add(Ux.Group("pos-receipts-pay", payChips, PosAppStrings.ServiceReceiptsPayment));
        extra.Children.Add(Ux.Labeled(PosAppStrings.ServiceReceiptsTable + " (" + PosAppStrings.ServiceReceiptsTablePlaceholder + ")", Detach(_table)));
        extra.Children.Add(Ux.Labeled(PosAppStrings.ServiceReceiptsItem + " (" + PosAppStrings.ServiceReceiptsItemPlaceholder + ")", Detach(_item)));
        extra.Children.Add(Ux.Labeled(PosAppStrings.ServiceReceiptsLast4, Detach(_last4)));
        extra.Children.Add(Ux.Caption(PosAppStrings.ServiceReceiptsLast4Hint));
        extra.Children.Add(Ux.Chip(PosAppStrings.ServiceReceiptsDiscount, f.Discount, Ux.Id("pos-receipts-discount"),
            () => Pick(_model.Filter with { Discount = !_model.Filter.Discount })));
        _filterBar.Children.Add(Ux.Group("pos-receipts-more-panel", extra));
    }

    /// <summary>
    /// Stores the filter and redraws bar and list at once, without a full Render.
    /// </summary>
    private void Pick(ReceiptFilter next)
    {
        _model.Filter = next;
        ReceiptsUiState state = _model.State.Value;
        RenderFilters(state.Receipts ?? []);
        RenderList(state);
    }

    /// <summary>
    /// Each cleared box fires TextChanged and folds an empty value into the filter, with refreshes
    /// coalesced; Pick then replaces the whole filter with defaults.
    /// </summary>
    private void ResetFilter()
    {
        _search.Text = "";
        _table.Text = "";
        _item.Text = "";
        _last4.Text = "";
        Pick(new ReceiptFilter());
    }

    /// <summary>
    /// Shows the number of active extra criteria when there are any, e.g. More (2).
    /// </summary>
    private static string MoreLabel(ReceiptFilter f) => f.ExtraCount > 0
        ? PosAppStrings.ServiceReceiptsMoreCount(f.ExtraCount)
        : PosAppStrings.ServiceReceiptsMore;

    /// <summary>
    /// Any period not listed falls back to the All label.
    /// </summary>
    private static string PeriodLabel(ReceiptPeriod p) => p switch
    {
        ReceiptPeriod.Today => PosAppStrings.ServiceReceiptsPeriodToday,
        ReceiptPeriod.Yesterday => PosAppStrings.ServiceReceiptsPeriodYesterday,
        ReceiptPeriod.Week => PosAppStrings.ServiceReceiptsPeriodWeek,
        ReceiptPeriod.Month => PosAppStrings.ServiceReceiptsPeriodMonth,
        ReceiptPeriod.CustomRange => PosAppStrings.ServiceReceiptsPeriodCustom,
        _ => PosAppStrings.ServiceReceiptsPeriodAll,
    };

    /// <summary>
    /// Modes without a label are shown by their raw text.
    /// </summary>
    private static string PayLabel(string mode) => mode switch
    {
        "cash" => PosAppStrings.ServiceReceiptsPayCash,
        "card" => PosAppStrings.ServiceReceiptsPayCard,
        "other" => PosAppStrings.ServiceReceiptsPayOther,
        "giftcard" => PosAppStrings.ServiceReceiptsPayGiftcard,
        "debt" => PosAppStrings.ServiceReceiptsPayDebt,
        _ => mode,
    };

    /// <summary>
    /// The picker holds a DateTime at midnight; a selection is stored as DateOnly and clearing
    /// stores null. Only a list refresh is scheduled, as for the text filters.
    /// </summary>
    private Control DateField(string testId, string label, DateOnly? value, Func<DateOnly?, ReceiptFilter> apply)
    {
        CalendarDatePicker picker = new CalendarDatePicker
        {
            SelectedDate = value?.ToDateTime(TimeOnly.MinValue),
            MinHeight = 48,
        };
        AutomationProperties.SetAutomationId(picker, Ux.Id(testId));
        AutomationProperties.SetName(picker, label);
        picker.SelectedDateChanged += (_, _) =>
        {
            _model.Filter = apply(picker.SelectedDate is { } d ? DateOnly.FromDateTime(d) : null);
            ScheduleList();
        };
        return Ux.Labeled(label, picker);
    }

    // -- заявка на бонусы -----------------------------------------------

    private async Task AskLoyaltyClaimAsync(Receipt r)
    {
        TextBox phone = Ux.Input(Ux.Id("pos-loyalty-claim-phone"), PosAppStrings.LoyaltyClaimPhoneLabel);
        StackPanel content = new() { MaxWidth = 460 };
        // Receipts with a number of zero or less are labeled with a dash.
        content.Children.Add(Ux.Text(PosAppStrings.LoyaltyClaimReceiptLine(
            r.Number > 0 ? r.Number.ToString(CultureInfo.InvariantCulture) : "—"), "Garvora.Text.Body"));
        content.Children.Add(Gap(phone, 6));
        content.Children.Add(Ux.Caption(PosAppStrings.LoyaltyClaimPhoneFormat));
        content.Children.Add(Ux.Caption(PosAppStrings.LoyaltyClaimHint));
        GarvoraDialog dialog = new GarvoraDialog
        {
            Title = PosAppStrings.LoyaltyClaimTitle,
            Content = content,
            PrimaryText = PosAppStrings.LoyaltyClaimSubmit,
            SecondaryText = PosAppStrings.LoyaltyClaimCancel,
            IsPrimaryEnabled = false,
            PrimaryTestId = Ux.Id("pos-loyalty-claim-submit"),
        };
        phone.TextChanged += (_, _) => dialog.IsPrimaryEnabled = _model.LoyaltyClaimPhone(r, phone.Text ?? "") is not null;
        if (await GarvoraDialogs.ShowAsync(this, dialog))
            await _model.ClaimLoyaltyAsync(r, phone.Text ?? "");
    }

    // -- возвращения в ожидании -----------------------------------------------

    /// <remarks>
    /// Возвраты, у которых шаги не подтверждены, стоят первыми на листе.
    /// </remarks>
    private void UnfinishedRefunds(ReceiptsUiState st, Panel into)
    {
        StackPanel stack = new() { Margin = new Thickness(0, 0, 0, 12) };
        stack.Children.Add(Ux.Section(PosAppStrings.WinRefundUnfinished));

        foreach (RefundSaga saga in st.Unfinished)
        {
            StackPanel row = new() { Margin = new Thickness(0, 6, 0, 6) };
            // Исходный чек в номер чека: пользователь не опознаёт сагу по её внутреннему id.
            double sum = saga.Refund?.Total is { } t ? Math.Abs(t) : saga.Amount;
            row.Children.Add(Ux.Split(
                Ux.Text(PosAppStrings.PosRefundForReceipt + " #" + (saga.Sale?.Number.ToString(CultureInfo.InvariantCulture) ?? "—")),
                Ux.Text(Ux.Price(sum, _model.Currency))));
            List<string> phases = [$"{PosAppStrings.WinRefundPhaseRegistry} {Mark(saga.Registry)}"];
            // The cash step is listed only when it applies to this saga.
            if (saga.Cash != RefundStep.NA) phases.Add($"{PosAppStrings.WinRefundPhaseCash} {Mark(saga.Cash)}");
            phases.Add($"{PosAppStrings.WinRefundPhaseFiscal} {Mark(saga.Fiscal)}");
            row.Children.Add(Ux.Caption(IssuedAt(saga.CreatedAt) + " · " + string.Join(" · ", phases)));

            List<Control> actions = [
                Ux.Button(PosAppStrings.WinRefundContinue, Ux.Id($"refund-saga-continue-{saga.Id}"),
                    () => _ = _model.ContinueRefundAsync(saga), ButtonKind.Primary, !st.Busy),
            ];
            // Отменить ведение можно только до того, как реестр принял возврат.
            if (!saga.RegistryAccepted)
            {
                Button discard = Ux.Button(PosAppStrings.WinRefundDiscard, Ux.Id($"refund-saga-discard-{saga.Id}"),
                    () => _ = _model.DiscardRefundAsync(saga), ButtonKind.Normal, !st.Busy);
                discard.Margin = new Thickness(8, 0, 0, 0);
                actions.Add(discard);
            }
            row.Children.Add(Gap(Ux.Row([.. actions]), 0, 6));
            stack.Children.Add(Ux.Group($"refund-saga-{saga.Id}", row, PosAppStrings.WinRefundUnfinished));
            stack.Children.Add(Ux.Divider());
        }

        into.Children.Add(Ux.Group("refund-sagas", stack, PosAppStrings.WinRefundUnfinished));
    }

    // -- возвращения при смене способа, у которых касса не подтвердила ---

    private void PaymentAdjustDebts(ReceiptsUiState st, Panel into)
    {
        OrderTakingView? taking = _shell.TakingView;
        if (taking is null)
            return;
        IReadOnlyList<PaymentAdjustDebt> debts = taking.PaymentAdjustDebtsHere();
        if (debts.Count == 0)
            return;
        PosPaymentAdjustTexts texts = PosPaymentAdjustTexts.ForLocale(_shell.Session.Locale);
        StackPanel stack = new() { Margin = new Thickness(0, 0, 0, 12) };
        stack.Children.Add(Ux.Section("🔄 " + texts.RuResumeTitle));
        foreach (PaymentAdjustDebt debt in debts)
        {
            StackPanel row = new() { Margin = new Thickness(0, 6, 0, 6) };
            row.Children.Add(Ux.Split(
                Ux.Text($"#{debt.ReceiptNumber.ToString(CultureInfo.InvariantCulture)} · {texts.MethodLabel(debt.Verdict.FromMethod ?? "")} → {texts.MethodLabel(debt.Verdict.ToMethod ?? "")}"),
                Ux.Text(Ux.Price(debt.Verdict.Amount, _model.Currency))));
            row.Children.Add(Ux.Caption(IssuedAt(debt.CreatedAt) + " · " + PaymentAdjustDebtView.DocsText(debt, texts)));
            row.Children.Add(Ux.Caption(PaymentAdjustDebtView.StateText(debt, texts)));
            Control resume = Ux.Button(texts.RuResume, Ux.Id("pos-payment-adjust-debt-resume-" + debt.OpId),
                () => taking.ResumePaymentAdjust(debt), ButtonKind.Primary, !st.Busy);
            row.Children.Add(Gap(Ux.Row(resume), 0, 6));
            stack.Children.Add(Ux.Group("pos-payment-adjust-debt-" + debt.OpId, row, texts.RuResumeTitle));
            stack.Children.Add(Ux.Divider());
        }
        into.Children.Add(Ux.Group("pos-payment-adjust-debts", stack, texts.RuResumeTitle));
    }

    /// <summary>
    /// Unknown and Ambiguous share the question mark, NA and CashOut share the dash, and any other
    /// value gets an ellipsis.
    /// </summary>
    private static string Mark(RefundStep step) => step switch
    {
        RefundStep.Done => "✓",
        RefundStep.Acting => "⏳",
        RefundStep.Unknown or RefundStep.Ambiguous => "?",
        RefundStep.Failed => "✕",
        RefundStep.NA or RefundStep.CashOut => "—",
        _ => "…",
    };

    // -- оформление возврата -------------------------------------------------

    /// <remarks>
    /// Черновик возврата живёт у вида, не в модели.
    /// </remarks>
    private void RefundPage(ReceiptsUiState st, Receipt target)
    {
        bool exchange = st.RefundMode == RefundMode.Exchange;
        // A new target resets the draft: quantity boxes, reason, restock override, the method and
        // the credit setup.
        if (_formFor != target.Id)
        {
            _formFor = target.Id;
            _qty.Clear();
            _reason.Text = "";
            _restockManual = null;
            // Built with an empty quantity map and no restock override, the form yields the
            // default method for a draft with nothing entered.
            _method = RefundForm.Of(target, _model.RefundBasis(target), new Dictionary<int, string>(), null).DefaultMethod;
            CreditFormOpened(target);
        }
        // Recomputed from the current box texts on every render, so Remaining and Restock reflect
        // what is typed.
        RefundForm form = Form(target);

        Button back = Ux.Button("← " + PosAppStrings.PosBack, null, _model.CloseRefund, ButtonKind.Quiet);
        TextBlock title = Ux.Text(exchange ? PosAppStrings.PosExchange : PosAppStrings.PosRefund, "Pos.Text.Title", null, false);
        title.Margin = new Thickness(12, 0, 0, 0);
        title.VerticalAlignment = VerticalAlignment.Center;
        Control head = Ux.Row(back, title);
        _body.Children.Add(head);
        _body.Children.Add(Ux.Caption($"{PosAppStrings.PosRefundForReceipt} #{target.Number}"));

        // Receipts from another shop of the network get a note with its name and the rules, plus a
        // blocking line when the model refuses this method.
        if (_model.NetworkOrigin is { } net)
        {
            PosNetworkReturnTexts nt = _model.NetworkTexts;
            StackPanel net1 = Ux.Column(4,
                Ux.Text($"🏬 {PosNetworkReturnTexts.Fill(nt.OriginNote, "name", net.Name)}", "Garvora.Text.Body", null, false),
                Ux.Caption(nt.OriginRules));
            // Запрет возврата изнутри: тихий фолбэк на розничные цены распечатал бы в бумаге
            // то, чего покупатель не платил.
            if (_model.NetworkBlockText(target, _method) is { } block)
                net1.Children.Add(Ux.Group("pos-refund-network-block",
                    MoneyUx.ToneLine(block, BannerTone.Error, "Pos.Text.Caption"), block));
            _body.Children.Add(Gap(Ux.Group("pos-refund-network-origin", net1, nt.Title), 8));
        }
        _body.Children.Add(Gap(Ux.Caption(exchange ? PosAppStrings.PosExchangeHint : PosAppStrings.PosRefundHint), 12));
        // Fills every existing box with its remaining quantity; items with nothing left have no
        // box and are skipped. Each write fires TextChanged, which runs UpdateLive.
        _body.Children.Add(Ux.Wide(Ux.Button(PosAppStrings.PosRefundFull, Ux.Id("refund-all"), () =>
        {
            foreach (ReceiptItem item in target.Items)
                if (_qty.TryGetValue(item.Idx, out TextBox? box))
                    box.Text = Qty(form.Remaining.GetValueOrDefault(item.Idx));
        }), 12));

        foreach (ReceiptItem item in target.Items)
        {
            double rest = form.Remaining.GetValueOrDefault(item.Idx);
            // Items with remaining quantity up to 1e-9 get no row and no box.
            if (rest <= 1e-9) continue;
            if (!_qty.TryGetValue(item.Idx, out TextBox? box))
            {
                box = MoneyUx.AmountField(Ux.Input(Ux.Id($"refund-qty-{item.Idx}"), item.Name, numeric: true));
                box.Width = 96;
                box.TextChanged += (_, _) => UpdateLive(target);
                // Receipts for which StoredValueRefund.KindOf is non-null start with the full
                // remaining quantity filled in.
                if (StoredValueRefund.KindOf(target) is not null)
                    box.Text = Qty(rest);
                _qty[item.Idx] = box;
            }
            // The kept box may still sit in the previous pass's row, so it is detached before the
            // new row takes it.
            box = Detach(box);
            StackPanel info = new();
            info.Children.Add(Ux.Text(item.Name, "Garvora.Text.Body", null, false));
            List<string> meta = [];
            if (!string.IsNullOrWhiteSpace(item.Options)) meta.Add(item.Options);
            // Row caption: item options when present, remaining quantity and unit price.
            meta.Add($"{Qty(rest)} {PosAppStrings.PosRefundRemaining}");
            meta.Add(Ux.Price(item.UnitPrice, _model.Currency));
            info.Children.Add(Ux.Caption(string.Join(" · ", meta)));
            Control row = Ux.Split(info, box);
            row.Margin = new Thickness(0, 4, 0, 4);
            _body.Children.Add(row);
        }

        _body.Children.Add(Gap(Ux.Section(PosAppStrings.PosRefundMethod), 0, 12));
        // Cash and card are always offered; store credit is added when the receipt allows it.
        List<(string Title, bool On, Action Use)> methodChips = [
            (PosAppStrings.PosPaymentCash, _method == ReceiptPayMethod.Cash, () => SetMethod(ReceiptPayMethod.Cash)),
            (PosAppStrings.PosPaymentCard, _method == ReceiptPayMethod.Card, () => SetMethod(ReceiptPayMethod.Card)),
        ];
        methodChips.AddRange(CreditOptions(target));
        _body.Children.Add(Ux.Segmented(Ux.Id("refund-method"), PosAppStrings.PosRefundMethod, methodChips));
        CreditDetails(target);

        // Cleared first so an exchange form leaves no stale checkbox behind.
        _restock = null;
        if (!exchange)
        {
            CheckBox restock = new CheckBox { IsChecked = form.Restock, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            // Only a click records the override; the box otherwise shows form.Restock from this
            // render.
            restock.Click += (_, _) => _restockManual = restock.IsChecked == true;
            Control checkBox = Ux.Column(0,
                Ux.Text(PosAppStrings.RefundRestockLabel, "Garvora.Text.Body", null, false),
                Ux.Caption(PosAppStrings.RefundRestockHint));
            DockPanel block = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            DockPanel.SetDock(restock, Dock.Left);
            block.Children.Add(restock);
            block.Children.Add(checkBox);
            AutomationProperties.SetName(restock, PosAppStrings.RefundRestockLabel);
            _body.Children.Add(Ux.Group("refund-restock", block, PosAppStrings.RefundRestockLabel));
            _restock = restock;
        }
        // Готовые фразы причины.
        _reasonChips = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        _body.Children.Add(_reasonChips);
        RenderReasonChips();
        _body.Children.Add(Ux.Labeled(PosAppStrings.PosRefundReasonPlaceholder, Detach(_reason)));

        // Starts empty; UpdateLive at the end of this method sets the amount.
        _total = MoneyUx.Amount("", "Total");
        _total.VerticalAlignment = VerticalAlignment.Center;
        TextBlock summary = Ux.Text(PosAppStrings.PosRefundTotal, "Pos.Text.Title", null, false);
        summary.VerticalAlignment = VerticalAlignment.Center;
        _body.Children.Add(Gap(Ux.Split(summary, Ux.Group("refund-total", _total, PosAppStrings.PosRefundTotal)), 0, 12));

        _exceeds = MoneyUx.ToneLine(PosAppStrings.PosRefundExceeds, BannerTone.Error, "Pos.Text.Caption");
        _body.Children.Add(_exceeds);

        // While busy the button shows an ellipsis; otherwise the label matches the mode.
        _confirm = Ux.Button(st.Busy ? "…" : exchange ? PosAppStrings.PosExchangeProceed : PosAppStrings.PosRefundConfirm,
            Ux.Id("refund-confirm"), Confirm, ButtonKind.Critical);
        _body.Children.Add(Gap(Ux.Wide(_confirm), 0, 12));
        UpdateLive(target);
    }

    /// <summary>
    /// Reads every quantity box's text (empty for null) keyed by item index, plus the manual
    /// restock override.
    /// </summary>
    private RefundForm Form(Receipt target) => RefundForm.Of(
        target, _model.RefundBasis(target), _qty.ToDictionary(kv => kv.Key, kv => kv.Value.Text ?? ""), _restockManual);

    /// <summary>
    /// Starts ConfirmAsync without awaiting, for button and Enter handlers.
    /// </summary>
    private void Confirm() => _ = ConfirmAsync();

    private async Task ConfirmAsync()
    {
        Receipt? target = _model.State.Value.RefundTarget;
        if (target is null) return;
        RefundForm form = Form(target);
        // Stops when the form can't be confirmed in the current busy state or the network origin
        // blocks the chosen method.
        if (!form.CanConfirm(_model.State.Value.Busy) || _model.NetworkBlockText(target, _method) is not null) return;
        bool exchange = _model.State.Value.RefundMode == RefundMode.Exchange;
        string reason = _reason.Text ?? "";
        ReceiptPayMethod method = _method;
        string ok = exchange ? PosAppStrings.PosExchangeProceed : PosAppStrings.PosRefundConfirm;
        // Store credit goes straight to the model with form.Restock and the credit e-mail, without
        // the amount question.
        if (method == ReceiptPayMethod.Giftcard)
        {
            await _model.ConfirmRefundAsync(form.Wanted, form.Full, reason, method, form.Restock, _creditEmail.Text);
            return;
        }
        // The question shows the total with its currency and the method; any method other than
        // Card is labeled cash here.
        if (!await AskRefundAsync(RefundAskText(PosAppStrings.PosRefundTotal, Ux.Price(form.Total, _model.Currency),
                method == ReceiptPayMethod.Card ? PosAppStrings.PosPaymentCard : PosAppStrings.PosPaymentCash),
            ok, PosAppStrings.PosCancel))
            return;
        // Пока вопрос висел, лист мог смениться или уйти в работу.
        if (_model.State.Value.RefundTarget?.Id != target.Id || _model.State.Value.Busy)
            return;
        // Exchanges pass no restock value; refunds pass the form's decision.
        bool? restock = exchange ? null : form.Restock;
        await _model.ConfirmRefundAsync(form.Wanted, form.Full, reason, method, restock, null);
    }

    /// <summary>
    /// RefundAskText("Total", "12.00", "Card") gives "Total: 12.00 · Card".
    /// </summary>
    public static string RefundAskText(string totalLabel, string amount, string methodLabel)
        => $"{totalLabel}: {amount} · {methodLabel}";

    /// <summary>
    /// Resolves true to go ahead; set to ShowRefundAskAsync in the constructor.
    /// </summary>
    public Func<string, string, string, Task<bool>> AskRefundAsync { get; set; }

    /// <summary>
    /// The confirm text doubles as the dialog title and primary label; the body is bold and wraps
    /// at 460.
    /// </summary>
    private Task<bool> ShowRefundAskAsync(string text, string ok, string cancel)
    {
        GarvoraDialog dialog = new GarvoraDialog
        {
            Title = ok,
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 460, FontWeight = FontWeight.Bold },
            PrimaryText = ok,
            SecondaryText = cancel,
            IsDestructive = true,
            PrimaryTestId = Ux.Id("refund-confirm-ask-ok"),
            SecondaryTestId = Ux.Id("refund-confirm-ask-cancel"),
        };
        return GarvoraDialogs.ShowAsync(this, dialog.TestId("refund-confirm-ask"));
    }

    /// <summary>
    /// State of the refund-without-receipt flow; its form, when open, takes over the whole sheet.
    /// </summary>
    private readonly RefundNoReceiptFlow _free;
    private readonly TextBox _freeSearch;
    private readonly TextBox _freeReason;
    private TextBlock? _freeTotal;
    private Button? _freeConfirm;
    /// <summary>
    /// Shape string of the last no-receipt render, compared in OnFreeState.
    /// </summary>
    private string? _freeShape;

    /// <summary>
    /// Asks for the amount only before the saga has progress; once started, continuing submits
    /// without asking again.
    /// </summary>
    private async Task SubmitFreeAsync()
    {
        NoReceiptRefundForm? f = _free.State.Value.Form;
        if (f is null) return;
        if (f.Progress is null)
        {
            RefundNoReceiptTexts t = _free.T;
            string noReceiptCurrency = _model.Currency;
            // The total here is priced in the model's currency.
            if (!await AskRefundAsync(RefundAskText(t.Total, Ux.Price(RefundNoReceipt.Total(f.Lines, noReceiptCurrency), noReceiptCurrency),
                    f.Method == ReceiptPayMethod.Card ? t.Card : t.Cash),
                t.Confirm, t.Cancel))
                return;
        }
        await _free.SubmitAsync();
    }

    /// <summary>
    /// A full Render is needed because the method changes the network block, the credit chip and
    /// the credit details.
    /// </summary>
    private void SetMethod(ReceiptPayMethod m)
    {
        _method = m;
        Render();
    }

    // -- готовые фразы причины ---------------------------------------

    private void RenderReasonChips()
    {
        if (_reasonChips is null) return;
        _reasonChips.Children.Clear();
        string[] reasons =
        [
            PosAppStrings.PosReasonCashierError,
            PosAppStrings.PosReasonGuestDecline,
            PosAppStrings.PosReasonDishDefect,
            PosAppStrings.PosReasonLongWait,
            PosAppStrings.PosReasonTestTraining,
        ];
        foreach (string label in reasons)
            _reasonChips.Children.Add(Ux.Chip(label, _reason.Text == label, null, () => { _reason.Text = label; }));
    }

    /// <summary>
    /// Success and warning banners from the last no-receipt refund, then the entry button;
    /// ClearDone before Open drops the previous success banner.
    /// </summary>
    private void FreeEntry(Panel into)
    {
        RefundNoReceiptUi ui = _free.State.Value;
        if (ui.Done is { } done)
            into.Children.Add(Gap(Ux.Banner(done, BannerTone.Success), 8));
        if (ui.Warning is { } warn)
            into.Children.Add(Gap(Ux.Banner(warn, BannerTone.Warning), 8));
        into.Children.Add(Ux.Wide(Ux.Button(
            "↩ " + _free.T.Entry, Ux.Id("pos-refund-no-receipt"),
            () => { _free.ClearDone(); _free.Open(); }), 12));
    }

    /// <summary>
    /// Line boxes keyed by the line's key; pruned in FreePage when lines disappear and cleared when
    /// the form closes.
    /// </summary>
    private readonly Dictionary<string, TextBox> _freeQty = [];
    private readonly Dictionary<string, TextBox> _freePrice = [];
    private readonly Dictionary<string, TextBox> _freeName = [];
    /// <summary>
    /// Head of the list page, refilled on every list render.
    /// </summary>
    private readonly StackPanel _top = new();

    /// <summary>
    /// Lists what needs a rebuild: query, line keys in order, busy, error, whether progress exists,
    /// method, restock, senior need and catalog size. Quantity, price, name and reason texts are
    /// left out and are handled by FreeLive. Adding a line turns keys a into a,b and forces a
    /// rebuild.
    /// </summary>
    private static string FreeShape(RefundNoReceiptUi ui)
    {
        if (ui.Form is { } f)
            return string.Join('|', f.Query,
                string.Join(",", f.Lines.Select(l => l.Key)),
                f.Busy, f.Error, f.Progress is null, f.Method, f.Restock, f.NeedsSenior, f.Catalog.Count);
        // A closed form's shape carries the done and warning texts, so a new banner rebuilds the
        // list page.
        return "closed|" + ui.Done + "|" + ui.Warning;
    }

    /// <summary>
    /// ??= keeps a single claim; each scan is posted to the UI thread and its code handed to the
    /// flow. Turning off disposes the claim.
    /// </summary>
    private void ClaimFreeScans(bool on)
    {
        if (on)
        {
            _freeScan ??= _shell.Scans.Claim(e =>
                Dispatcher.UIThread.Post(() => _free.Scan(PosScanInput.CodeOf(e))));
        }
        else
        {
            _freeScan?.Dispose();
            _freeScan = null;
        }
    }

    private IDisposable? _freeScan;

    private void ClearFreeBoxes()
    {
        _freeQty.Clear();
        _freePrice.Clear();
        _freeName.Clear();
    }

    /// <summary>
    /// Draws the no-receipt form into _body: header and banners, search and picks, line editors,
    /// method, restock, reason, total and the buttons.
    /// </summary>
    private void FreePage(NoReceiptRefundForm f)
    {
        RefundNoReceiptTexts t = _free.T;
        string currency = f.Currency;
        // Inputs lock while the flow is busy or once a saga has started.
        bool finished = f.Busy || f.Progress is not null;

        StackPanel sheet = new();
        Button back = Ux.Button("← " + t.Back, null,
            () => _free.Close(), ButtonKind.Quiet, f.Progress is null && !f.Busy);
        TextBlock title = Ux.Text(t.Title, "Pos.Text.Title", null, false);
        title.Margin = new Thickness(12, 0, 0, 0);
        title.VerticalAlignment = VerticalAlignment.Center;
        sheet.Children.Add(Ux.Row(back, title));
        sheet.Children.Add(Gap(Ux.Caption(t.Intro), 12));
        // The senior-approval notice appears only before the refund has started.
        if (f.NeedsSenior && f.Progress is null)
            sheet.Children.Add(Gap(Ux.Banner(t.SeniorNeeded, BannerTone.Info, Ux.Id("refund-free-limit")), 8));
        if (f.Progress is not null)
            sheet.Children.Add(Gap(Ux.Banner(PosAppStrings.WinRefundIncomplete, BannerTone.Warning), 8));
        if (f.Error is { } err)
            sheet.Children.Add(Gap(Ux.Banner(err, BannerTone.Error, Ux.Id("refund-free-error")), 8));

        // Search, catalog picks and free lines can be added only before progress; at most eight
        // hits are shown.
        if (f.Progress is null)
        {
            SyncText(_freeSearch, f.Query);
            sheet.Children.Add(Ux.Labeled(t.SearchLabel, Detach(_freeSearch)));
            IReadOnlyList<NoReceiptCatalogItem> hits = RefundNoReceipt.Search(f.Catalog, f.Query, 8);
            if (f.Query.Trim().Length > 0 && hits.Count == 0)
                sheet.Children.Add(Gap(Ux.Muted(t.NoMatches), 4));
            foreach (NoReceiptCatalogItem hit in hits)
            {
                // The pick's test id joins item id and variant id with a tilde when a variant
                // exists.
                string item = string.IsNullOrEmpty(hit.VariantId) ? hit.Id : hit.Id + "~" + hit.VariantId;
                sheet.Children.Add(Ux.Wide(Ux.Button(
                    hit.Name + " · " + Ux.Price(hit.Price, currency), Ux.Id("refund-free-pick-" + item),
                    () => _free.Edit(x => RefundNoReceipt.Pick(x, hit)), ButtonKind.Quiet), 4));
            }
            sheet.Children.Add(Ux.Wide(Ux.Button("＋ " + t.AddFree, Ux.Id("refund-free-add-amount"),
                () => _free.Edit(x => RefundNoReceipt.AddFree(x, t.FreeLineName))), 12));
        }

        if (f.Lines.Count == 0)
            sheet.Children.Add(Gap(Ux.Muted(t.Empty), 8));

        // Boxes of removed lines are dropped, so a key that comes back later gets a new box;
        // ToList copies the keys before removal.
        HashSet<string> keys = f.Lines.Select(l => l.Key).ToHashSet(StringComparer.Ordinal);
        foreach (Dictionary<string, TextBox> boxes in new[] { _freeQty, _freePrice, _freeName })
            foreach (string gone in boxes.Keys.Where(k => !keys.Contains(k)).ToList())
                boxes.Remove(gone);

        foreach (NoReceiptLine l in f.Lines)
            sheet.Children.Add(FreeLine(l, finished, t));

        sheet.Children.Add(Gap(Ux.Section(t.Method), 0, 12));
        sheet.Children.Add(Ux.Segmented(Ux.Id("refund-method"), t.Method,
            new (string Title, bool On, Action Use)[]
            {
                (t.Cash, f.Method == ReceiptPayMethod.Cash, () => _free.Edit(x => x with { Method = ReceiptPayMethod.Cash })),
                (t.Card, f.Method == ReceiptPayMethod.Card, () => _free.Edit(x => x with { Method = ReceiptPayMethod.Card })),
            }));
        if (f.Method == ReceiptPayMethod.Card)
            sheet.Children.Add(Ux.Caption(t.CardHint));
        // The restock option appears only when at least one line is a catalog line, not a free
        // amount.
        if (f.Lines.Any(l => !l.Free))
        {
            CheckBox restock = new CheckBox { IsChecked = f.Restock, IsEnabled = !finished, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            restock.Click += (_, _) => _free.Edit(x => x with { Restock = restock.IsChecked == true });
            AutomationProperties.SetName(restock, t.Restock);
            DockPanel block = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            DockPanel.SetDock(restock, Dock.Left);
            block.Children.Add(restock);
            block.Children.Add(Ux.Column(0, Ux.Text(t.Restock, "Garvora.Text.Body", null, false), Ux.Caption(t.RestockHint)));
            sheet.Children.Add(Ux.Group("refund-restock", block, t.Restock));
        }

        // The reason box follows state before being re-added and locks with the rest.
        SyncText(_freeReason, f.Reason);
        _freeReason.IsEnabled = !finished;
        sheet.Children.Add(Gap(Ux.Labeled(t.Reason, Detach(_freeReason)), 0, 8));

        // The total is priced in the form's currency and updated by FreeLive between rebuilds.
        _freeTotal = MoneyUx.Amount(Ux.Price(RefundNoReceipt.Total(f.Lines, currency), currency), "Total");
        _freeTotal.VerticalAlignment = VerticalAlignment.Center;
        TextBlock summary = Ux.Text(t.Total, "Pos.Text.Title", null, false);
        summary.VerticalAlignment = VerticalAlignment.Center;
        sheet.Children.Add(Gap(Ux.Split(summary, Ux.Group("refund-total", _freeTotal, t.Total)), 0, 12));

        // Labeled as an ellipsis while busy and as Continue once progress exists; enabled by the
        // flow's CanSubmit.
        _freeConfirm = Ux.Button(
            f.Busy ? "…" : f.Progress is not null ? PosAppStrings.WinRefundContinue : t.Confirm,
            Ux.Id("refund-confirm"), () => _ = SubmitFreeAsync(), ButtonKind.Critical, _free.CanSubmit);
        sheet.Children.Add(Gap(Ux.Wide(_freeConfirm), 0, 12));

        // Cancel appears only before progress and is disabled while busy.
        if (f.Progress is null)
            sheet.Children.Add(Gap(Ux.Wide(Ux.Button(t.Cancel, Ux.Id("refund-free-cancel"),
                () => _free.Close(), ButtonKind.Quiet, !f.Busy)), 0, 8));

        _body.Children.Add(Ux.Group("refund-free-sheet", sheet, t.Title));
    }

    /// <summary>
    /// Quantity and price boxes for every line; free lines also get an editable name box without a
    /// test id, catalog lines show the name as text. Every input and the remove button lock
    /// together.
    /// </summary>
    private Control FreeLine(NoReceiptLine l, bool locked, RefundNoReceiptTexts t)
    {
        string key = l.Key;
        TextBox qty = FreeBox(_freeQty, key, "refund-qty-" + key, t.Qty, l.QtyText, (x, v) => RefundNoReceipt.SetQty(x, key, v));
        qty.Width = 72;
        qty.IsEnabled = !locked;
        TextBox price = FreeBox(_freePrice, key, "refund-free-price-" + key, t.Price, l.PriceText, (x, v) => RefundNoReceipt.SetPrice(x, key, v));
        price.Width = 104;
        price.IsEnabled = !locked;

        Control namePart;
        if (l.Free)
        {
            TextBox name = FreeBox(_freeName, key, null, t.LineName, l.Name, (x, v) => RefundNoReceipt.SetName(x, key, v), false);
            name.IsEnabled = !locked;
            namePart = Ux.Labeled(t.LineName, name);
        }
        else
        {
            namePart = Ux.Text(l.Name);
        }

        Button remove = Ux.Button(t.Remove, Ux.Id("refund-free-remove-" + key),
            () => _free.Edit(x => RefundNoReceipt.Remove(x, key)), ButtonKind.Quiet, !locked);
        remove.VerticalAlignment = VerticalAlignment.Bottom;

        StackPanel fields = Ux.Labeled(t.Qty, qty);
        StackPanel fieldsBlock = Ux.Labeled(t.Price, price);
        fieldsBlock.Margin = new Thickness(12, 4, 12, 4);
        StackPanel block = Ux.Column(2, namePart, Ux.Row(fields, fieldsBlock, remove));
        block.Margin = new Thickness(0, 6, 0, 6);
        return Ux.Group("refund-free-item-" + key, block, l.Name);
    }

    /// <summary>
    /// Creates a box once per key and wires its edits to the flow through edit; every call syncs
    /// the text from state and detaches the box for re-adding. Numeric boxes become amount fields.
    /// </summary>
    private TextBox FreeBox(Dictionary<string, TextBox> boxes, string key, string? testId, string label, string text,
        Func<NoReceiptRefundForm, string, NoReceiptRefundForm> edit, bool numeric = true)
    {
        if (!boxes.TryGetValue(key, out TextBox? box))
        {
            TextBox created = Ux.Input(testId, label, text, numeric: numeric);
            if (numeric)
                created = MoneyUx.AmountField(created);
            // The text is read before Edit, so the value typed at that moment is what the flow
            // receives.
            created.TextChanged += (_, _) => { string v = created.Text ?? ""; _free.Edit(x => edit(x, v)); };
            boxes[key] = box = created;
        }
        SyncText(box, text);
        return Detach(box);
    }

    /// <summary>Живой пересчёт возврата без пересборки экрана.</summary>
    private void FreeLive()
    {
        NoReceiptRefundForm? f = _free.State.Value.Form;
        if (f is null) return;
        foreach (NoReceiptLine l in f.Lines)
        {
            if (_freeQty.TryGetValue(l.Key, out TextBox? q)) SyncText(q, l.QtyText);
            if (_freePrice.TryGetValue(l.Key, out TextBox? p)) SyncText(p, l.PriceText);
        }
        if (_freeTotal is not null)
            _freeTotal.Text = Ux.Price(RefundNoReceipt.Total(f.Lines, f.Currency), f.Currency);
        if (_freeConfirm is not null) _freeConfirm.IsEnabled = _free.CanSubmit;
    }

    /// <summary>
    /// Skips the write when the texts already match, so no extra TextChanged echo is sent back into
    /// the flow for a value it already holds.
    /// </summary>
    private static void SyncText(TextBox box, string text)
    {
        if ((box.Text ?? "") != text)
            box.Text = text;
    }

    // -- обстановка ------------------------------------------------------

    private static RefundNoReceiptPorts FreePorts(PosShell shell, PosReceiptsModel model)
    {
        PosSession session = shell.Session;
        PosModels models = shell.Models;
        return new RefundNoReceiptPorts
        {
            LocationId = () => session.CurrentLocation?.Id,
            Currency = () => session.CurrencyOf(session.CurrentLocation?.Id),
            Locale = () => session.Locale,
            StationMode = () => session.StationMode.Value,
            Online = () => session.Network.IsOnline(),
            OpenShiftId = () => models.Shift.State.Value.Current is { IsOpen: true } sh ? sh.Id : null,
            Permissions = () => session.Operator.Value.Permissions,
            PermissionsOfRole = role => PosPermissions.Of(role, session.Permissions),
            Country = () => session.CurrentLocation?.Country,
            Menu = () => session.Controller.Taking.Value.Categories.Concat(session.Controller.Taking.Value.CategoryNodes),
            Inventory = async ct => await session.Controller.RefundInventoryIndexAsync(ct),
            RequestApproval = detail => models.Operator.RequestApprovalAsync(ApprovalKind.RefundComp, detail),
            BuildAudit = a => models.Operator.BuildAudit(a),
            Submit = (req, progress, ct) => session.Controller.RefundWithoutReceiptAsync(req, progress, ct),
            FiscalMessage = f => session.Controller.FiscalFlashMessage(f),
            Recorded = async method =>
            {
                if (method == ReceiptPayMethod.Cash) models.Shift.RefreshAsync();
                await model.LoadAsync();
            },
            NewOpBase = () => Uuid7.Generate(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
            Log = (e, what) => session.Log.Warn("receipts", what, e),
            Life = session.Life,
        };
    }

    /// <summary>
    /// Values within 1e-9 of a whole number print as that integer, e.g. 2.9999999999 gives 3;
    /// others go through CashShiftMath.Round2.
    /// </summary>
    private static string Qty(double v) => Math.Abs(v - Math.Round(v)) < 1e-9
        ? Math.Round(v).ToString(CultureInfo.InvariantCulture)
        : CashShiftMath.Round2(v).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Parses ISO text with round-trip kind and shows it in local time as day.month hours:minutes;
    /// text that doesn't parse is shown unchanged.
    /// </summary>
    private static string IssuedAt(string iso) => DateTimeOffset.TryParse(
        iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset at)
        ? at.ToLocalTime().ToString("dd.MM HH:mm", CultureInfo.InvariantCulture)
        : iso;

    /// <summary>
    /// An Avalonia control can have one parent, so a reused control is removed from its Panel
    /// parent before being added elsewhere; other parent types are left as they are.
    /// </summary>
    private static T Detach<T>(T el) where T : Control
    {
        if (el.Parent is Panel p) p.Children.Remove(el);
        return el;
    }

    /// <summary>
    /// Replaces the whole margin: left and right become zero and only top and bottom are set.
    /// </summary>
    private static Control Gap(Control el, double bottom, double top = 0)
    {
        el.Margin = new Thickness(0, top, 0, bottom);
        return el;
    }
    private TextBox? _creditEmailBox;

    /// <summary>
    /// Created on first use and kept, so an entered e-mail survives re-renders of the credit
    /// details.
    /// </summary>
    private TextBox _creditEmail => _creditEmailBox ??= Ux.Input(
        Ux.Id("pos-refund-credit-email"), _model.CreditTexts.EmailPlaceholder);

    /// <summary>
    /// Clears the e-mail. Preselects store credit only when the model set credit intent, the mode
    /// is refund, the receipt has no network origin and credit isn't blocked. The intent flag is
    /// reset in every case.
    /// </summary>
    private void CreditFormOpened(Receipt target)
    {
        _creditEmail.Text = "";
        if (_model.CreditIntent && _model.State.Value.RefundMode == RefundMode.Refund && _model.NetworkOrigin is null &&
            _model.CreditBlock(target) is null)
            _method = ReceiptPayMethod.Giftcard;
        _model.CreditIntent = false;
    }

    /// <summary>
    /// The store credit chip is offered only when the model reports no block for this receipt.
    /// </summary>
    private IEnumerable<(string Title, bool On, Action Use)> CreditOptions(Receipt target) => _model.CreditBlock(target) is not null
        ? []
        : [("🎁 " + _model.CreditTexts.Method, _method == ReceiptPayMethod.Giftcard, () => SetMethod(ReceiptPayMethod.Giftcard))];

    /// <summary>
    /// Disabled shows nothing; any other block shows a caption with its reason; with store credit
    /// chosen, a hint and the e-mail box are shown.
    /// </summary>
    private void CreditDetails(Receipt target)
    {
        PosStoreCreditTexts t = _model.CreditTexts;
        StoreCreditBlock? blocked = _model.CreditBlock(target);
        if (blocked == StoreCreditBlock.Disabled)
            return;
        if (blocked is { } block)
        {
            string line = "🎁 " + t.Method + " — " + PosStoreCredit.BlockText(t, block);
            _body.Children.Add(Ux.Group("pos-refund-method-giftcard-blocked",
                Ux.Caption(line), line));
        }
        else if (_method == ReceiptPayMethod.Giftcard)
        {
            TextBlock hint = Ux.Caption(_model.CreditHint);
            hint.TextWrapping = TextWrapping.Wrap;
            var details = Ux.Column(6,
                hint,
                Ux.Labeled(t.EmailLabel, Detach(_creditEmail)));
            Border live = new Border
            {
                Child = details,
                Margin = new Thickness(0, 8, 0, 0),
                Padding = new Thickness(10, 8, 10, 8),
            };
            live.Pos("Pos.Banner.Warning");
            _body.Children.Add(Ux.Group("pos-refund-credit-details", live, t.Method));
        }
    }

    /// <summary>
    /// Fills the amount, then splits at the code placeholder so the code can sit between the parts
    /// in bold monospace; without a placeholder the code follows the whole text. Runs on the UI
    /// thread whatever thread calls it.
    /// </summary>
    private Task ShowCreditIssuedAsync(string code, string amount, bool emailed)
        => Dispatcher.UIThread.InvokeAsync(async () =>
        {
            PosStoreCreditTexts t = _model.CreditTexts;
            string[] parts = PosStoreCredit.Fill(t.IssuedMessage, ("amount", amount)).Split("{code}");
            TextBlock msg = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 460 };
            msg.Inlines = [];
            msg.Inlines.Add(new Avalonia.Controls.Documents.Run(parts[0]));
            msg.Inlines.Add(new Avalonia.Controls.Documents.Run(code)
            {
                FontFamily = new("monospace"), FontWeight = FontWeight.Bold,
            });
            if (parts.Length > 1) msg.Inlines.Add(new Avalonia.Controls.Documents.Run(parts[1]));
            if (emailed) msg.Inlines.Add(new Avalonia.Controls.Documents.Run("\n" + t.IssuedEmailed));
            await GarvoraDialogs.ShowAsync(this, new GarvoraDialog
            {
                Title = t.IssuedTitle,
                Content = Ux.Group("pos-refund-credit-issued", msg, t.IssuedTitle),
                PrimaryText = Garvora.UI.Strings.UiStrings.Ok,
                ShowSecondary = false,
                PrimaryTestId = Ux.Id("pos-refund-credit-issued-ok"),
            });
        });

    /// <summary>
    /// Строка чека истории. Виртуальный список переиспользует строки: элементы создаются один раз,
    /// Bind подменяет лишь данные и видимость.
    /// </summary>
    private sealed class ReceiptRowView
    {
        /// <summary>
        /// Recycled cell; its Tag points back to this row view.
        /// </summary>
        public StackPanel Cell { get; }

        /// <summary>
        /// Builds every control of the row once; Bind later changes only texts, visibility, enabled
        /// state and automation ids.
        /// </summary>
        public ReceiptRowView(ReceiptsView view)
        {
            _view = view;
            StackPanel left = new StackPanel();
            _title = Ux.Text("", "Garvora.Text.Body");
            _meta = Ux.Caption("");
            _refundCaption = Ux.Caption("");
            left.Children.Add(_title);
            left.Children.Add(_meta);
            left.Children.Add(_refundCaption);
            _amount = MoneyUx.Amount("", "LineTotal");
            // A second amount block in error tone, shown instead of the first for negative totals.
            _amountRefund = MoneyUx.Amount("", "LineTotal", BannerTone.Error);
            Panel amountBox = new();
            amountBox.Children.Add(_amount);
            amountBox.Children.Add(_amountRefund);
            StackPanel row = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
            row.Children.Add(Ux.Split(left, amountBox));
            // Every action goes through Act, so it runs on the freshest instance of the bound
            // receipt.
            _copy = Ux.Button("🧾 " + PosAppStrings.ServiceReceiptCopy, null, () => Act(r => _view._model.PrintCopyAsync(r)));
            _send = Ux.Button("✉️ " + ReceiptSendTexts.ForLocale(view._shell.Session.Locale).SendButton, null,
                () => Act(r => ReceiptSendDialog.ShowAsync(_view, _view._shell.Session, r.LocationId, _ => Task.FromResult(r))));
            _send.Margin = new Thickness(8, 0, 0, 0);
            _refund = Ux.Button(PosAppStrings.PosRefund, null, () => Act(r => _view._model.OpenRefund(r, RefundMode.Refund)));
            _refund.Margin = new Thickness(8, 0, 0, 0);
            _exchange = Ux.Button(PosAppStrings.PosExchange, null, () => Act(r => _view._model.OpenRefund(r, RefundMode.Exchange)));
            _exchange.Margin = new Thickness(8, 0, 0, 0);
            PosGiftReceiptTexts gr = PosGiftReceiptTexts.ForLocale(view._shell.Session.Locale);
            _gift = Ux.Button("🎁 " + gr.Button, null, () => Act(r => _view._shell.TakingView?.OpenGiftReceiptFor(r.Id)));
            _gift.Margin = new Thickness(8, 0, 0, 0);
            PosPaymentAdjustTexts pa = PosPaymentAdjustTexts.ForLocale(view._shell.Session.Locale);
            _adjust = Ux.Button("🔄 " + pa.Title, null, () => Act(r => _view._shell.TakingView?.OpenPaymentAdjustFor(r)));
            _adjust.Margin = new Thickness(8, 0, 0, 0);
            _adjusted = Ux.Caption("");
            left.Children.Add(_adjusted);
            Control actions = Ux.Wrap(_copy, _send, _refund, _exchange, _gift, _adjust);
            actions.Margin = new Thickness(0, 6, 0, 0);
            row.Children.Add(actions);
            _claim = Ux.Button("🎁 " + PosAppStrings.LoyaltyClaimButton, null,
                () => Act(r => _ = view.AskLoyaltyClaimAsync(r)));
            _claimRow = Ux.Row(_claim);
            _claimRow.Margin = new Thickness(0, 6, 0, 0);
            row.Children.Add(_claimRow);
            _giftFound = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            _giftFound.Children.Add(Ux.Text("🎁 " + gr.FoundTag, "Garvora.Text.Body"));
            _giftFound.Children.Add(Ux.Caption(gr.FoundHint));
            row.Children.Add(_giftFound);
            _group = Ux.Group("receipt-row", row);
            // Tag lets BindRow find this view from the cell alone.
            Cell = new StackPanel { Tag = this };
            Cell.Children.Add(_group);
            Cell.Children.Add(Ux.Divider());
        }

        /// <summary>
        /// Does nothing for an unbound row; otherwise passes the instance that _byId holds for the
        /// receipt's id.
        /// </summary>
        private void Act(Action<Receipt> act)
        { if (_current is not null) act(_view.Fresh(_current)); }

        /// <summary>
        /// Refreshes every text, visibility and automation id for the receipt and stores it for
        /// later actions.
        /// </summary>
        public void Bind(Receipt r)
        {
            _current = r;
            ReceiptsView v = _view;
            PosReceiptsModel m = v._model;
            // While the model is busy every button is disabled, visible or not.
            bool busy = m.State.Value.Busy;
            bool sale = r.Type == "sale";
            RefundState? refund = v.RefundOf(r);
            string number = $"{PosAppStrings.PosReceiptNumberLabel} #{r.Number}";
            _title.Text = number;
            List<string> bits = [ReceiptsView.IssuedAt(r.IssuedAt)];
            if (!string.IsNullOrWhiteSpace(r.Cashier.Name)) bits.Add(r.Cashier.Name);
            // Cashier, operator and table are each added only when not blank, joined after the
            // time with dots.
            if (!string.IsNullOrWhiteSpace(r.Audit?.Operator?.Name)) bits.Add(r.Audit.Operator.Name);
            if (!string.IsNullOrWhiteSpace(r.TableLabel)) bits.Add(r.TableLabel);
            _meta.Text = string.Join(" · ", bits);
            _refundCaption.Text = refund switch
            {
                RefundState.Partial => PosAppStrings.PosPartiallyRefunded,
                RefundState.Full => PosAppStrings.PosFullyRefunded,
                _ => "",
            };
            _refundCaption.IsVisible = refund is RefundState.Partial or RefundState.Full;
            string amount = Ux.Price(r.Total, m.Currency);
            _amount.Text = amount;
            _amountRefund.Text = amount;
            // Exactly one amount block is visible: plain for zero or more, error tone below zero.
            _amount.IsVisible = r.Total >= 0;
            _amountRefund.IsVisible = r.Total < 0;
            AutomationProperties.SetAutomationId(_group, "receipt-row-" + r.Id);
            AutomationProperties.SetName(_group, number);
            Show(_copy, true, busy, "receipt-copy-" + r.Id);
            Show(_send, ReceiptSendRules.Sendable(r), busy, "receipt-send-" + r.Id);
            // Refund and exchange apply to sales not fully refunded; exchange also needs an active
            // order taking.
            bool refundable = sale && refund != RefundState.Full;
            Show(_refund, refundable, busy, "receipt-refund-" + r.Id);
            Show(_exchange, refundable && v._shell.Taking != null, busy, "receipt-exchange-" + r.Id);
            bool claimable = refundable && m.CanClaimLoyalty(r);
            Show(_claim, claimable, busy, "pos-receipt-loyalty-claim-" + r.Id);
            _claimRow.IsVisible = claimable;
            // The found tag appears when the search query matches the receipt as a gift receipt.
            bool found = PosGiftReceipt.Matches(r, m.Filter.Query);
            _giftFound.IsVisible = found;
            if (found) AutomationProperties.SetAutomationId(_giftFound, "pos-receipt-gift-found-" + r.Id);
            else AutomationProperties.SetAutomationId(_giftFound, null);
            // Offered for receipts not fully refunded that allow gift receipts, when the taking
            // view reports GiftReceiptPlaced.
            Show(_gift, refund != RefundState.Full && PosGiftReceipt.Allowed(r) && v._shell.TakingView?.GiftReceiptPlaced == true, busy, "pos-receipt-gift-receipt-" + r.Id);
            Show(_adjust, OrderTakingView.PaymentAdjustRowAllowed(r, refund) && v._shell.TakingView?.PaymentAdjustVisible == true, busy, "pos-receipt-payment-adjust-" + r.Id);
            PosPaymentAdjustTexts pat = PosPaymentAdjustTexts.ForLocale(v._shell.Session.Locale);
            // Lists the receipt's current tender methods joined with plus signs once it has any
            // payment adjustment; otherwise the caption is blank and hidden.
            _adjusted.Text = r.PaymentAdjustments.Count == 0 ? ""
                : "🔄 " + pat.History + ": " + string.Join(" + ", PosPaymentAdjust.ReceiptTendersNow(r).Select(t => pat.MethodLabel(t.Method)));
            _adjusted.IsVisible = r.PaymentAdjustments.Count > 0;
            if (r.PaymentAdjustments.Count > 0)
                AutomationProperties.SetAutomationId(_adjusted, "pos-receipt-payment-adjusted-" + r.Id);
            else
                AutomationProperties.SetAutomationId(_adjusted, null);
        }

        /// <summary>
        /// A hidden button carries no automation id; enabled state follows only the busy flag.
        /// </summary>
        private static void Show(Button b, bool visible, bool busy, string testId)
        {
            b.IsVisible = visible;
            AutomationProperties.SetAutomationId(b, visible ? testId : null);
            b.IsEnabled = !busy;
        }

        private readonly ReceiptsView _view;
        private readonly UserControl _group;
        private readonly TextBlock _title;
        private readonly TextBlock _meta;
        private readonly TextBlock _refundCaption;
        private readonly TextBlock _amount;
        private readonly TextBlock _amountRefund;
        private readonly Button _copy;
        private readonly Button _send;
        private readonly Button _refund;
        private readonly Button _exchange;
        private readonly Button _claim;
        private readonly StackPanel _claimRow;
        private readonly Button _gift;
        private readonly StackPanel _giftFound;
        private readonly Button _adjust;
        private readonly TextBlock _adjusted;
        /// <summary>
        /// Receipt from the last Bind; null until the row is first bound.
        /// </summary>
        private Receipt? _current;
    }
}
