/*
 * Pure-logic tests of guest-facing rules with no server. A delivery quote for the cart is priced
 * from fixed zone settings. A quote for another address is stale. The line "more" menu offers
 * items from a set of line facts. Pay-in-parts providers and method names are derived from online
 * pay statuses.
 */
using Garvora.Core.Models;
using Garvora.Orders.Taking;
using Garvora.Pos.Controller;
using Garvora.Pos.Money;
using Garvora.Pos.Service.LastCaller;
using Garvora.Pos.Taking;
using Xunit;

namespace Garvora.Tests.Guest;

/// <summary>Guest-facing rules: the delivery fee for the cart by zone, the line ⋯ menu, pay in parts, missed calls.</summary>
public sealed class GuestRulesTests
{
    /// <summary>
    /// Zone A reaches 3 with fee 150, and zone B reaches 7 with fee 300. Orders below 700 are
    /// flagged, and goods from 3000 deliver free.
    /// </summary>
    private static readonly DeliverySettings Zones = new()
    {
        Enabled = true, Lat = 55.7558, Lon = 37.6173, MinOrder = 700, FreeFrom = 3000,
        Zones = [new DeliveryZone("A", 3, 150, 40, null, null), new DeliveryZone("B", 7, 300, 60, 1200, null)],
    };

    /// <summary>
    /// A delivery ticket with one line priced at goods, the given address and a ready-made quote.
    /// </summary>
    private static TakingUi Ticket(double goods, PosDeliveryQuote quote, string address = "Street 1") => new()
    {
        OrderType = "delivery",
        Location = new LocationInfo { Id = "loc-1", DeliveryConfig = new LocationDeliveryConfig(Zones) },
        Lines = [new TicketLine { LineId = "l1", Name = "Soup", Quantity = 1, ItemPrice = goods }],
        Delivery = new PosDeliveryDetails { Address = address },
        DeliveryQuote = quote,
    };

    [Fact]
    public void DeliveryFeeComesFromTheZoneOfTheAddressAndTheCart()
    {
        // 0.01 degrees of latitude north of the centre is about 1.1 km, inside zone A's radius of
        // 3.
        var near = PosDeliveryQuote.Of(Zones, "Street 1", 55.7658, 37.6173); // ~1.1 km
        Assert.Equal("A", near.Zone);
        var small = Ticket(500, near);
        // Goods of 500 plus zone A's fee of 150 give a total of 650. 500 is under the minimum of
        // 700, so that notice reports 700.
        Assert.Equal(150, small.DeliveryFeeForCart);
        Assert.Equal(650, small.Total);
        Assert.Equal(700, small.DeliveryNotices.BelowMinOrder);
        var big = Ticket(3500, near);
        // Goods of 3500 reach the free threshold of 3000, so the fee is 0 and the notice reports
        // 3000.
        Assert.Equal(0, big.DeliveryFeeForCart);
        Assert.Equal(3000, big.DeliveryNotices.FreeByThreshold);

        // About 21 km lies beyond zone B's radius of 7, so there is no fee and the ticket is
        // marked outside the zone.
        var far = Ticket(500, PosDeliveryQuote.Of(Zones, "Street 1", 55.95, 37.6173)); // ~21 km
        Assert.Null(far.DeliveryFeeForCart);
        Assert.True(far.DeliveryNotices.OutsideZone);
        // A quote for another address counts for nothing until it is quoted again.
        var stale = Ticket(500, near, "Street 2");
        Assert.True(stale.DeliveryStale);
        Assert.Null(stale.DeliveryFeeForCart);
        Assert.True(PosOrderController.DeliveryQuoteDue(stale));
    }

    [Fact]
    public void LineMoreOffersWhatTheLineCanTake()
    {
        // A held, saved line with a discount offers item info, prep ahead and discount removal.
        var held = new PosLineMoreFacts(false, true, false, true, true, true, Held: true, Saved: true, HasDiscount: true);
        Assert.Equal([PosLineMoreItem.ItemInfo, PosLineMoreItem.PrepAhead, PosLineMoreItem.LineDiscountRemove], PosLineMore.Items(held));
        var draft = new PosLineMoreFacts(false, false, true, true, true, false, false, false, false);
        Assert.Equal([PosLineMoreItem.LineDiscountSet, PosLineMoreItem.LineNote], PosLineMore.Items(draft));
        // The same draft facts, once cancelled, hide the menu entirely.
        var cancelled = draft with { Cancelled = true };
        Assert.False(PosLineMore.Shown(cancelled));
    }

    [Fact]
    public void PayInPartsListsTheActiveProvidersBnplMethods()
    {
        // Each status carries a provider id, an active flag and its methods. Pay-in-parts methods
        // are prefixed "bnpl:".
        IReadOnlyList<OnlinePayStatus> statuses =
        [
            new("qr-bank", true, ["qr"]),
            new("parts", true, ["qr", "bnpl:4 payments", "bnpl:6 payments"]),
            new("off", false, ["bnpl:Later"]),
        ];
        var bnpl = BnplPay.Providers(QrPayFlow.Providers(true, statuses), statuses);
        // Only "parts" is both active and has bnpl methods. "off" is inactive, and "qr-bank" has
        // none.
        Assert.Equal(["parts"], bnpl);
        // Method names are returned without the "bnpl:" prefix.
        Assert.Equal(["4 payments", "6 payments"], BnplPay.MethodNames(bnpl, statuses));
    }
}
