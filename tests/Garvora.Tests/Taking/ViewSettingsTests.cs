/*
 * Checks that a location's view settings file in the signed-in till's storage reaches the order
 * screen's controller, and how category and tile orders are saved back into that file. Each test
 * signs in the till started by xUnit's per-test lifetime and builds a PosOrderController over its
 * orders and menu with a chosen view source. It then starts an order or writes files and reads the
 * view back. The last test swaps in HeldReads to finish two view reads in reverse order.
 */
using System.Text;
using Garvora.Auth;
using Garvora.Platform.Linux.Secrets;
using Garvora.Pos;
using Garvora.Pos.Controller;
using Garvora.Pos.Data;
using Garvora.Pos.Host;
using Garvora.Pos.Service.Arrange;
using Xunit;

namespace Garvora.Tests.Taking;

/// <summary>The location's screen settings file in the cloud stand-in reaches the order-taking screen.</summary>
public sealed class ViewSettingsTests : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync, which xUnit runs before each test on a fresh instance.
    /// </summary>
    private SignedIn _till = null!;

    public async Task InitializeAsync() => _till = await SignedIn.StartAsync("view");

    /// <summary>
    /// Disposes the till after each test.
    /// </summary>
    public async Task DisposeAsync() => await _till.DisposeAsync();

    private async Task<AuthServices> SignInAsync()
    {
        var auth = await _till.SignInAsync("cashier@example.test");
        return auth;
    }

    /// <summary>The order screen's controller over the signed-in till's orders and menu, its view read from <paramref name="views"/>.</summary>
    private static async Task<PosOrderController> ControllerAsync(AuthServices auth, IViewSettingsSource views)
    {
        // The orders are refreshed once before the controller is built.
        var orders = new OrdersApi(auth.Sessions, auth.Http);
        await orders.RefreshAsync(default);
        return new PosOrderController(new PosControllerServices
        {
            Orders = orders,
            Menu = new MenuRepositorySource(new MenuRepository(auth.Storage, auth.Sessions, auth.Cache)),
            ViewSettings = views,
        }, new PosControllerOptions());
    }

    [Fact]
    public async Task LocationFileSetsTheScreenViewAndAMissingFileGivesTheDefault()
    {
        var auth = await SignInAsync();
        var owner = await auth.Sessions.CurrentOwnerIdAsync();
        // Writes the location file into the brand's data bucket at the path the repository reads.
        await auth.Storage.PutBytesAsync((await auth.Sessions.BrandAsync()).DataBucket,
            PosViewSettingsRepository.LocationPath(owner, "loc-1"), Encoding.UTF8.GetBytes(
                """{"showOrderNote": false, "staleBillHours": 3, "tileOrder": ["cat-tea", "cat-coffee"], "categoryOrder": {"": ["cat-tea"]}}"""));
        // The view source reads from the same path the file was written to.
        var ctl = await ControllerAsync(auth, new ViewSettingsRepositorySource(new PosViewSettingsRepository(auth.Storage, auth.Sessions)));

        ctl.StartNewOrder(null, "loc-1");
        // StartNewOrder begins the view read; ViewLoad is awaited so the asserts see the file's
        // values.
        await ctl.ViewLoad;
        var view = ctl.Taking.Value.View;
        Assert.False(view.ShowOrderNote);
        Assert.Equal(3, view.StaleBillHours);
        Assert.Equal(["cat-tea", "cat-coffee"], view.TileOrder);
        // The "" key holds the top-level category order.
        Assert.Equal(["cat-tea"], view.CategoryOrder[""]);
        // ViewFor returns the very view object the ticket holds for this location.
        Assert.Same(view, ctl.ViewFor("loc-1"));
        // A design draft shows over the file's view and goes away with it.
        ctl.SetViewPreview((_, v) => v with { ShowOrderNote = true });
        Assert.True(ctl.Taking.Value.View.ShowOrderNote);
        ctl.SetViewPreview(null);
        Assert.False(ctl.Taking.Value.View.ShowOrderNote);

        // No file exists for loc-none, so the default view applies and the note is shown.
        ctl.StartNewOrder(null, "loc-none");
        await ctl.ViewLoad;
        Assert.True(ctl.Taking.Value.View.ShowOrderNote);
    }

    [Fact]
    public async Task CategoryMovedFirstStaysFirstAfterAReloadAndAMissingFileIsNotWritten()
    {
        var auth = await SignInAsync();
        var owner = await auth.Sessions.CurrentOwnerIdAsync();
        var bucket = (await auth.Sessions.BrandAsync()).DataBucket;
        var path = PosViewSettingsRepository.LocationPath(owner, "loc-1");
        // The file starts with showOrderNote only and no category order.
        await auth.Storage.PutBytesAsync(bucket, path, Encoding.UTF8.GetBytes("""{"showOrderNote": false}"""));
        // Edits are kept in a file in the till's folder until a flush writes them.
        var local = new PosCategoryOrderLocal(Path.Combine(_till.Dir, "category-order-local.json"));
        // The writer gets the bucket from a function; the sync writes the local edits through it.
        var sync = new PosCategoryOrderSync(new PosCategoryOrderWriter(auth.Storage, () => bucket, null), local);

        // Moving cat-tea to the top of [cat-coffee, cat-tea] gives [cat-tea, cat-coffee], recorded
        // under the top-level key "".
        local.Add("loc-1", CategoryOrderChange.Set("", PosCategoryOrder.Move(["cat-coffee", "cat-tea"], "cat-tea", CategoryMoveKind.Top)!));
        var save = await sync.FlushAsync(path, "loc-1", default);
        Assert.Equal(CategoryOrderSaveKind.Done, save.Kind);
        // A successful flush empties the location's pending edits.
        Assert.Empty(local.Edits("loc-1"));
        var view = await new PosViewSettingsRepository(auth.Storage, auth.Sessions).ReadAsync("loc-1", default);
        Assert.Equal(["cat-tea", "cat-coffee"], view.CategoryOrder[""]);
        // The flush merged into the file: showOrderNote is still false.
        Assert.False(view.ShowOrderNote);

        // A tile dragged onto the first one is saved in the same file and read back first.
        var tiles = PosTileOrder.Move(["cat-coffee", "cat-tea", "cat-cake"], "cat-cake", "cat-coffee")!;
        // Dropping cat-cake onto cat-coffee puts it before it: [cat-cake, cat-coffee, cat-tea].
        Assert.Equal(TileOrderSaveKind.Written,
            (await new PosTileOrderWriter(auth.Storage, () => bucket, null, null, null).SaveAsync(path, "loc-1", tiles, default)).Kind);
        view = await new PosViewSettingsRepository(auth.Storage, auth.Sessions).ReadAsync("loc-1", default);
        Assert.Equal(["cat-cake", "cat-coffee", "cat-tea"], view.TileOrder);
        // The tile write kept the category order saved before it.
        Assert.Equal(["cat-tea", "cat-coffee"], view.CategoryOrder[""]);

        // loc-3 has no settings file, so this edit has nowhere to go.
        local.Add("loc-3", CategoryOrderChange.Set("", ["cat-tea"]));
        Assert.Equal(CategoryOrderSaveKind.NoFile,
            (await sync.FlushAsync(PosViewSettingsRepository.LocationPath(owner, "loc-3"), "loc-3", default)).Kind);
        // The edit stays in the local store to be written later.
        Assert.Single(local.Edits("loc-3"));
    }

    /// <summary>Two reads of the location's view in flight, as the order's start and a settings message begin them: the
    /// one begun first ends last with the older file, and the screen keeps the newer view.</summary>
    [Fact]
    public async Task AReadOfTheViewBegunFirstButEndedLastDoesNotPutTheOlderViewBack()
    {
        var auth = await SignInAsync();
        // Each view read adds an unfinished task here, in the order the reads begin.
        var reads = new List<TaskCompletionSource<PosViewSettings>>();
        var ctl = await ControllerAsync(auth, new HeldReads(reads));

        ctl.StartNewOrder(null, "loc-1");
        // StartNewOrder began read 0; this settings message for loc-1, rev 2, begins read 1.
        new PosSettingsLive(ctl).OnMessage(PosSettingsLive.SettingsChanged, new System.Text.Json.Nodes.JsonObject { ["locationId"] = "loc-1", ["rev"] = 2L });
        // The newer read finishes first with 2, then the older one with 1.
        reads[1].SetResult(new PosViewSettings { StaleBillHours = 2 });
        reads[0].SetResult(new PosViewSettings { StaleBillHours = 1 });
        await ctl.ViewLoad;
        // The older result arriving last does not replace the newer view.
        Assert.Equal(2, ctl.Taking.Value.View.StaleBillHours);
    }

    /// <summary>Reads of the view that end when the test says.</summary>
    private sealed class HeldReads(List<TaskCompletionSource<PosViewSettings>> reads) : IViewSettingsSource
    {
        public Task<PosViewSettings> LoadAsync(string locationId, CancellationToken ct)
        {
            // Every call appends a new source; the test completes them by index.
            reads.Add(new TaskCompletionSource<PosViewSettings>());
            return reads[^1].Task;
        }
    }
}
