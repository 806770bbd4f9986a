using ModelContextProtocol.Server;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Mcp.Common.SelectionContext;
using ModelContextProtocol.Protocol;
using Core = Autodesk.AutoCAD.ApplicationServices.Core;
using DocumentLockMode= Autodesk.AutoCAD.ApplicationServices.DocumentLockMode;

namespace Autodesk.AutoCAD.Mcp.Common.Util;

/// <summary>
/// Provides helper methods for interacting with AutoCAD documents and drawing operations.
/// </summary>
public static class ToolHelper
{
    private static SynchronizationContext _uiContext;

    public static string DrawingName;

    public static SelectionContextResult SelectionContext;

    /// <summary>
    /// Gets the synchronization context used for UI thread synchronization.
    /// </summary>
    /// <value>
    /// The <see cref="SynchronizationContext"/> used for UI thread synchronization.
    /// </value>
    /// <exception cref="InvalidOperationException">No synchronization context available.</exception>
    public static SynchronizationContext UiContext
    {
        // Reading before the UI context is set throws, so setup must assign it before any tool
        // runs.
        get => _uiContext ?? throw new InvalidOperationException("No synchronization context available.");
        set
        {
            // The UI context can be set only once; a second assignment throws, even with the same
            // value.
            if (_uiContext != null)
            {
                throw new InvalidOperationException("UI context is already set and cannot be changed.");
            }
            _uiContext = value;
        }
    }

    /// <summary>
    /// Gets an AutoCAD document by its database.
    /// </summary>
    /// <param name="db">The database to get the document for.</param>
    /// <returns>The document associated with the specified database.</returns>
    public static Document GetDocument(Database db)
    {
        return Core.Application.DocumentManager.GetDocument(db);
    }

    /// <summary>
    /// Writes a message to the AutoCAD command line.
    /// </summary>
    /// <param name="message">The message to write.</param>
    public static void WriteToCommandLine(string message)
    {
        try
        {
            Core.Application.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage($"\n{message}");
        }
        catch
        {
            // Ignore command line write failures
        }
    }

    private static bool IsApplicationContext => Core.Application.DocumentManager.IsApplicationContext;

    private static Document ActiveDocument => Core.Application.DocumentManager.MdiActiveDocument;

    /// <summary>
    /// Signals all pending operations to cancel.
    /// Called when AutoCAD is shutting down.
    /// </summary>
    public static void SetShuttingDown()
    {
        _shutdownCts.Cancel();
    }

    public static Task<string> RunOnDatabase(Func<Database, string> action, string? sideDrawingFilePath, ToolExecutionType executionType = ToolExecutionType.Query,
        TimeSpan? timeoutForSideDrawing =null)
    {
        return RunInCommandContextWithReturn(() =>
        {
            // Empty or whitespace means the active drawing; any other value opens a side database
            // through the cache.
            if (string.IsNullOrWhiteSpace(sideDrawingFilePath))
            {
                return action(ActiveDocument.Database);
            }
            return SideDatabaseCache.WithDatabase(sideDrawingFilePath, action, null);
        }, executionType);
    }

    /// <summary>
    /// The transaction is committed on every normal return, so mutations made by the action
    /// persist; an exception disposes it without committing.
    /// </summary>
    public static Task<string> RunOnDatabaseWithTransaction(Func<Database, string> action, string? sideDrawingFilePath =null, ToolExecutionType executionType = ToolExecutionType.Query,
        TimeSpan? timeoutForSideDrawing =null)
    {
        return RunOnDatabase(db =>
        {
            using var tr = db.TransactionManager.StartTransaction();
            string r = action(db);
            tr.Commit();
            return r;
        }, sideDrawingFilePath, executionType, timeoutForSideDrawing);
    }

    public static async Task<string> RunInCommandContextWithReturn(
        Func<string> action,
        ToolExecutionType executionType = ToolExecutionType.Query,
        int timeoutMilliseconds = 30000) // 30 seconds default
    {
        TaskCompletionSource<string> tcs = new();
        using CancellationTokenSource cts = new(timeoutMilliseconds);

        // Register cancellation with timeout
        cts.Token.Register(() =>
        {
            // TrySetResult makes the first outcome win, so a timeout message replaces a result
            // that arrives later, but the action itself is not stopped and may still run to
            // completion.
            tcs.TrySetResult($"Operation timed out after {timeoutMilliseconds}ms. Please check your {HostService.GetCurrentProduct()} status. Some operation might be blocking tool execution");
        });

        // Also cancel if AutoCAD is shutting down
        using CancellationTokenRegistration shutdownRegistration = _shutdownCts.Token.Register(() =>
        {
            // Shares the same completion source as the timeout, so shutdown and timeout race
            // harmlessly and only the first message is returned.
            tcs.TrySetResult($"{HostService.GetCurrentProduct()} is shutting down - operation cancelled");
        });

        // Surprisingly, we don't need to call the function on main thread. We just need it to be synchronous always
        if (UiContext == SynchronizationContext.Current)
        {
            try
            {
                if (ActiveDocument == null)
                {
                    tcs.TrySetResult("No active document found to run the action on. Please switch to active drawing if you want to execute tools");
                }
                else
                {
                    tcs.TrySetResult(action());
                }
            }
            catch (System.Exception e)
            {
                // Exceptions become the result text instead of faulting the task, so a tool caller
                // always receives a string.
                tcs.TrySetResult(e.Message);
            }
            return await tcs.Task;
        }

        // we need to make sure the drawing that is registered for querying is still valid as that is how get object Ids are created
        UiContext.Post(_ =>
        {
            try
            {
                if (IsToolExecutionAvailable(tcs, executionType))
                {
                    var wrapActionAsync = new Func<Task<string>>(async () =>
                    {
                        try
                        {
                            // The drawing name is captured just before the action runs so callers
                            // can tell which document produced the result.
                            DrawingName = ActiveDocument.Name;
                            return await Task.FromResult(action());
                        }
                        finally
                        {
                            // Unlocking always follows the action, even on failure, because
                            // IsToolExecutionAvailable subscribed the layout handler just before
                            // enqueueing.
                            UnlockLayoutChange(ActiveDocument);
                        }
                    });

                    McpToolExecutionQueue.EnqueueAndExecute(new ToolExecutionRequest
                    {
                        Handler = wrapActionAsync,
                        CompletionSource = tcs,
                        ExecutionType = executionType
                    });
                }
            }
            catch (System.Exception e)
            {
                tcs.TrySetResult(e.Message);
                // The lock may not have been taken when the exception occurred; removing a handler
                // that was never added has no effect.
                UnlockLayoutChange(ActiveDocument);
            }
        }, null);

        return await tcs.Task;
    }

    public static void OnLayoutSwitched(object sender, LayoutSwitchedEventArgs e)
    {
        // Any switch away from the layout captured at lock time is undone at once, pinning CTAB
        // while a tool runs.
        if (e.NewLayout != _lockedLayout)
        {
            LayoutManager.Current.CurrentLayout = _lockedLayout;
        }
    }
    public static void LockLayoutChange(Document doc)
    {
        // CTAB is read from the current document, so the caller must pass the document that is
        // active.
        _lockedLayout = (string)Core.Application.GetSystemVariable("CTAB");
        doc.LayoutSwitched += OnLayoutSwitched;
    }

    public static void UnlockLayoutChange(Document doc)
    {
        doc.LayoutSwitched -= OnLayoutSwitched;
    }

    private static Document LastDocumentForQuery = null;
    private static string _lockedLayout = "";
    /// <summary>
    /// Each failed check puts a message in tcs and returns false; the caller must not enqueue the
    /// action in that case. On success the layout stays locked until UnlockLayoutChange.
    /// </summary>
    private static bool IsToolExecutionAvailable(TaskCompletionSource<string> tcs, ToolExecutionType toolExecution)
    {        
        if (ActiveDocument == null)
        {
            tcs.TrySetResult("No active document found to run the action on. Please switch to active drawing if you want to execute tools");
            return false;
        }

        Editor ed = ActiveDocument.Editor;
        if (ed == null)
        {
            tcs.TrySetResult("No editor in active document found to run the action on. Please switch to active drawing if you want to execute tools");
            return false;
        }

        int traceMode = Convert.ToInt32(Core.Application.GetSystemVariable("TRACEMODE"));
        if (traceMode == 2)
        {
            tcs.TrySetResult("The command cannot be used while editing a trace. To exit trace editing, use the TRACECLOSE command");
            return false;
        }

        // A non-quiescent editor alone is allowed; the call is rejected only while the document is
        // also locked.
        if (!ed.IsQuiescent && ActiveDocument.LockMode() != DocumentLockMode.NotLocked)
        {
            tcs.TrySetResult($"{HostService.GetCurrentProduct()} is busy. A document operation is in progress, Wait for the current operation to complete (e.g., opening, creating, or closing a document).");
            return false;
        }

        // Make sure there is no command active
        if (!string.IsNullOrWhiteSpace(ActiveDocument.CommandInProgress))
        {
            tcs.TrySetResult($"A command {ActiveDocument.CommandInProgress} is currently active, complete or cancel the command to proceed.");
            return false;
        }

        // Mutations and navigations reuse handles returned by an earlier query, and those handles
        // only resolve in the drawing that was queried.
        if (toolExecution == ToolExecutionType.Mutation || toolExecution == ToolExecutionType.Navigation)
        {
            // With no earlier query on record, this check passes.
            if (LastDocumentForQuery != null && ActiveDocument != LastDocumentForQuery)
            {
                // User switched drawings after querying - ObjectIds are invalid
                tcs.TrySetResult($"Drawing changed (current: '{ActiveDocument?.Name}', last queried: '{LastDocumentForQuery?.Name}'). " +
                                "Execute a query tool (queryAutoCADObjects) first to get valid information about new drawing, then retry this operation.");
                return false;
            }
        }

        object isBlockEditor = Core.Application.GetSystemVariable("BLOCKEDITOR");
        object currentBlock = Core.Application.GetSystemVariable("REFEDITNAME");

        // Primary check: Block Editor session
        bool inBlockEditor = Convert.ToInt32(isBlockEditor) == 1;
        // Secondary check: In-place reference edit
        bool inReferenceEdit = !string.IsNullOrEmpty(currentBlock as string);

        if (inBlockEditor)
        {
            tcs.TrySetResult("Tools are not supported in Block Editor. Please close the Block Editor (BCLOSE command) and try again.");
            return false;
        }

        if (inReferenceEdit)
        {
            tcs.TrySetResult($"Tools are not supported while editing the object named '{currentBlock}' in-place. Please close the reference edit (REFCLOSE command) and try again.");
            return false;
        }

        // The query document is recorded only after every check passes, so a rejected query
        // does not count as the last queried drawing.
        if (toolExecution == ToolExecutionType.Query)
            LastDocumentForQuery = ActiveDocument;

        // Locking happens last, so no earlier rejection leaves the layout handler attached.
        LockLayoutChange(ActiveDocument);

        return true;
    }

    private static CancellationTokenSource _shutdownCts = new CancellationTokenSource();

    public static Assembly[] GetMcpAssemblies()
    {
        AppDomain domain = AppDomain.CurrentDomain;

        // Only assemblies already loaded whose name ends in "mcp", ignoring case, are scanned;
        // assemblies not yet loaded are missed.
        return domain.GetAssemblies()
            .Where(assembly => assembly.GetName().Name?.EndsWith("mcp", StringComparison.OrdinalIgnoreCase) == true)
            .ToArray();
    }

    public static Type[] GetAllAvailableToolTypes()
    {
        List<Type> toolTypes = new List<Type>();

        foreach (Assembly assembly in GetMcpAssemblies())
        {
            try
            {
                Type[] assemblyTypes = assembly.GetTypes()
                    .Where(type => type.GetCustomAttribute<McpServerToolTypeAttribute>() != null)
                    .ToArray();
                toolTypes.AddRange(assemblyTypes);
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Handle cases where some types cannot be loaded
                if (ex.Types != null)
                {
                    IEnumerable<Type> validTypes = ex.Types
                        .Where(type => type != null && type.GetCustomAttribute<McpServerToolTypeAttribute>() != null)
                        .Cast<Type>();
                    toolTypes.AddRange(validTypes);
                }
            }
            catch (Exception)
            {
                // Skip assemblies that cannot be processed for other reasons
            }
        }

        return toolTypes.ToArray();
    }

    public static string[] GetAllAvailableToolNames()
    {
        return GetAllAvailableToolTypes()
            .Select(type => type.Name)
            .ToArray();
    }

    public static string ObjectIdToString(ObjectId objectId)
    {
        Handle handle = objectId.Handle;
        return handle.ToString();
    }

    public static ObjectId StringToObjectId(Database database, string objectIdString)
    {
        // The handle text is parsed as hexadecimal, matching Handle.ToString in ObjectIdToString;
        // input that is not hex throws FormatException.
        long handleValue = Convert.ToInt64(objectIdString, 16);
        Handle handle = new Handle(handleValue);
        return database.GetObjectId(false, handle, 0);
    }

    /// <summary>
    /// Performs fuzzy string matching with configurable similarity threshold.
    /// Supports exact match, contains, and similarity-based matching.
    /// </summary>
    /// <param name="text">The text to match against the pattern.</param>
    /// <param name="pattern">The pattern to match.</param>
    /// <param name="threshold">Similarity threshold (0.0 to 1.0). Default is 0.7.</param>
    /// <returns>True if the text matches the pattern within the threshold, false otherwise.</returns>
    public static bool MatchesFuzzy(string text, string pattern, double threshold = 0.7)
    {
        // Two empty or null strings match each other, but one empty string against a non-empty one
        // never matches.
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(pattern))
            return string.IsNullOrEmpty(text) && string.IsNullOrEmpty(pattern);

        // Exact match (case-insensitive)
        if (text.Equals(pattern, StringComparison.OrdinalIgnoreCase))
            return true;

        // Contains match (case-insensitive)
        if (text.Contains(pattern, StringComparison.OrdinalIgnoreCase) ||
            pattern.Contains(text, StringComparison.OrdinalIgnoreCase))
            return true;

        // Similarity match using Levenshtein distance
        return CalculateStringSimilarity(text, pattern) >= threshold;
    }

    /// <summary>
    /// Calculates the similarity between two strings using Levenshtein distance.
    /// </summary>
    /// <param name="s1">The first string.</param>
    /// <param name="s2">The second string.</param>
    /// <returns>Similarity score between 0.0 and 1.0.</returns>
    public static double CalculateStringSimilarity(string s1, string s2)
    {
        if (string.IsNullOrEmpty(s1) && string.IsNullOrEmpty(s2))
            return 1.0;

        if (string.IsNullOrEmpty(s1) || string.IsNullOrEmpty(s2))
            return 0.0;

        // Normalize strings (lowercase)
        s1 = s1.ToLowerInvariant();
        s2 = s2.ToLowerInvariant();

        if (s1 == s2)
            return 1.0;

        // Calculate Levenshtein distance
        int distance = CalculateLevenshteinDistance(s1, s2);
        int maxLength = Math.Max(s1.Length, s2.Length);

        // Convert distance to similarity score (0.0 to 1.0)
        double similarity = 1.0 - ((double)distance / maxLength);

        // Boost score for partial matches
        if (s1.Contains(s2) || s2.Contains(s1))
        {
            // The containment bonus never fires when the call comes from MatchesFuzzy, which has
            // already returned true for containment.
            double wordBoundaryBonus = Math.Min(s1.Length, s2.Length) / (double)maxLength * 0.3;
            similarity = Math.Min(1.0, similarity + wordBoundaryBonus);
        }

        // Boost score for common prefixes
        int commonPrefixLength = GetCommonPrefixLength(s1, s2);
        if (commonPrefixLength > 0)
        {
            double prefixBonus = (commonPrefixLength / (double)maxLength) * 0.2;
            similarity = Math.Min(1.0, similarity + prefixBonus);
        }

        return similarity;
    }

    /// <summary>
    /// Calculates the Levenshtein distance between two strings.
    /// </summary>
    /// <param name="s1">The first string.</param>
    /// <param name="s2">The second string.</param>
    /// <returns>The Levenshtein distance.</returns>
    private static int CalculateLevenshteinDistance(string s1, string s2)
    {
        if (string.IsNullOrEmpty(s1))
            return s2?.Length ?? 0;

        if (string.IsNullOrEmpty(s2))
            return s1.Length;

        // Uses (n+1)*(m+1) ints of memory, so very long strings are expensive.
        int[,] matrix = new int[s1.Length + 1, s2.Length + 1];

        // Initialize first row and column
        for (int i = 0; i <= s1.Length; i++)
            matrix[i, 0] = i;

        for (int j = 0; j <= s2.Length; j++)
            matrix[0, j] = j;

        // Calculate distances
        for (int i = 1; i <= s1.Length; i++)
        {
            for (int j = 1; j <= s2.Length; j++)
            {
                int cost = s1[i - 1] == s2[j - 1] ? 0 : 1;
                matrix[i, j] = Math.Min(
                    Math.Min(matrix[i - 1, j] + 1, matrix[i, j - 1] + 1),
                    matrix[i - 1, j - 1] + cost);
            }
        }

        return matrix[s1.Length, s2.Length];
    }

    /// <summary>
    /// Gets the length of the common prefix between two strings.
    /// </summary>
    /// <param name="s1">The first string.</param>
    /// <param name="s2">The second string.</param>
    /// <returns>The length of the common prefix.</returns>
    private static int GetCommonPrefixLength(string s1, string s2)
    {
        int minLength = Math.Min(s1.Length, s2.Length);
        int prefixLength = 0;

        for (int i = 0; i < minLength; i++)
        {
            if (s1[i] != s2[i])
                break;
            prefixLength++;
        }

        return prefixLength;
    }

}
