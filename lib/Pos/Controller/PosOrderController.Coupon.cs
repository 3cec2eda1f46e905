/*
 * Applies and removes the ticket's coupon through the cloud. Applying normalizes the code and
 * rejects a second coupon, an empty ticket, a ticket with no location and an offline device before
 * posting a redeem request. Both redeem and release carry a ticket id stored with the coupon.
 * Network failures are logged and reported, not thrown.
 */
using System.Text.Json.Nodes;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

/// <summary>Купон чека: облако проверяет код и гасит его за этим чеком, повторно тот же купон не снимает.</summary>
public sealed partial class PosOrderController
{
    /// <summary>Проверяет и ставит купон. Чек с купоном второй не принимает.</summary>
    public async Task<PosCouponResult> ApplyCouponCodeAsync(string raw)
    {
        var t = Taking.Value;
        // A raw code that Normalize cannot read is reported as "unknown".
        if (PosCoupon.Normalize(raw) is not { } code) return new PosCouponResult.Invalid("unknown");
        if (t.Coupon is not null) return new PosCouponResult.Invalid("already");
        // A subtotal of zero or below is reported as "empty".
        if (t.Subtotal <= 0 || t.Location is null) return new PosCouponResult.Invalid("empty");
        if (_services.Post is not { } post || !_services.IsOnline()) return new PosCouponResult.Unavailable();
        // The ticket id is the one used before, else the saved order's id, else a new 32-character
        // GUID. Reusing it keeps every redeem for this ticket under the same key.
        var ticket = t.CouponTicket ?? t.TargetOrder?.OrderId ?? Guid.NewGuid().ToString("N");
        PosCouponResult result;
        try
        {
            // Only HTTP, IO and cancellation errors become Unavailable; any other exception
            // propagates.
            result = PosCoupon.FromReply(await post.PostAsync("coupons/redeem", new JsonObject
            {
                ["code"] = code,
                ["locationId"] = t.Location.Id,
                ["subtotal"] = t.Subtotal,
                ["ticket"] = ticket,
            }, CancellationToken.None));
        }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException)
        {
            _options.OnError?.Invoke(e, "купон");
            return new PosCouponResult.Unavailable();
        }
        // The coupon is stored only if no other coupon landed meanwhile, and its ticket id is kept
        // for the release.
        if (result is PosCouponResult.Applied a)
            Set(x => x.Coupon is null ? x with { Coupon = a.Coupon, CouponTicket = ticket } : x);
        return result;
    }

    /// <summary>Снимает купон и возвращает его облаку; ответ — текст сбоя или null.</summary>
    public async Task<string?> RemoveCouponAsync()
    {
        var t = Taking.Value;
        // No coupon means nothing to release, which counts as success.
        if (t.Coupon is not { } coupon) return null;
        if (_services.Post is { } post && _services.IsOnline())
        {
            try
            {
                // The release sends the same ticket id that the redeem used.
                await post.PostAsync("coupons/release", new JsonObject { ["code"] = coupon.Code, ["ticket"] = t.CouponTicket },
                    CancellationToken.None);
            }
            catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException)
            {
                _options.OnError?.Invoke(e, "купон");
                // On failure the coupon stays on the ticket, and the caller gets the failure text
                // in the ticket's locale.
                return PosCouponTexts.ForLocale(t.Locale).RemoveFailed;
            }
        }
        else return PosCouponTexts.ForLocale(t.Locale).RemoveFailed;
        // The coupon is cleared only after the release call returns. CouponTicket is kept, so a
        // later apply reuses the same ticket id.
        Set(x => x with { Coupon = null });
        return null;
    }
}
