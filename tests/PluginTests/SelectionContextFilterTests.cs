using System.IO.Pipelines;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Mcp.Common.Util;
using Autodesk.AutoCAD.Mcp.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Xunit;

namespace PluginTests;

/// <summary>
/// The plug-in's call-tool filter hands the selection the assistant sends with a tool call
/// (in _meta, else in the arguments) to the tool, and clears it afterwards. The tool here only
/// reports the selection it runs on (the drawing tools that read it need the object types).
/// </summary>
public class SelectionContextFilterTests
{
    [McpServerToolType]
    public sealed class SelectionEcho
    {
        [McpServerTool(Name = "selectionEcho")]
        public static string Echo() => JsonSerializer.Serialize(ToolHelper.SelectionContext?.Handles);
    }

    private const string Context = """{"autodesk_assistant_context":{"conversation":{"product_context":{"selection":{"hasSelection":HAS,"handles":["A1"]}}}}}""";

    [Theory]
    [InlineData("_meta", "true", """["A1"]""")]
    [InlineData("arguments", "true", """["A1"]""")]
    [InlineData("arguments", "false", "null")]
    public async Task AToolCallRunsOnTheSelectionItCarries(string where, string hasSelection, string expected)
    {
        var services = new ServiceCollection();
        services.AddMcpServer().WithTools<SelectionEcho>().WithCallToolFiltering();
        var provider = services.BuildServiceProvider();
        var requests = new Pipe();
        var responses = new Pipe();
        var server = McpServer.Create(new StreamServerTransport(requests.Reader.AsStream(), responses.Writer.AsStream()),
            provider.GetRequiredService<IOptions<McpServerOptions>>().Value, null, provider);
        _ = server.RunAsync();
        await using var client = await McpClient.CreateAsync(new StreamClientTransport(requests.Writer.AsStream(), responses.Reader.AsStream()));

        var call = new JsonObject { ["name"] = "selectionEcho", [where] = JsonNode.Parse(Context.Replace("HAS", hasSelection)) };
        var response = await client.SendRequestAsync(new JsonRpcRequest { Id = new RequestId(1), Method = "tools/call", Params = call });

        Assert.Equal(expected, response.Result!["content"]![0]!["text"]!.GetValue<string>());
        Assert.Null(ToolHelper.SelectionContext);
    }
}
