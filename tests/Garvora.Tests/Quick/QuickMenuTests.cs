/*
 * Exercises quick tiles end to end: a ticket line becomes a tile and is written into the
 * location's view-settings file under an ETag version key. The write is refused when that key is
 * stale and updates the tile in place on the new key. The tile is then read back and tapped to add
 * the same line. A second test checks the placement limits.
 */
using Garvora.Auth;
using Garvora.Platform.Linux.Secrets;
using Garvora.Pos;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Data;
using Garvora.Pos.Host;
using Garvora.Pos.Service.QuickMenu;
using Xunit;

namespace Garvora.Tests.Quick;

/// <summary>Quick tiles: a ticket line saved as a tile in the location file of the cloud stand-in, then tapped.</summary>
public sealed class QuickMenuTests : IAsyncLifetime
{
    private SignedIn _till = null!;

    public async Task InitializeAsync() => _till = await SignedIn.StartAsync("quick");

    public async Task DisposeAsync() => await _till.DisposeAsync();

    /// <summary>
    /// Builds the edit the writer applies to the current tabs and tiles: the tile goes on tab 0
    /// with at most TabMax tiles per tab. On failure the tabs stay as they were, no tiles are
    /// returned, and the reason is passed along.
    /// </summary>
    private static Func<IReadOnlyList<IReadOnlyList<string>>, IReadOnlyDictionary<string, PosQuickTile>, QuickMenuEdit> Place(PosQuickTile tile) =>
        (tabs, tiles) =>
        {
            var p = PosQuickTileSave.Place(tabs, tiles, 0, tile, PosQuickTileSave.TabMax);
            return p.Ok ? new QuickMenuEdit(p.Tabs, p.Tiles, null, p) : new QuickMenuEdit(tabs, null, p.Reason, p);
        };

    [Fact]
    public async Task LineSavedAsTileIsWrittenOnceAndItsTapAddsTheSameLine()
    {
        var auth = await _till.SignInAsync("cashier@example.test");
        var orders = new OrdersApi(auth.Sessions, auth.Http);
        await orders.RefreshAsync(default);
        var views = new PosViewSettingsRepository(auth.Storage, auth.Sessions);
        var ctl = new PosOrderController(new PosControllerServices
        {
            Orders = orders,
            Menu = new MenuRepositorySource(new MenuRepository(auth.Storage, auth.Sessions, auth.Cache)),
            ViewSettings = new ViewSettingsRepositorySource(views),
        }, new PosControllerOptions());
        ctl.StartNewOrder(null, "loc-1");
        await ctl.MenuLoad;
        // A large latte, quantity 2, with oat milk chosen in the milk group.
        ctl.AddLine(ctl.MenuItem("it-latte")!, new Dictionary<string, string> { ["vg-size"] = "v-latte-l" }, [], 2, false, null, false, null,
            new Dictionary<string, IReadOnlyList<string>> { ["mg-milk"] = ["m-oat"] });
        var line = PosQuickTileSave.TargetLine(ctl.Taking.Value.Lines, null)!;
        var tile = PosQuickTileSave.FromLine(line, "cat-coffee", "Латте", PosQuickTileSave.LabelTranslations("Латте", "ru", ["Латте"]), 2, DateTimeOffset.UtcNow)!;
        // The tile keeps no label of its own here, so its title is built from the name passed to
        // Title.
        Assert.Equal("", tile.Label);

        var bucket = (await auth.Sessions.BrandAsync()).DataBucket;
        var path = PosViewSettingsRepository.LocationPath(await auth.Sessions.CurrentOwnerIdAsync(), "loc-1");
        // The ETag of the single location file, with its quotes trimmed, is the version key the
        // writer checks the save against.
        var key = (await auth.Storage.ListAsync(bucket, path)).Single().ETag.Trim('"');
        var writer = new PosQuickMenuWriter(auth.Storage, () => bucket, null, null, null, null);
        var saved = await writer.SaveAsync(key, "loc-1", Place(tile), default);
        Assert.Equal(QuickMenuSaveKind.Written, saved.Kind);
        // The key the till saw is spent: a second write over it would overwrite the first one.
        Assert.Equal(QuickMenuSaveKind.Stale, (await writer.SaveAsync(key, "loc-1", Place(tile), default)).Kind);
        // The same tile saved again over the new version updates it in place.
        var again = await writer.SaveAsync(saved.Key!, "loc-1", Place(tile with { Quantity = 3 }), default);
        Assert.True(again.Placed!.Replaced);

        var view = await views.ReadAsync("loc-1", default);
        var id = PosQuickTiles.IdOf(Assert.Single(view.QuickMenuTabs[0]))!;
        Assert.Equal(3, view.QuickTiles[id].Quantity);
        Assert.Equal("Латте · L 400 мл", PosQuickTiles.Title(view.QuickTiles[id], "Латте", ctl.QuickTileNames));

        // The tile's face price: L (+60) and oat milk (+60) over the base, no choice left open.
        Assert.Equal((120.0, false), PosQuickTiles.Extras(ctl.MenuItem("it-latte")!, view.QuickTiles[id]));

        // The view holding the tile is applied and the ticket discarded, so the tap lands on an
        // empty ticket.
        ctl.ApplyView("loc-1", view);
        ctl.DiscardTicket();
        await ctl.ViewLoad;
        // The tap's 2 multiplies the tile's quantity: 3 × 2 gives the 6 checked below.
        var tap = await ctl.ApplyQuickTileAsync(id, 2);
        Assert.Equal(PosQuickTileAction.Added, tap!.Action);
        var added = Assert.Single(ctl.Taking.Value.Lines);
        Assert.Equal(6, added.Quantity);
        // The added line's unit price matches the tile's face: base 220 plus the two extras, 340.
        Assert.Equal(220 + 60 + 60, added.ItemPrice);
    }

    [Fact]
    public void TileIsRefusedOnAFullTabAndOverTheTileLimit()
    {
        var tile = new PosQuickTile { ItemId = "it-espresso" };
        // One tab already holds TabMax items, so placing on tab 0 is refused as Full.
        IReadOnlyList<IReadOnlyList<string>> full = [Enumerable.Range(0, PosQuickTileSave.TabMax).Select(i => "it-" + i).ToList()];
        var none = new Dictionary<string, PosQuickTile>();
        Assert.Equal(PosQuickTileSaveResult.Full, PosQuickTileSave.Place(full, none, 0, tile, PosQuickTileSave.TabMax).Reason);

        // PosQuickTiles.Size tiles in total reach the limit, so even an empty tab refuses a new
        // tile with Limit.
        var many = Enumerable.Range(0, PosQuickTiles.Size).ToDictionary(i => "t" + i, i => new PosQuickTile { Id = "t" + i, ItemId = "it-" + i });
        var limit = PosQuickTileSave.Place([[]], many, 0, tile, PosQuickTileSave.TabMax);
        Assert.False(limit.Ok);
        Assert.Equal(PosQuickTileSaveResult.Limit, limit.Reason);
    }
}
