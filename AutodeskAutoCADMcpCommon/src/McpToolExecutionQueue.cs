using System.Collections.Concurrent;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Mcp.Common.Util;

namespace Autodesk.AutoCAD.Mcp.Common;

/// <summary>
/// Represents a request to execute a tool in the AutoCAD application context
/// </summary>
class ToolExecutionRequest
{
  /// <summary>
  /// The handler runs synchronously on the command thread, so any await inside it must not need
  /// that same thread to continue.
  /// </summary>
  public Func<Task<string>> Handler { get; set; } = null!;
  public ToolExecutionType ExecutionType { get; set; }
  public TaskCompletionSource<string> CompletionSource { get; set; } = new();
}

/// <summary>
/// Provides MCP tool execution in AutoCAD application context
/// </summary>
class McpToolExecutionQueue
{
  private static readonly ConcurrentQueue<ToolExecutionRequest> _queue = new();
  private static volatile bool _isProcessingQueue = false;

  /// <summary>
  /// Enqueues a tool execution request and triggers processing
  /// </summary>
  public static void EnqueueAndExecute(ToolExecutionRequest request)
  {
    _queue.Enqueue(request);
    // The request is queued before the command is sent, so if the command is not sent, the request
    // waits for the next drain; it never fails on its own.
    TriggerCommandExecution(request.ExecutionType);
  }

  /// <summary>
  /// Triggers execution of query command in AutoCAD application context
  /// </summary>
  private static void TriggerCommandExecution(ToolExecutionType executionType)
  {
    var doc = Application.DocumentManager.MdiActiveDocument;
    // When a drain is already running, no command is sent, because the running loop will pick up
    // the new item.
    if (doc == null || _isProcessingQueue)
      return;

    try
    {
      var command = "ASSISTANTQUERY\n";
      if (executionType == ToolExecutionType.Mutation)
        command = "ASSISTANTMODIFY\n";
      else if (executionType == ToolExecutionType.Navigation)
        command = "ASSISTANTNAVIGATE\n";
      // The command runs later, from the command line of the active document; until then the
      // request waits in the queue.
      doc.SendStringToExecute(command, 
        bActivate: false, 
        bWrapUpInactiveDoc: false, 
        bEchoToCmdLine: false);
    }
    catch (System.Exception)
    {
      // Silently ignore errors  
    }    
  }

  /// <summary>
  /// Executes queued query tools in AutoCAD context
  /// This method is called from the ASSISTANTQUERY command
  /// </summary>
  public static void ProcessQueueItem()
  {
    // This guard stops a nested or repeated command invocation from draining the queue while a
    // drain is already in progress.
    if (_isProcessingQueue)
      return;

    _isProcessingQueue = true;

    try
    {
      while (_queue.TryDequeue(out var request))
      {
        try
        {
          // Execute the handler directly without document swap.
          // Handlers are responsible for using the correct document via ActiveDocumentService.
          var result = request.Handler().GetAwaiter().GetResult();
          request.CompletionSource.TrySetResult(result);
        }
        catch (System.Exception ex)
        {
          // A failure is delivered as a JSON result, not as an exception, so callers awaiting the
          // task never see it fault.
          request.CompletionSource.TrySetResult(
            JsonSerializer.Serialize(new { Error = ex.Message }));
        }
      }
    }
    finally
    {
      // The flag is reset in finally so that a thrown exception cannot leave the queue blocked for
      // good.
      _isProcessingQueue = false;
      Thread.MemoryBarrier();
      // A request queued while the flag was still set sent no command, so one is sent for it here.
      if (_queue.TryPeek(out var next))
        TriggerCommandExecution(next.ExecutionType);
    }
  }
}
