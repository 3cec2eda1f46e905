/*
 * Runs the till's receipts screen. It loads the location's receipts and unfinished refunds, and it
 * handles refunds and exchanges, continuing or discarding unfinished refunds, pickup handover and
 * refunds for online orders. Every step replaces the whole immutable ReceiptsUiState through S, so
 * observers of State see each change. The Busy flag blocks overlapping refund work, and
 * RefundOnlineOrderAsync also checks Loading. A refund goes through OpenRefund and then
 * ConfirmRefundAsync, which needs an open shift and, when the operator lacks void permission, a
 * manager's approval. An online order with no sale receipt first gets one backfilled from its
 * order file so a refund can open against it.
 */
using System.Globalization;
using Garvora.Core.Support;
using Garvora.Core.Models;
using System.Text.Json.Nodes;
using Garvora.Device;
using Garvora.Orders.Bill;
using Garvora.Orders.Pay;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Controller;
using Garvora.Pos.Money;
using Garvora.Pos.Sync;

namespace Garvora.Pos.App.Session;

/// <summary>Модель экрана чеков: список чеков точки, возврат (полный или выбранных позиций) и обмен.
/// Возврат оформляется только при открытой смене; возврат наличными обновляет смену.</summary>
public sealed partial class PosReceiptsModel
{
    private PosSession _session;

    private PosOperatorModel _operator;

    private PosShiftModel _shift;

    /// <summary>Приёмка заказа; при обмене в неё передаётся чек возврата (StartExchange).</summary>
    public IPosTaking? Taking { get; set; }

    /// <summary>
    /// Holds the current screen state. Code replaces the whole value rather than changing parts of
    /// it.
    /// </summary>
    public StateCell<ReceiptsUiState> State { get; }

    /// <summary>Обмен по возврату сделан — окно чеков закрывают в состояние приёмки.</summary>
    public event Action? ExchangeStarted;

    /// <summary>
    /// Shorthand for State.Value. Every assignment writes a new record built with `with`, or a
    /// fresh one.
    /// </summary>
    private ReceiptsUiState S
    {
        get
        {
            return State.Value;
        }

        set
        {
            State.Value = value;
        }
    }

    public PosReceiptsModel(PosSession session, PosOperatorModel op, PosShiftModel shift)
    {
        _session = session;
        _operator = op;
        _shift = shift;
        // The screen starts from an empty default state until LoadAsync runs.
        State = new(new ReceiptsUiState());
    }

    /// <summary>Текущая точка (null → сообщение об отсутствии точки).</summary>
    private string? LocationId => _session.CurrentLocation?.Id;

    /// <summary>Валюта сумм экрана: этой точки; у чека другой точки — его собственная.</summary>
    public string Currency => NetworkOrigin is not null && S.RefundTarget?.Currency is { Length: > 0 } sold ? sold : _session.CurrencyOf(LocationId);

    /// <summary>
    /// Full refresh. It sets Loading and clears every message. After the list is shown, it resumes
    /// any refunds the registry has already accepted.
    /// </summary>
    public async Task LoadAsync()
    {
        var loc = LocationId;
        // Without a current location only the error is set, and nothing is queried.
        if (loc == null)
        {
            S = S with
            {
                Error = _session.NoLocationText(PosAppStrings.PosShiftNoLocation)
            };
            return;
        }
        // Недоигранные возвраты поднимаем ДО списка чеков: сбой загрузки чеков
        // не должен прятать само предупреждение.
        S = S with
        {
            Loading = true,
            Error = null,
            Message = null,
            Warning = null
        };
        var unfinished = await _session.Controller.UnfinishedRefundsAsync(loc, _session.Life);
        IReadOnlyList<Receipt> list;
        try
        {
            list = await _session.Controller.LoadReceiptsAsync(loc, _session.Life);
            S = S with
            {
                Loading = false,
                Receipts = list,
                Unfinished = unfinished
            };
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // A failed load shows an empty list but keeps the unfinished refunds, so their warning
            // still appears. Cancellation is not caught and propagates.
            _session.Log.Error("receipts", "загрузка чеков", e);
            S = S with
            {
                Loading = false,
                Receipts = Array.Empty<Receipt>(),
                Unfinished = unfinished,
                Error = PosAppStrings.PosReceiptsLoadError
            };
        }
        // The unfinished list is queried again after the resume, so refunds that finished there
        // drop out of the warning.
        if (unfinished.Any(x => x.RegistryAccepted))
        {
            await _session.Controller.ResumeAcceptedRefundsAsync(loc, _session.Life);
            S = S with
            {
                Unfinished = await _session.Controller.UnfinishedRefundsAsync(loc, _session.Life)
            };
        }
    }

    /// <summary>Продолжить недоигранный возврат; по итогу обновить список чеков и недоигранных возвратов.</summary>
    public async Task ContinueRefundAsync(RefundSaga saga)
    {
        var loc = LocationId;
        // Ignored without a location or while another refund operation is Busy.
        if (loc == null || S.Busy) return;
        S = S with
        {
            Busy = true,
            Error = null,
            Message = null,
            Warning = null
        };
        try
        {
            var outcome = await _session.Controller.ResumeRefundAsync(saga.Id, false, _session.Life);
            // A cash refund changes the shift's cash, so the shift model is asked to refresh.
            if (saga.Method == ReceiptPayMethod.Cash) _shift.RefreshAsync();
            // A null outcome sets neither Message nor Warning. A complete outcome sets the done
            // message, and an incomplete one sets the warning.
            S = S with
            {
                Busy = false,
                Message = outcome is { Incomplete: false } ? PosAppStrings.PosRefundDone : null,
                Warning = outcome is { Incomplete: true } ? PosAppStrings.WinRefundIncomplete : null
            };
        }
        catch (RefundUncertainException e)
        {
            // This error stays on screen until a later operation clears it. DiscardRefundAsync
            // also removes it.
            _session.Log.Warn("receipts", "возврат: реестр снова не ответил", e);
            S = S with
            {
                Busy = false,
                Error = PosAppStrings.WinRefundUncertain
            };
        }
        catch (RefundExceedsException e)
        {
            _session.Log.Warn("receipts", "возврат сверх остатка (продолжение)", e);
            S = S with
            {
                Busy = false,
                Error = PosAppStrings.PosRefundExceeds
            };
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _session.Log.Error("receipts", "продолжение возврата", e);
            S = S with
            {
                Busy = false,
                Error = PosAppStrings.PosSaveError
            };
        }
        // The reload runs after every outcome, errors included, so the unfinished list shows where
        // the saga now stands.
        await ReloadAsync(loc);
    }

    public async Task DiscardRefundAsync(RefundSaga saga)
    {
        var loc = LocationId;
        if (loc == null || S.Busy) return;
        // Discard touches only files on the till, so Busy is not set. A false result is reported as a save error;
        // a discarded refund takes with it the word that its outcome is unknown.
        if (!await _session.Controller.DiscardRefundAsync(saga.Id)) S = S with
        {
            Error = PosAppStrings.PosSaveError
        };
        else if (S.Error == PosAppStrings.WinRefundUncertain) S = S with
        {
            Error = null
        };
        await ReloadAsync(loc);
    }

    /// <summary>Обновить список чеков и недоигранных возвратов; сбой загрузки оставляет старые данные.</summary>
    private async Task ReloadAsync(string loc)
    {
        // Same two queries as LoadAsync, but without the Loading flag or clearing messages.
        var unfinished = await _session.Controller.UnfinishedRefundsAsync(loc, _session.Life);
        IReadOnlyList<Receipt> list;
        try
        {
            list = await _session.Controller.LoadReceiptsAsync(loc, _session.Life);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // On failure the earlier list stays, or an empty one if none was loaded yet.
            list = S.Receipts ?? Array.Empty<Receipt>();
        }
        S = S with
        {
            Receipts = list,
            Unfinished = unfinished
        };
    }

    /// <summary>
    /// Opens the refund dialog for a receipt. Warning is left as it was.
    /// </summary>
    public void OpenRefund(Receipt receipt, RefundMode mode)
    {
        S = S with
        {
            RefundTarget = receipt,
            RefundMode = mode,
            Error = null,
            Message = null
        };
    }

    public void CloseRefund()
    {
        // Clearing NetworkOrigin makes Currency and the refund's target registry fall back to this
        // location.
        NetworkOrigin = null;
        S = S with
        {
            RefundTarget = null,
            Error = null,
            Message = null
        };
    }

    /// <summary>Оформление возврата по выбранному чеку: qtyByIdx — количество по индексу позиции,
    /// full — полный возврат. Без права отмены нужно подтверждение менеджера.</summary>
    public async Task ConfirmRefundAsync(IReadOnlyDictionary<int, double> qtyByIdx, bool full, string? reason, ReceiptPayMethod method, bool? restock, string? creditEmail = null)
    {
        var target = S.RefundTarget;
        var loc = LocationId;
        // Returns silently when no receipt is selected, there is no location, or an operation is
        // Busy.
        if (target == null || loc == null || S.Busy) return;
        var shift = _shift.State.Value.Current;
        if (shift is not { IsOpen: true })
        {
            S = S with
            {
                Error = PosAppStrings.PosShiftRequired
            };
            return;
        }
        // An empty selection is rejected even when full is true.
        if (qtyByIdx.Count == 0)
        {
            S = S with
            {
                Error = PosAppStrings.PosRefundNothing
            };
            return;
        }
        // Read before the state is rewritten, because RefundTarget is cleared on success.
        var exchange = S.RefundMode == RefundMode.Exchange;
        ReceiptApproval? approval = null;
        // Approval is requested only when permissions exist and explicitly deny voiding. If the
        // manager declines (null), the state is left untouched and nothing is sent.
        if (_session.Operator.Value.Permissions is { CanVoid: false })
        {
            approval = await _operator.RequestApprovalAsync(ApprovalKind.Void, $"#{target.Number}");
            if (approval == null) return;
        }

        S = S with
        {
            Busy = true,
            Error = null,
            Message = null,
            Warning = null
        };
        try
        {
            // A blank reason is sent as null, and any other reason is trimmed.
            var reasonText = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
            // Records whether the receipt already showed some refund state before this refund
            // started.
            var wasKnownRefund = ReceiptsMath.RefundStateOf(target, RefundBasis(target)) != RefundState.None;
            // A receipt of another location is refunded in that location's registry; the cash and the fiscal receipt are this till's.
            var outcome = await _session.Controller.RefundReceiptAsync(loc, shift.Id, target.Id,
                qtyByIdx, full, reasonText, method, _operator.BuildAudit(approval), restock, _session.Life,
                target, wasKnownRefund, creditEmail, NetworkOrigin?.LocationId);
            var refund = outcome.Refund;
            var fiscal = outcome.Fiscal;
            // Same shift refresh as for a continued cash refund.
            if (method == ReceiptPayMethod.Cash) _shift.RefreshAsync();
            if (target.OrderId != null)
            {
                // The refund is logged against the order only if the monitor's list holds it,
                // matched by ID without regard to case. The logged amount is the absolute value,
                // so a total of -12.50 is logged as 12.50. A full refund also patches
                // paymentStatus to refunded, and a partial one patches nothing.
                var order = _session.Monitor.Orders.Orders.FirstOrDefault(o => string.Equals(o.OrderId, target.OrderId,
                        StringComparison.OrdinalIgnoreCase));
                if (order != null)
                    _session.Controller.AppendPosLogAsync(
                        _session.Monitor.OrderFolder(order.LocationId),
                        order.OrderId,
                        new JsonObject
                        {
                            ["action"] = "refund",
                            ["receiptId"] = refund.Id,
                            ["amount"] = Math.Abs(refund.Total)
                        },
                        full ? new JsonObject
                        {
                            ["paymentStatus"] = "refunded"
                        } : null, _session.Life);
            }
            // Appended to the success message, for example "refund done · " followed by the
            // controller's fiscal text.
            var fiscalSuffix = fiscal == null ? "" : $" · {_session.Controller.FiscalFlashMessage(fiscal)}";
            IReadOnlyList<Receipt> refreshed;
            try
            {
                // If the reload fails, the previous list stays, because the refund itself has
                // already succeeded.
                refreshed = await _session.Controller.LoadReceiptsAsync(loc, _session.Life);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                refreshed = S.Receipts ?? Array.Empty<Receipt>();
            }
            // Cleared before the credit message, so Currency there resolves to this till's
            // location.
            NetworkOrigin = null;
            // Clearing RefundTarget closes the dialog. An exchange shows its own start message
            // instead of the refund message.
            S = S with
            {
                Busy = false,
                Receipts = refreshed,
                Unfinished = await _session.Controller.UnfinishedRefundsAsync(loc, _session.Life),
                RefundTarget = null,
                Message = (exchange ? PosAppStrings.PosExchangeStartNew : PosAppStrings.PosRefundDone) + fiscalSuffix,
                Warning = outcome.Incomplete ? PosAppStrings.WinRefundIncomplete : null
            };

            // The credit dialog runs only when the refund issued a code and a handler is attached.
            // It shows the absolute total in the screen currency.
            if (refund.CreditCode is { } code && ShowCreditIssued is { } credit)
                await credit(code, Ux.Price(Math.Abs(refund.Total), Currency), refund.CreditEmailed);
            // Обмен: сразу переходим к новой приёмке с чеком возврата.
            if (exchange && Taking != null)
            {
                // The refund ID is passed to the order taking first. The screen state is then
                // reset to empty, and ExchangeStarted is raised last. Without Taking, the exchange
                // ends with only its message.
                Taking.StartExchange(refund.Id);
                S = new();
                ExchangeStarted?.Invoke();
            }
        }
        catch (RefundUncertainException e)
        {
            _session.Log.Warn("receipts", "возврат: реестр не ответил", e);
            // An uncertain registry answer closes the dialog and reloads the unfinished list, so
            // the saga can be continued or discarded from there.
            S = S with
            {
                Busy = false,
                RefundTarget = null,
                Error = PosAppStrings.WinRefundUncertain,
                Unfinished = await _session.Controller.UnfinishedRefundsAsync(loc, _session.Life)
            };
        }
        catch (RefundExceedsException e)
        {
            _session.Log.Warn("receipts", "возврат сверх остатка", e);
            // RefundTarget stays set here, so the dialog remains open and the quantities can be
            // changed.
            S = S with
            {
                Busy = false,
                Error = PosAppStrings.PosRefundExceeds
            };
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _session.Log.Error("receipts", "возврат", e);
            S = S with
            {
                Busy = false,
                Error = PosAppStrings.PosSaveError
            };
        }
    }

    /// <summary>Отметить заказ самовывоза как переданный: запись в журнал заказа и обновление списка заказов.</summary>
    public async Task MarkHandedOverAsync(OrderSummary o)
    {
        // The UTC time in round-trip ISO 8601 format, which does not depend on culture.
        var at = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        // The pickup handover is logged as an action entry, with a patch that marks the order
        // handed over and records when. No Busy guard applies here.
        var added = await _session.Controller.AppendPosLogAsync(_session.Monitor.OrderFolder(o.LocationId), o.OrderId,
            new()
            {
                ["action"] = "pickup_handover"
            },
            new()
            {
                ["handedOver"] = true,
                ["handedOverAt"] = at
            }, _session.Life);
        // The toast reflects the log write's Success. The order list is refreshed in either case.
        _session.ShowFlash(added.Success ? PosAppStrings.PosHandedOverToast : PosAppStrings.PosSaveError);
        _session.Monitor.RefreshAsync();
    }

    /// <summary>Подготовить возврат по онлайн-заказу: найти чек продажи по заказу, а если его нет —
    /// дозаписать продажу из файла заказа (см. BackfillInput) и открыть по ней возврат.</summary>
    public async Task<bool> RefundOnlineOrderAsync(OrderSummary o)
    {
        var loc = LocationId;
        // Returns false without a location or while busy or loading. It returns true only once a
        // refund target has been opened.
        if (loc == null || S.Busy || S.Loading) return false;
        S = S with
        {
            Loading = true,
            Error = null,
            Message = null
        };
        try
        {
            // Loaded afresh: the cloud may have recorded the order's sale after the list was cached.
            var list = await _session.Controller.LoadReceiptsAsync(loc, _session.Life);
            // Picks the first sale receipt whose order ID matches, ignoring case.
            var sale = list.FirstOrDefault(r => r.Type == "sale"
                                                && string.Equals(r.OrderId, o.OrderId, StringComparison.OrdinalIgnoreCase));
            if (sale == null)
            {
                var file = await _session.Orders.FetchOrderDetailsAsync(
                    _session.Monitor.OrderFolder(o.LocationId), o.OrderId, _session.Life);
                var created = await _session.Controller.RecordBackfillReceiptAsync(BackfillInput(loc, o, file), _session.Life);
                sale = created;
                // The backfilled sale is put at the front of the list unless the reload already
                // holds it.
                if (list.All(r => r.Id != sale.Id))
                    list = new[] { sale }.Concat(list).ToArray();
            }
            // Opens the dialog in Return mode, as OpenRefund would, with the list updated in the
            // same step.
            S = S with
            {
                Loading = false,
                Receipts = list,
                RefundTarget = sale,
                RefundMode = RefundMode.Return
            };
            return true;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Any failure, including an order with no active items, is shown both in the state and
            // as a flash. The method then returns false.
            _session.Log.Error("receipts", "подготовка возврата онлайн-заказа", e);
            S = S with
            {
                Loading = false,
                Error = PosAppStrings.PosRefundOrderPrepFailed
            };
            _session.ShowFlash(PosAppStrings.PosRefundOrderPrepFailed);
            return false;
        }
    }

    /// <summary>Данные продажи из файла онлайн-заказа: активные позиции с вариантами и добавками,
    /// скидки, сервисный сбор, чаевые и доставка.</summary>
    private RecordReceiptInput BackfillInput(string loc, OrderSummary o, OrderFile file)
    {
        // Maps option IDs to display names. An ID without a name is shown as it is.
        var optionNames = _session.Monitor.Orders.MenuNames.Options;
        // Только активные позиции: отменённые и отклонённые в чек не идут.
        var items = file.Items.Where(i =>
        {
            // An item with no status counts as new and is kept.
            var st = i.WorkflowStatus ?? "new";
            return st != "cancelled" && st != "rejected";
        }).ToList();
        // The exception is caught by RefundOnlineOrderAsync and reported as a preparation failure.
        if (items.Count == 0) throw new InvalidOperationException("order has no active items");
        var lines = items.Select(item =>
        {
            // A quantity of zero or less is treated as 1.
            var qty = item.Quantity > 0 ? item.Quantity : 1;
            // The line total is rounded, and the unit price is derived from it. For example, 10.00
            // over 3 gives a unit price of 3.33 while the line stays 10.00.
            var line = CashShiftMath.Round2(item.TotalPrice);
            var mods = new List<string>();
            // Variant names and addon names are each joined with ", ", and the two groups are
            // joined with " · ", for example "Large · Cheese, Bacon".
            if (item.Variants is { Count: > 0 })
                mods.Add(string.Join(", ", item.Variants.Values.Select(id => optionNames.GetValueOrDefault(id) ?? id)));
            if (item.Addons is { Count: > 0 })
                mods.Add(string.Join(", ", item.Addons.Select(id => optionNames.GetValueOrDefault(id) ?? id)));
            return new ReceiptItemInput(item.ItemId, item.ItemName ?? item.ItemId,
                mods.Count > 0 ? string.Join(" · ", mods) : null,
                qty, CashShiftMath.Round2(line / qty), line);
        }).ToList();
        var subtotal = CashShiftMath.Round2(lines.Sum(i => i.LineTotal));
        // The general discount and the coupon discount are added together. A missing value counts
        // as 0.
        var coupon = (file.DiscountAmount ?? 0) + (file.CouponDiscount ?? 0);
        // The service charge is based on the discounted subtotal, using the order's ServiceFee
        // setting.
        var serviceFee = PayCalc.ServiceCharge(CashShiftMath.Round2(subtotal - coupon), file.ServiceFee);
        var delivery = file.Delivery?.Fee ?? 0;
        // Example: a subtotal of 20.00, discount of 2.00, service charge of 1.80, tip of 1.00 and
        // delivery of 3.00 give a total of 23.80.
        var total = CashShiftMath.Round2(subtotal - coupon + serviceFee + file.TipAmount + delivery);
        return new RecordReceiptInput
        {
            LocationId = loc,
            OrderId = o.OrderId,
            OrderNumber = o.OrderNumber != 0 ? o.OrderNumber.ToString(CultureInfo.InvariantCulture) : null,
            Items = lines,
            Subtotal = subtotal,
            ServiceFee = CashShiftMath.Round2(serviceFee),
            Tip = CashShiftMath.Round2(file.TipAmount),
            Total = total,
            Currency = file.Currency ?? Currency,
            PayMethod = file.PaymentMethod switch
            {
                "cash" => ReceiptPayMethod.Cash,
                "card-on-delivery" => ReceiptPayMethod.Card,
                _ => ReceiptPayMethod.ExternalOnline
            },
            Audit = _operator.BuildAudit(null)
        };
    }
}
