/*
 * Checks how the active workspace is resolved from a settings JSON object. A workspace the till
 * names wins, then the device's routing entry, then the routing default. A file with no workspaces
 * shows its old layout as one workspace labelled default. Per-device view settings take a
 * form-factor part of a layout over its base.
 */
using System.Text.Json.Nodes;
using Garvora.Pos.Catalog;
using Xunit;

namespace Garvora.Tests.Design;

public class WorkspaceTests
{
    /// <summary>
    /// The kitchen workspace has an empty name and switchable false. It can still be chosen by the
    /// till, but Switchable lists only hall and bar.
    /// </summary>
    private static JsonObject File() => (JsonObject)JsonNode.Parse("""
        {"workspaces":{
           "hall":{"name":"Hall","layout":{"v":1,"base":{"design":{"categoryOrder":{"root":["c1"]}}}}},
           "bar":{"name":"Bar","layout":{"v":1,"base":{"design":{}}}},
           "kitchen":{"name":"","switchable":false,"layout":{"v":1,"base":{"design":{}}}}},
         "workspaceRouting":{"defaultWorkspaceId":"hall","byDevice":{"dev-2":"bar"}}}
        """)!;

    [Fact]
    public void TillChoiceThenDeviceRouteThenDefault()
    {
        Assert.Equal("kitchen", PosActiveWorkspace.Of(File(), "kitchen", "dev-2").Workspace?.Id);
        // "gone" names no workspace, so the dev-2 route to bar decides.
        Assert.Equal("bar", PosActiveWorkspace.Of(File(), "gone", "dev-2").Workspace?.Id);
        var shown = PosActiveWorkspace.Of(File(), null, "dev-1");
        Assert.Equal("hall", shown.Workspace?.Id);
        Assert.NotNull(shown.Workspace?.Design?["categoryOrder"]);
        Assert.Equal(["hall", "bar"], shown.Switchable.Select(w => w.Id));
        Assert.True(shown.CanSwitch);
    }

    [Fact]
    public void OldFileShowsItsLayoutAsTheOnlyWorkspace()
    {
        var old = (JsonObject)JsonNode.Parse("""{"appearance":{"zones":{"menuBar":["a"]}}}""")!;
        var shown = PosActiveWorkspace.Of(old, null, null);
        Assert.Equal("default", shown.Workspace?.Label);
        Assert.NotNull(shown.Workspace?.Design?["zones"]);
        Assert.False(shown.CanSwitch);
        // Resolving the old file adds no workspaces key to it.
        Assert.Null(old["workspaces"]);
    }

    [Fact]
    public void DeviceSeesItsRoutedWorkspaceAndItsFormFactorPart()
    {
        var view = Garvora.Pos.Controller.PosViewSettings.Parse("""
            {"workspaces":{
               "hall":{"layout":{"v":1,"base":{"design":{"zones":{"menuBar":["a","b"]}}}}},
               "device-d1":{"layout":{"v":1,"base":{"design":{"zones":{"menuBar":["a"]}}},"cash":{"design":{"zones":{"menuBar":["b","a"]}}}}}},
             "workspaceRouting":{"defaultWorkspaceId":"hall","byDevice":{"d1":"device-d1"}}}
            """);
        // With no device given, the default hall layout shows a then b.
        Assert.Equal(["a", "b"], view.Screen.Zone("menuBar"));
        // Device d1 routes to device-d1, whose cash part reorders the menu bar. Desktop has no
        // part of its own, so the base shows. An explicit hall choice beats the routing.
        Assert.Equal(["b", "a"], view.ForDevice(null, "d1", PosFormFactor.Cash).Screen.Zone("menuBar"));
        Assert.Equal(["a"], view.ForDevice(null, "d1", PosFormFactor.Desktop).Screen.Zone("menuBar"));
        Assert.Equal(["a", "b"], view.ForDevice("hall", "d1", PosFormFactor.Cash).Screen.Zone("menuBar"));
    }
}
