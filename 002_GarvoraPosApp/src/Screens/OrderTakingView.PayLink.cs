using Avalonia.Controls;
using Avalonia.Input.Platform;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Money;
using Garvora.Pos.Money.PayLink;
using Garvora.Pos.OrderLifecycle;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

#pragma warning disable SA1402

partial class OrderTakingView
{
    /// <summary>Commands for sending a payment link for the current bill.</summary>
    private PosCommandHandler PayLinkCommands()
        => new(c => c.With("payLink.screen", true)
                .With("payLink.on", PayLinkVisible)
                .With("payLink.due", QrPayFlow.MoneyDue(_ui))
                .With("payLink.waiting", PayLinkWaitingView() != null),
            id => PosPayLinkCommands.Label(id, PayLinkTexts, PayLinkWaitingView() is { } h ? PayLinkTime(h.ExpiresAt) : null),
            id =>
            {
                // Any other id returns false so the next handler in the chain can take it.
                if (id != "payLinkSend") return false;
                CloseTicketSheet();
                PayLinkAsync();
                return true;
            },
            id => PosPayLinkCommands.Hint(id, PayLinkTexts));

    /// <summary>The bill's active link — served from cache, refreshed when a poll is due; null ⇒ no active link.</summary>
    private PayLinkView? PayLinkWaitingView()
    {
        OrderSummary? order = _ui.TargetOrder;
        if (order is null || !PayLinkVisible) return null;
        // The cache holds one bill. Switching bills resets it with a MinValue stamp, so the new
        // bill polls at once.
        if (_payLink is not { } cached || cached.Item1 != order.OrderId)
            _payLink = (order.OrderId, null, DateTime.MinValue, false);
        (_, PayLinkView? view, DateTime at, bool busy) = _payLink.Value;
        // The busy flag stops a second poll from starting while one is in flight. Offline, the
        // cached view is served without a poll.
        if (!busy && DateTime.UtcNow - at >= PosPayLink.PollEvery && Session.Network.IsOnline())
            _ = PayLinkRefreshAsync(order);
        // Expiry is checked against the current time, so a lapsed link stops showing even before
        // the next poll.
        return view is { } v && v.EffectiveState(DateTimeOffset.UtcNow) == "active" ? v : null;
    }

    /// <summary>The server seam when set, else the real call.</summary>
    private Task<PayLinkCall> PayLinkCall(string action, OrderSummary order, Func<Task<PayLinkCall>> real)
        => PayLinkServer is { } seam ? seam(action, order) : real();

    /// <summary>Status poll for the bill's link; a failure keeps the last view.</summary>
    private async Task PayLinkRefreshAsync(OrderSummary order)
    {
        PayLinkView? prev = _payLink is { } cached && cached.Item1 == order.OrderId ? cached.Item2 : null;
        // Marks the poll as busy before awaiting. It keeps the previous view so the row stays
        // filled during the call.
        _payLink = (order.OrderId, prev, DateTime.UtcNow, true);
        PayLinkCall call;
        try { call = await PayLinkCall("status", order, () => Ctl.PayLinkStatusAsync(order, Session.Life)); }
        catch (Exception e) when (e is not OperationCanceledException)
        { Session.Log.Warn("pay-link", "статус ссылки", e); call = new PayLinkCall.Refused("error"); }
        // A refusal or a thrown error both fall back to the previous view.
        PayLinkView? view = call is PayLinkCall.Ok ok ? ok.View : prev;
        // The target bill changed during the await. Writing now would overwrite the other bill's
        // cache with this bill's view.
        if (_payLink is { } now && now.Item1 != order.OrderId) return;
        _payLink = (order.OrderId, view, DateTime.UtcNow, false);
        PayLinkAdopt(order, prev, view);
    }

    /// <summary>Reacts to a CHANGED view — a paid signal lands the bill.</summary>
    private void PayLinkAdopt(OrderSummary order, PayLinkView? prev, PayLinkView? view)
    {
        // Only the change into "paid" lands the bill, so later polls that still report paid do not
        // fire it again.
        if (view?.State == "paid" && prev?.State != "paid")
        {
            Session.ShowFlash("🔗 " + PayLinkTexts.WaitingPaid);
            _ = PayLinkLandAsync(order);
        }
        // A re-render happens only when the state or the expiry actually changed.
        if (prev?.State != view?.State || prev?.ExpiresAt != view?.ExpiresAt) QueueRender();
    }

    /// <summary>The bill paid by its link closes here; a register receipt that failed is said (the sale waits in the unprinted sales).</summary>
    private async Task PayLinkLandAsync(OrderSummary order)
    {
        if (await Ctl.PayLinkPaidAsync(order.OrderId) is { Ok: false } f) Session.ShowFlash(Ctl.Texts.FiscalFailed + ": " + f.Error);
    }

    /// <summary>Wall clock for the row — ` HH:mm` today, else date and time, in the locale's culture.</summary>
    private string PayLinkTime(string? iso)
    {
        if (PosPayLink.ParseIso(iso) is not { } at) return "";
        DateTimeOffset local = at.ToLocalTime();
        // An empty or null locale falls back to "en".
        var t = System.Globalization.CultureInfo.GetCultureInfo(Session.Locale is { Length: > 0 } l ? l : "en");
        return local.Date == DateTimeOffset.Now.Date ? local.ToString("HH:mm", t) : local.ToString("d MMM HH:mm", t);
    }

    /// <summary>A local refusal code to its screen text; unknown ⇒ the generic.</summary>
    private string PayLinkRefusalText(string code)
    {
        Garvora.Pos.Money.PayLink.PosPayLinkTexts t = PayLinkTexts;
        return code switch
        {
            "contact" => t.ContactInvalid,
            "save" => t.SaveFirst,
            _ => t.RefusalText(code) ?? t.Error,
        };
    }

    /// <summary>Puts a string on the clipboard (top-level clipboard, then the flash).</summary>
    private async Task PayLinkCopyAsync(string url, Garvora.Pos.Money.PayLink.PosPayLinkTexts t)
    {
        try
        {
            IClipboard? cb = TopLevel.GetTopLevel(this)?.Clipboard;
            // With no top level there is no clipboard. The copy silently does nothing and no flash
            // is shown.
            if (cb is null) return;
            await cb.SetTextAsync(url);
            Session.ShowFlash(t.Copied);
        }
        catch (Exception e) { Session.Log.Warn("pay-link", "ссылка в буфер", e); }
    }
}
