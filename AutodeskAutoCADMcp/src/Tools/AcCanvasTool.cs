/*
 * Runs a JSON array of canvas operations against the active drawing, all inside one command
 * context: each operation zooms the view, changes the implied selection, or reads the selection
 * back. Operations are reordered so zooms run first, selection changes next and selection reads
 * last, and each one gets its own transaction. Target handles come either directly from the
 * request or from per-type property-bag queries resolved by ResolveHandlesFromQuery. Select and
 * zoom first filter handles through ValidateObjectAndLayer; when a layout is active they also drop
 * model entities hidden from the floating viewports, and zooming picks a viewport with
 * FindBestViewportForObjects and maps geometry through GetViewportTransformMatrix. Each outcome is
 * a nested anonymous object or dictionary with success, partial-success and per-handle exclusion
 * lists, and the batch is serialized back as JSON.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Server;
using Autodesk.AutoCAD.Mcp.Common.Util;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Mcp.Common;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Operations;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Context;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;


namespace Autodesk.AutoCAD.Mcp.Tools;

/// <summary>
/// Marks the class so the MCP server library discovers manipulateDrawingCanvas as a tool; every
/// member is static and there are no fields, so nothing carries over between calls.
/// </summary>
[McpServerToolType]
public sealed class AcCanvasTool
{
    /// <summary>
    /// Shape of one element of the operationsJson array. System.Text.Json fills it by the JSON
    /// names given on each property, and properties absent from the JSON keep the defaults shown.
    /// </summary>
    private class NavigationOperation
    {
        /// <summary>
        /// Operation name, matched after lowercasing, so "ShowMe" and "showme" behave alike; an
        /// unknown name produces an "Invalid operation type" result for that element only.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("operation")]
        public string Operation { get; set; } = string.Empty;
        
        /// <summary>
        /// Explicit handle strings. They are the target list unless HandleFilters holds at least
        /// one entry, in which case the query results replace them entirely.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("handles")]
        public List<string> Handles { get; set; } = new();

        /// <summary>
        /// Maps an object type name to a filter expression. Each pair becomes one
        /// ResolveHandlesFromQuery call and the handles of all pairs are concatenated, so a handle
        /// matched under two types appears twice in the target list.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("handleFilters")]
        public Dictionary<string, string>? HandleFilters { get; set; }
        
        /// <summary>
        /// Read only by zoomscale. It is nullable so a missing value is reported as an error
        /// instead of zooming by 0.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("scaleFactor")]
        public double? ScaleFactor { get; set; }

        /// <summary>
        /// Read only by zoomwindow, together with MaxPoint. Both must have exactly three elements
        /// (x, y, z) or the operation fails before any zoom runs.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("minPoint")]
        public double[]? MinPoint { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("maxPoint")]
        public double[]? MaxPoint { get; set; }

        /// <summary>
        /// Read only by select; showme always passes false and so replaces the selection.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("appendToSelection")]
        public bool AppendToSelection { get; set; } = false;

        /// <summary>
        /// Passed to showme, zoomObjects and select. When it is true and a layout is active, they
        /// switch the drawing to the Model tab before doing anything else.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("switchToModelSpace")]
        public bool SwitchToModelSpace { get; set; } = false;
    }

    /// <summary>
    /// Entry point of the tool. It deserializes the operations, sorts them with
    /// GetOperationPriority and runs each in its own transaction, collecting {operation, result}
    /// pairs into a JSON array. Input that is empty or unparsable returns a single failure object
    /// instead of an array.
    /// </summary>
    [McpServerTool(Name = "manipulateDrawingCanvas", Title = "Change view or selection")]
    [Description("Canvas operations for entity visualization and navigation.\n\n" +
        "OPERATIONS & WHEN TO USE:\n" +
        "• showme [handles/handleFilters] - PREFERRED for 'show me X' requests (combines zoom+select same objects)\n" +
        "• select [handles/handleFilters] - when user says 'select X' (appendToSelection:true to add to existing)\n" +
        "• unselect [handles/handleFilters?] - when user says 'unselect/deselect' (no params=clear all, with params=remove specific)\n" +
        "• getSelection - returns current implied selection handles and count\n" +
        "• If getSelection is non-empty, use discoverAutoCADType/queryAutoCADObjects on returned handles for basic info\n" +
        "• zoomObjects [handles/handleFilters] - when user says 'zoom to X' without selecting\n" +
        "• zoomExtents, zoomScale [scaleFactor], zoomWindow [minPoint,maxPoint]\n\n" +
        "HANDLES vs HANDLEFILTERS:\n" +
        "• Use handles for small sets (few objects): {\"handles\":[\"123\",\"456\"]}\n" +
        "• Use handleFilters for many objects (like compliance reports): {\"handleFilters\":{\"text\":\"textStyle.name = 'Arial'\",\"mtext\":\"textStyle.name = 'Arial'\"}}\n" +
        "• handleFilters is more scalable - avoids providing large handle arrays\n" +
        "• For available types and filter syntax, see discoverAutoCADTypes and queryAutoCADObjects tool descriptions\n\n" +
        "DECISION RULES:\n" +
        "• 'show me surfaces' → showme with surface handles\n" +
        "• 'select surface' → select only\n" +
        "• 'zoom to corridor' → zoomObjects only\n" +
        "• 'zoom to corridor and select surface' → separate zoomObjects + select (different objects)\n\n" +
        "PAPER SPACE BEHAVIOR:\n" +
        "• NEVER set switchToModelSpace=true automatically\n" +
        "• WORKFLOW when objects invisible in Paper Space:\n" +
        "  1. First operation WITHOUT switchToModelSpace (will return error with invisible objects info)\n" +
        "  2. Ask user: 'Objects not visible in Paper Space (outside of locked viewports/frozen layers in viewport). Switch to Model Space?'\n" +
        "  3. Wait for user confirmation\n" +
        "  4. Only if user confirms that want execute operation WITH switchToModelSpace=true. NOT execute automatically\n" +
        "• Two separate tool calls required: first attempt → ask user → second attempt (if confirmed)\n\n" +
        "SPECIAL CASES for zoom/select/showme:\n" +
        "• PipeNetwork/Network: use individual pipe/structure handles, not network handle\n" +
        "• PointGroups: use individual point handles, not group handle\n" +
        "• Bridge: use civil3d_bridgestructure handles plus bridge handle\n" +
        "• Girder Group: use girders handles plus group handle\n" +
        "• Attributes (ATTRIB/ATTDEF) are not directly selectable in canvas operations; for navigation requests use the parent blockreference handle")]
    public static Task<string> manipulateDrawingCanvas(
        [Description("JSON operations array. Examples:\n" +
        "Show me (zoom+select): [{\"operation\":\"showme\",\"handles\":[\"123\",\"456\"]}]\n" +
        "Show me many: [{\"operation\":\"showme\",\"handleFilters\":{\"text\":\"textStyle.name = 'Arial'\",\"mtext\":\"textStyle.name = 'Arial'\"}}]\n" +
        "Select only: [{\"operation\":\"select\",\"handles\":[\"123\"]}]\n" +
        "Add to selection: [{\"operation\":\"select\",\"handles\":[\"123\"],\"appendToSelection\":true}]\n" +
        "Unselect all: [{\"operation\":\"unselect\"}]\n" +
        "Unselect specific: [{\"operation\":\"unselect\",\"handles\":[\"123\"]}]\n" +
        "Get selection: [{\"operation\":\"getSelection\"}]\n" +
        "Zoom only: [{\"operation\":\"zoomObjects\",\"handles\":[\"123\"]}]\n" +
        "Zoom all: [{\"operation\":\"zoomExtents\"}]\n" +
        "Other: [{\"operation\":\"zoomScale\",\"scaleFactor\":2.0}], [{\"operation\":\"zoomWindow\",\"minPoint\":[0,0,0],\"maxPoint\":[100,100,0]}]")] string operationsJson)
    {
        
        // Everything below runs inside the delegate passed to
        // ToolHelper.RunInCommandContextWithReturn, and the delegate's string becomes the task's
        // result. An exception escaping any operation is caught at the end and replaces the whole
        // results array with one error object.
        return ToolHelper.RunInCommandContextWithReturn(() =>
        {
            try
            {
                // Parse JSON for internal processing
                List<NavigationOperation>? operations = null;
                // JSON text that is not an array of objects throws here and lands in the outer
                // catch. The literal null deserializes to null and is handled just below.
                operations = JsonSerializer.Deserialize<List<NavigationOperation>>(operationsJson);

                if (operations == null || operations.Count == 0)
                {
                    return JsonSerializer.Serialize(new { success = false, error = "No operations provided or invalid JSON." });
                }
                
                // The active document is captured once, and every operation in the batch acts on
                // this document's database.
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                Database db = doc.Database;

                var results = new List<object>();

                // OrderBy is stable, so operations of equal priority keep their input order. For
                // example, [select A, zoomExtents, getSelection, select B] runs as zoomExtents,
                // select A, select B, getSelection.
                foreach (var operation in operations.OrderBy(op => GetOperationPriority(op.Operation.ToLower())).ToList())
                {
                    // A fresh transaction is opened per operation and committed after it, even
                    // when the operation reported a failure. It is aborted by disposal only when
                    // an exception escapes.
                    using (Transaction trans = db.TransactionManager.StartTransaction())
                    {
                        object result;
                        

                        // This aliases the operation's own list. When filters are present, the
                        // variable is repointed to the query results rather than the list being
                        // modified.
                        List<string> resolvedHandles = operation.Handles;

                        // If handleFilters are provided, resolve handles using queryAutoCADObjects internally
                        if (operation.HandleFilters != null && operation.HandleFilters.Any())
                        {
                            // Handles from all filter pairs accumulate here. Errors are gathered
                            // separately, so every type is still queried after one of them fails.
                            var allResolvedHandles = new List<string>();
                            var queryErrors = new List<string>();

                            foreach (var (objectType, filter) in operation.HandleFilters)
                            {
                                var (typeHandles, error) = ResolveHandlesFromQuery(db, objectType, filter);
                                if (!string.IsNullOrEmpty(error))
                                {
                                    queryErrors.Add($"{objectType}: {error}");
                                    continue;
                                }
                                allResolvedHandles.AddRange(typeHandles);
                            }

                            // One failed type fails the whole operation and discards the handles
                            // that other types did resolve. The transaction is still committed and
                            // the loop moves on to the next operation.
                            if (queryErrors.Any())
                            {
                                results.Add(new { operation = operation.Operation, result = new { success = false, error = $"Query failed for {queryErrors.Count} type(s): {string.Join("; ", queryErrors)}" } });
                                trans.Commit();
                                continue;
                            }
                            resolvedHandles = allResolvedHandles;
                        }


                        // Execute the operation with resolved handles
                        switch (operation.Operation.ToLower())
                        {
                            // showme, zoomobjects, select and unselect receive the resolved
                            // handles; getselection and the other zoom variants ignore handles
                            // entirely.
                            case "showme":
                                result = ShowMeEntities(doc, db, trans, resolvedHandles, operation.SwitchToModelSpace);
                                break;
                            case "zoomobjects":
                                result = ZoomToEntities(doc, db, trans, resolvedHandles, operation.SwitchToModelSpace);
                                break;
                            case "select":
                                
                                result = SelectObject(doc, db, trans, resolvedHandles, operation.AppendToSelection, operation.SwitchToModelSpace);
                                break;
                            case "unselect":
                                result = UnselectObjects(doc, resolvedHandles);
                                break;
                            case "getselection":
                                result = GetCurrentSelection(doc);
                                break;
                            case "zoomextents":
                                result = ZoomExtents(doc);
                                break;
                            case "zoomscale":
                                // A missing factor fails only this operation. Any present value,
                                // including zero or a negative number, goes straight to the ZOOM
                                // command.
                                if (!operation.ScaleFactor.HasValue)
                                {
                                    result = new { success = false, error = "scaleFactor is required for zoomScale." };
                                    break;
                                }
                                result = ZoomScale(doc, operation.ScaleFactor.Value);
                                break;
                            case "zoomwindow":
                                // Both arrays must be present with exactly three coordinates. For
                                // example, minPoint [0,0] fails here, while [0,0,0] and
                                // [100,100,0] become the Point3d corners handed to ZOOM Window.
                                if (operation.MinPoint == null || operation.MaxPoint == null || operation.MinPoint.Length != 3 || operation.MaxPoint.Length != 3)
                                {
                                    result = new { success = false, error = "minPoint and maxPoint (3-element arrays) are required for zoomWindow." };
                                    break;
                                }
                                var min = new Point3d(operation.MinPoint[0], operation.MinPoint[1], operation.MinPoint[2]);
                                var max = new Point3d(operation.MaxPoint[0], operation.MaxPoint[1], operation.MaxPoint[2]);
                                result = ZoomWindow(doc, min, max);
                                break;
                            default:
                                // An unknown name sorts with priority 3, so it is reported in
                                // sequence alongside select and unselect rather than skipped.
                                result = new { success = false, error = $"Invalid operation type '{operation.Operation}'." };
                                break;
                        }

                        results.Add(new { operation = operation.Operation, result = result });
                        trans.Commit();
                    }
                }

                // The reply holds one entry per operation in execution order, which differs from
                // input order whenever the priorities reorder the batch.
                return JsonSerializer.Serialize(results);
            }
            catch (System.Exception ex)
            {
                // Only the exception message is returned. Results of operations already completed
                // in this call are dropped, although their view and selection changes remain in
                // the drawing.
                return JsonSerializer.Serialize(new { success = false, error = $"Failed to execute navigation operations. Error: {ex.Message}" });
            }
        }, ToolExecutionType.Navigation, 30000);
    }

    /// <summary>
    /// Two-state outcome of ValidateObjectAndLayer; the accompanying reason string carries the
    /// detail.
    /// </summary>
    private enum ObjectValidationResult { Valid, Invalid }

    /// <summary>
    /// Outcome of ZoomToEntitiesHelper and PerformZoom. ZoomType names the path taken, such as
    /// Object, Window, ViewportWindow or LockedViewport, and a non-empty Warning is copied into
    /// ZoomToEntities' result.
    /// </summary>
    private class ZoomResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public string ZoomType { get; set; } = string.Empty;
        public string Warning { get; set; } = string.Empty;
    }


    /// <summary>
    /// Converts one handle string to an ObjectId and runs checks in a fixed order: resolvable and
    /// not erased, an Entity, visible, layer not off, layer not frozen, and, only when
    /// isLockCheckNeeded, layer not locked. The first failing check decides the reason. Failures
    /// after the object has opened return its id, earlier ones return ObjectId.Null, and callers
    /// use the id only on Valid. Any exception, including one thrown while converting the handle,
    /// becomes Invalid with its message.
    /// </summary>
    private static (ObjectValidationResult result, ObjectId objectId, string reason) ValidateObjectAndLayer(Database db, Transaction trans, string handleString, bool isLockCheckNeeded)
    {
        try
        {
            ObjectId objId = ToolHelper.StringToObjectId(db, handleString);
            
            // Check basic object validity
            if (objId.IsNull || objId.IsErased || !objId.IsValid)
            {
                return (ObjectValidationResult.Invalid, ObjectId.Null, "Invalid or erased object");
            }

            // Get the entity to access its layer
            Entity? ent = trans.GetObject(objId, OpenMode.ForRead) as Entity;
            // Non-entity objects such as table records or dictionaries have no layer or visibility
            // to test, so they are rejected here.
            if (ent == null)
            {
                return (ObjectValidationResult.Invalid, ObjectId.Null, "Object is not an entity");
            }

            // Check if entity object is hidden globally
            if (!ent.Visible)
            {
                return (ObjectValidationResult.Invalid, objId, "Object is hidden globally");
            }

            // Check layer status globally (Off/Frozen)
            LayerTableRecord layerRecord = (LayerTableRecord)trans.GetObject(ent.LayerId, OpenMode.ForRead);
            
            // These are the layer's drawing-wide flags; freezing inside individual viewports is
            // checked separately by SelectObject and ZoomToEntities.
            if (layerRecord.IsOff)
            {
                return (ObjectValidationResult.Invalid, objId, $"Layer '{layerRecord.Name}' is off globally");
            }

            if (layerRecord.IsFrozen)
            {
                return (ObjectValidationResult.Invalid, objId, $"Layer '{layerRecord.Name}' is frozen globally");
            }

            // Check if layer is locked globally 
            if (layerRecord.IsLocked && isLockCheckNeeded)
            {
                return (ObjectValidationResult.Invalid, objId, $"Layer '{layerRecord.Name}' is locked globally");
            }

            return (ObjectValidationResult.Valid, objId, string.Empty);
        }
        catch (System.Exception ex)
        {
            return (ObjectValidationResult.Invalid, ObjectId.Null, $"Error processing object: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs ValidateObjectAndLayer over every handle in input order and splits the outcomes.
    /// invalidHandles and invalidReasons are index-aligned, so invalidReasons[i] explains
    /// invalidHandles[i]. Duplicate handles are checked and listed each time they appear, and an
    /// empty input yields three empty lists.
    /// </summary>
    private static (List<ObjectId> validObjects, List<string> invalidHandles, List<string> invalidReasons) 
        FilterObjects(Database db, Transaction trans, List<string> objectIds, bool isLockCheckNeeded = false)
    {
        var validObjectIds = new List<ObjectId>();
        var invalidHandles = new List<string>();
        var invalidReasons = new List<string>();

        foreach (string handleString in objectIds)
        {
            var (result, objId, reason) = ValidateObjectAndLayer(db, trans, handleString, isLockCheckNeeded);
            
            if (result == ObjectValidationResult.Valid)
            {
                validObjectIds.Add(objId);
            }
            else
            {
                invalidHandles.Add(handleString);
                invalidReasons.Add(reason);
            }
        }

        return (validObjectIds, invalidHandles, invalidReasons);
    }

    /// <summary>
    /// Sort key for the batch: zoom operations 1, showme 2, select, unselect and unknown names 3,
    /// getselection 4. Because getselection runs last, it reports the selection after every select
    /// or unselect in the same batch. Because plain zooms run before showme, the showme zoom is the
    /// last one applied.
    /// </summary>
    private static int GetOperationPriority(string operation)
    {
        switch (operation)
        {
            case "zoomobjects":
            case "zoomextents":
            case "zoomscale":
            case "zoomwindow":
                return 1;
            case "showme":
                return 2;
            case "getselection":
                return 4;
            default:
                return 3;
        }
    }

    /// <summary>
    /// Runs ZoomToEntities and then SelectObject on the same handle list and merges their outcomes.
    /// success needs both inner results to be dictionaries reporting success, and the inner
    /// early-failure anonymous objects leave the flags false. When either part reports partial
    /// success, the partial message takes precedence.
    /// </summary>
    public static object ShowMeEntities(Document doc, Database db, Transaction trans, List<string> objectIds, bool switchToModelSpace = false)
    {
        try
        {
            // The tab switch happens before the empty-list check, so a request with no handles can
            // still change the tab. Doing the switch once here is why both inner calls pass false.
            if (switchToModelSpace)
            {
                SwitchToModelSpaceIfNeeded(doc, true);
            }
            
            // Validate input
            if (objectIds == null || objectIds.Count == 0)
            {
                return new { success = false, error = "Object ID list is empty, cannot perform showme operation." };
            }

            // Perform both zoom and select operations with the same handles
            var zoomResult = ZoomToEntities(doc, db, trans, objectIds, false);
            // Selection repeats its own filtering on the original strings with the lock check on,
            // so the two parts can exclude different handles. For example, an object on a locked
            // layer is zoomed to but not selected.
            var selectResult = SelectObject(doc, db, trans, objectIds, false, false);

            // Extract success values from nested results
            bool zoomSuccess = false;
            bool selectSuccess = false;
            bool zoomPartialSuccess = false;
            bool selectPartialSuccess = false;

            // Both inner methods return Dictionary<string, object> on their main paths and
            // anonymous objects on early failures or exceptions; only the dictionaries are
            // inspected.
            if (zoomResult is Dictionary<string, object> zoomDict)
            {
                zoomSuccess = zoomDict.ContainsKey("success") && (bool)zoomDict["success"];
                zoomPartialSuccess = zoomDict.ContainsKey("partialSuccess") && (bool)zoomDict["partialSuccess"];
            }

            if (selectResult is Dictionary<string, object> selectDict)
            {
                selectSuccess = selectDict.ContainsKey("success") && (bool)selectDict["success"];
                selectPartialSuccess = selectDict.ContainsKey("partialSuccess") && (bool)selectDict["partialSuccess"];
            }

            bool bothSuccess = zoomSuccess && selectSuccess;
            bool anyPartialSuccess = zoomPartialSuccess || selectPartialSuccess;

            // Both inner results are nested unchanged, so the caller sees each part's exclusion
            // lists directly.
            var finalResult = new Dictionary<string, object>
            {
                ["success"] = bothSuccess,
                ["zoomResult"] = zoomResult,
                ["selectResult"] = selectResult
            };

            if (anyPartialSuccess)
            {
                finalResult["partialSuccess"] = true;
                finalResult["message"] = "PARTIALLY SUCCESSFUL - ShowMe operation completed with some objects excluded due to layer status. Check excludedHandles for details.";
            }
            else if (bothSuccess)
            {
                finalResult["message"] = "ShowMe operation completed successfully - zoomed and selected all entities.";
            }
            else
            {
                finalResult["message"] = "ShowMe operation failed - check individual operation results";
            }

            return finalResult;
        }
        catch (System.Exception ex)
        {
            return new { success = false, error = "ShowMe operation failed: " + ex.Message };
        }
    }

    /// <summary>
    /// Replaces or extends the editor's implied (pickfirst) selection with the handles that pass
    /// validation. Handles are filtered with the lock check on. When a layout is active, entities
    /// not owned by paper space are also dropped if they lie outside every floating viewport or if
    /// their layer is frozen in all of them. Each exclusion category is reported in its own lists,
    /// and success is true only when nothing was excluded.
    /// </summary>
    public static object SelectObject(Document doc, Database db, Transaction trans, List<string> objectIds, bool appendToSelection = false, bool switchToModelSpace = false)
    {
        try
        {
            if (switchToModelSpace)
            {
                SwitchToModelSpaceIfNeeded(doc, true);
            }
            
            // Validate input
            if (objectIds == null || !objectIds.Any())
            {
                // Only clear selection if not in append mode
                if (!appendToSelection)
                {
                    // With no handles the selection is cleared, except in append mode where it is
                    // left as it is; either way the call reports failure.
                    doc.Editor.SetImpliedSelection(Array.Empty<ObjectId>());
                }
                return new { success = false, error = "Object ID list is empty, cannot perform selection." };
            }

            // Convert string Object IDs to ObjectIds using database-specific validation; Lock check needed
            var (validObjectIds, invalidHandles, invalidReasons) = FilterObjects(db, trans, objectIds, true);

            // Check for objects outside viewports in Paper Space mode
            var frozenInAllViewportsHandles = new List<string>(); 
            var frozenInAllViewportsReasons = new List<string>();
            var outsideViewportHandles = new List<string>();

            // TileMode false means a layout tab is current. In the Model tab, every object that
            // passed FilterObjects is selected without viewport checks.
            if (!db.TileMode)
            {
                // We are in Paper Space mode, check if objects are outside viewports
                using (BlockTable bt = (BlockTable)db.BlockTableId.GetObject(OpenMode.ForRead))
                using (BlockTableRecord ps = (BlockTableRecord)bt[BlockTableRecord.PaperSpace].GetObject(OpenMode.ForRead))
                {
                    // Get all viewports (skip the first one which is usually the overall paper space viewport)
                    ObjectId paperSpaceId = ps.ObjectId;
                    // Each floating viewport is paired with its paper-space extents, the rectangle
                    // IsEntityInAnyViewport tests for overlap.
                    var viewportInfos = new List<(Viewport viewport, Extents3d extents)>();
                    
                    RXClass viewportClass = RXObject.GetClass(typeof(Viewport));
                    // Enumerating the paper space block finds the viewports of the current layout;
                    // only Viewport-class entries are opened.
                    foreach (ObjectId objId in ps)
                    {
                        if (objId.ObjectClass == viewportClass)
                        {
                            Viewport vp = (Viewport)trans.GetObject(objId, OpenMode.ForRead);
                            // Skip viewport 1 (overall paper space viewport)
                            if (vp.Number > 1)
                            {
                                viewportInfos.Add((vp, vp.GeometricExtents));
                            }
                        }
                    }

                    // Check each valid object against viewport extents and movespace
                    foreach (ObjectId objId in validObjectIds.ToList())
                    {
                        Entity ent = trans.GetObject(objId, OpenMode.ForRead) as Entity;
                        if (ent == null) continue;
                        
                        // Only entities outside paper space can lie outside viewports or be frozen in them
                        if (ent.BlockId != paperSpaceId)
                        {
                            // An entity counts as inside when its transformed extents overlap some
                            // viewport rectangle within that viewport's clipping limits. With no
                            // floating viewports, every such entity is outside.
                            if (!IsEntityInAnyViewport(ent, viewportInfos))
                            {
                                outsideViewportHandles.Add(objId.Handle.ToString());
                                validObjectIds.Remove(objId);
                                
                            }
                            else
                            {
                                // The flag starts true and is cleared by the first viewport whose
                                // frozen-layer list lacks this layer. All floating viewports are
                                // considered, not only those the entity overlaps.
                                bool isFrozenInAllViewports = true;
                                string layerName = ((LayerTableRecord)trans.GetObject(ent.LayerId, OpenMode.ForRead)).Name;
                                foreach (var viewportInfo in viewportInfos)
                                {
                                    LayerTable layerTable = (LayerTable)trans.GetObject(db.LayerTableId, OpenMode.ForRead);
                                    if (IsLayerVisibleInViewport(layerTable, layerName, viewportInfo.viewport.ObjectId))
                                    {
                                        isFrozenInAllViewports = false;
                                        break;
                                    }
                                }
                                
                                if(isFrozenInAllViewports)
                                {
                                    frozenInAllViewportsHandles.Add(objId.Handle.ToString());
                                    frozenInAllViewportsReasons.Add($"Layer '{layerName}' is frozen in all viewports in PaperSpace");
                                    validObjectIds.Remove(objId);
                                }
                            }
                        }
                    }
                }
            }

            // Now select using SETIMPLIED with all valid object IDs
            if (validObjectIds.Any())
            {
                // Append merges the current implied selection and the new ids through a HashSet,
                // so an object that is already selected is not doubled. The resulting array
                // follows the set's order, not the input order.
                if (appendToSelection)
                {
                    // Get current implied selection and add new objects
                    var currentSelection = new HashSet<ObjectId>();
                    
                    // Try to get current implied selection
                    var impliedSelection = doc.Editor.SelectImplied();
                    if (impliedSelection != null && impliedSelection.Value != null)
                    {
                        currentSelection.UnionWith(impliedSelection.Value.GetObjectIds());
                    }
                    
                    // Add new objects to current selection (HashSet automatically handles duplicates)
                    currentSelection.UnionWith(validObjectIds);
                    
                    // Set the combined selection
                    doc.Editor.SetImpliedSelection(currentSelection.ToArray());
                }
                else
                {
                    // Without append, the new ids replace whatever was selected.
                    doc.Editor.SetImpliedSelection(validObjectIds.ToArray());
                }

                // For example, 5 handles with one on a locked layer and one outside all viewports
                // give success false, selectedCount 3, totalCount 5 and the message "Partially
                // selected 3 of 5 objects. 1 excluded (layer/status), 0 frozen in all viewports, 1
                // outside all viewports."
                var finalResult = new Dictionary<string, object>
                {
                    ["success"] = invalidHandles.Count == 0 && frozenInAllViewportsHandles.Count == 0 && outsideViewportHandles.Count == 0,
                    ["message"] = invalidHandles.Count == 0 && frozenInAllViewportsHandles.Count == 0 && outsideViewportHandles.Count == 0 
                        ? (appendToSelection ? $"Added all {validObjectIds.Count} objects to selection." : $"Selected all {validObjectIds.Count} objects successfully.")
                        : $"Partially selected {validObjectIds.Count} of {objectIds.Count} objects. {invalidHandles.Count} excluded (layer/status), {frozenInAllViewportsHandles.Count} frozen in all viewports, {outsideViewportHandles.Count} outside all viewports.",
                    ["selectedCount"] = validObjectIds.Count,
                    ["totalCount"] = objectIds.Count,
                    ["appendToSelection"] = appendToSelection
                };
                
                

                // Always include details about problematic objects for user feedback
                if (invalidHandles.Count > 0)
                {
                    finalResult["excludedHandles"] = invalidHandles;
                    finalResult["excludeReasons"] = invalidReasons;
                    finalResult["excludedCount"] = invalidHandles.Count;
                }

                if (frozenInAllViewportsHandles.Count > 0)
                {
                    finalResult["frozenInAllViewportsHandles"] = frozenInAllViewportsHandles;
                    finalResult["frozenInAllViewportsReasons"] = frozenInAllViewportsReasons;
                    finalResult["frozenInAllViewportsCount"] = frozenInAllViewportsHandles.Count;
                }

                if (outsideViewportHandles.Count > 0)
                {
                    finalResult["outsideViewportHandles"] = outsideViewportHandles;
                    finalResult["outsideViewportMessage"] = "Some objects are outside all viewports and cannot be selected in Paper Space. Would you like to switch to Model Space to select these objects?";
                }

                if (invalidHandles.Count > 0 || frozenInAllViewportsHandles.Count > 0 || outsideViewportHandles.Count > 0)
                {
                    // partialSuccess is the key ShowMeEntities reads to choose its partial
                    // message.
                    finalResult["partialSuccess"] = true;
                }

                return finalResult;
            }
            else
            {
                // No object passed, so the implied selection is left unchanged; every exclusion
                // list that has entries is still returned for feedback.
                var errorResult = new Dictionary<string, object>
                {
                    ["success"] = false,
                    ["error"] = "No valid objects found for selection"
                };

                // Include details about problematic objects even when no valid objects found
                if (invalidHandles.Count > 0)
                {
                    errorResult["excludedHandles"] = invalidHandles;
                    errorResult["excludeReasons"] = invalidReasons;
                    errorResult["excludedCount"] = invalidHandles.Count;
                }

                if (frozenInAllViewportsHandles.Count > 0)
                {
                    errorResult["frozenInAllViewportsHandles"] = frozenInAllViewportsHandles;
                    errorResult["frozenInAllViewportsReasons"] = frozenInAllViewportsReasons;
                    errorResult["frozenInAllViewportsCount"] = frozenInAllViewportsHandles.Count;
                }

                if (outsideViewportHandles.Count > 0)
                {
                    errorResult["outsideViewportHandles"] = outsideViewportHandles;
                    errorResult["outsideViewportMessage"] = "Some objects are outside all viewports and cannot be selected in Paper Space. Would you like to switch to Model Space to select these objects?";
                }

                return errorResult;
            }
        }
        catch (System.Exception ex)
        {
            return new { success = false, error = ex.Message };
        }
    }

    /// <summary>
    /// Frames the given handles in the view. Handles pass the layer checks without the lock check,
    /// and in a layout, entities not owned by paper space whose layer is frozen in every floating
    /// viewport are dropped. ZoomToEntitiesHelper then chooses how to zoom and may drop more,
    /// adding their handles to insideViewportHandles. The counts in the message come from
    /// validObjectIds after both rounds of removal.
    /// </summary>
    public static object ZoomToEntities(Document doc, Database db, Transaction trans, List<string> objectIds, bool switchToModelSpace = false)
    {
        if (switchToModelSpace)
        {
            SwitchToModelSpaceIfNeeded(doc, true);
        }
        
        if (objectIds == null || objectIds.Count == 0)
        {
            return new { success = false, error = "Object ID list is empty, cannot perform zoom operation." };
        }

        // Convert string Object IDs to ObjectIds using database-specific validation; Lock check not needed
        var (validObjectIds, invalidHandles, invalidReasons) = FilterObjects(db,trans, objectIds);
        
        // Filled by ZoomToEntitiesHelper with handles of entities it leaves out of a
        // locked-viewport zoom, and reported as not_visible_in_viewport.
        var insideViewportHandles = new List<string>();
        var frozenInAllViewportsHandles = new List<string>(); 
        var frozenInAllViewportsReasons = new List<string>();

        // Check for objects frozen in all viewports in Paper Space mode
        if (!db.TileMode)
        {

            using (BlockTable bt = (BlockTable)db.BlockTableId.GetObject(OpenMode.ForRead))
            using (BlockTableRecord ps = (BlockTableRecord)bt[BlockTableRecord.PaperSpace].GetObject(OpenMode.ForRead))
            {
                // Get all viewports (skip the first one which is usually the overall paper space viewport)
                ObjectId paperSpaceId = ps.ObjectId;
                // Only ids are collected here; each viewport is reopened by
                // IsLayerVisibleInViewport through the top transaction.
                var viewportIds = new List<ObjectId>();
                
                RXClass viewportClass = RXObject.GetClass(typeof(Viewport));
                foreach (ObjectId objId in ps)
                {
                    // Skip viewport 1 (overall paper space viewport)
                    if (objId.ObjectClass == viewportClass && ((Viewport)trans.GetObject(objId, OpenMode.ForRead)).Number > 1)
                    {
                        viewportIds.Add(objId);
                    }
                }

                // The loop iterates a copy because frozen ids are removed from validObjectIds
                // inside it.
                foreach (ObjectId objId in validObjectIds.ToList())
                {
                    Entity ent = trans.GetObject(objId, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    
                    // Only entities outside paper space can be frozen in viewports
                    if (ent.BlockId != paperSpaceId)
                    {
                        // With no floating viewports the inner loop never runs, so every entity
                        // outside paper space is reported as frozen in all viewports and dropped.
                        bool isFrozenInAllViewports = true;
                        string layerName = ((LayerTableRecord)trans.GetObject(ent.LayerId, OpenMode.ForRead)).Name;
                        foreach (ObjectId viewportId in viewportIds)
                        {
                            LayerTable layerTable = (LayerTable)trans.GetObject(db.LayerTableId, OpenMode.ForRead);
                            if (IsLayerVisibleInViewport(layerTable, layerName, viewportId))
                            {
                                isFrozenInAllViewports = false;
                                break;
                            }
                        }
                        
                        if(isFrozenInAllViewports)
                        {
                            frozenInAllViewportsHandles.Add(objId.Handle.ToString());
                            frozenInAllViewportsReasons.Add($"Layer '{layerName}' is frozen in all viewports in PaperSpace");
                            validObjectIds.Remove(objId);
                        }
                    }
                }
            }
        }

        // The helper runs before the empty check and may shrink validObjectIds, which is why the
        // check follows it. Given an empty list, the helper returns a NoEntities result without
        // zooming.
        var zoomResult = ZoomToEntitiesHelper(doc, trans, validObjectIds, insideViewportHandles);
        
        // Return early if no valid objects after layer filtering
        if (validObjectIds.Count == 0)
        {
            // Every diagnostic list is included here, even empty ones, whereas the success path
            // adds them only when non-empty.
            return new Dictionary<string, object>
            {
                ["success"] = false,
                ["message"] = "No valid Object IDs were found for zoom operation. All objects were excluded due to layer status or not visible in any viewport.",
                ["excludedHandles"] = invalidHandles,
                ["excludeReasons"] = invalidReasons,
                ["excludedCount"] = invalidHandles.Count,
                ["not_visible_in_viewport"] = insideViewportHandles,
                ["frozenInAllViewportsHandles"] = frozenInAllViewportsHandles,
                ["frozenInAllViewportsReasons"] = frozenInAllViewportsReasons,
                ["frozenInAllViewportsCount"] = frozenInAllViewportsHandles.Count,
                ["totalCount"] = objectIds.Count
            };
        }

        var finalResult = new Dictionary<string, object>
        {
            ["success"] = invalidHandles.Count == 0 && insideViewportHandles.Count == 0 && frozenInAllViewportsHandles.Count == 0 && zoomResult.Success,
            ["message"] = invalidHandles.Count == 0 && insideViewportHandles.Count == 0 && frozenInAllViewportsHandles.Count == 0
                ? $"Zoomed to all {validObjectIds.Count} objects successfully."
                : $"Partially zoomed to {validObjectIds.Count} of {objectIds.Count} objects. {invalidHandles.Count} excluded (layer/status), {insideViewportHandles.Count} not visible in viewport, {frozenInAllViewportsHandles.Count} frozen in all viewports.",
            ["zoomedCount"] = validObjectIds.Count,
            ["totalCount"] = objectIds.Count,
            ["zoomType"] = zoomResult.ZoomType
        };
        
        
        // Always include details about problematic objects for user feedback
        if (invalidHandles.Count > 0)
        {
            finalResult["excludedHandles"] = invalidHandles;
            finalResult["excludeReasons"] = invalidReasons;
            finalResult["excludedCount"] = invalidHandles.Count;
        }

        // The viewport-related lists are reported only in a layout; in the Model tab nothing fills
        // them.
        if (!db.TileMode)
        {
            if (insideViewportHandles.Count > 0)
            {
                finalResult["not_visible_in_viewport"] = insideViewportHandles;
            }

            if (frozenInAllViewportsHandles.Count > 0)
            {
                finalResult["frozenInAllViewportsHandles"] = frozenInAllViewportsHandles;
                finalResult["frozenInAllViewportsReasons"] = frozenInAllViewportsReasons;
                finalResult["frozenInAllViewportsCount"] = frozenInAllViewportsHandles.Count;
            }
        }

        if (invalidHandles.Count > 0 || insideViewportHandles.Count > 0 || frozenInAllViewportsHandles.Count > 0)
        {
            finalResult["partialSuccess"] = true;
        }

        // The helper sets a warning when a locked viewport forced entities out of the zoom.
        if (!string.IsNullOrEmpty(zoomResult.Warning))
        {
            finalResult["warning"] = zoomResult.Warning;
        }

        return finalResult;
    }

    private static object ZoomExtents(Document doc)
    {
        // The leading underscore and dot select the built-in ZOOM command by its English name
        // regardless of language or redefinition. Success is reported without checking the
        // command's outcome.
        doc.Editor.Command("_.ZOOM", "_EXTENT");
        return new { success = true, message = "Zoom Extents operation completed." };
    }

    /// <summary>
    /// Clears the implied selection when no handles are given, and otherwise removes the listed
    /// ones from it. Each handle is classified as removed (it was selected), not in selection (it
    /// resolved but was not selected), or invalid (converting it threw). The reduced selection is
    /// applied even when nothing was removed, and success needs every handle to have been removed.
    /// </summary>
    private static object UnselectObjects(Document doc, List<string> objectIds)
    {
        try
        {
            PromptSelectionResult psr = doc.Editor.SelectImplied();
            
            // Check if we should clear all selection
            if (objectIds == null || !objectIds.Any())
            {
                // Clearing an already empty selection is reported as a failure rather than as a
                // successful no-op.
                if (psr == null || psr.Value == null || psr.Value.Count == 0)
                {
                    return new { success = false, error = "Selection is already empty. Nothing to unselect." };
                }
                
                doc.Editor.SetImpliedSelection(new ObjectId[0]);
                return new { success = true, message = "All objects unselected." };
            }

            // Remove specific objects from selection
            if (psr == null || psr.Value == null || psr.Value.Count == 0)
            {
                // With handles given but no current selection, nothing can be removed, so all of
                // them are returned under invalidHandles.
                return new { success = false, error = "Cannot unselect - selection is empty.", invalidHandles = objectIds, invalidCount = objectIds.Count };
            }

            // Convert current selection to a HashSet for fast removal
            var currentSelection = new HashSet<ObjectId>(psr.Value.GetObjectIds());
            Database db = doc.Database;
            
            int removedCount = 0;
            var invalidHandles = new List<string>();
            var notInSelectionHandles = new List<string>();

            foreach (string handleString in objectIds)
            {
                try
                {
                    ObjectId objId = ToolHelper.StringToObjectId(db, handleString);
                    // Remove returns false for an id that is not in the set, so valid handles of
                    // unselected objects are counted apart from unresolvable ones.
                    if (currentSelection.Remove(objId))
                    {
                        removedCount++;
                    }
                    else
                    {
                        // Handle was valid but not in current selection
                        notInSelectionHandles.Add(handleString);
                    }
                }
                catch (System.Exception)
                {
                    // Only invalid/non-existent handles go to invalidHandles
                    invalidHandles.Add(handleString);
                }
            }

            // Apply updated selection
            doc.Editor.SetImpliedSelection(currentSelection.ToArray());

            // For example, selection {A,B,C} and request [A, X], where X exists but is not
            // selected, give removedCount 1, remainingCount 2, success false and "Removed 1 of 2
            // objects from selection. 1 not in selection, 0 invalid handles."
            var result = new Dictionary<string, object>
            {
                ["success"] = invalidHandles.Count == 0 && notInSelectionHandles.Count == 0,
                ["message"] = invalidHandles.Count == 0 && notInSelectionHandles.Count == 0
                    ? $"Removed all {removedCount} objects from selection."
                    : $"Removed {removedCount} of {objectIds.Count} objects from selection. {notInSelectionHandles.Count} not in selection, {invalidHandles.Count} invalid handles.",
                ["removedCount"] = removedCount,
                ["remainingCount"] = currentSelection.Count
            };

            // Include lists for user feedback
            if (notInSelectionHandles.Count > 0)
            {
                result["notInSelectionHandles"] = notInSelectionHandles;
                result["notInSelectionCount"] = notInSelectionHandles.Count;
                result["notInSelectionMessage"] = $"{notInSelectionHandles.Count} object(s) were not in selection and could not be removed.";
            }

            if (invalidHandles.Count > 0)
            {
                result["invalidHandles"] = invalidHandles;
                result["invalidHandlesCount"] = invalidHandles.Count;
            }

            return result;
        }
        catch (System.Exception ex)
        {
            return new { success = false, error = ex.Message };
        }
    }

    /// <summary>
    /// Reads the implied selection and returns its handles as strings, which Handle.ToString writes
    /// in hexadecimal. An empty selection is a success with count 0 and an empty array.
    /// </summary>
    private static object GetCurrentSelection(Document doc)
    {
        try
        {
            PromptSelectionResult psr = doc.Editor.SelectImplied();
            
            // Check if selection is empty
            if (psr == null || psr.Value == null || psr.Value.Count == 0)
            {
                return new { success = true, message = "Current selection is empty.", count = 0, handles = Array.Empty<string>() };
            }

            // Convert selection to handles
            string[] handles = psr.Value.GetObjectIds()
                .Select(id => id.Handle.ToString())
                .ToArray();

            return new 
            { 
                success = true, 
                message = $"Current selection contains {handles.Length} object(s).",
                count = handles.Length,
                handles = handles
            };
        }
        catch (System.Exception ex)
        {
            return new { success = false, error = ex.Message };
        }
    }

    private static object ZoomScale(Document doc, double scaleFactor)
    {
        // The factor is passed as the numeric answer to the ZOOM Scale prompt, and the command
        // decides how to apply it. Success is reported without checking the command's outcome.
        doc.Editor.Command("_.ZOOM", "_SCALE", scaleFactor);
        return new { success = true, message = $"Zoom Scale operation with factor {scaleFactor} completed." };
    }

    private static object ZoomWindow(Document doc, Point3d minPoint, Point3d maxPoint)
    {
        // Also used by PerformZoom and ZoomToEntitiesHelper, which ignore its return value.
        doc.Editor.Command("_.ZOOM", "_Window", minPoint, maxPoint);
        return new { success = true, message = $"Zoom Window operation completed." };
    }

    /// <summary>
    /// Decides how to zoom to entities that are already filtered. In the Model tab it zooms to them
    /// directly. In a layout it sorts them into paper-space entities, entities inside a floating
    /// viewport and entities outside all of them, and zooms only to the paper-space ones if any
    /// exist. Otherwise it picks a viewport with FindBestViewportForObjects and, depending on
    /// CVPORT and the viewport's lock, zooms inside that viewport or zooms paper space to where the
    /// entities appear. It may remove ids from validObjectIds and add handles to
    /// notVisibleInViewportIds, both owned by ZoomToEntities.
    /// </summary>
    private static ZoomResult ZoomToEntitiesHelper(Document doc, Transaction trans, List<ObjectId> validObjectIds, List<string> notVisibleInViewportIds)
    {
        if (doc.Database.TileMode)
        {
            if (validObjectIds.Count == 0)
            {
                return new ZoomResult { Success = false, ZoomType = "NoEntities", Message = "No valid entities to zoom to" };
            }
            return PerformZoom(doc, trans, validObjectIds);
        }

        // Separate entities by location: PaperSpace vs viewport
        var paperSpaceEntities = new List<ObjectId>();
        var viewportEntities = new List<ObjectId>();
        var entitiesOutsideViewports = new List<ObjectId>();

        SeparatePaperSpaceEntities(doc.Database, trans, validObjectIds, paperSpaceEntities, viewportEntities, entitiesOutsideViewports);

        // If we have PaperSpace entities, zoom to them - they are always visible
        if (paperSpaceEntities.Count > 0)
        {
            // When paper-space entities are present, the other entities in the request are left
            // out of this zoom and are not reported as excluded.
            return PerformZoom(doc, trans, paperSpaceEntities);
        }

        // Both remaining sets have no entity
        if (viewportEntities.Count == 0 && entitiesOutsideViewports.Count == 0)
        {
            return new ZoomResult { Success = false, ZoomType = "NoEntities", Message = "No entities found in paper space or viewports" };
        }

        // Find best viewport for all non-PaperSpace entities
        var bestViewport = FindBestViewportForObjects(doc.Database, trans, viewportEntities, entitiesOutsideViewports);
        
        if (bestViewport == null)
        {
            return new ZoomResult { Success = false, ZoomType = "NoViewport", Message = "No suitable viewport found" };
        }

        // bestViewport is a viewport Number rather than an id, so the editor maps it back to the
        // viewport's ObjectId.
        ObjectId viewportId = doc.Editor.ViewportIdFromNumber((int)bestViewport);
        Viewport? viewport = trans.GetObject(viewportId, OpenMode.ForRead) as Viewport;

        // actually this could not happen 
        if (viewport == null)
        {
            return new ZoomResult { Success = false, ZoomType = "ViewportAccessFailed", Message = $"Could not access viewport object" };
        }

        string warning = string.Empty;
        bool switchToModelSpace = false;
        // CVPORT 1 means paper space itself is active; a higher value is the number of the
        // floating viewport that is currently active.
        short currentViewport = (short)CoreApplication.GetSystemVariable("CVPORT");

        // part of the entitities is outside of viewport
        if (entitiesOutsideViewports.Count > 0)
        {
            // viewport is unlocked and we are in paperspace
            if (!viewport.Locked && currentViewport == 1)
            {
                viewportEntities.AddRange(entitiesOutsideViewports);
                entitiesOutsideViewports.Clear();

                ZoomInViewport(doc, trans, viewportEntities, (int)bestViewport, false);
                switchToModelSpace = true;
            }
            // already in viewport, we should not zoom out, just zoom to viewport excluded outside entities
            else if (currentViewport > 1)
            {
                viewportEntities.AddRange(entitiesOutsideViewports);
                entitiesOutsideViewports.Clear();
            }
            else
            {
                // A locked viewport seen from paper space cannot change its view, so outside
                // entities are reported as not visible; only the inside ones go on to the
                // paper-space window zoom.
                warning = $"Viewport {bestViewport} locked - excluded {entitiesOutsideViewports.Count} entities outside viewport from zoom {viewportEntities.Count}";
                notVisibleInViewportIds.AddRange(entitiesOutsideViewports.Select(id => id.Handle.ToString()));
                // Only the outside entities leave the caller's list, so ZoomToEntities reports the
                // inside ones as zoomed.
                validObjectIds.RemoveAll(entitiesOutsideViewports.Contains);
                
                if (viewportEntities.Count == 0)
                {
                    return new ZoomResult { Success = false, ZoomType = "NoVisibleEntities", Message = "No entities found inside the locked viewport - zoom cancelled",
                        Warning = warning };
                }
            }
        }

        // From here the outside entities have either been merged in or reported, so only
        // viewportEntities are zoomed.
        if (currentViewport > 1 && !viewport.Locked)
        {
            // Switch to new viewport when currently in viewport 2+
            if (currentViewport != bestViewport)
            {
                // managed manually due to we dont want any visibility change to viewport during setting bestViewport
                CoreApplication.SetSystemVariable("CVPORT", bestViewport);
            }
            // isInViewport true keeps the current mode, and PerformZoom may use ZOOM Object when a
            // single entity is left.
            ZoomInViewport(doc, trans, viewportEntities, (int)bestViewport, true);
            switchToModelSpace = true;
        }
        else if (viewport.Locked && currentViewport > 1)
        {
            // cannot zoom in currently locked viewport
            warning = $"Viewport {bestViewport} viewport lock cannot zoom to: {viewportEntities.Count} entities";
            notVisibleInViewportIds.AddRange(entitiesOutsideViewports.Select(id => id.Handle.ToString()));
            // Clearing the caller's list sends ZoomToEntities to its no-valid-objects result, so
            // nothing is zoomed in this case.
            validObjectIds.Clear();
            
            return new ZoomResult { 
                Success = false, ZoomType = "LockedViewport",
                Message = "Cannot zoom in locked viewport", Warning = warning };
        }
        else
        {
            // Currently in paper space - zoom to viewport area directly instead of switching mode
            if (!CalculateEntitiesExtentsWithViewportScale(doc, trans, viewportEntities, viewport, out Point3d minPoint, out Point3d maxPoint))
            {
                return new ZoomResult { Success = false, ZoomType = "ViewportFailed", Message = "Could not calculate viewport extents" };
            }
            
            ZoomWindow(doc, minPoint, maxPoint);
        }

        // ViewportWithModelSpace marks that a zoom ran inside a viewport, while ViewportWindow
        // means only paper space was zoomed.
        return new ZoomResult { 
            Success = true, ZoomType = switchToModelSpace ? "ViewportWithModelSpace" : "ViewportWindow",
            Message = $"Zoomed to viewport {bestViewport}", Warning = warning
        };
    }

    /// <summary>
    /// Chooses the floating viewport that shows the most of the distinct layers used by the given
    /// entities; it counts layers, not entities. Layers that are off or frozen drawing-wide are
    /// ignored, and if none remain, or no viewport shows any of them, the result is null. Ties keep
    /// the earliest viewport in paper-space order, because only a strictly greater count replaces
    /// the best. For example, with layers A and B, viewport 2 showing A (count 1) and viewport 3
    /// showing both (count 2), 3 is returned.
    /// </summary>
    private static int? FindBestViewportForObjects(
        Database db, Transaction trans, List<ObjectId> objectIdsInsideViewPort, List<ObjectId> objectIdsOutsideViewPort)
    {
        // A set, so several entities on one layer count once. The cast to Entity relies on the
        // earlier filtering having kept only entities.
        var layerIds = new HashSet<ObjectId>(objectIdsInsideViewPort.Select(objId => 
            ((Entity)trans.GetObject(objId, OpenMode.ForRead)).LayerId));
        layerIds.UnionWith(objectIdsOutsideViewPort.Select(objId => 
            ((Entity)trans.GetObject(objId, OpenMode.ForRead)).LayerId));
        
        using (BlockTable bt = (BlockTable)db.BlockTableId.GetObject(OpenMode.ForRead))
        using (BlockTableRecord ps = (BlockTableRecord)bt[BlockTableRecord.PaperSpace].GetObject(OpenMode.ForRead))
        using (LayerTable layerTable = (LayerTable)trans.GetObject(db.LayerTableId, OpenMode.ForRead))
        {
            // Filter the objects are not off or frozen completely by APPLICATION, allow viewport off/frozen layer
            var workingLayerIds = new HashSet<string>();

            foreach (ObjectId layerId in layerIds)
            {
                LayerTableRecord layerRecord = (LayerTableRecord)trans.GetObject(layerId, OpenMode.ForRead);
                
                // Skip only if layer is off or frozen completely by APPLICATION
                if (layerRecord.IsOff || layerRecord.IsFrozen)
                    continue;
                
                workingLayerIds.Add(layerRecord.Name);
            }
            // With every layer switched off or frozen drawing-wide, no viewport can show anything,
            // so the search is skipped.
            if (workingLayerIds.Count == 0)
            {
                return null;
            }

            // Find viewports
            ObjectId paperSpaceId = ps.ObjectId;
            int bestViewport = 0;
            int maxVisibleCount = 0;
            
            RXClass viewportClass = RXObject.GetClass(typeof(Viewport));
            foreach (ObjectId objId in ps)
            {
                if (objId.ObjectClass == viewportClass)
                {
                    Viewport vp = (Viewport)trans.GetObject(objId, OpenMode.ForRead);
                    if (vp.Number > 1)
                    {
                        int visibleCount = 0;
                        foreach (string layerName in workingLayerIds)
                        {
                            if (IsLayerVisibleInViewport(layerTable, layerName, vp.ObjectId))
                                visibleCount++;
                        }

                        if (visibleCount > maxVisibleCount)
                        {
                            maxVisibleCount = visibleCount;
                            bestViewport = vp.Number;
                        }
                    }
                }
            }

            // bestViewport is read only when some viewport scored above zero, so 0 is never
            // returned as a viewport number.
            return maxVisibleCount > 0 ? bestViewport : null;
        }
    }

    /// <summary>
    /// A layer counts as visible in a viewport when it exists and is not in that viewport's
    /// frozen-layer list; its drawing-wide off or frozen state is not considered. The viewport is
    /// opened through the database's top transaction, so a transaction must be open. Any failure,
    /// such as an unknown layer name or an id that is not a viewport, yields false.
    /// </summary>
    private static bool IsLayerVisibleInViewport(LayerTable layerTable, string layerName, ObjectId viewportId)
    {
        Document doc = CoreApplication.DocumentManager.MdiActiveDocument;

        if (!layerTable.Has(layerName))
            return false;

        ObjectId layerId = layerTable[layerName];
        Transaction trans = layerTable.Database.TransactionManager.TopTransaction;

        try
        {
            Viewport viewport = (Viewport)trans.GetObject(viewportId, OpenMode.ForRead);
            if (viewport == null)
                return false;

            return !viewport.IsLayerFrozenInViewport(layerId);
        }
        catch (System.Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Zooms the current view to the given entities. A single entity uses ZOOM Object unless
    /// zoomSingleObject is true, which forces the window path, and several entities zoom to the
    /// union of their geometric extents. Exceptions, such as one from an entity without extents,
    /// become an Error result, and a single id that is not an entity gives Failed.
    /// </summary>
    private static ZoomResult PerformZoom(Document doc, Transaction trans, List<ObjectId> validObjectIds, bool zoomSingleObject = false)
    {
        try
        {
            if (validObjectIds.Count == 1 && !zoomSingleObject)
            {
                var entity = trans.GetObject(validObjectIds[0], OpenMode.ForRead) as Entity;
                if (entity != null)
                {
                    // The empty string answers the object-selection prompt and ends it, so ZOOM
                    // frames just that entity.
                    doc.Editor.Command("_.ZOOM", "_Object", entity.ObjectId, "");
                    return new ZoomResult { Success = true, ZoomType = "Object", Message = "Zoomed to single object" };
                }
            }
            else
            {
                // The first entity's extents seed the union, as in
                // CalculateEntitiesExtentsWithViewportScale, so the origin is not drawn in.
                Extents3d extents = new Extents3d();
                bool hasValidEntities = false;
                foreach (ObjectId objId in validObjectIds)
                {
                    var entity = trans.GetObject(objId, OpenMode.ForRead) as Entity;
                    if (entity != null)
                    {
                        Extents3d entityExtents = entity.GeometricExtents;
                        // For example, extents (0,0)-(10,10) and (20,5)-(30,40) combine to
                        // (0,0)-(30,40), which is passed to ZoomWindow.
                        if (hasValidEntities)
                            extents.AddExtents(entityExtents);
                        else
                            extents = entityExtents;
                        hasValidEntities = true;
                    }
                }
                // The window uses the raw WCS extents with no padding, unlike
                // CalculateEntitiesExtentsWithViewportScale.
                ZoomWindow(doc, extents.MinPoint, extents.MaxPoint);
                return new ZoomResult { Success = true, ZoomType = "Window", Message = "Zoomed to multiple objects" };
            }

            return new ZoomResult { Success = false, ZoomType = "Failed", Message = "No valid entity found" };
        }
        catch (System.Exception ex)
        {
            return new ZoomResult { Success = false, ZoomType = "Error", Message = $"Zoom failed: {ex.Message}" };
        }
    }

    /// <summary>
    /// Maps each entity's WCS extents into the viewport's paper coordinates with
    /// GetViewportTransformMatrix, unions them, pads each side by a sixth of the size (at least one
    /// unit) and drops Z. Entities whose extents throw are skipped. If none succeed, it returns
    /// false and both outputs stay at the origin.
    /// </summary>
    private static bool CalculateEntitiesExtentsWithViewportScale(Document doc, Transaction trans, List<ObjectId> validObjectIds, Viewport viewport, out Point3d minPoint, out Point3d maxPoint)
    {
        minPoint = Point3d.Origin;
        maxPoint = Point3d.Origin;
        
        Extents3d combinedExtents = new Extents3d();
        bool hasValidEntities = false;

        // Get viewport transformation matrix
        Matrix3d viewportTransform = GetViewportTransformMatrix(viewport);

        foreach (ObjectId objId in validObjectIds)
        {
            Entity entity = (Entity)trans.GetObject(objId, OpenMode.ForRead);
            
            try
            {
                // Get entity extents in WCS
                Extents3d entityWcsExtents = entity.GeometricExtents;
                
                // Transform to DCS using viewport transformation
                Extents3d entityDcsExtents = new Extents3d(entityWcsExtents.MinPoint, entityWcsExtents.MaxPoint);
                entityDcsExtents.TransformBy(viewportTransform);
                
                if (!hasValidEntities)
                {
                    combinedExtents = entityDcsExtents;
                    hasValidEntities = true;
                }
                else
                {
                    combinedExtents.AddExtents(entityDcsExtents);
                }
            }
            catch
            {
                // Skip entities that can't be processed
            }
        }

        if (hasValidEntities)
        {
            // Calculate 1/6th padding for each dimension
            double width = combinedExtents.MaxPoint.X - combinedExtents.MinPoint.X;
            double height = combinedExtents.MaxPoint.Y - combinedExtents.MinPoint.Y;
            
            // For example, combined extents (0,0)-(12,3) give width 12 and height 3, so padX is 2
            // and padY is max(1, 0.5) = 1, producing corners (-2,-1,0) and (14,4,0). The one-unit
            // floor keeps a flat or point-sized result from giving a zero-size window.
            double padX = Math.Max(1.0, width / 6.0);
            double padY = Math.Max(1.0, height / 6.0);
            
            minPoint = new Point3d(combinedExtents.MinPoint.X - padX, combinedExtents.MinPoint.Y - padY, 0);
            maxPoint = new Point3d(combinedExtents.MaxPoint.X + padX, combinedExtents.MaxPoint.Y + padY, 0);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Separates valid entities into paper space entities and those in viewports
    /// </summary>
    private static void SeparatePaperSpaceEntities(Database db, Transaction trans, List<ObjectId> validObjectIds, 
        List<ObjectId> paperSpaceEntities, List<ObjectId> viewportEntities, List<ObjectId> entitiesOutsideViewports)
    {
        // Each entity goes to exactly one of the three lists: owned by the paper space block,
        // overlapping some floating viewport according to IsEntityInAnyViewport, or neither. Ids
        // that do not open as entities are skipped, and the lists are appended to, not cleared.
        using (BlockTable bt = (BlockTable)db.BlockTableId.GetObject(OpenMode.ForRead))
        using (BlockTableRecord ps = (BlockTableRecord)bt[BlockTableRecord.PaperSpace].GetObject(OpenMode.ForRead))
        {
            ObjectId paperSpaceId = ps.ObjectId;

            // Get viewport information
            var viewportInfos = new List<(Viewport viewport, Extents3d extents)>();
            
            RXClass viewportClass = RXObject.GetClass(typeof(Viewport));
            foreach (ObjectId objId in ps)
            {
                if (objId.ObjectClass == viewportClass)
                {
                    Viewport vp = (Viewport)trans.GetObject(objId, OpenMode.ForRead);
                    // Viewport 1 is excluded as in the other viewport scans, so only floating
                    // viewports are tested.
                    if (vp.Number > 1)
                    {
                        viewportInfos.Add((vp, vp.GeometricExtents));
                    }
                }
            }

            // Separate entities by location
            foreach (ObjectId objId in validObjectIds)
            {
                Entity entity = trans.GetObject(objId, OpenMode.ForRead) as Entity;
                if (entity == null) continue;

                if (entity.BlockId == paperSpaceId)
                {
                    paperSpaceEntities.Add(objId);
                }
                else if (! IsEntityInAnyViewport(entity, viewportInfos))
                {
                    entitiesOutsideViewports.Add(objId);
                }
                else
                {
                    viewportEntities.Add(objId);
                }
            }
        }
    }

    /// <summary>
    /// Zooms to entities inside one viewport. From paper space (isInViewport false) it enters model
    /// space, makes that viewport current through CVPORT, zooms with the window path even for a
    /// single entity, and switches back to paper space. When already inside a viewport it zooms
    /// there and may use ZOOM Object for a single entity. The ZoomResult from PerformZoom is
    /// discarded.
    /// </summary>
    private static void ZoomInViewport(Document doc, Transaction trans, List<ObjectId> objectIds, int viewportNumber, bool isInViewport)
    {
        bool zoomSingleObject = !isInViewport;

        if (!isInViewport)
        {
            doc.Editor.SwitchToModelSpace();
            CoreApplication.SetSystemVariable("CVPORT", viewportNumber);
        }
        
        PerformZoom(doc, trans, objectIds, zoomSingleObject);
        
        if (!isInViewport)
        {
            doc.Editor.SwitchToPaperSpace();
        }
    }

    /// <summary>
    /// Gets the viewport transformation matrix from WCS to DCS
    /// </summary>
    private static Matrix3d GetViewportTransformMatrix(Viewport viewport)
    {
        // Get view direction and position from viewport properties
        Vector3d viewDirection = viewport.ViewDirection;
        
        // Create the viewport transformation matrix
        // Start with world to plane matrix based on view direction
        Matrix3d worldToPlane = Matrix3d.WorldToPlane(new Plane(viewport.ViewTarget, viewDirection));
        
        // Apply viewport-specific transformations
        Matrix3d combinedTransform = Matrix3d.Rotation(viewport.TwistAngle, Vector3d.ZAxis, Point3d.Origin) * worldToPlane;
        
        // Apply view center and magnification
        Point3d viewCenter = new Point3d(viewport.ViewCenter.X, viewport.ViewCenter.Y, 0);
        // Matrix products apply right to left: a point is projected into the view plane through
        // ViewTarget, rotated by TwistAngle, scaled by CustomScale about ViewCenter, and then
        // shifted so ViewCenter lands on the viewport's paper CenterPoint. For example, with
        // CustomScale 0.5, ViewCenter (100,100) and CenterPoint (10,8), a projected point
        // (120,100) scales to (110,100) and shifts by (-90,-92) to (20,8).
        combinedTransform = Matrix3d.Scaling(viewport.CustomScale, viewCenter) * combinedTransform;
        
        // Apply viewport center offset
        combinedTransform = Matrix3d.Displacement(new Vector3d(viewport.CenterPoint.X - viewport.ViewCenter.X, 
                                                              viewport.CenterPoint.Y - viewport.ViewCenter.Y, 0)) * combinedTransform;
        
        return combinedTransform;
    }

    /// <summary>
    /// Tests if an entity is inside a viewport using geometric extents and clipping boundaries
    /// </summary>
    private static bool IsEntityInAnyViewport(Entity entity, List<(Viewport vp, Extents3d ext)> viewports)
    {
        // Only the entity's WCS bounding box is tested, transformed into each viewport's paper
        // coordinates in turn; partial overlap with a viewport counts as inside.
        Extents3d entityWcsExtents = entity.GeometricExtents;

        foreach ((Viewport vp, Extents3d vpExtents) in viewports)
        {

            // Get the viewport transformation matrix
            Matrix3d viewportTransform = GetViewportTransformMatrix(vp);

            // Transform entity extents to DCS
            Extents3d entityDcsExtents = new Extents3d(entityWcsExtents.MinPoint, entityWcsExtents.MaxPoint);
            entityDcsExtents.TransformBy(viewportTransform);

            // Test if extents are completely outside each other (negated case) with small tolerance
            if (entityDcsExtents.MinPoint.X < vpExtents.MaxPoint.X + 0.0000000001 &&
                entityDcsExtents.MaxPoint.X > vpExtents.MinPoint.X - 0.0000000001 &&
                entityDcsExtents.MinPoint.Y < vpExtents.MaxPoint.Y + 0.0000000001 &&
                entityDcsExtents.MaxPoint.Y > vpExtents.MinPoint.Y - 0.0000000001)
            {
                
                // Check front and back clipping if enabled
                if (vp.BackClipOn)
                {
                    // Clip distances are scaled by CustomScale to match the transformed Z. An
                    // entity wholly behind the back plane or wholly in front of the front plane is
                    // rejected for this viewport only, and the next viewport is tried.
                    double backClipZ = vp.BackClipDistance * vp.CustomScale;
                    if (entityDcsExtents.MaxPoint.Z < backClipZ - 0.0000000001)
                        continue;
                }
                
                if (vp.FrontClipOn)
                {
                    double frontClipZ = vp.FrontClipDistance * vp.CustomScale;
                    if (entityDcsExtents.MinPoint.Z > frontClipZ + 0.0000000001)
                        continue;
                }
                // The first viewport that passes ends the search; an empty viewport list returns
                // false.
                return true;
            }
        }
        return false;
    }

    private static void SwitchToModelSpaceIfNeeded(Document doc, bool switchToModelSpace)
    {
        // With the flag set and a layout active, it calls ToolHelper.UnlockLayoutChange and
        // switches to the Model tab by setting TileMode. ToolHelper.LockLayoutChange is called on
        // every path, even when nothing was switched.
        if (switchToModelSpace && !doc.Database.TileMode)
        {
            ToolHelper.UnlockLayoutChange(doc);
            doc.Database.TileMode = true;
        }
        ToolHelper.LockLayoutChange(doc);
    }

    /// <summary>
    /// Internally resolves handles from a query operation (equivalent to running queryAutoCADObjects tool internally)
    /// </summary>
    private static (List<string> handles, string error) ResolveHandlesFromQuery(Database db, string objectType, string filter)
    {
        try
        {
            // Builds a property-bag query for one type that asks only for the handle field, with
            // Skip 0 and Take int.MaxValue so every match is returned. The JSON reply is then
            // parsed for handles.
            var pbs = new PropertyBagService(new ContextProvider(db));
            var queryOp = new QueryOperation
            {
                Type = objectType,
                Fields = new[] { "handle" },
                Filter = filter,
                Skip = 0,
                Take = int.MaxValue
            };

            string response = pbs.QueryPropertyBags(new[] { queryOp });
            using var doc = JsonDocument.Parse(response);
            var handles = new List<string>();

            if (doc.RootElement.TryGetProperty("results", out var results) && 
                results.ValueKind == JsonValueKind.Array)
            {
                // Only the first result is read, matching the single query sent. An error property
                // there is returned as the error; a null error string becomes empty, which the
                // caller treats as success with no handles.
                var firstResult = results.EnumerateArray().FirstOrDefault();
                if (firstResult.ValueKind != JsonValueKind.Undefined && firstResult.TryGetProperty("error", out var queryError))
                    return (handles, queryError.GetString() ?? string.Empty);
                if (firstResult.ValueKind != JsonValueKind.Undefined && 
                    firstResult.TryGetProperty("data", out var queryData) && 
                    queryData.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in queryData.EnumerateArray())
                    {
                        // Items without a handle, or with an empty one, are skipped.
                        if (item.TryGetProperty("handle", out var handleProp))
                        {
                            var handleString = handleProp.GetString();
                            if (!string.IsNullOrEmpty(handleString))
                            {
                                handles.Add(handleString);
                            }
                        }
                    }
                }
            }

            // A reply with no results array also yields an empty list and no error. The operation
            // then sees an empty handle list, which showme and zoomObjects report as an error and
            // select treats as a request to clear the selection.
            return (handles, string.Empty);
        }
        catch (System.Exception ex)
        {
            // Any exception, including one from reply JSON that cannot be parsed, comes back as an
            // error string, and the caller then fails the whole operation.
            return (new List<string>(), $"Error executing query: {ex.Message}");
        }
    }
    
}
