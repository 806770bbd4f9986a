/*
 * Drives the civil styles tool end to end: each test lists tool calls, Call sends them all to one
 * host-runner process started with product C3D, and the replies are picked out of the printed
 * output by JSON-RPC id. All calls of a test run in one process on one loaded drawing, so later
 * calls see what earlier calls changed, and the order of each call list matters. The assertions
 * check substrings of the reply text, not whole documents.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace PluginTests;

/// <summary>
/// The civil add-on's styles tool (civil3dQueryModifyStyles) called from the host runner with product C3D, on
/// styles.json: alignment styles Basic (300) and Proposed (301), surface styles "Contours 1m" (310, with a
/// ContourStyle and plan display styles) and "Border Only", label styles "Station Tick" (320, one text component)
/// and "Spot Elevation", alignments 400 and 401 (style Basic) and the surface EG.
/// </summary>
public class StylesToolTests
{
    /// <summary>
    /// Most calls go to this tool. A queryAutoCADObjects call placed between them checks an effect
    /// through the general query tool.
    /// </summary>
    private const string Tool = "civil3dQueryModifyStyles";

    /// <summary>Calls the tools in order (ids 1, 2, ...) on the drawing and returns the text of each reply.</summary>
    private static string[] Call(string drawing, params (string tool, string args)[] calls)
    {
        // Ids are 1-based positions in calls, so three calls give requests 1, 2 and 3. Each line
        // from CallTool ends in a newline, so the host reads one request per line.
        var input = string.Concat(calls.Select((c, i) => HostProcess.CallTool(i + 1, c.tool, c.args)));
        // One process serves every call. Run then closes the input, which makes the host quit.
        var (exitCode, output) = HostProcess.Run(input, null, "--product", "C3D", HostProcess.Drawing(drawing));
        // A nonzero exit fails the test before any reply is parsed.
        Assert.Equal(0, exitCode);
        // Only lines that begin with {"result" count as replies, so host logging and JSON-RPC
        // error replies are skipped. ToDictionary throws if two replies share an id.
        var replies = output.Split('\n').Where(l => l.StartsWith("{\"result\"")).Select(l => JsonNode.Parse(l)!)
            .ToDictionary(r => (int)r["id"]!, r => r["result"]!["content"]![0]!["text"]!.GetValue<string>());
        // Replies are looked up by id in call order, so r[0] answers the first call. A call with
        // no result line makes the lookup throw KeyNotFoundException instead of giving null.
        return Enumerable.Range(1, calls.Length).Select(id => replies[id]).ToArray();
    }

    [Fact]
    public void StylesAreListedChangedCopiedAndAppliedToEntities()
    {
        // The order matters here. set_entity_style moves alignments 400 and 401 to Proposed before
        // the query reads them. modify_style_property edits Proposed before copy_style, so the
        // copy and the final listing carry the new values. includeProperties is a JSON array
        // passed as a string.
        var r = Call("styles.json",
            (Tool, "{\"operation\":\"get_style\",\"collectionType\":\"surface_styles\",\"styleName\":\"Contours 1m\"}"),
            (Tool, "{\"operation\":\"get_style_properties\",\"collectionType\":\"alignment_styles\",\"styleName\":\"Basic\",\"includeProperties\":\"[\\\"created_by\\\",\\\"RadiusSnapValue\\\"]\"}"),
            (Tool, "{\"operation\":\"set_entity_style\",\"collectionType\":\"alignment_styles\",\"styleName\":\"Proposed\",\"entityId\":\"400,401\"}"),
            ("queryAutoCADObjects", "{\"queries\":[{\"type\":\"civil3d_alignment\",\"fields\":[\"name\",\"style\"]}],\"context\":\"drawing\"}"),
            (Tool, "{\"operation\":\"modify_style_property\",\"collectionType\":\"alignment_styles\",\"styleName\":\"Proposed\",\"propertyName\":\"Description,RadiusSnapValue\",\"propertyValue\":\"Main roads,5\"}"),
            (Tool, "{\"operation\":\"copy_style\",\"collectionType\":\"alignment_styles\",\"styleName\":\"Proposed\",\"newStyleName\":\"Proposed 2\"}"),
            (Tool, "{\"operation\":\"list_styles\",\"collectionType\":\"alignment_styles\",\"includeProperties\":\"[\\\"Name\\\",\\\"Description\\\",\\\"RadiusSnapValue\\\"]\"}"));

        Assert.Contains("\"handle\":\"310\",\"type\":\"SurfaceStyle\",\"name\":\"Contours 1m\"", r[0]);
        Assert.Contains("{\"created_by\":\"survey\",\"RadiusSnapValue\":0", r[1]);
        // entityId takes a comma list and is counted per entity: two handles give totalEntities 2.
        Assert.Contains("\"totalEntities\":2,\"successCount\":2,\"failureCount\":0", r[2]);
        Assert.Contains("[{\"name\":\"Centerline A\",\"style\":{\"name\":\"Proposed\",\"handle\":\"301\"}},{\"name\":\"Centerline B\",\"style\":{\"name\":\"Proposed\",\"handle\":\"301\"}}]", r[3]);
        // The names Description,RadiusSnapValue and the values Main roads,5 are split on commas
        // and paired, which gives two successes.
        Assert.Contains("\"successCount\":2,\"failureCount\":0", r[4]);
        Assert.Contains("\"success\":true,\"originalStyleName\":\"Proposed\",\"newStyleName\":\"Proposed 2\"", r[5]);
        // Each listed style is a value array in includeProperties order. Basic keeps an empty
        // Description and a snap of 0. Proposed 2 takes the values just set on Proposed.
        Assert.Contains("[[\"Basic\",\"\",0],[\"Proposed\",\"Main roads\",5],[\"Proposed 2\",\"Main roads\",5]]", r[6]);
    }

    [Fact]
    public void EmbeddedAndDisplayStylesOfASurfaceStyleAreReadAndChanged()
    {
        const string style = "\"collectionType\":\"surface_styles\",\"styleName\":\"Contours 1m\"";
        // The display-component operations use viewType to pick the plan display styles.
        const string plan = style + ",\"viewType\":\"Plan\"";
        var r = Call("styles.json",
            (Tool, "{\"operation\":\"list_embedded_styles\"," + style + "}"),
            (Tool, "{\"operation\":\"modify_embedded_style_property\"," + style + ",\"embeddedStyleName\":\"ContourStyle\",\"propertyName\":\"MajorInterval,MinorInterval\",\"propertyValue\":\"10,2\"}"),
            (Tool, "{\"operation\":\"get_embedded_style\"," + style + ",\"embeddedStyleName\":\"ContourStyle\"}"),
            (Tool, "{\"operation\":\"list_display_components\"," + plan + "}"),
            (Tool, "{\"operation\":\"modify_display_component\"," + plan + ",\"componentName\":\"Triangles\",\"propertyName\":\"Visible,Color,Layer\",\"propertyValue\":\"true,red,C-TOPO-NEW\"}"),
            (Tool, "{\"operation\":\"get_display_component_properties\"," + plan + ",\"componentName\":\"Triangles\"}"),
            (Tool, "{\"operation\":\"modify_display_component\"," + plan + ",\"componentName\":\"Triangels,Boundary\",\"propertyName\":\"Color\",\"propertyValue\":\"black\"}"));

        Assert.Contains("\"availableEmbeddedStyles\":[\"ContourStyle\"]", r[0]);
        // MajorInterval takes 10 and MinorInterval takes 2 from the paired comma lists.
        Assert.Contains("\"successCount\":2,\"failureCount\":0", r[1]);
        Assert.Contains("\"type\":\"ContourStyle\",\"BaseElevation\":0,\"MajorInterval\":10,\"MinorInterval\":2", r[2]);
        Assert.Contains("\"availableComponentTypes\":[\"Points\",\"Triangles\",\"Boundary\",", r[3]);
        // Before any change, the reply shows Triangles hidden on layer C-TOPO-TRIS.
        Assert.Contains("[\"Triangles\",\"DisplayStyle\",{\"component_name\":\"Triangles\",\"type\":\"DisplayStyle\",\"Visible\":false,\"Layer\":\"C-TOPO-TRIS\"", r[3]);
        // Three paired properties give successCount 3.
        Assert.Contains("\"successCount\":3,\"failureCount\":0", r[4]);
        // The colour name red is stored as AutoCAD index colour 1.
        Assert.Contains("\"Visible\":true,\"Layer\":\"C-TOPO-NEW\",\"Color\":{\"Color\":1,\"Type\":\"AutoCAD_Color\"}", r[5]);
        // A misspelled component is reported, not taken for the whole plan display style.
        Assert.Contains("\"successCount\":1,\"failureCount\":1,\"results\":[{\"componentName\":\"Triangels\",\"error\":\"Display style for component \u0027Triangels\u0027 and view type \u0027Plan\u0027 not found", r[6]);
        // Black is true-colour black; index 0 would be ByBlock.
        Assert.Contains("\"componentName\":\"Boundary\",\"propertyName\":\"Color\",\"originalValue\":\"1\",\"newValue\":\"0,0,0\"", r[6]);
    }

    [Fact]
    public void LabelStylesAreFoundByNameAndReturnedAsJson()
    {
        // The first call passes the lowercase name station tick, and the assertions below expect
        // Station Tick to be found anyway.
        var r = Call("styles.json",
            (Tool, "{\"operation\":\"get_label_styles_detailed\",\"collectionType\":\"label_styles\",\"styleName\":\"station tick\"}"),
            (Tool, "{\"operation\":\"get_label_style_property_names\",\"collectionType\":\"label_styles\"}"),
            (Tool, "{\"operation\":\"get_style\",\"collectionType\":\"label_styles\",\"styleName\":\"Station Tick\",\"includeProperties\":\"[\\\"Name\\\",\\\"Layer\\\"]\"}"));

        // Detailed replies are keyed by collection path, and each key holds an array of matching
        // styles.
        var detailed = JsonNode.Parse(r[0])!["AlignmentLabelStyles.MajorStationLabelStyles"]![0]!;
        Assert.Equal("Station Tick", (string)detailed["name"]!);
        Assert.Equal("<[Station Value]>", (string)detailed["text_components"]![0]!["text"]!["contents"]!);
        Assert.Equal("C-ROAD-TEXT", (string)detailed["label"]!["layer"]!);
        Assert.DoesNotContain("Spot Elevation", r[0]);
        // Property names come back grouped by component kind and then by part, such as text.
        Assert.Equal("contents", (string)JsonNode.Parse(r[1])!["text_components"]!["text"]![0]!);
        Assert.Contains("{\"Name\":\"Station Tick\",\"Layer\":\"C-ROAD-TEXT\"", r[2]);
    }

    [Fact]
    public void ASideDrawingIsReadAndBadRequestsGetTheToolsErrors()
    {
        // The open drawing is site.json, which lists no alignment styles (r[1]). sideDrawingPath
        // makes the first call read styles.json instead.
        var r = Call("site.json",
            (Tool, "{\"operation\":\"list_styles\",\"collectionType\":\"alignment_styles\",\"includeProperties\":\"[\\\"Name\\\"]\",\"sideDrawingPath\":\"" + HostProcess.Drawing("styles.json") + "\"}"),
            (Tool, "{\"operation\":\"list_styles\",\"collectionType\":\"alignment_styles\"}"),
            (Tool, "{\"operation\":\"modify_style_property\",\"collectionType\":\"alignment_styles\",\"styleName\":\"Proposed\",\"propertyName\":\"Description,RadiusSnapValue\",\"propertyValue\":\"Main roads\"}"),
            (Tool, "{\"operation\":\"rename_style\",\"collectionType\":\"alignment_styles\"}"),
            (Tool, "{\"operation\":\"list_styles\",\"collectionType\":\"bridge_styles\"}"));

        Assert.Contains("\"styles\":[{\"Name\":\"Basic\"},{\"Name\":\"Proposed\"}],\"total\":2", r[0]);
        Assert.Contains("\"styles\":[],\"total\":0", r[1]);
        // Two names against one value fail the whole request as an ArgumentException rather than
        // changing one property.
        Assert.Contains("\"error\":\"Number of property names (2) must match number of property values (1)\",\"type\":\"ArgumentException\"", r[2]);
        // An unknown operation or collection type comes back as an error text in the tool reply,
        // and the process still exits with 0.
        Assert.Contains("\"error\":\"Unknown operation: rename_style\"", r[3]);
        Assert.Contains("\"error\":\"Unknown collection type: bridge_styles\"", r[4]);
    }
}
