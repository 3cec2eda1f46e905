/*
 * Tests PosDesignHostState, which overlays a saved design on what the screen offers. The design's
 * zone order wins, and commands it does not place are appended. Items the design hides or places
 * in another zone are dropped. Function pad keys are laid on a grid with spans, and custom buttons
 * take label and state from a target table.
 */
using System.Text.Json.Nodes;
using Garvora.Pos.Host;
using Xunit;

namespace Garvora.Tests.Design;

public class DesignHostTests
{
    /// <summary>
    /// Only one target exists: dish i1, named Soup and enabled.
    /// </summary>
    private static PosDesignHostState State(string design) => PosDesignHostState.Of((JsonObject)JsonNode.Parse(design)!, null, null,
        new PosButtonTargets(new Dictionary<string, IReadOnlyDictionary<string, PosButtonTarget>>
        {
            ["dish"] = new Dictionary<string, PosButtonTarget> { ["i1"] = new("Soup", true) },
        }), null, new Dictionary<string, IReadOnlyCollection<string>>(), "linux")!;

    [Fact]
    public void DesignOrderWinsNewCommandsFollowMovedAndHiddenLeave()
    {
        var s = State("""{"zones":{"menuBar":["b","x","a"],"ticketBar":["c"]},"hidden":["a"]}""");
        var screen = new Dictionary<string, IReadOnlyList<string>>
        {
            ["menuBar"] = ["a", "b", "c", "n"], ["ticketBar"] = ["x"], ["menuMore"] = ["c", "m"],
        };
        var asked = new List<string>();
        // Fetch records which zones were asked for, so the test can see that Zone also reads other
        // zones.
        IReadOnlyList<string> Fetch(string z) { asked.Add(z); return screen.GetValueOrDefault(z) ?? []; }

        // Design order is b, x, a. a is hidden, x moves in from ticketBar, c is placed in
        // ticketBar and leaves, and the new n is appended, giving b, x, n.
        Assert.Equal(["b", "x", "n"], s.Zone("menuBar", Fetch, null));
        Assert.Contains("ticketBar", asked);
        Assert.Equal(["c"], s.Zone("ticketBar", Fetch, null));
        // c is placed in ticketBar by the design, so only m stays.
        Assert.Equal(["m"], s.Zone("menuMore", Fetch, null));
        Assert.True(s.Any);
    }

    [Fact]
    public void WideKeyThatDoesNotFitStartsNextRowAndGridCutsOverflow()
    {
        var s = State("""{"pad":{"cols":3,"rows":2,"span":{"p2":2}}}""");
        // On a 3 by 2 grid, p1 takes (0,0) and p3 takes (0,1). p2 spans 2 but only one column is
        // left, so it starts row 1 at column 0.
        var split = s.PadSplit(["p1", "p3", "p2"], (3, 2));
        Assert.True(split.HasSpans);
        Assert.Equal([(0, 0, 1), (0, 1, 1), (1, 0, 2)], split.Cells.Select(c => (c.Row, c.Col, c.Span)));
        // With a single row, p2 no longer fits and is cut.
        Assert.Equal(["p1", "p3"], s.Zone("functionPad", _ => ["p1", "p3", "p2"], (3, 1)));
    }

    [Fact]
    public void OwnButtonsTakeNameAndStateFromTheirTarget()
    {
        var s = State("""{"buttons":{"cb_1":{"kind":"dish","ref":"i1"},"cb_2":{"kind":"link","ref":"l1","label":"Site"},"cb_3":{"kind":"category","ref":"gone"}}}""");
        Assert.Equal(("Soup", true), (s.Actions["cb_1"].Label, s.Actions["cb_1"].Enabled));
        // A link button keeps its own label.
        Assert.Equal(("Site", true), (s.Actions["cb_2"].Label, s.Actions["cb_2"].Enabled));
        // A ref with no target shows the ref as its label and is disabled.
        Assert.Equal(("gone", false), (s.Actions["cb_3"].Label, s.Actions["cb_3"].Enabled));
    }
}
