/*
 * Drives the canvas tool through a host process by joining several JSON-RPC tool calls, and
 * sometimes system variable names each followed by an empty line, into one input, then searches
 * the combined output. Result picks the reply for one call id and extracts its tool text, so
 * replies can be checked out of request order. Call order matters: the selection each call sees is
 * the one left by the calls before it, and the variable prompts that follow a zoom show the view
 * that zoom produced.
 */
using System.Text.Json;
using Xunit;

namespace PluginTests;

/// <summary>manipulateDrawingCanvas from the host runner: selection, zooms and their error paths.</summary>
public class CanvasToolTests
{
    /// <summary>
    /// The operations array is itself passed as a JSON string inside the operationsJson argument,
    /// so it is serialized twice.
    /// </summary>
    private static string Canvas(int id, string operationsJson) =>
        HostProcess.CallTool(id, "manipulateDrawingCanvas", JsonSerializer.Serialize(new { operationsJson }));

    /// <summary>The tool's own JSON result of the call with that id, unescaped.</summary>
    private static string Result(string output, int id)
    {
        // The trailing comma in the pattern keeps id 1 from also matching the replies for ids 10,
        // 11 or 12; First throws, failing the test, if that reply is missing.
        var line = output.Split('\n').First(l => l.Contains($"\"id\":{id},\"jsonrpc\""));
        // The tool's text is JSON held inside a JSON string, so GetString unescapes it once and
        // the assertions match the inner JSON.
        return JsonDocument.Parse(line).RootElement.GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString()!;
    }

    [Fact]
    public void SelectsUnselectsAndZoomsInModelSpace()
    {
        // Call 11 comes before call 9, which is harmless because Result looks replies up by id.
        var (_, output) = HostProcess.Run(
            Canvas(1, """[{"operation":"getSelection"},{"operation":"select","handles":["100","101"]}]""")
            + Canvas(2, """[{"operation":"select","handles":["102"],"appendToSelection":true},{"operation":"getSelection"}]""")
            + Canvas(3, """[{"operation":"unselect","handles":["100"]},{"operation":"getSelection"}]""")
            + Canvas(4, """[{"operation":"unselect"},{"operation":"getSelection"}]""")
            + Canvas(5, """[{"operation":"select","handles":["103","105","FFF"]}]""")
            + Canvas(6, """[{"operation":"zoomWindow","minPoint":[0,0,0],"maxPoint":[10,10,0]}]""") + "VIEWCTR\n\nVIEWSIZE\n\n"
            + Canvas(7, """[{"operation":"zoomScale","scaleFactor":2}]""") + "VIEWSIZE\n\n"
            + Canvas(8, """[{"operation":"zoomObjects","handles":["102"]}]""") + "VIEWCTR\n\n"
            + Canvas(11, """[{"operation":"zoomObjects","handles":["101","102"]}]""") + "VIEWCTR\n\n"
            + Canvas(9, """[{"operation":"zoomScale"},{"operation":"zoomWindow","minPoint":[0,0],"maxPoint":[1,1]},{"operation":"spin"},{"operation":"select","handleFilters":{"nosuch":"name = X"}}]""")
            + Canvas(10, """[{"operation":"select","handleFilters":{"line":"layer.name = 'WALLS'"}},{"operation":"getSelection"}]""")
            + Canvas(12, """[{"operation":"select","handleFilters":{"line":"layer.name = 'Fire and Safety'"}},{"operation":"getSelection"}]"""),
            null, HostProcess.Drawing("canvas.json"));

        // getSelection runs after select whatever the request order.
        Assert.Contains("\"count\":2,\"handles\":[\"100\",\"101\"]", Result(output, 1));
        // Call 2 appends 102 to the 100 and 101 still selected from call 1, giving three.
        Assert.Contains("\"count\":3,", Result(output, 2));
        // Unselecting 100 leaves 101 and 102.
        Assert.Contains("\"count\":2,\"handles\":[\"101\",\"102\"]", Result(output, 3));
        Assert.Contains("Current selection is empty.", Result(output, 4));
        Assert.Contains("Layer \u0027FROZEN\u0027 is frozen globally", Result(output, 5).Replace("\\u0027", "'"));
        // All three handles of call 5 are excluded, none selected.
        Assert.Contains("\"excludedCount\":3", Result(output, 5));
        // The window (0,0)-(10,10) gives centre (5,5,0) and height 10; zoomScale 2 then halves the
        // height to 5.
        Assert.Contains("Enter new value for VIEWCTR <(5,5,0)>", output);
        Assert.Contains("Enter new value for VIEWSIZE <10>", output);
        Assert.Contains("Enter new value for VIEWSIZE <5>", output);
        Assert.Contains("Enter new value for VIEWCTR <(50,50,0)>", output);
        // Several objects: the window spans (10,0)-(52,52), not the origin.
        Assert.Contains("Enter new value for VIEWCTR <(31,26,0)>", output);
        // Call 9 packs four faulty operations into one call, and each one's message appears in the
        // single reply.
        string errors = Result(output, 9);
        Assert.Contains("scaleFactor is required for zoomScale.", errors);
        // The window here gives 2-element points, which is rejected.
        Assert.Contains("minPoint and maxPoint (3-element arrays) are required for zoomWindow.", errors);
        Assert.Contains("Invalid operation type", errors);
        Assert.Contains("Query failed for 1 type(s): nosuch: No collection resolver registered for type 'nosuch'", errors.Replace("\\u0027", "'"));
        // Only entities on WALLS pass the filter: 100, 101 and 106.
        Assert.Contains("\"count\":3,\"handles\":[\"100\",\"101\",\"106\"]", Result(output, 10));
        // A quoted value keeps its "and".
        Assert.Contains("\"count\":1,\"handles\":[\"108\"]", Result(output, 12));
    }

    [Fact]
    public void ShowMeInPaperSpaceZoomsThroughTheViewportThatShowsTheEntities()
    {
        // CTAB is set to Layout1 before any call, so every call runs with that layout current.
        var (_, output) = HostProcess.Run(
            "CTAB\nLayout1\n"
            + Canvas(1, """[{"operation":"showme","handles":["100","101"]}]""")
            // 106 lies outside every viewport's view; 107's layer is frozen in both viewports.
            + Canvas(2, """[{"operation":"select","handles":["100","106","107"]}]""")
            // Only viewport 3, which is locked, shows both layers: 102 lies inside its view, 108 outside.
            + Canvas(3, """[{"operation":"zoomObjects","handles":["102","108"]}]"""),
            null, HostProcess.Drawing("canvas.json"));

        // showme selects both entities and zooms through a viewport window.
        string first = Result(output, 1);
        Assert.Contains("\"zoomType\":\"ViewportWindow\"", first);
        Assert.Contains("\"selectedCount\":2", first);
        string second = Result(output, 2);
        // Of three handles only 100 gets selected; 106 and 107 are reported in separate lists by
        // reason.
        Assert.Contains("\"selectedCount\":1", second);
        Assert.Contains("\"outsideViewportHandles\":[\"106\"]", second);
        Assert.Contains("\"frozenInAllViewportsHandles\":[\"107\"]", second);
        string third = Result(output, 3);
        // Only 102 is zoomed; 108 is listed as not visible in the viewport.
        Assert.Contains("\"zoomedCount\":1,", third);
        Assert.Contains("\"not_visible_in_viewport\":[\"108\"]", third);
    }
}
