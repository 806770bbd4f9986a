using Xunit;

namespace PluginTests;

/// <summary>The civil add-on's tools (aeccmcp), which the plug-in loads when the host reports product C3D.</summary>
public class CivilToolsTests
{
    [Fact]
    public void ToolsListHasTheCivilToolsOnlyForProductC3D()
    {
        string[] civilTools = ["updateAutoCADObjects", "civil3dQueryModifyStyles"];
        var (_, civil) = HostProcess.Run(HostProcess.McpExecute(1, "tools/list"), null, "--product", "C3D", HostProcess.Drawing("site.json"));
        var (_, plain) = HostProcess.Run(HostProcess.McpExecute(1, "tools/list"), null, HostProcess.Drawing("site.json"));

        Assert.Contains("\"name\":\"queryAutoCADObjects\"", civil);
        foreach (var tool in civilTools)
        {
            Assert.Contains($"\"name\":\"{tool}\"", civil);
            Assert.DoesNotContain($"\"name\":\"{tool}\"", plain);
        }
    }
}
