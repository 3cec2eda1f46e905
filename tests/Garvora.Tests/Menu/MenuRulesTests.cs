/*
 * Checks menu-side rules as pure functions. It covers kitchen message cleanup and templates, when
 * a quick tab replaces the menu and where its chips go, quick tiles whose chosen variant is
 * stopped, stock badges on tiles, and tile width for each column setting. Each test builds small
 * inputs inline and compares the results.
 */
using Garvora.Orders.Hall;
using Garvora.Pos;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Service.QuickMenu;
using Garvora.Pos.Taking;
using Xunit;

namespace Garvora.Tests.Menu;

/// <summary>Rules of the menu, quick tabs, tile stock and kitchen messages.</summary>
public sealed class MenuRulesTests
{
    [Fact]
    public void KitchenMessageIsNormalizedAndBoundedByItsLimit()
    {
        var t = PosKitchenMsgTexts.ForLocale("en");
        // Outer spaces are trimmed, and runs of spaces and newlines collapse to single spaces.
        Assert.Equal("Serve together now", PosKitchenMsgs.Validated(t, "  Serve \n together   now ")?.Text);
        Assert.Null(PosKitchenMsgs.Validated(t, "   "));
        // One character over MaxLength rejects the whole message; it is not cut.
        Assert.Null(PosKitchenMsgs.Validated(t, new string('x', PosKitchenMsg.MaxLength + 1)));
        // The blank and repeated templates are dropped, and the remaining list replaces the
        // default one.
        Assert.Equal(["Own"], PosKitchenMsgs.Effective(PosKitchenMsgs.Templates(System.Text.Json.Nodes.JsonNode.Parse("""{"templates": ["Own", " ", "Own"]}""")), ["Default"]));
    }

    [Fact]
    public void QuickTabReplacesTheMenuOnlyWithoutSearchAndChipsGoWhereTheyFit()
    {
        // A whitespace-only search counts as no search, so tab 1 replaces the menu.
        Assert.Equal(1, PosQuickTabs.Replacing(1, true, " "));
        // Real search text keeps the menu, and so does false as the second argument.
        Assert.Null(PosQuickTabs.Replacing(1, true, "soup"));
        Assert.Null(PosQuickTabs.Replacing(1, false, ""));
        Assert.Equal(PosQuickChipsPlace.Strip, PosQuickTabs.Place(2, false, [], true, false));
        // With the second flag true the chips move from the strip to the quick row; with zero tabs
        // they are not shown.
        Assert.Equal(PosQuickChipsPlace.QuickRow, PosQuickTabs.Place(2, true, [], true, false));
        Assert.Equal(PosQuickChipsPlace.None, PosQuickTabs.Place(0, false, [], true, false));
        // The first tab is empty and the second holds tea, and the start is tab 1 under the given
        // key.
        Assert.Equal(((int?)1, "loc|op"), PosQuickTabs.Start(null, null, "loc|op", true, true, false, true, [[], ["tea"]]));
    }

    [Fact]
    public void QuickTileIsUnavailableWhenItsChosenVariantIsStopped()
    {
        // Latte's only size, L, is stopped until DateTimeOffset.MaxValue, so it counts as stopped
        // at any time.
        var item = new CdnMenuItem
        {
            Id = "latte", Name = "Latte", Price = 3,
            VariantGroups = [new CdnVariantGroup { Id = "size", Variants = [new CdnOption { Id = "l", Name = "L", StoppedUntil = DateTimeOffset.MaxValue }] }],
        };
        var tile = new PosQuickTile { Id = "t1", ItemId = "latte", Variants = new Dictionary<string, string> { ["size"] = "l" } };
        // The lookup returns null for "gone", so that id yields no entry.
        var entries = PosFavorites.Entries(["qt:t1", "latte", "gone"], id => id == "latte" ? item : null,
            new Dictionary<string, PosQuickTile> { ["t1"] = tile }, new Dictionary<string, string> { ["l"] = "L" }, DateTimeOffset.UtcNow);
        // The quick-tile id qt:t1 comes out keyed as qt-t1.
        Assert.Equal(["qt-t1", "latte"], entries.Select(e => e.Key));
        // The tile fixes size L, which is stopped, so the tile is unavailable while plain latte
        // stays available.
        Assert.False(entries[0].Available);
        Assert.True(entries[1].Available);
        // The title joins the item name and the mapped variant name.
        Assert.Equal("Latte · L", entries[0].Title);
    }

    [Fact]
    public void TileStockBadgeSumsSkusAndShowsOnlyLowInLowMode()
    {
        var snapshot = new PosStockSnapshot(DateTimeOffset.UtcNow, new Dictionary<string, PosStockEntry>
        {
            ["s1"] = new(2, null), ["s2"] = new(1, null), ["milk"] = new(40, 10),
        });
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var low = new PosMenuExtras { StockOnTile = PosStockOnTileMode.Low };
        // The shirt's SKUs s1 and s2 add up to 3, which comes out Low.
        Assert.Equal(PosStockLevel.Low, PosTileStock.BadgeOf(low, snapshot, false, "shirt", null, ["s1", "s2"], "en", DateTime.Now, now)!.Level);
        // Milk at 40, with 10 in the entry's second field, gets no badge in Low mode.
        Assert.Null(PosTileStock.BadgeOf(low, snapshot, false, "m", "milk", null, "en", DateTime.Now, now));
        // In All mode milk gets an Ok badge, and the flag passed as true marks it stale.
        var all = PosTileStock.BadgeOf(low with { StockOnTile = PosStockOnTileMode.All }, snapshot, true, "m", "milk", null, "en", DateTime.Now, now)!;
        Assert.Equal(PosStockLevel.Ok, all.Level);
        Assert.True(all.Stale);
    }

    [Fact]
    public void FixedColumnsSplitTheWidthAndAutoColumnsKeepTheSmallestTile()
    {
        var look = PosTileLook.Default;
        var min = look.MinTileWidth(1);
        // Default automatic columns give the smallest tile width.
        Assert.Equal(min, PosCatalogLook.TileWidthFor(1000, look, 1));
        // Four fixed columns split 1000 as floor(250 − gap).
        Assert.Equal(Math.Floor(1000 / 4.0 - look.Gap), PosCatalogLook.TileWidthFor(1000, look with { Columns = 4 }, 1));
        // Six columns in 300 give the minimum width.
        Assert.Equal(min, PosCatalogLook.TileWidthFor(300, look with { Columns = 6 }, 1));
    }
}
