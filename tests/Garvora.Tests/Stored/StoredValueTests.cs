using Garvora.Auth;
using Garvora.Core.Models;
using Garvora.Core.Staff;
using Garvora.Orders.Taking;
using Garvora.Platform.Linux.Secrets;
using Garvora.Pos;
using Garvora.Pos.Card;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Service.StockReserve;
using Xunit;

namespace Garvora.Tests.Stored;

/// <summary>Stored-value sales against the cloud stand-in on a free loopback port.</summary>
public sealed class StoredValueTests : IAsyncLifetime
{
    /// <summary>
    /// Set to null! because InitializeAsync assigns every field before a test body runs.
    /// </summary>
    private SignedIn _till = null!;
    private AuthServices _auth = null!;
    private StoredValueSale _sale = null!;
    private StaffApi _api = null!;

    public async Task InitializeAsync()
    {
        _till = await SignedIn.StartAsync("stored");
        _auth = await _till.SignInAsync("cashier@example.test");
        // The staff API and the sale built on it carry the signed-in cashier's session.
        _api = _till.Staff(_auth);
        _sale = new StoredValueSale(_api);
    }

    public async Task DisposeAsync() => await _till.DisposeAsync();

    [Fact]
    public async Task GiftCertificateSoldForThousandRedeemsFourHundredAndKeepsSixHundred()
    {
        // Sells a card worth 1000 for cash and checks its face value and its 16-character code.
        var card = await _sale.SellGiftCardAsync("loc-1", 1000, "cash", null, "gc_1", default);
        Assert.Equal(1000, card.Amount);
        Assert.Equal(16, card.Code.Length);

        // The pay sheet finds the card by its code and takes 400 off a bill of 500.
        var payments = new OrderPaymentsApi(_auth.Sessions, _auth.Http);
        var bridge = new PosBridge(new PosPrefs(Path.Combine(_till.Dir, "pos-prefs.json"),
            new FileSecretStore(Path.Combine(_till.Dir, "bridge-secrets.json"), NullLog.Instance)), "till-1");
        var host = new CheckoutHost(payments, new PosFiscalChannel(bridge.FiscalSaleAsync, bridge.FiscalStatusAsync),
            new CardChargeFlow(bridge), (_, _) => Task.FromResult<(long?, bool)>((null, false)));
        var order = await new OrdersApi(_auth.Sessions, _auth.Http).SubmitAsync(new OrderTicket
        {
            LocationId = "loc-1",
            Lines = [new TicketLine { LineId = "l1", ItemId = "it-latte", Name = "Латте", Quantity = 1, ItemPrice = 500 }],
        }, default);
        // The pay sheet must be opened on the 500 order before any gift card lookup or apply.
        host.Open(new PayingState(order, "RUB"));
        await host.GiftCardLookupAsync(card.Code, 0);
        // Balances come back in minor units: 1000 × 100 = 100_000.
        Assert.Equal(100_000, host.State.Value.GiftCard.Preview!.BalanceMinor);
        await host.GiftCardApplyAsync(400, 0);
        // Applying 400 leaves 600, which is 60_000 in minor units.
        Assert.Equal(60_000, Assert.Single(host.State.Value.GiftCard.Applied).BalanceMinor);
        // A fresh lookup shows the reduced balance was stored, not only held in local state.
        await host.GiftCardLookupAsync(card.Code, 0);
        Assert.Equal(60_000, host.State.Value.GiftCard.Preview!.BalanceMinor);
    }

    [Fact]
    public async Task DebtRepaidBeyondTheBalanceIsRefused()
    {
        var payments = new OrderPaymentsApi(_auth.Sessions, _auth.Http);
        // Seeds a debt of 300 for the guest by appending a row to the location's debt sheet.
        await payments.AppendAsync("debts-loc-1", new() { ["phone"] = "79001234567", ["name"] = "Анна", ["amount"] = 300.0 }, default);
        var guest = new DebtGuest("79001234567", "Анна");

        // 300.01 is over the 300 debt by one kopeck, and the refusal reports the balance it
        // checked against.
        var refused = await Assert.ThrowsAsync<DebtRepayRefused>(() => _sale.RepayAsync("loc-1", guest, 300.01, "cash", "r1", default));
        Assert.Equal(300, refused.Balance);
        Assert.Equal(100, await _sale.RepayAsync("loc-1", guest, 200, "cash", "r2", default));
        // After paying 200 only 100 remains, so 150 is refused.
        await Assert.ThrowsAsync<DebtRepayRefused>(() => _sale.RepayAsync("loc-1", guest, 150, "cash", "r3", default));
        // The debtor list still shows 100, so neither refused repayment changed the debt.
        Assert.Equal(100, (await _sale.DebtorsAsync("loc-1", default)).Single(d => d.Phone == guest.Phone).Balance);
    }

    [Fact]
    public async Task ReservationForMoreThanIsAvailableIsRefused()
    {
        // Puts 5 mugs in stock at loc-1.
        await _api.PostAsync("/rpc/stock", new System.Text.Json.Nodes.JsonObject
        {
            ["sku"] = "it-mug", ["name"] = "Кружка", ["locationId"] = "loc-1", ["locationName"] = "Центр", ["qty"] = 5.0,
        }, default);
        var client = new PosStockReserveClient(_api.PostAsync);
        // Builds requests that differ only in attempt id and quantity.
        PosReserveInput Input(string attempt, double qty) => new("", "loc-1", attempt, "loc-1", "it-mug", null, "Кружка", qty,
            "Анна", null, "2026-12-20", null, false, null);

        Assert.True((await client.ReserveAsync(Input("a1", 3), default)).Reserved);
        var here = Assert.Single((await client.AvailabilityAsync("", "it-mug", default)).Locations);
        // 5 in stock minus the 3 reserved leaves 2 free.
        Assert.Equal(2, PosStockReserve.AvailableQty(here));
        // The form refuses more than is free before asking; the cloud refuses it too and says what is free.
        Assert.Equal(PosReserveError.TooMany,
            PosStockReserve.Validate(new PosReserveDraft("loc-1", 3, "Борис", "2026-12-20"), "2026-12-14", PosStockReserve.AvailableQty(here)));
        // A new attempt id for 3 goes over the 2 free, and the cloud reports 2 available.
        var refused = await client.ReserveAsync(Input("a2", 3), default);
        Assert.False(refused.Reserved);
        Assert.Equal(2, refused.Available);
        // The same attempt sent again reserves once.
        Assert.True((await client.ReserveAsync(Input("a1", 3), default)).Reserved);
        // One reservation is listed, so resending attempt a1 did not add a second one.
        Assert.Single(await client.ListAsync("", "loc-1", null, default));
    }
}
