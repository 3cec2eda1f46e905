/*
 * Holds part of the order-taking screen's nested helpers: membership-form handlers that recompute
 * on every edit, a plan choice that fills that form, the order-ready panel, and part of the
 * pay-link form. The order-ready panel keeps its state in plain fields (error, pending, board,
 * boardLoading) and rebuilds its whole content from them on each Render. Its async actions change
 * those fields first and then call Render. Marking an order ready fetches its details and may
 * update its fields. It then records the id in the owner's _orMarked set and posts a queue call
 * for the number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Money.Membership;
using Garvora.Pos.Money.PayLink;
using Garvora.Pos.Service.OrderReady;
using Garvora.UI.Controls;
using CM = Garvora.Pos.App.Ui.Ux;

namespace Garvora.Pos.App.Screens
{
    public sealed partial class OrderTakingView : UserControl
    {
        private sealed partial class MembershipForm
        {
            /// <summary>
            /// All three text handlers only call Refresh, so any edit to the price, split cash or
            /// other fields recomputes the form at once.
            /// </summary>
            internal void OnPriceChanged(object? sender, TextChangedEventArgs e)
            {
                Refresh();
            }

            internal void OnSplitCashChanged(object? sender, TextChangedEventArgs e)
            {
                Refresh();
            }

            internal void OnOtherFieldChanged(object? sender, TextChangedEventArgs e)
            {
                Refresh();
            }
        }

        /// <summary>
        /// Pairs one plan with the form it fills; both fields must be set before Apply runs.
        /// </summary>
        private sealed class MembershipPlanChoice
        {
            public MembershipPlan plan = null!;
            public MembershipForm form = null!;

            internal void Apply()
            {
                form.plan = plan;
                // The minor-unit price goes through PosMembershipSale.Major and is formatted with
                // the invariant culture and two decimals. If Major returns 12.5, the box shows
                // "12.50" with a dot in any UI culture.
                form.price.Text = PosMembershipSale.Major(plan.PriceMinor)
                    .ToString("0.00", CultureInfo.InvariantCulture);
                // Clears any cash split typed for the previous plan before the form recomputes.
                form.splitCash.Text = "";
                form.Refresh();
            }
        }

        /// <summary>
        /// Holds the order-ready panel's state; host receives a new control tree on each Render.
        /// </summary>
        private sealed class OrderReadyPanel
        {
            public ContentControl host = null!;
            public string? error;
            public PosOrderReadyTexts t = null!;
            /// <summary>
            /// Holds the number box's text at the moment error was set; OnNumberTextChanged clears
            /// the error only once the text differs from it.
            /// </summary>
            public string? errorFor;
            public TextBox number = null!;
            public OrderTakingView owner = null!;
            public string domain = "";
            /// <summary>
            /// Holds the id of the order being marked; while set, further marks are ignored and
            /// mark buttons are built with an enabled flag of false.
            /// </summary>
            public string? pending;
            public bool boardLoading;
            public PosQueueBoard? board;
            public LocationInfo location = null!;

            internal void Render()
            {
                host.Content = Build();
            }

            private Control Build()
            {
                var children = CM.Column(8);
                if (boardLoading) children.Children.Add(CM.Muted(t.Loading));
                if (board is not null && !board.Enabled)
                {
                    children.Children.Add(CM.Banner(t.BoardOff, BannerTone.Warning, CM.Id("pos-order-ready-board-off")));
                    children.Children.Add(CM.Button(t.BoardOffLink, CM.Id("pos-order-ready-board-link"), () => OpenBoardSetup(), ButtonKind.Tonal));
                }
                // The same number TextBox is reused on every rebuild, and Avalonia does not let a
                // control have two parents. It must therefore leave its old panel before joining
                // the new DockPanel.
                if (number.Parent is Panel oldHost) oldHost.Children.Remove(number);
                var entry = new DockPanel { LastChildFill = true };
                var call = CM.Button(t.Call, CM.Id("pos-order-ready-submit"),
                    () => _ = SubmitAsync(number.Text ?? ""), ButtonKind.Primary);
                call.Margin = new Thickness(8, 0, 0, 0);
                // The button is docked right and added first, so the text box, as last child,
                // fills the remaining width.
                DockPanel.SetDock(call, Dock.Right);
                entry.Children.Add(call);
                entry.Children.Add(number);
                children.Children.Add(CM.Labeled(t.NumberLabel, entry));
                if (board is not null && board.Enabled)
                {
                    var hint = CM.Caption(t.BoardHint);
                    hint.TextWrapping = TextWrapping.Wrap;
                    children.Children.Add(hint);
                }
                if (error is not null) children.Children.Add(CM.Banner(error, BannerTone.Error, CM.Id("pos-order-ready-error")));
                var view = owner.Session.Monitor.Orders;
                // Lists callable orders for this location as of now, including delivery only when
                // the board says so (false while no board is loaded). Orders in _orMarked are
                // forced to Ready even if the monitor has not caught up yet. The stable OrderBy
                // puts Ready rows first and keeps the rest in their original order.
                var rows = PosOrderReady.Callable(view.Orders, location.Id, DateTimeOffset.UtcNow,
                        board?.IncludeDelivery ?? false)
                    .Select(c => owner._orMarked.Contains(c.Order.OrderId) ? c with { State = PosCallState.Ready } : c)
                    .OrderBy(c => c.State == PosCallState.Ready ? 0 : 1)
                    .ToList();
                // With no rows, shows only the empty note and returns early, so no section
                // headings appear.
                if (rows.Count == 0)
                {
                    children.Children.Add(CM.Group(CM.Id("pos-order-ready-empty"),
                        CM.Muted(t.Empty), t.Empty));
                    return children;
                }
                // Only Ready and Preparing get sections, always in that order; rows in any other
                // state are left out. Each heading gets a pill with that group's count.
                foreach (var (state, heading, tone) in new[]
                {
                    (PosCallState.Ready, t.GroupReady, BannerTone.Success),
                    (PosCallState.Preparing, t.GroupPreparing, BannerTone.Warning),
                })
                {
                    var group = rows.Where(c => c.State == state).ToList();
                    if (group.Count == 0) continue;
                    var head = CM.Section(heading);
                    head.VerticalAlignment = VerticalAlignment.Center;
                    var headWrap = CM.Pill(group.Count.ToString(System.Globalization.CultureInfo.CurrentCulture), tone);
                    headWrap.Margin = new Thickness(8, 0, 0, 0);
                    children.Children.Add(CM.Row(head, headWrap));
                    foreach (var c in group) children.Children.Add(OrderRow(c));
                }
                return children;
            }

            private Control OrderRow(PosCallOrder c)
            {
                // Joins the QR code name and customer name with " · ", skipping blank ones. "A"
                // and "B" give "A · B", one blank gives just the other, and both blank give an
                // empty caption.
                var meta = string.Join(" · ",
                    new[] { c.Order.QrCodeName, c.Order.CustomerName }
                        .Where(v => !string.IsNullOrWhiteSpace(v)));
                var number = CM.Text(c.Number, "Garvora.Text.Title");
                number.MinWidth = 56;
                number.VerticalAlignment = VerticalAlignment.Center;
                var middle = CM.Muted(meta);
                middle.VerticalAlignment = VerticalAlignment.Center;
                middle.Margin = new Thickness(8, 0, 8, 0);
                // Ready rows resend the number as a call; other rows mark the order ready and call
                // it, passing pending is null, which is false while any mark is running.
                var action = c.State == PosCallState.Ready
                    ? CM.Button(t.CallAgain, CM.Id("pos-order-ready-recall-" + c.Number),
                        () => _ = SubmitAsync(c.Number))
                    : CM.Button(t.ReadyAndCall, CM.Id("pos-order-ready-mark-" + c.Number),
                        () => _ = MarkReadyAsync(c), ButtonKind.Normal, pending is null);
                // Ряд: номер и подпись в строку, действие — справа.
                var left = new DockPanel { LastChildFill = true };
                DockPanel.SetDock(number, Dock.Left);
                left.Children.Add(number);
                left.Children.Add(middle);
                var row = Garvora.Pos.App.Ui.Ux.Split(left, action);
                row.Margin = new Thickness(0, 4, 0, 4);
                // Row and button ids carry the order number, so each row can be found by its
                // number.
                return CM.Group(CM.Id("pos-order-ready-row-" + c.Number), row, c.Number);
            }

            internal async Task MarkReadyAsync(PosCallOrder c)
            {
                // Allows one mark at a time; a click during another mark does nothing.
                if (pending is { }) return;
                pending = c.Order.OrderId;
                // Renders at once so the rows reflect the pending state before the awaits.
                Render();
                try
                {
                    var dir = owner.Session.Monitor.OrderFolder(c.Order.LocationId);
                    var detail = await owner.Session.Monitor.OrdersRepository.FetchOrderDetailsAsync(
                        dir, c.Order.OrderId, owner.Session.Life);
                    // Builds the ready update from the fetched status (or the summary's status
                    // when that is null) and the items. A null signal skips the field update and
                    // goes straight to the call.
                    var signal = PosOrderReady.ReadySignal(detail.Status ?? c.Order.Status, detail.Items);
                    if (signal is not null)
                    {
                        var signalRes = await owner.Session.Monitor.Actions.UpdateOrderFieldsAsync(
                            dir, c.Order.OrderId, signal, owner.Session.Life);
                        // On a failed update, shows a flash and returns without calling; finally
                        // still clears pending and re-renders.
                        if (!signalRes.Success)
                        {
                            owner.Session.ShowFlash(PosOrderReadyTexts.Fill(t.ReadyFailed, "n", c.Number));
                            return;
                        }
                        // Recorded so Build shows this order as Ready before the monitor's view
                        // updates.
                        owner._orMarked.Add(c.Order.OrderId);
                    }
                    var posted = await owner.SendQueueCallAsync(domain, c.Number);
                    if (!posted)
                    {
                        // No Render here; the finally block re-renders, so the offline banner
                        // appears then.
                        error = t.Offline;
                        errorFor = number.Text ?? "";
                        return;
                    }
                    error = null;
                    owner.Session.ShowFlash(PosOrderReadyTexts.Fill(t.ReadyToast, "n", c.Number));
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) when (ex is System.IO.IOException or System.Net.Http.HttpRequestException
                                               or GarvoraCoreException or InvalidOperationException)
                {
                    owner.Session.Log.Warn("order-ready", "заказ не отмечен готовым: " + ex.GetType().Name);
                    owner.Session.ShowFlash(PosOrderReadyTexts.Fill(t.ReadyFailed, "n", c.Number));
                }
                finally
                {
                    // Runs on every path, so pending is always released and the screen redrawn
                    // with whatever error was set.
                    pending = null;
                    Render();
                }
            }

            internal async Task SubmitAsync(string raw)
            {
                // A null result means the raw text is not a valid number; the entered text is
                // remembered so the error stays until it is edited.
                var n = PosOrderReady.NormalizeNumber(raw);
                if (n is null)
                {
                    error = t.BadNumber;
                    errorFor = number.Text ?? "";
                    Render();
                    return;
                }
                // On success, the flash uses the normalized number rather than the raw text.
                var posted = await owner.SendQueueCallAsync(domain, n);
                if (!posted)
                {
                    error = t.Offline;
                    errorFor = number.Text ?? "";
                    Render();
                    return;
                }
                error = null;
                Render();
                owner.Session.ShowFlash(PosOrderReadyTexts.Fill(t.CalledToast, "n", n));
            }

            private void OpenBoardSetup()
            {
                // Builds the integrations page address from the brand's admin web base and the
                // session locale. If the browser cannot open it, a flash shows the address
                // instead.
                var url = PosOrderReady.IntegrationsUrl(
                    owner.Session.Auth.Sessions.Brand.AdminWebBase, owner.Session.Locale);
                if (!owner.OpenInBrowser(url))
                    owner.Session.ShowFlash(PosAppStrings.WinDesignBrowserFailed(url));
            }

            internal void OnNumberKeyDown(object? sender, KeyEventArgs e)
            {
                // Only Enter submits; marking it handled stops further handling of that key.
                if (e.Key != Key.Enter) return;
                e.Handled = true;
                _ = SubmitAsync(number.Text ?? "");
            }

            internal void OnNumberTextChanged(object? sender, TextChangedEventArgs e)
            {
                // Leaves the banner alone until the text differs from what caused it. The redraw
                // removes and re-adds the number box, so focus and the caret at the end are
                // restored afterwards.
                if (error is null || (number.Text ?? "") == errorFor) return;
                error = null;
                Render();
                number.Focus();
                number.CaretIndex = (number.Text ?? "").Length;
            }
        }

        private sealed partial class PayLinkForm
        {
            public TextBlock errorText = null!;
            public UserControl error = null!;
            public string channel = "";
            public TextBox contact = null!;
            public string? phone;
            public PayLinkView? done;
            public PayLinkView? current;
            public StackPanel formBox = null!;
            public StackPanel resultBox = null!;
            public PosPayLinkTexts t = null!;
            public OrderSummary order = null!;
            public string currency = "";
            public List<string> channels = null!;
            public StackPanel contactBox = null!;
            public Button? send;
            public bool busy;
            public OrderTakingView owner = null!;
            public bool cancelArmed;
            public string? opId;
            public GarvoraDialog? dlg;
            public bool open;

            /// <summary>
            /// A null or empty text hides the error box; any other text shows it.
            /// </summary>
            internal void ShowError(string? text)
            {
                errorText.Text = text ?? "";
                error.IsVisible = !string.IsNullOrEmpty(text);
            }

            /// <summary>
            /// Switching to sms replaces text that does not start with '+' (after leading spaces)
            /// by the stored phone, or by empty when there is none. Switching to email clears text
            /// without '@'. For example, "abc" becomes "" under email, while "+4912" is kept under
            /// sms. Any other channel keeps the text, then the form is redrawn.
            /// </summary>
            internal void SetChannel(string c)
            {
                channel = c;
                ShowError(null);
                string text = contact.Text ?? "";
                if (c == "sms" && !text.TrimStart().StartsWith('+'))
                {
                    contact.Text = phone ?? "";
                }
                if (c == "email" && !text.Contains('@'))
                {
                    contact.Text = "";
                }
                RenderForm();
            }

            /// <summary>
            /// A completed link always wins; the current link counts only if its effective state
            /// right now is "active", otherwise null is returned.
            /// </summary>
            internal PayLinkView? ShownLink()
            {
                if (done is not null) return done;
                if (current is not null && current.EffectiveState(DateTimeOffset.UtcNow) == "active")
                    return current;
                return null;
            }
        }
    }
}
