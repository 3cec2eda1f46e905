/*
 * Tests PosDesignFile.Migrate on raw JSON. A file with only appearance or screenLayout gains a
 * workspaces map with a default workspace and routing to it. A version 1 screen layout is carried
 * over and one with another version is not. A second Migrate reports no change.
 */
using System.Text.Json.Nodes;
using Garvora.Pos.Design.Model;
using Xunit;

namespace Garvora.Tests.Design;

public class DesignFileTests
{
    [Fact]
    public void FileWithoutWorkspacesGetsDefaultWorkspaceFromAppearance()
    {
        var file = (JsonObject)JsonNode.Parse("""{"appearance":{"zones":{"menuBar":["a"]},"hidden":["a"]}}""")!;
        Assert.True(PosDesignFile.Migrate(file, "Main"));

        // The workspace is keyed "default" and named from Migrate's second argument.
        var ws = PosDesignSave.WorkspacesRaw(file)?["default"] as JsonObject;
        Assert.Equal("Main", PosDesignJson.Str(ws?["name"]));
        Assert.Equal("default", PosDesignJson.Str(file["workspaceRouting"]?["defaultWorkspaceId"]));
        // PartFor picks the layout part for the form factor; null is also accepted.
        var part = PosDesignFile.PartFor(ws, "desktop");
        Assert.Equal(["a"], PosDesignJson.Strings(part?["design"]?["zones"]?["menuBar"]));
        // A pad section is added though the source had none.
        Assert.NotNull(part?["design"]?["pad"]);
        Assert.False(PosDesignFile.Migrate(file, "Main"));
    }

    [Fact]
    public void ValidScreenLayoutIsKeptAndBrokenOneIsReplaced()
    {
        var kept = (JsonObject)JsonNode.Parse("""{"screenLayout":{"v":1,"base":{"design":{"zones":{"ticketBar":["x"]}}}}}""")!;
        PosDesignFile.Migrate(kept, "Main");
        Assert.Equal(["x"], PosDesignJson.Strings(PosDesignFile.PartFor(kept["workspaces"]?["default"] as JsonObject, null)?["design"]?["zones"]?["ticketBar"]));

        var broken = (JsonObject)JsonNode.Parse("""{"screenLayout":{"v":2,"base":{}}}""")!;
        PosDesignFile.Migrate(broken, "Main");
        // The version 2 layout's content is not carried, so no zones appear.
        Assert.Null(PosDesignFile.PartFor(broken["workspaces"]?["default"] as JsonObject, null)?["design"]?["zones"]);
    }
}
