using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Server;
using Autodesk.AutoCAD.Mcp.Common;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Diagnostics;
using Autodesk.AutoCAD.Mcp.Common.Util;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Registry;
using Autodesk.AutoCAD.Mcp.Common.SelectionContext;

namespace Autodesk.AutoCAD.Mcp.Configuration;

/// <summary>
/// Extension methods for configuring MCP server with selective tool loading.
/// </summary>
public static class McpServerBuilderExtensions
{
    /// <summary>
    /// Configures MCP server to only load tools specified in configuration.
    /// </summary>
    public static IMcpServerBuilder WithSelectiveTools(this IMcpServerBuilder builder)
    {
        var enabledToolTypes = GetEnabledToolTypes();
        
        // Register the enabled tool types
        builder.WithTools(enabledToolTypes);
        
        return builder;
    }
    
    /// <summary>
    /// Configures MCP server to filter ListToolsAsync responses based on configuration.
    /// </summary>
    public static IMcpServerBuilder WithListToolsFiltering(this IMcpServerBuilder builder)
    {
        // Only rewrites the description of discoverAutoCADTypes; no tools are removed from the
        // list despite the method name.
        builder.AddListToolsFilter(next => async (context, cancellationToken) =>
        {
            var result = await next(context, cancellationToken);
            if (result.Tools != null)
            {
                foreach (var tool in result.Tools)
                {
                    if (tool.Name == "discoverAutoCADTypes")
                    {
                        tool.Description = TypeRegistry.GetDiscoverAutoCADTypesDescription();
                    }
                }
            }
            return result;
        });
        return builder;
    }
    
    /// <summary>
    /// Configures MCP server to filter CallToolAsync responses:
    /// (1) apply selection context if provided in tool call arguments
    /// (2) append drawing name metadata when available
    /// (3) compress the result if enabled
    /// (4) log debug info if enabled
    /// </summary>
    public static IMcpServerBuilder WithCallToolFiltering(this IMcpServerBuilder builder)
    {
        builder.AddCallToolFilter(next => async (context, cancellationToken) =>
        {
            // The value is not used below.
            var mostSpecificId = context.MatchedPrimitive?.Id;
            // ToolHelper keeps static per-call state; it is cleared before the tool runs so a name
            // left by an earlier call is never added to this result.
            ToolHelper.DrawingName = null;

            // Set selection context early if provided
            ToolHelper.SelectionContext = ExtractSelectionContext(context.Params);

            // Start timing
            var stopwatch = Stopwatch.StartNew();
            
            try
            {
                var result = await next(context, cancellationToken);
                
                // Stop timing after tool execution
                stopwatch.Stop();
                
                // Get the result text
                var textContent = result.Content.OfType<ModelContextProtocol.Protocol.TextContentBlock>().FirstOrDefault();
                // Only the first text block is rewritten; results with no text or empty text are
                // returned unchanged.
                if (textContent != null && !string.IsNullOrEmpty(textContent.Text))
                {
                    // Get configuration once for all operations
                    var config = McpConfigurationManager.GetConfiguration();
                    var debugLogging = config.EnableDebugLogging;
                    var compressionEnabled = config.JsonCompression.Enabled;
                    // A non-null DrawingName at this point can only have been set during this
                    // call, because it was reset to null above.
                    var includeDrawingName = ToolHelper.DrawingName != null;
                    
                    // Apply response format modifications
                    var formatter = new ResultFormatter(textContent.Text);
                    
                    if (includeDrawingName)
                        formatter.AddDrawingName(ToolHelper.DrawingName!);
                    
                    // Apply compression only if configured
                    if (compressionEnabled)
                        formatter.Compress(config.JsonCompression);
                    
                    // Add debug logging if enabled
                    if (debugLogging)
                        formatter.AddDebugLoggingInfo(stopwatch.ElapsedMilliseconds);
                    
                    textContent.Text = formatter.Result;
                }
                
                return result;
            }
            finally
            {
                // Clear static tool session context after request completes
                ToolHelper.SelectionContext = null;
            }
        });
        return builder;
    }
    
    /// <summary>
    /// Extracts SelectionContextResult from CallToolRequestParams.
    /// Tries JSON Path first: params.Meta["autodesk_assistant_context"]["conversation"]["product_context"]["selection"]
    /// Falls back to params.Arguments["autodesk_assistant_context"]["conversation"]["product_context"]["selection"]
    /// </summary>
    private static SelectionContextResult? ExtractSelectionContext(ModelContextProtocol.Protocol.CallToolRequestParams? requestParams)
    {
        // Try Meta first: params.Meta["autodesk_assistant_context"]["conversation"]["product_context"]["selection"]
        var result = ExtractFromMeta(requestParams?.Meta);
        if (result != null) return result;
        
        // Fallback to Arguments if Meta didn't have selection
        return ExtractFromArguments(requestParams?.Arguments);
    }
    
    /// <summary>
    /// Extracts SelectionContextResult from Meta.
    /// Path: Meta["autodesk_assistant_context"]["conversation"]["product_context"]["selection"]
    /// </summary>
    private static SelectionContextResult? ExtractFromMeta(JsonObject? meta)
    {
        try
        {
            if (meta == null) return null;
            
            var selectionNode = meta["autodesk_assistant_context"]?["conversation"]?["product_context"]?["selection"];
            if (selectionNode == null) return null;
            
            var selection = JsonSerializer.Deserialize<SelectionContextResult>(selectionNode);
            // A selection that parses but has HasSelection false counts as absent, so the
            // Arguments fallback still gets a chance.
            if (selection == null || !selection.HasSelection) return null;
            
            return selection;
        }
        catch (Exception)
        {
            // Ignore parsing errors and try fallback
        }
        
        return null;
    }
    
    /// <summary>
    /// Extracts SelectionContextResult from Arguments.
    /// Path: Arguments["autodesk_assistant_context"]["conversation"]["product_context"]["selection"]
    /// </summary>
    private static SelectionContextResult? ExtractFromArguments(IDictionary<string, System.Text.Json.JsonElement>? arguments)
    {
        try
        {
            if (arguments == null) return null;
            
            if (!arguments.TryGetValue("autodesk_assistant_context", out var assistantContextElement))
                return null;
                
            // TryGetProperty throws when the element is not a JSON object; the catch below turns
            // that into no selection.
            if (!assistantContextElement.TryGetProperty("conversation", out var conversationElement))
                return null;
                
            if (!conversationElement.TryGetProperty("product_context", out var productContextElement))
                return null;
                
            if (!productContextElement.TryGetProperty("selection", out var selectionElement))
                return null;
                
            var selection = JsonSerializer.Deserialize<SelectionContextResult>(selectionElement.GetRawText());
            if (selection == null || !selection.HasSelection) return null;
            
            return selection;
        }
        catch (Exception)
        {
            // Ignore parsing errors
        }
        
        return null;
    }

    private static IEnumerable<Type> GetEnabledToolTypes()
    {
        var allToolTypes = ToolHelper.GetAllAvailableToolTypes();
        var enabledToolTypes = new List<Type>();
        
        foreach (var toolType in allToolTypes)
        {
            // The value is not used below.
            var toolName = toolType.Name;
            var isEnabled = McpConfigurationManager.IsToolEnabled(toolType);
            
            if (isEnabled)
            {
                enabledToolTypes.Add(toolType);
            }
        }
        
        return enabledToolTypes;
    }
}
