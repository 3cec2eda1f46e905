/*
 * Tests PosDesignSession editing. Ops applied to a design part change the resolved zones, with
 * undo, redo and a dirty flag measured against the start. A refused op returns a code and leaves
 * the layout as it was. A draft taken from a session replays its ops in a new one. Preview puts
 * the edited part into view settings without touching the source file.
 */
using System.Text.Json.Nodes;
using Garvora.Pos.Design.Model;
using Garvora.Pos.Design.Session;
using Xunit;

namespace Garvora.Tests.Design;

public class DesignSessionTests
{
    /// <summary>
    /// Start part: menuBar a, b, c and functionPad pay, void.
    /// </summary>
    internal static JsonObject Part() => (JsonObject)JsonNode.Parse(
        """{"design":{"zones":{"menuBar":["a","b","c"],"functionPad":["pay","void"]}}}""")!;

    /// <summary>
    /// Without resume the session starts clean. With a draft it starts from that draft's ops.
    /// </summary>
    internal static PosDesignSession Open(PosDesignDraft? resume = null) => PosDesignSession.Open(
        new PosDesignStart(new JsonObject(), "default", Part(),
            new PosDesignContext { Platform = "linux", DeviceId = "dev1", FormFactor = "desktop", Now = "2026-12-14T00:00:00.000Z" },
            "loc1", "k1", new PosScreenDesignOptions { FormFactor = "desktop", FunctionPad = true }),
        new PosDesignCoreState(false, false), resume);

    private static IReadOnlyList<string> Menu(PosDesignSession s) => s.Resolve().Zones["menuBar"];

    [Fact]
    public void MoveThenUndoRestoresLayoutAndRedoRepeatsIt()
    {
        var s = Open();
        // Apply returns null on success and an error object otherwise.
        Assert.Null(s.Apply(PosDesignOp.Move("c", "menuBar", 0)));
        Assert.Equal(["c", "a", "b"], Menu(s));
        Assert.True(s.Dirty);

        Assert.True(s.Undo());
        Assert.Equal(["a", "b", "c"], Menu(s));
        // Undoing back to the start clears Dirty.
        Assert.False(s.Dirty);

        Assert.True(s.Redo());
        Assert.Equal(["c", "a", "b"], Menu(s));
        // Nothing is left to redo.
        Assert.False(s.Redo());
    }

    [Fact]
    public void RefusedOpKeepsLayoutAndReportsItsCode()
    {
        var s = Open();
        // pay cannot be hidden, and an unknown id is refused as well.
        Assert.Equal("required", s.Apply(PosDesignOp.Hide("pay"))?.Code);
        Assert.Equal("unknown", s.Apply(PosDesignOp.Move("nope", "menuBar", 0))?.Code);
        Assert.False(s.Dirty);
        Assert.Contains("pay", s.Resolve().Zones["functionPad"]);

        // Select refuses an unknown id.
        Assert.False(s.Select("nope"));
        Assert.True(s.Select("b"));
        Assert.Null(s.Apply(PosDesignOp.Hide("b")));
        Assert.Equal(["a", "c"], Menu(s));
        Assert.True(s.Undo());
        // Undo also restores the selection.
        Assert.Equal("b", s.Selected);
    }

    [Fact]
    public void DraftResumesWithItsSteps()
    {
        var first = Open();
        first.Apply(PosDesignOp.Move("a", "functionPad", 1));
        var draft = first.ToDraft();
        first.Exit(PosDesignExitKind.Later, "device");
        // After Exit the session refuses further ops.
        Assert.NotNull(first.Apply(PosDesignOp.Hide("b")));

        var again = Open(draft);
        // a moved to index 1 of functionPad.
        Assert.Equal(["pay", "a", "void"], again.Resolve().Zones["functionPad"]);
        // Only the move was captured, not the op refused after exit.
        Assert.Single(again.Ops);
    }

    [Fact]
    public void PreviewShowsTheEditedPartOnTheScreen()
    {
        var file = (JsonObject)JsonNode.Parse("""{"workspaces":{"default":{"id":"default","layout":{"v":1,"base":{"design":{}}}}}}""")!;
        var s = PosDesignSession.Open(new PosDesignStart(file, "default", Part(),
            new PosDesignContext { DeviceId = "dev1", FormFactor = "desktop" }, "loc1", "k1",
            new PosScreenDesignOptions { FormFactor = "desktop", FunctionPad = true }), new PosDesignCoreState(false, false), null);
        Assert.Null(s.Apply(PosDesignOp.Move("c", "menuBar", 0)));

        var view = s.PreviewSettings(Garvora.Pos.Controller.PosViewSettings.Default);
        Assert.Equal(["c", "a", "b"], view.Screen.Zone("menuBar"));
        Assert.Equal(["c", "a", "b"], PosDesignJson.Strings(view.Workspace.Workspace?.Layout?["desktop"]?["design"]?["zones"]?["menuBar"]));
        // The preview leaves the source file unchanged.
        Assert.Null(file["workspaces"]?["default"]?["layout"]?["desktop"]);
    }
}
