using System.Text.Json.Nodes;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Xunit;

namespace Garvora.Tests.Session;

/// <summary>Live location settings: a changed revision rereads the location's view, one already applied does not.</summary>
public sealed class SettingsLiveTests
{
    private sealed class CountingViews : IViewSettingsSource
    {
        public List<string> Loads { get; } = [];

        public Task<PosViewSettings> LoadAsync(string locationId, CancellationToken ct)
        {
            lock (Loads) Loads.Add(locationId);
            return Task.FromResult(PosViewSettings.Default);
        }
    }

    [Fact]
    public void ARevisionIsReadOnceAndTheTillsOwnWriteIsNotReadBack()
    {
        var views = new CountingViews();
        var ctl = new PosOrderController(new PosControllerServices
        {
            Orders = new OrdersApi(null!, new HttpClient()),
            ViewSettings = views,
        }, new PosControllerOptions());
        var live = new PosSettingsLive(ctl);
        JsonObject Changed(long rev) => new() { ["file"] = "pos-settings", ["locationId"] = "loc-1", ["rev"] = rev, ["by"] = "other" };

        live.OnMessage(PosSettingsLive.SettingsChanged, Changed(3));
        live.OnMessage(PosSettingsLive.SettingsChanged, Changed(3));
        live.NoteApplied("loc-1", 5);
        live.OnMessage(PosSettingsLive.SettingsChanged, Changed(4));
        live.OnMessage("pos.other", Changed(9));
        live.OnMessage(PosSettingsLive.SettingsChanged, Changed(6));

        Assert.Equal(["loc-1", "loc-1"], views.Loads);
    }
}
