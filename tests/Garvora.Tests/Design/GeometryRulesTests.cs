/*
 * Checks how design blocks in a workspace layout override the site's geometry and tile settings.
 * It also checks which rule AutoReason names for a given geometry and set of sizes, or null when
 * none applies.
 */
using Garvora.Pos.App.Design.Blocks;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Xunit;

namespace Garvora.Tests.Design;

public class GeometryRulesTests
{
    [Fact]
    public void ProfileBlocksOverrideTheSiteGeometryAndTiles()
    {
        // The site asks for the right side and a large scale, while the default workspace's base
        // design block asks for the left side and on-top. The blocks win where they speak, so the
        // result is left, on-top and the site's lg.
        var view = PosViewSettings.Parse("""
            {"geometry":{"ticketSide":"right","uiScale":"lg"},
             "workspaces":{"default":{"layout":{"v":1,"base":{"design":{"blocks":{
               "geometry":{"ticketSide":"left","layoutMode":"onTop"},"catalogGrid":{"view":"compact","columns":4}}}}}}}}
            """);
        var shown = PosDesignGeometryRules.WithDesign(view);
        Assert.Equal((PosTicketSide.Left, PosUiScale.Lg, PosTicketPlacement.OnTop),
            (shown.Geometry.TicketSide, shown.Geometry.UiScale, shown.Geometry.Placement));
        Assert.Equal((PosTileDensity.Compact, 4), (shown.TileLook.Density, shown.TileLook.Columns));
        // Choices marks exactly one option as current, and its tail is the value now in force.
        Assert.Equal("left", PosDesignGeometryRules.Choices(shown, "ticketSide").Single(c => c.Current).Tail);
    }

    [Fact]
    public void AutoReasonNamesTheRuleThatMovedTheTicket()
    {
        var side = PosTakingGeometry.Default;
        Assert.Equal("phone", PosDesignGeometryRules.AutoReason(side, 500, 900, 150));
        Assert.Equal("narrow", PosDesignGeometryRules.AutoReason(side, 800, 900, 300));
        Assert.Null(PosDesignGeometryRules.AutoReason(side, 1280, 800, 150));
        // At 1280 wide with the ticket on top, only the short height of 500 is left as a reason.
        Assert.Equal("short", PosDesignGeometryRules.AutoReason(side with { Placement = PosTicketPlacement.OnTop }, 1280, 500, 150));
    }
}
