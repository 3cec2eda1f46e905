using Garvora.Auth;
using Garvora.CloudStub;
using Garvora.Platform.Linux.Secrets;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Garvora.Tests.Layout;

/// <summary>The order screen's customer sheet: a typed phone attaches a customer, and the till finds them again.</summary>
public sealed class CustomerSheetTests : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("garvora-customer-").FullName;
    private WebApplication _cloud = null!;

    public async Task InitializeAsync()
    {
        _cloud = CloudServer.Build(["--port", "0", "--data", Path.Combine(_dir, "cloud")]);
        await _cloud.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _cloud.DisposeAsync();
        TestDirs.Remove(_dir);
    }

    [Fact]
    public async Task TypedPhoneAttachesAndTheTillFindsTheCustomerOnTheNextTicket()
    {
        var auth = new AuthServices(new FileSecretStore(Path.Combine(_dir, "secrets.json"), NullLog.Instance),
            new AuthContour(_dir, n => n == AuthContour.EnvVar ? _cloud.Urls.Single() : null), Path.Combine(_dir, "cache"), NullLog.Instance);
        await auth.Gateway.RequestCodeAsync("cashier@example.test", "linux");
        await auth.Gateway.VerifyCodeAsync("cashier@example.test", File.ReadLines(Path.Combine(_dir, "cloud", "cloud.log")).Last().Split(": ").Last());
        var orders = new OrdersApi(auth.Sessions, auth.Http);
        await orders.RefreshAsync(default);
        var ctl = new PosOrderController(new PosControllerServices { Orders = orders }, new PosControllerOptions());

        ctl.StartNewOrder(null, "loc-1");
        ctl.OpenCustomer();
        ctl.SetCustomerPhone("12");
        Assert.False(await ctl.SaveCustomerAsync());
        ctl.SetCustomerPhone("+995 555 010 199");
        Assert.True(await ctl.SaveCustomerAsync());
        Assert.Equal("+995 555 010 199", ctl.Taking.Value.Customer?.Phone);
        ctl.CloseCustomer();

        ctl.StartNewOrder(null, "loc-1");
        ctl.OpenCustomer();
        Assert.Single(ctl.Taking.Value.CustomerMovement.Rows);
        ctl.SetCustomerQuery("0199");
        Assert.Equal("995555010199", Assert.Single(ctl.CustomerUi.Value.Hits).Key);
        ctl.SetCustomerQuery("7777");
        Assert.Empty(ctl.CustomerUi.Value.Hits);
    }
}
