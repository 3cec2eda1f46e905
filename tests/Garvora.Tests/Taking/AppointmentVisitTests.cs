using Garvora.Auth;
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Platform.Linux.Secrets;
using Garvora.Pos.Controller;
using Garvora.Pos.Data;
using Garvora.Pos.Host;
using Garvora.Pos.Service.Appointments;
using Xunit;

namespace Garvora.Tests.Taking;

/// <summary>An appointment's visit opened at the till against the cloud stand-in's menu.</summary>
public sealed class AppointmentVisitTests : IAsyncLifetime
{
    private SignedIn _till = null!;

    public async Task InitializeAsync() => _till = await SignedIn.StartAsync("visit");

    public async Task DisposeAsync() => await _till.DisposeAsync();

    [Fact]
    public async Task VisitOpensANewTicketWithTheServiceAtTheProvidersPrice()
    {
        var auth = await _till.SignInAsync("cashier@example.test");
        var orders = new OrdersApi(auth.Sessions, auth.Http);
        await orders.RefreshAsync(default);
        var menu = new MenuRepositorySource(new MenuRepository(auth.Storage, auth.Sessions, auth.Cache));
        var ctl = new PosOrderController(new PosControllerServices { Orders = orders, Menu = menu }, new PosControllerOptions());
        var items = (await menu.LoadAsync("loc-1", default)).Items;
        VisitCatalogHit? Catalog(string id) => items.FirstOrDefault(i => i.Id == id) is { } i ? new VisitCatalogHit(i.Id, i.Name, i.Price) : null;

        var visit = new Reservation { Id = "r-1", Name = "Anna", ServiceId = "it-espresso", ResourceId = "st-2", Status = "confirmed" };
        var res = await ctl.OpenAppointmentVisitAsync(visit, "loc-1", Catalog, [new ProviderOffering("it-espresso", 180)], default);
        Assert.Equal(VisitOpenOutcome.Opened, res.Outcome);
        var line = Assert.Single(ctl.Taking.Value.Lines);
        Assert.Equal(("it-espresso", 180d), (line.ItemId, line.ItemPrice));
        Assert.Equal("r-1", ctl.AppointmentVisit?.ReservationId);

        // A deposit not yet paid leaves the ticket alone; a new ticket ends the visit.
        Assert.Equal(VisitOpenOutcome.NeedsDeposit,
            (await ctl.OpenAppointmentVisitAsync(visit with { DepositMinor = 500 }, "loc-1", Catalog, [], default)).Outcome);
        Assert.Single(ctl.Taking.Value.Lines);
        ctl.StartNewOrder(null, "loc-1");
        Assert.Null(ctl.AppointmentVisit);
    }
}
