using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Mcp.Common;

/// <summary>
/// Command method for executing MCP tool queue in AutoCAD application context
/// </summary>
public class McpToolCommands
{
  /// <summary>
  /// Executes queued MCP tool requests in AutoCAD application context.
  /// </summary>
  [CommandMethod("ASSISTANTQUERY", CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoHistory | CommandFlags.NoUndoMarker)]
  public static void McpToolQuery()
  {
    // All three commands drain the same queue, so a request can run under a command with different
    // flags than its type asked for.
    McpToolExecutionQueue.ProcessQueueItem();
  }

  /// <summary>
  /// Executes queued MCP tool requests in AutoCAD application context mutating.
  /// </summary>
  [CommandMethod("ASSISTANTMODIFY", CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoHistory)]
  public static void McpToolExecute()
  {
    McpToolExecutionQueue.ProcessQueueItem();
  }

  /// <summary>
  /// Executes queued MCP tool requests in AutoCAD application context navigating.
  /// </summary>
  [CommandMethod("ASSISTANTNAVIGATE", CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoHistory)]
  public static void McpToolNavigate()
  {
    McpToolExecutionQueue.ProcessQueueItem();
  }
}
