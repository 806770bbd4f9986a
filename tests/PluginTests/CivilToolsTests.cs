/*
 * Tests the plug-in's civil tools by running the host process with MCP messages on its input, a
 * drawing file, and optionally the "--product C3D" arguments, then matching exact JSON fragments
 * in its output. Civil packs several tool calls into a single run, numbering them 1 to n, and
 * returns the first text content of each reply in call order. Because the fragments are matched
 * verbatim, key order, number formatting and unit strings in the replies are all part of what is
 * checked.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace PluginTests;

/// <summary>The civil add-on's tools (aeccmcp), which the plug-in loads when the host reports product C3D.</summary>
public class CivilToolsTests
{
    [Fact]
    public void ToolsListHasTheCivilToolsOnlyForProductC3D()
    {
        string[] civilTools = ["updateAutoCADObjects", "civil3dQueryModifyStyles"];
        // Both runs use the same drawing and differ only in the "--product C3D" arguments.
        var (_, civil) = HostProcess.Run(HostProcess.McpExecute(1, "tools/list"), null, "--product", "C3D", HostProcess.Drawing("site.json"));
        var (_, plain) = HostProcess.Run(HostProcess.McpExecute(1, "tools/list"), null, HostProcess.Drawing("site.json"));

        Assert.Contains("\"name\":\"queryAutoCADObjects\"", civil);
        foreach (var tool in civilTools)
        {
            Assert.Contains($"\"name\":\"{tool}\"", civil);
            Assert.DoesNotContain($"\"name\":\"{tool}\"", plain);
        }
    }

    /// <summary>Calls the tools in order (ids 1, 2, ...) on civil.json with product C3D and returns the text of each reply.</summary>
    private static string[] Civil(params (string tool, string args)[] calls)
    {
        // All calls go in as one concatenated input, with ids starting at 1, so that each reply
        // can be matched back to its call.
        var (exitCode, output) = HostProcess.Run(string.Concat(calls.Select((c, i) => HostProcess.CallTool(i + 1, c.tool, c.args))), null,
            "--product", "C3D", HostProcess.Drawing("civil.json"));
        Assert.Equal(0, exitCode);
        Assert.DoesNotContain("Failed to extract property", output);
        // Only lines starting with {"result" count as replies; other output lines are skipped. An
        // error reply therefore shows up as a missing id, which makes the lookup below throw. Two
        // replies with the same id would make ToDictionary throw.
        var replies = output.Split('\n').Where(l => l.StartsWith("{\"result\"")).Select(l => JsonNode.Parse(l)!)
            .ToDictionary(r => (int)r["id"]!, r => r["result"]!["content"]![0]!["text"]!.GetValue<string>());
        return Enumerable.Range(1, calls.Length).Select(id => replies[id]).ToArray();
    }

    [Fact]
    public void DiscoverListsTheCivilTypesAndTheDrawingHasTheCivilCountsZoneAndAmbientUnits()
    {
        var (_, list) = HostProcess.Run(HostProcess.McpExecute(1, "tools/list"), null, "--product", "C3D", HostProcess.Drawing("civil.json"));
        // The C3D tool list names the civil types by short name in a comma-separated list.
        Assert.Contains("): alignment, assembly, bridge, bridgeabutment", list);

        var r = Civil(("discoverAutoCADTypes", "{\"types\":[\"civil3d_alignment\",\"civil3d_pipe\"]}"),
            ("queryAutoCADObjects", "{\"queries\":[{\"type\":\"drawing\",\"fields\":[\"alignmentCount\",\"pipeNetworkCount\",\"pointCount\",\"coordinateSystem\"]},{\"type\":\"drawing_units\",\"fields\":[\"unitSystem\",\"ambientSettings\"]}],\"context\":\"drawing\"}"));
        // Each discovered type row holds its name, a boolean, its ancestor chain from nearest to
        // "object", and a description object.
        Assert.Contains("\"civil3d_alignment\",true,[\"civil3d_entity\",\"entity\",\"object\"],{\"description\":\"Civil3D alignment entity with geometry and stations\"", r[0]);
        Assert.Contains("[\"geometryentities\",[[\"type\",\"string\",\"Arc, Line, Spiral\"]", r[0]);
        Assert.Contains("\"civil3d_pipe\",true,[\"civil3d_part\",\"civil3d_entity\"", r[0]);
        Assert.Contains("\"alignmentCount\":2,\"pipeNetworkCount\":1,\"pointCount\":2", r[1]);
        Assert.Contains("\"civil3dZone\":{\"code\":\"UTM84-32N\"", r[1]);
        // The ambient distance unit is Foot and the elevation unit Meter, while the unit system
        // reported is metric.
        Assert.Contains("\"distanceUnit\":\"Foot\",\"elevationUnit\":\"Meter\"", r[1]);
        Assert.Contains("\"unitSystem\":\"metric\"", r[1]);
    }

    [Fact]
    public void QueryAndAggregateAnswerEveryCivilTypeTheDrawingHolds()
    {
        // Each type civil.json holds, with the levels it is asked for.
        string[] types = ["alignment:geometryentities,profiles", "profile:entities", "profileview:labels", "surface:operations",
            "pipenetwork:statistics", "pipe:partData", "structure:partData", "pressurepipenetwork:statistics", "pressurepipe:partData",
            "parcel", "site:parcels", "cogopoint", "pointgroup", "corridor:baselines,baselines.regions", "assembly:groups",
            "samplelinegroup", "sampleline", "singlelabel:textblocks", "grouplabel:textblocks"];
        // "alignment:geometryentities,profiles" becomes
        // {"type":"civil3d_alignment","levelQueries":[{"level":"geometryentities"},{"level":"profiles"}]},
        // while "parcel", which has no colon, becomes just {"type":"civil3d_parcel"}.
        var queries = types.Select(t => t.Split(':')).Select(t => "{\"type\":\"civil3d_" + t[0] + "\"" + (t.Length > 1
            ? ",\"levelQueries\":[" + string.Join(",", t[1].Split(',').Select(l => "{\"level\":\"" + l + "\"}")) + "]" : "") + "}");
        // The count operations follow the order of types, so the first types.Length result rows of
        // the second reply line up with types.
        var counts = types.Select(t => "{\"type\":\"civil3d_" + t.Split(':')[0] + "\",\"aggregations\":[{\"type\":\"count\"}]}");
        var r = Civil(("queryAutoCADObjects", "{\"queries\":[" + string.Join(",", queries) + "],\"context\":\"drawing\"}"),
            ("aggregateAutoCADObjects", "{\"operations\":[" + string.Join(",", counts) + ",{\"type\":\"civil3d_pipe\",\"aggregations\":[{\"type\":\"sum\",\"field\":\"length2D\"}]}"
                + ",{\"type\":\"civil3d_corridor\",\"level\":\"baselines.regions.offsetbaselines\",\"rollupBy\":{\"regions\":[\"name\"]}}],\"context\":\"drawing\"}"));

        var results = JsonNode.Parse(r[0])!["results"]!["__rows"]!.AsArray(); // [queryIndex, type, data, meta]
        // There is one row per query, and each row's data array must hold exactly one object.
        Assert.Equal(types.Length, results.Count);
        foreach (var result in results)
            Assert.True(result![2]!.AsArray().Count == 1, result[1] + " answered no object");
        Assert.Contains("\"geometryentities\":[{\"type\":\"Line\",\"startStation\":\"0+00.000\",\"endStation\":\"1+00.000\"", r[0]);
        Assert.Contains("\"partData\":[{\"material\":\"PVC\"", r[0]);
        Assert.Contains("\"partData\":[{\"material\":\"Concrete\"", r[0]);
        Assert.Contains("\"partData\":[{\"material\":\"Ductile Iron\"", r[0]);
        Assert.Contains("\"parcels\":[{\"id\":{\"name\":\"Lot 1\",\"handle\":\"150\"}", r[0]);
        Assert.Contains("\"regions\":[{\"name\":\"Region (1)\",\"regionGuid\":null,\"assembly\":{\"name\":\"Lane\",\"handle\":\"170\"}", r[0]);
        Assert.Contains("\"name\":\"SLG-1\",\"parentAlignment\":{\"name\":\"Main Road\",\"handle\":\"101\"},\"sampleLines\":[{\"name\":\"SL-1\",\"handle\":\"181\"}]", r[0]);
        // Labels' text, read by exploding them: a single label merges its pieces, a group keeps each.
        Assert.Contains("\"extractedText\":\"STA 0+50\"", r[0]);
        Assert.Contains("\"textblocks\":[{\"labelText\":\"STA 0+50\",\"extentMin\":[\"164.04'\",\"6.56'\",\"0.00'\"],\"extentMax\":[\"195.54'\",\"13.12'\",\"0.00'\"]", r[0]);
        Assert.Contains("\"extractedText\":\"BC EC 1+00\"", r[0]);
        Assert.Contains("\"subEntityCount\":2,\"textBlockCount\":2", r[0]);
        Assert.Contains("\"textblocks\":[{\"labelText\":\"BC\",\"extentMin\":[\"32.81'\",\"13.12'\",\"0.00'\"],\"extentMax\":[\"36.75'\",\"16.40'\",\"0.00'\"]", r[0]);
        // The comparison ignores case, so neither "error" nor "Error" may appear anywhere in the
        // query reply.
        Assert.DoesNotContain("error", r[0], StringComparison.OrdinalIgnoreCase);

        var rows = JsonNode.Parse(r[1])!["results"]!["__rows"]!.AsArray();
        // Take skips the two trailing operations, the pipe length sum and the corridor rollup. The
        // cast to int requires each count to be a JSON number.
        foreach (var row in rows.Take(types.Length))
            Assert.True((int)row![3]![0]!["value"]! > 0, row[0] + " counted nothing");
        // The sum over two pipes comes back formatted in feet as a string, together with the
        // number of pipes summed.
        Assert.Contains("[{\"type\":\"sum\",\"field\":\"length2D\",\"value\":\"196.85'\",\"n\":2}]", r[1]);
        // rollupBy on a level between the root and the aggregated one groups by that level's value.
        Assert.Contains("[{\"rollup\":{\"regions\":{\"name\":\"Region (1)\"}},\"value\":2},{\"rollup\":{\"regions\":{\"name\":\"Region (2)\"}},\"value\":1}]", r[1]);
    }

    [Fact]
    public void GridAndVolumeSurfacesAreMeasuredOverTheirCells()
    {
        // Grid EG is one 25 x 20 cell of the plane z = 10 + 0.1x + 0.05y; the volume surface holds Pad (z = 12) less Grid EG,
        // 2 - 0.1x - 0.05y, which is fill where x/10 + y/20 < 2 and cut beyond.
        var r = Civil(("queryAutoCADObjects", "{\"queries\":[{\"type\":\"civil3d_surface\",\"fields\":[\"name\",\"area2D\",\"area3D\",\"meanGradeOrSlope\",\"unadjustedCutVolume\",\"unadjustedFillVolume\"]}],\"context\":\"drawing\"}"));
        // 25 x 20 gives an area2D of 500. The gradient is sqrt(0.1² + 0.05²) = 0.1118, which gives
        // 11.18%, and the area3D is 500 × sqrt(1.0125) = 503.12.
        Assert.Contains("{\"name\":\"Grid EG\",\"area2D\":\"500.00 m²\",\"area3D\":\"503.12 m²\",\"meanGradeOrSlope\":\"11.18%\"}", r[0]);
        // Fill is the integral of 2 - 0.1x - 0.05y where it is positive: 100 × (2³ - 1³)/3 =
        // 233.33. The net over the whole cell is 1000 - 625 - 250 = 125, so the cut is 233.33 -
        // 125 = 108.33.
        Assert.Contains("{\"name\":\"Pad - Grid EG\",\"unadjustedCutVolume\":\"108.33 m³\",\"unadjustedFillVolume\":\"233.33 m³\"}", r[0]);
    }

    [Fact]
    public void UpdateChangesByHandlesAndFilterRefusesInvalidOperationsAndRollsBackAFailure()
    {
        const string surfaces = "{\"queries\":[{\"type\":\"civil3d_surface\",\"fields\":[\"name\",\"slopeAnalysisData\"]}],\"context\":\"drawing\"}";
        // Builds one civil3d_surface update whose target is given either by handles or by a
        // rootFilter, with minSlope as the only value that varies.
        static string Slope(string target, double min) =>
            "{\"type\":\"civil3d_surface\"," + target + ",\"fieldsToUpdate\":{\"slopeAnalysisData\":[{\"minSlope\":" + min + ",\"maxSlope\":0.5,\"colorIndex\":3}]}}";
        var r = Civil(
            ("updateAutoCADObjects", "{\"operations\":[" + Slope("\"handles\":[\"120\"]", 0.1) + "]}"),
            ("updateAutoCADObjects", "{\"operations\":[" + Slope("\"rootFilter\":\"name = FG\"", 0.25) + "]}"),
            ("queryAutoCADObjects", surfaces),
            // The second operation fails (minSlope 0): the first, applied before it, is rolled back.
            ("updateAutoCADObjects", "{\"operations\":[" + Slope("\"handles\":[\"120\"]", 0.2) + "," + Slope("\"handles\":[\"121\"]", 0) + "]}"),
            ("updateAutoCADObjects", "{\"operations\":[{\"type\":\"civil3d_nosuch\",\"handles\":[\"120\"],\"fieldsToUpdate\":{\"name\":\"X\"}},{\"type\":\"civil3d_surface\",\"handles\":[\"120\"],\"fieldsToUpdate\":{\"name\":\"X\"}}]}"),
            ("updateAutoCADObjects", "{\"operations\":[{\"type\":\"civil3d_corridor\",\"handles\":[\"171\"],\"levelUpdates\":[{\"level\":\"baselines\",\"identifiers\":[\"Baseline (1)\"],\"fieldsToUpdate\":{\"startStation\":10}}]}]}"),
            ("queryAutoCADObjects", surfaces));

        // The update by handle 120 succeeds and touches only that object.
        Assert.Contains("\"success\":true,\"summary\":{\"totalOperations\":1,\"successfulOperations\":1,\"failedOperations\":0,\"totalObjectsUpdated\":1,\"objectIds\":[\"120\"]}", r[0]);
        // The rootFilter "name = FG" selects the surface with handle 121.
        Assert.Contains("\"objectIds\":[\"121\"]", r[1]);
        // Rows of the same fields come back as a table (__headers name, slopeAnalysisData; __rows).
        const string changed = "[\"EG\",[{\"minSlope\":\"10.000:1\",\"maxSlope\":\"2.000:1\",\"colorIndex\":3}]],[\"FG\",[{\"minSlope\":\"4.000:1\",\"maxSlope\":\"2.000:1\",\"colorIndex\":3}]]";
        // A slope s is shown as the ratio 1/s to 1: a minSlope of 0.1 reads 10.000:1, 0.25 reads
        // 4.000:1, and the maxSlope of 0.5 reads 2.000:1.
        Assert.Contains(changed, r[2]);
        Assert.Contains("\"success\":false", r[3]);
        // Operations are numbered from 1 in failure messages; a minSlope of 0 is rejected as an
        // invalid range.
        Assert.Contains("Operation 2 failed for civil3d_surface (handles: 121) (fields: slopeAnalysisData): Failed to update field 'slopeAnalysisData' on civil3d_surface: Invalid slope range: 0 to 0.5.", r[3]);
        // Validation errors use operationIndex counted from 0, and every invalid operation is
        // reported, here an unknown type and a name field that is not writable, before the
        // relevant schemas.
        Assert.Contains("\"validationErrors\":[{\"operationIndex\":0,\"error\":\"Unknown type 'civil3d_nosuch'\"},{\"operationIndex\":1,\"error\":\"Invalid writable fields for type 'civil3d_surface': name\"}],\"relevantSchemas\"", r[4]);
        // No level of the civil schemas declares a writable field: the code refuses the level update.
        Assert.Contains("Update failed and rolled back: Operation 1 failed for civil3d_corridor (handles: 171): No writable fields are defined for level 'baselines' in civil3d_corridor.", r[5]);
        // The final query must still match the first query's slopes: handle 120 keeps 0.1, not the
        // 0.2 that was rolled back, and the refused calls changed nothing.
        Assert.Contains(changed, r[6]);
    }
}
