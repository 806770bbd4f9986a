/*
 * Implements the MCPCONFIG AutoCAD command, which reads one keyword from the command line and
 * hands off to a handler that shows, edits, saves, reloads or resets the MCP tool configuration
 * kept by McpConfigurationManager. Each handler looks up the active document's editor for itself,
 * reports results as command-line messages and catches its own exceptions, so failures end as text
 * rather than escaping into AutoCAD. Write and Load go through the path taken from
 * ACMCP_TOOLS_CONFIG_FILE. Show also reports whether the HTTP server is running, reading
 * HttpMcpServer's private static state by reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Mcp.Common;
using Autodesk.AutoCAD.Mcp.Common.Util;

namespace Autodesk.AutoCAD.Mcp.Configuration;

/// <summary>
/// AutoCAD commands for MCP configuration management.
/// </summary>
public class McpConfigurationCommands
{
    /// <summary>
    /// Interactive command to manage MCP configuration from within AutoCAD.
    /// </summary>
    /// <example>
    /// Command usage:
    /// MCPCONFIG Show    - Display current configuration
    /// MCPCONFIG Modify  - Set a configuration property interactively
    /// MCPCONFIG Write   - Save current configuration to environment path
    /// MCPCONFIG Load    - Load and apply configuration from environment path
    /// MCPCONFIG Reset   - Reset configuration to defaults
    /// </example>
    [CommandMethod("mcpconfig", CommandFlags.Session)]
    [DebugOrConfigFileCondition]
    public void McpConfig()
    {
        // With no active document there is no editor to prompt or write to, so the command ends
        // without any message.
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;

        var ed = doc.Editor;

        try
        {
            // Prompt for operation
            var opts = new PromptKeywordOptions("\nSelect operation")
            {
                AllowNone = true
            };
            opts.Keywords.Add("Show");
            opts.Keywords.Add("Modify");
            opts.Keywords.Add("Write");
            opts.Keywords.Add("Load");
            opts.Keywords.Add("Reset");
            // Together with AllowNone, this lets a bare Enter come back as PromptStatus.None,
            // which the branch below treats as Show.
            opts.Keywords.Default = "Show";

            var result = ed.GetKeywords(opts);
            string operation = "show";

            if (result.Status == PromptStatus.OK)
            {
                // Keywords come back spelled as they were added, for example "Show", so they are
                // lowercased to match the lowercase switch labels.
                operation = result.StringResult.ToLower();
            }
            else if (result.Status == PromptStatus.None)
            {
                operation = "show"; // Default action
            }
            else
            {
                // Any other status, such as Cancel from Esc, ends the command quietly.
                return; // Cancelled
            }

            switch (operation)
            {
                case "show":
                    ShowConfiguration();
                    break;
                case "modify":
                    SetConfigurationPropertyInteractive();
                    break;
                case "write":
                    SaveConfigurationInteractive();
                    break;
                case "load":
                    LoadConfigurationInteractive();
                    break;
                case "reset":
                    ResetConfiguration();
                    break;
                default:
                    // The prompt only accepts the five keywords, so this branch is a fallback: it
                    // echoes the unexpected string and then shows the configuration.
                    ed.WriteMessage($"\nUnknown operation: {operation}\n");
                    ShowConfiguration();
                    break;
            }
        }
        catch (System.Exception ex)
        {
            // The catch-all covers exceptions from the prompt itself; each handler also has its
            // own catch.
            ed.WriteMessage($"\nError in MCPCONFIG command: {ex.Message}\n");
        }
    }

    /// <summary>
    /// Prints, in order, the server status, the experimental and regular tool lists, the tools that
    /// are currently enabled, and finally the whole configuration as JSON.
    /// </summary>
    private void ShowConfiguration()
    {
        try
        {
            var config = McpConfigurationManager.GetConfiguration();
            // The editor is looked up again here because this method takes no arguments; a missing
            // document returns before anything is printed.
            var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ed == null) return;

            ed.WriteMessage("\n=== MCP Tools Configuration ===\n");

            // Show server status
            var (isRunning, port) = GetServerStatus();
            // If the reflection lookup fails, the status reads as not running with port 0, so the
            // line shows Stopped.
            if (isRunning)
            {
                ed.WriteMessage($"Server Status: Running on http://localhost:{port}/mcp\n");
            }
            else
            {
                ed.WriteMessage($"Server Status: Stopped\n");
            }
            ed.WriteMessage("\n");

            // Show experimental vs regular tools breakdown
            var allToolTypes = ToolHelper.GetAllAvailableToolTypes();
            // Every discovered tool type goes into exactly one of the two lists, depending on
            // IsExperimentalTool; only type names are kept for display.
            var experimentalTools = allToolTypes.Where(t => McpConfigurationManager.IsExperimentalTool(t)).Select(t => t.Name).ToArray();
            var regularTools = allToolTypes.Where(t => !McpConfigurationManager.IsExperimentalTool(t)).Select(t => t.Name).ToArray();
            
            if (experimentalTools.Any())
            {
                // This label reflects only the EnableExperimentalFeatures flag. Whether each tool
                // is actually enabled is reported separately below.
                var experimentalStatus = config.EnableExperimentalFeatures ? "Available" : "Disabled";
                ed.WriteMessage($"Experimental Tools ({experimentalStatus}): {string.Join(", ", experimentalTools)}\n");
            }
            if (regularTools.Any())
            {
                ed.WriteMessage($"Regular Tools Available: {string.Join(", ", regularTools)}\n");
            }
            
            // The enabled list is computed per type by IsToolEnabled, so it can differ from the
            // experimental and regular lists above.
            var enabledToolTypes = allToolTypes.Where(t => McpConfigurationManager.IsToolEnabled(t)).Select(t => t.Name).ToArray();
            if (enabledToolTypes.Any())
            {
                ed.WriteMessage($"Currently Enabled Tools: {string.Join(", ", enabledToolTypes)}\n");
            }

            ed.WriteMessage("\n=== Complete Configuration (JSON) ===\n");
            
            // Serialize the configuration with root element
            try
            {
                // The configuration is wrapped in the root object and uses the same indented,
                // camelCase options as SaveToFile, so the text printed here has the same shape as
                // the saved file.
                var root = new McpToolsConfigurationRoot
                {
                    ToolsConfiguration = config
                };
                var jsonOptions = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                };
                var json = JsonSerializer.Serialize(root, jsonOptions);
                ed.WriteMessage($"{json}\n");
            }
            catch (System.Exception serEx)
            {
                // A serialization error is caught separately, so the status lines already printed
                // stay on screen and only the JSON part is replaced by an error message.
                ed.WriteMessage($"Error serializing configuration: {serEx.Message}\n");
            }
        }
        catch (System.Exception ex)
        {
            // The editor variable from the try block is not in scope here, so the document is
            // looked up again with a null check.
            var doc = Application.DocumentManager.MdiActiveDocument;
            doc?.Editor.WriteMessage($"\nError reading MCP configuration: {ex.Message}\n");
        }
    }

    /// <summary>
    /// Prompts in two steps, first a property keyword and then a value. It maps the keyword to a
    /// property name and leaves the parsing of the value to SetConfigurationProperty.
    /// </summary>
    private void SetConfigurationPropertyInteractive()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;

        var ed = doc.Editor;

        try
        {
            var config = McpConfigurationManager.GetConfiguration();
            
            ed.WriteMessage("\n=== Set Configuration Property ===\n");
            
            // Prompt for property selection
            var opts = new PromptKeywordOptions("\nSelect property to modify")
            {
                AllowNone = false
            };
            // With AllowNone false, a bare Enter does not count as a choice; it must be one of
            // these four keywords.
            opts.Keywords.Add("AllTools");
            opts.Keywords.Add("Experimental");
            opts.Keywords.Add("HttpServer");
            opts.Keywords.Add("Compression");

            var result = ed.GetKeywords(opts);
            if (result.Status != PromptStatus.OK) return;

            var propertyName = "";
            object currentValue = "unknown";
            
            // Example: "Compression" becomes "JsonCompression.Enabled", which
            // SetConfigurationProperty then lowercases to match "jsoncompression.enabled".
            switch (result.StringResult.ToLower())
            {
                case "alltools":
                    propertyName = "EnableAllToolsByDefault";
                    currentValue = config.EnableAllToolsByDefault;
                    break;
                case "experimental":
                    propertyName = "EnableExperimentalFeatures";
                    currentValue = config.EnableExperimentalFeatures;
                    break;
                case "httpserver":
                    propertyName = "EnableHttpServer";
                    currentValue = config.EnableHttpServer;
                    break;
                case "compression":
                    propertyName = "JsonCompression.Enabled";
                    currentValue = config.JsonCompression.Enabled;
                    break;
                default:
                    // The raw keyword is passed through unchanged, which leads to
                    // SetConfigurationProperty's unknown-property message listing the valid names.
                    propertyName = result.StringResult; // Fallback to original string
                    currentValue = "unknown";
                    break;
            }

            // Get new value
            var valueResult = ed.GetString($"\nEnter value (true/false) - current: {currentValue}: ");
            // Cancelling the value prompt leaves the configuration untouched.
            if (valueResult.Status != PromptStatus.OK) return;

            // The value is passed as the raw string, so invalid text is reported by the callee and
            // not here.
            SetConfigurationProperty(propertyName, valueResult.StringResult);
        }
        catch (System.Exception ex)
        {
            ed.WriteMessage($"\nError setting property: {ex.Message}\n");
        }
    }

    /// <summary>
    /// A thin wrapper around SaveCurrentConfiguration, which catches its own exceptions, so this
    /// outer catch rarely fires.
    /// </summary>
    private void SaveConfigurationInteractive()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;

        var ed = doc.Editor;

        try
        {
            SaveCurrentConfiguration();
        }
        catch (System.Exception ex)
        {
            ed.WriteMessage($"\nError saving configuration: {ex.Message}\n");
        }
    }

    private void LoadConfigurationInteractive()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;

        var ed = doc.Editor;

        try
        {
            // Get configuration path from environment
            var configPath = McpConfigurationManager.GetConfigurationPath();
            // An empty or null path stops the load and prints instructions for setting the
            // environment variable.
            if (string.IsNullOrEmpty(configPath))
            {
                ed.WriteMessage("\nNo valid configuration path available.\n");
                ed.WriteMessage("Please set ACMCP_TOOLS_CONFIG_FILE environment variable to a valid path.\n");
                ed.WriteMessage("Example: set ACMCP_TOOLS_CONFIG_FILE=C:\\temp\\acmcp-config.json\n");
                return;
            }

            // Checking for the file first lets a missing file get its own message, separate from
            // the import failure message used for unreadable content.
            if (!File.Exists(configPath))
            {
                ed.WriteMessage($"\nConfiguration file not found: {configPath}\n");
                ed.WriteMessage("Use MCPCONFIG Write to create a configuration file first.\n");
                return;
            }

            ImportConfiguration(configPath);
        }
        catch (System.Exception ex)
        {
            ed.WriteMessage($"\nError loading configuration: {ex.Message}\n");
        }
    }

    /// <summary>
    /// Each case parses the value with bool.TryParse, which accepts true or false in any letter
    /// case with surrounding whitespace and rejects forms such as "yes" or "1". The parsed value is
    /// set on the object returned by GetConfiguration.
    /// </summary>
    private void SetConfigurationProperty(string propertyName, string value)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;

        var ed = doc.Editor;

        try
        {
            var config = McpConfigurationManager.GetConfiguration();
            
            // The name is lowercased, so "EnableHttpServer" and "enablehttpserver" select the same
            // case.
            switch (propertyName.ToLower())
            {
                case "enablealltoolsbydefault":
                    if (bool.TryParse(value, out bool enableAll))
                    {
                        config.EnableAllToolsByDefault = enableAll;
                        ed.WriteMessage($"\nEnableAllToolsByDefault set to: {enableAll}\n");
                        ed.WriteMessage("Note: Restart MCP server for changes to take effect.\n");
                    }
                    else
                    {
                        ed.WriteMessage($"\nInvalid boolean value: {value}. Use true or false.\n");
                    }
                    break;
                    
                case "enableexperimentalfeatures":
                    if (bool.TryParse(value, out bool enableExperimental))
                    {
                        config.EnableExperimentalFeatures = enableExperimental;
                        ed.WriteMessage($"\nEnableExperimentalFeatures set to: {enableExperimental}\n");
                        ed.WriteMessage("Note: Restart MCP server for changes to take effect.\n");
                    }
                    else
                    {
                        ed.WriteMessage($"\nInvalid boolean value: {value}. Use true or false.\n");
                    }
                    break;
                    
                case "enablehttpserver":
                    if (bool.TryParse(value, out bool enableHttp))
                    {
                        config.EnableHttpServer = enableHttp;
                        ed.WriteMessage($"\nEnableHttpServer set to: {enableHttp}\n");
                        ed.WriteMessage("Note: Restart MCP server for changes to take effect.\n");
                    }
                    else
                    {
                        ed.WriteMessage($"\nInvalid boolean value: {value}. Use true or false.\n");
                    }
                    break;
                    
                case "jsoncompression.enabled":
                    if (bool.TryParse(value, out bool enableCompression))
                    {
                        // This case assigns both compression switches from the one value instead
                        // of setting a single flag, and unlike the other cases it prints no
                        // restart note.
                        config.JsonCompression.EnableStringDeduplication = enableCompression;
                        config.JsonCompression.EnableArrayCompression = enableCompression;
                        ed.WriteMessage($"\nJsonCompression.Enabled set to: {enableCompression}\n");
                    }
                    else
                    {
                        ed.WriteMessage($"\nInvalid boolean value: {value}. Use true or false.\n");
                    }
                    break;
                    
                default:
                    // Any unknown name, including the raw fallback from the interactive prompt,
                    // ends here, and the four supported properties are listed.
                    ed.WriteMessage($"\nUnknown property: {propertyName}\n");
                    ed.WriteMessage("Available properties:\n");
                    ed.WriteMessage("- EnableAllToolsByDefault (true/false)\n");
                    ed.WriteMessage("- EnableExperimentalFeatures (true/false)\n");
                    ed.WriteMessage("- EnableHttpServer (true/false)\n");
                    ed.WriteMessage("- JsonCompression.Enabled (true/false)\n");
                    break;
            }
        }
        catch (System.Exception ex)
        {
            ed.WriteMessage($"\nError setting configuration property: {ex.Message}\n");
        }
    }


    /// <summary>
    /// Delegates the write to McpConfigurationManager and only turns its boolean result into a
    /// message.
    /// </summary>
    private void SaveCurrentConfiguration()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;

        var ed = doc.Editor;

        try
        {
            if (McpConfigurationManager.SaveCurrentConfiguration())
            {
                // The success message reads the environment variable directly, so the path shown
                // is the variable's raw text.
                var configPath = Environment.GetEnvironmentVariable("ACMCP_TOOLS_CONFIG_FILE");
                ed.WriteMessage($"\nConfiguration saved successfully to: {configPath}\n");
            }
            else
            {
                // A false result is reported as a likely path problem, since the manager's result
                // gives no other reason.
                ed.WriteMessage("\nFailed to save configuration. Make sure ACMCP_TOOLS_CONFIG_FILE environment variable is set to a valid file path.\n");
            }
        }
        catch (System.Exception ex)
        {
            ed.WriteMessage($"\nError saving configuration: {ex.Message}\n");
        }
    }

    /// <summary>
    /// Delegates to McpConfigurationManager.ImportConfiguration. A false result gets a generic
    /// hint, because the cause of the failure is not returned.
    /// </summary>
    private void ImportConfiguration(string filePath)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;

        var ed = doc.Editor;

        try
        {
            if (McpConfigurationManager.ImportConfiguration(filePath))
            {
                ed.WriteMessage($"\nConfiguration imported successfully from: {filePath}\n");
                ed.WriteMessage("Note: Restart MCP server for tool changes to take effect.\n");
            }
            else
            {
                ed.WriteMessage($"\nFailed to import configuration from: {filePath}\n");
                ed.WriteMessage("Check if file exists and contains valid JSON.\n");
            }
        }
        catch (System.Exception ex)
        {
            ed.WriteMessage($"\nError importing configuration: {ex.Message}\n");
        }
    }


    /// <summary>
    /// Replaces the manager's configuration with McpToolsConfiguration.Default, which builds a new
    /// instance on every access. Nothing is written to the configuration file.
    /// </summary>
    private void ResetConfiguration()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;

        var ed = doc.Editor;

        try
        {
            // Reset to default configuration
            McpConfigurationManager.SetConfiguration(McpToolsConfiguration.Default);
            ed.WriteMessage("\nConfiguration reset to defaults.\n");
            ed.WriteMessage("Note: Restart MCP server for changes to take effect.\n");
        }
        catch (System.Exception ex)
        {
            ed.WriteMessage($"\nError resetting configuration: {ex.Message}\n");
        }
    }

    /// <summary>
    /// Reads HttpMcpServer's private static fields by name, so renaming _isRunning or _currentPort
    /// makes this report Stopped on port 0 with no error.
    /// </summary>
    private (bool isRunning, int port) GetServerStatus()
    {
        try
        {
            // Use reflection to access internal HttpMcpServer state
            var serverType = typeof(Autodesk.AutoCAD.Mcp.Http.HttpMcpServer);
            var isRunningField = serverType.GetField("_isRunning", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            var currentPortField = serverType.GetField("_currentPort", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            
            // When the field is missing or does not hold a bool, the as-cast yields null and the
            // status falls back to false; the port falls back to 0 in the same way.
            var isRunning = (isRunningField?.GetValue(null) as bool?) ?? false;
            var port = (currentPortField?.GetValue(null) as int?) ?? 0;
            
            return (isRunning, port);
        }
        catch
        {
            // Any reflection exception is also reported as a stopped server with port 0.
            return (false, 0);
        }
    }
}
