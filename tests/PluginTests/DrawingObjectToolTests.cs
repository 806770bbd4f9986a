/*
 * Runs the drawing-object query, aggregate, discovery and check tools against plan.json, each test
 * in one host process, with template.json as a second drawing to read or compare against. Call
 * numbers its tool calls 1, 2, ... and hands them to Send, which joins the lines, runs the
 * process, requires exit code 0 and returns each reply's text in id order. The Selection suffix is
 * appended after a call's arguments to place a selection in the request's _meta, which lets the
 * tests show which context settings narrow a query to it.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace PluginTests;

/// <summary>
/// The drawing-object tools called from the host runner as the assistant calls them, on plan.json:
/// layers 0, WALLS and DOORS; three lines (10 and 5 on WALLS, 3 on DOORS), two circles, two texts,
/// and a reference (A0, on DOORS) of the block DoorBlock with the attribute NUMBER = D1.
/// </summary>
public class DrawingObjectToolTests
{
    /// <summary>
    /// One path does two jobs: side drawing for a query and template for the check tool.
    /// </summary>
    private static readonly string Template = HostProcess.Drawing("template.json");

    /// <summary>The assistant's selection (line 1B), as it rides in a call's _meta.</summary>
    private const string Selection = ",\"_meta\":{\"autodesk_assistant_context\":{\"conversation\":{\"product_context\":{\"selection\":{\"hasSelection\":true,\"groups\":[{\"type\":\"line\",\"handles\":[\"1B\"]}]}}}}}";

    /// <summary>Calls the tools in order (ids 1, 2, ...) and returns the text of each reply.</summary>
    private static string[] Call(params (string tool, string args)[] calls) =>
        Send(calls.Select((c, i) => HostProcess.CallTool(i + 1, c.tool, c.args)).ToArray());

    /// <summary>
    /// Every line must carry an id from 1 to lines.Length, since replies are looked up by exactly
    /// those ids; a missing one throws KeyNotFoundException.
    /// </summary>
    private static string[] Send(params string[] lines)
    {
        var (exitCode, output) = HostProcess.Run(string.Concat(lines), null, HostProcess.Drawing("plan.json"));
        Assert.Equal(0, exitCode);
        // Only output lines starting with a result object count as replies; ToDictionary throws if
        // two carry the same id.
        var replies = output.Split('\n').Where(l => l.StartsWith("{\"result\"")).Select(l => JsonNode.Parse(l)!)
            .ToDictionary(r => (int)r["id"]!, r => r["result"]!["content"]![0]!["text"]!.GetValue<string>());
        return Enumerable.Range(1, lines.Length).Select(id => replies[id]).ToArray();
    }

    /// <summary>
    /// queries is inserted as raw JSON text, not as a string.
    /// </summary>
    private static string Query(string queries, string context = "drawing") =>
        "{\"queries\":" + queries + ",\"context\":\"" + context + "\"}";

    [Fact]
    public void DiscoverDescribesTheRegisteredTypes()
    {
        // The type lists are read from the tool descriptions returned by tools/list.
        var (_, list) = HostProcess.Run(HostProcess.McpExecute(1, "tools/list"), null, HostProcess.Drawing("plan.json"));
        Assert.Contains("Core: drawing, entity", list);
        Assert.Contains("blockreference, circle, datalinkdefinition", list);
        Assert.Contains("layer, layout, leader, line, linetype", list);

        var r = Call(("discoverAutoCADTypes", "{\"types\":[\"line\",\"layer\"]}"),
            ("discoverAutoCADTypes", "{\"types\":[]}"),
            ("discoverAutoCADTypes", "{\"types\":[\"nosuch\"]}"));
        Assert.Contains("\"name\":\"line\",\"queryable\":true,\"baseTypes\":[\"entity\",\"object\"]", r[0]);
        Assert.Contains("[\"length\",\"number\"]", r[0]);
        Assert.Contains("[\"isUsed\",\"boolean\"", r[0]);
        // An empty types array counts as missing.
        Assert.Contains("Types parameter is required", r[1]);
        Assert.Contains("No types matched: nosuch", r[2]);
    }

    [Fact]
    public void QueryReadsFieldsFiltersPagesLevelsAndOtherDrawings()
    {
        var r = Send(
            HostProcess.CallTool(1, "queryAutoCADObjects", Query("[{\"type\":\"Line\",\"fields\":[\"length\",\"layer.name\"],\"filter\":\"length > 4 AND length < 10 OR layer.name = doors\"}]")),
            HostProcess.CallTool(2, "queryAutoCADObjects", Query("[{\"type\":\"entity\",\"fields\":[\"handle\"],\"filter\":\"layer.name != WALLS AND linetype = null\",\"skip\":1,\"take\":2}]")),
            HostProcess.CallTool(3, "queryAutoCADObjects", Query("[{\"type\":\"text\",\"fields\":[\"textString\"],\"filter\":\"textString contains DOOR\"},{\"type\":\"entity\",\"handles\":[\"A0\"],\"fields\":[\"layer\"]}]")),
            HostProcess.CallTool(4, "queryAutoCADObjects", Query("[{\"type\":\"blockreference\",\"fields\":[\"effectiveName\"],\"levelQueries\":[{\"level\":\"attributes\",\"fields\":[\"tag\",\"value\"]}]}]")),
            HostProcess.CallTool(5, "queryAutoCADObjects", Query("[{\"type\":\"circle\"}]")),
            HostProcess.CallTool(6, "queryAutoCADObjects", "{\"queries\":[{\"type\":\"layer\",\"fields\":[\"name\"],\"filter\":\"name = GRID\"}],\"context\":\"drawing\",\"sideDrawingPath\":\"" + Template + "\"}"),
            HostProcess.McpExecute(7, "tools/call", "{\"name\":\"queryAutoCADObjects\",\"arguments\":" + Query("[{\"type\":\"line\",\"fields\":[\"handle\"]}]", "auto") + Selection + "}"),
            HostProcess.McpExecute(8, "tools/call", "{\"name\":\"queryAutoCADObjects\",\"arguments\":" + Query("[{\"type\":\"line\",\"fields\":[\"handle\"]}]") + Selection + "}"),
            HostProcess.McpExecute(9, "tools/call", "{\"name\":\"queryAutoCADObjects\",\"arguments\":" + Query("[{\"type\":\"line\",\"fields\":[\"handle\"],\"filter\":\"layer.name = DOORS\"}]", "auto") + Selection + "}"));

        // Lengths 10, 5 and 3: 10 fails both sides, 5 meets the AND pair and 3 meets the OR side,
        // so AND binds tighter than OR; doors also matches DOORS regardless of case.
        Assert.Contains("[{\"length\":\"5.0000\",\"layer.name\":\"WALLS\"},{\"length\":\"3.0000\",\"layer.name\":\"DOORS\"}]", r[0]);
        // Six entities are not on WALLS (1C, 1D, 1E, 1F, 20, A0); skip 1, take 2.
        Assert.Contains("[{\"handle\":\"1D\"},{\"handle\":\"1E\"}]", r[1]);
        Assert.Contains("\"totalCount\":6,\"returnedCount\":2", r[1]);
        // contains DOOR finds "Exit door", so the match ignores case.
        Assert.Contains("[{\"textString\":\"Exit door\"}]", r[2]);
        // A reference field such as layer comes back as an object carrying the name and handle.
        Assert.Contains("[{\"layer\":{\"name\":\"DOORS\",\"handle\":\"16\"}}]", r[2]);
        // No array here is turned into a table, so no decoding hint is added.
        Assert.DoesNotContain("__decode_hints", r[2]);
        Assert.Contains("\"effectiveName\":\"DoorBlock\",\"attributes\":[{\"tag\":\"NUMBER\",\"value\":\"D1\"}]", r[3]);
        // A query with no fields still returns the circle's radius and is marked autoLimited.
        Assert.Contains("\"radius\":\"2.0000\"", r[4]);
        Assert.Contains("\"autoLimited\":true", r[4]);
        // GRID is found because sideDrawingPath sends the query to the template, not to plan.json.
        Assert.Contains("[{\"name\":\"GRID\"}]", r[5]);
        Assert.Contains("[{\"handle\":\"1B\"}],\"meta\":{\"totalCount\":1,\"returnedCount\":1,\"omittedCount\":0,\"hasMore\":false,\"context\":\"selection\"", r[6]);
        // With context drawing the selection is ignored and all three lines come back.
        Assert.Contains("\"totalCount\":3,\"returnedCount\":3,\"omittedCount\":0,\"hasMore\":false,\"context\":\"drawing\"", r[7]);
        // The filter still applies within the selection: the selected line 1B is on WALLS.
        Assert.Contains("\"totalCount\":0,\"returnedCount\":0,\"omittedCount\":0,\"hasMore\":false,\"context\":\"selection\"", r[8]);
    }

    [Fact]
    public void AggregateCountsSumsAndGroups()
    {
        var r = Call(
            ("aggregateAutoCADObjects", "{\"operations\":[{\"type\":\"entity\",\"aggregations\":[{\"type\":\"count\",\"groupBy\":\"layer.name\",\"orderBy\":\"count\"}]}],\"context\":\"drawing\"}"),
            ("aggregateAutoCADObjects", "{\"operations\":[{\"type\":\"line\",\"aggregations\":[{\"type\":\"sum\",\"field\":\"length\"},{\"type\":\"avg\",\"field\":\"length\"},{\"type\":\"min\",\"field\":\"length\"},{\"type\":\"max\",\"field\":\"length\"},{\"type\":\"minabs\",\"field\":\"angle\"},{\"type\":\"maxabs\",\"field\":\"angle\"}]}],\"context\":\"drawing\"}"),
            ("aggregateAutoCADObjects", "{\"operations\":[{\"type\":\"line\",\"aggregations\":[{\"type\":\"sum\",\"field\":\"length\",\"groupBy\":\"layer.name\",\"orderBy\":\"layer.name\",\"ascending\":true}]}],\"context\":\"drawing\"}"),
            ("aggregateAutoCADObjects", "{\"operations\":[{\"type\":\"line\",\"aggregations\":[{\"type\":\"median\",\"field\":\"length\"}]},{\"type\":\"line\",\"aggregations\":[{\"type\":\"sum\"}]}],\"context\":\"drawing\"}"));

        // Ordering by count runs from high to low here because ascending is not set.
        Assert.Contains("[[\"DOORS\",4],[\"WALLS\",2],[\"0\",2]]", r[0]);
        // Sum 18 = 10 + 5 + 3, average 18 / 3 = 6; the last item of each row is the 3 lines
        // aggregated.
        Assert.Contains("[[\"sum\",\"length\",\"18.0000\",3],[\"avg\",\"length\",\"6.0000\",3],[\"min\",\"length\",\"3.0000\",3],[\"max\",\"length\",\"10.0000\",3],[\"minabs\",\"angle\",\"0\",3],[\"maxabs\",\"angle\",\"270\",3]]", r[1]);
        // WALLS sums 10 + 5 = 15 and DOORS 3, sorted by layer name because ascending is true.
        Assert.Contains("[{\"key\":\"DOORS\",\"value\":\"3.0000\"},{\"key\":\"WALLS\",\"value\":\"15.0000\"}]", r[2]);
        // Both messages come from the two operations of the one fourth call.
        Assert.Contains("Invalid aggregation type 'median'", r[3]);
        Assert.Contains("Aggregation type 'sum' requires a field", r[3]);
    }

    [Fact]
    public void CheckReportsTheLayersThatDifferFromTheTemplate()
    {
        var r = Send(
            HostProcess.CallTool(1, "checkAutoCADObjects", "{\"queries\":[{\"type\":\"layer\",\"fields\":[\"name\",\"color\"]}],\"templatePath\":\"" + Template + "\"}"),
            HostProcess.CallTool(2, "checkAutoCADObjects", "{\"queries\":[{\"type\":\"layer\",\"fields\":[\"name\"]}],\"templatePath\":\"/no/such/template.json\"}"),
            // A selection sent with the call narrows neither drawing: all three lines meet the template's one.
            HostProcess.McpExecute(3, "tools/call", "{\"name\":\"checkAutoCADObjects\",\"arguments\":{\"queries\":[{\"type\":\"line\",\"fields\":[\"layer.name\"]}],\"templatePath\":\"" + Template + "\",\"compareByField\":\"layer.name\"}" + Selection + "}"),
            // The key field matches the field list's "name" whatever its case.
            HostProcess.CallTool(4, "checkAutoCADObjects", "{\"queries\":[{\"type\":\"layer\",\"fields\":[\"name\",\"color\"]}],\"templatePath\":\"" + Template + "\",\"compareByField\":\"Name\"}"));

        // GRID exists only in the template; DOORS differs in colour, so it appears twice, with the
        // current value (3) and the template value (5).
        Assert.Contains("[[\"GRID\",{\"colorIndex\":8},\"missing_in_current\"],[\"DOORS\",{\"colorIndex\":3},\"current\"],[\"DOORS\",{\"colorIndex\":5},\"template\"]]", r[0]);
        Assert.Contains("\"missingCount\":1,\"nonStandardCount\":0,\"differentCount\":1", r[0]);
        // The missing template is reported in the reply text.
        Assert.Contains("Template file does not exist: /no/such/template.json", r[1]);
        // Keyed by layer name, GRID is missing here while DOORS and WALLS have no match in the
        // template's one line.
        Assert.Contains("[[\"GRID\",\"missing_in_current\"],[\"DOORS\",\"non_standard\"],[\"WALLS\",\"non_standard\"]]", r[2]);
        // Name is matched to the field list's name, so the counts equal those of the first call.
        Assert.Contains("\"missingCount\":1,\"nonStandardCount\":0,\"differentCount\":1", r[3]);
    }
}
