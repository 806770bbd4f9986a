/*
 * Exposes one Model Context Protocol tool that reads, lists, copies and edits Civil 3D style
 * objects in a drawing, mostly through reflection on whatever object a collection returns. A call
 * enters QueryOrModifyStyles, which hands a database to QueryOrModifyStylesInternal. That method
 * validates and parses the arguments, opens one transaction and dispatches on the operation name
 * to a handler. Handlers resolve the collection with GetStyleCollection and the style with
 * GetStyleIdFromCollection. They then read through ExtractStyleData, GetSafePropertyValue and
 * ConvertToSerializableValue, or write through dotted property paths and ConvertStringToType.
 * Display components are reached through GetDisplayStyleWithComponent, whose reflection lookups
 * sit in two static caches shared by all calls, and every outcome, errors included, comes back as
 * JSON text.
 */
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using C3DDObjects = Autodesk.Civil.DatabaseServices;
using C3DStyles = Autodesk.Civil.DatabaseServices.Styles;
using ModelContextProtocol.Server;
using System.ComponentModel;
using System.Reflection;
using System.Text.RegularExpressions;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.AutoCAD.Mcp.Tools;

/// <summary>
/// The attribute lets the MCP server find the tool. The class holds no instance state, only static
/// methods and the two static reflection caches, which last as long as the process and are never
/// cleared.
/// </summary>
[McpServerToolType]
public class Civil3DStylizeTool
{
    #region Tool Implementation

    // Caching for performance optimization
    private static readonly Dictionary<string, Type?> _enumTypeCache = new();
    /// <summary>
    /// Maps an enum type's full name to its member names, so Enum.GetNames runs once per enum type.
    /// A failed lookup is stored as an empty array and stays empty for later calls.
    /// </summary>
    private static readonly Dictionary<string, string[]> _componentNamesCache = new();

    /// <summary>
    /// Helper method to get enum type for display components (with caching)
    /// </summary>
    private static Type? GetDisplayStyleEnumType(object style, string methodName)
    {
        // The key joins the concrete style type's full name, a colon and a method name such as
        // GetDisplayStylePlan. Misses are cached as null too, so a style type without an enum
        // overload is probed by reflection only once.
        var cacheKey = $"{style.GetType().FullName}:{methodName}";
        if (_enumTypeCache.TryGetValue(cacheKey, out var cached))
            return cached;

        try
        {
            // All public overloads with this name are collected. The first one, in reflection
            // order, that takes exactly one enum parameter decides the component enum;
            // parameterless overloads and ones taking a non-enum argument are passed over.
            var methods = style.GetType().GetMethods()
                .Where(m => m.Name == methodName)
                .ToArray();
            foreach (var method in methods)
            {
                var parameters = method.GetParameters();
                if (parameters.Length == 1 && parameters[0].ParameterType.IsEnum)
                {
                    var enumType = parameters[0].ParameterType;
                    _enumTypeCache[cacheKey] = enumType;
                    return enumType;
                }
            }
            // Reached when no overload takes a single enum. Caching null means that, for this
            // style type from now on, GetKnownComponentNames returns no names and
            // GetDisplayStyleWithComponent goes straight to the parameterless overload.
            _enumTypeCache[cacheKey] = null;
            return null;
        }
        catch
        {
            // Any reflection failure is cached as a miss, just like a missing overload, so this
            // style type is not probed again in this process.
            _enumTypeCache[cacheKey] = null;
            return null;
        }
    }

    /// <summary>
    /// Helper method to get available component names from enum (with caching)
    /// </summary>
    private static string[] GetAvailableComponentNames(Type enumType)
    {
        // The short name serves as the key only when FullName is null.
        var cacheKey = enumType.FullName ?? enumType.Name;
        if (_componentNamesCache.TryGetValue(cacheKey, out var cached))
            return cached;

        try
        {
            // Names come ordered by underlying value. list_display_components both reports all of
            // them and probes each one in this order.
            var names = Enum.GetNames(enumType);
            _componentNamesCache[cacheKey] = names;
            return names;
        }
        catch
        {
            // An exception here leaves the enum with no names for the rest of the process, because
            // the empty array is cached under the same key.
            var empty = Array.Empty<string>();
            _componentNamesCache[cacheKey] = empty;
            return empty;
        }
    }

    /// <summary>
    /// Helper method to get known component names for a view type
    /// </summary>
    private static string[] GetKnownComponentNames(object style, string viewType)
    {
        // Uses the same four-way mapping as GetDisplayStyleWithComponent, but an unknown view
        // yields an empty list rather than an exception; for example, "Elevation" gives no names.
        // Case is ignored through ToLower, so "PLAN" and "plan" both reach GetDisplayStylePlan.
        var methodName = viewType.ToLower() switch
        {
            "plan" => "GetDisplayStylePlan",
            "model" => "GetDisplayStyleModel",
            "section" => "GetDisplayStyleSection",
            "profile" => "GetDisplayStyleProfile",
            _ => null
        };
        if (methodName == null) return Array.Empty<string>();

        var enumType = GetDisplayStyleEnumType(style, methodName);
        if (enumType == null) return Array.Empty<string>();

        // The result is the full list of enum names for the method's parameter, not a check that
        // each component exists on this style. ListDisplayComponents probes each name to see which
        // ones actually return a display style.
        return GetAvailableComponentNames(enumType);
    }

    /// <summary>
    /// Helper method to safely get display style with component name/enum
    /// </summary>
    private static object? GetDisplayStyleWithComponent(object style, string viewType, object? componentNameOrEnum = null)
    {
        try
        {
            // An unknown view type throws here but is caught below, so callers see null rather
            // than an exception, the same as for a missing method.
            var methodName = viewType.ToLower() switch
            {
                "plan" => "GetDisplayStylePlan",
                "model" => "GetDisplayStyleModel",
                "section" => "GetDisplayStyleSection",
                "profile" => "GetDisplayStyleProfile",
                _ => throw new ArgumentException($"Unknown view type: {viewType}")
            };

            var styleType = style.GetType();

            // With no component requested, the enum branch is skipped and the parameterless
            // overload is used. This is how a path like "Plan.Visible" in ModifyStyleProperty
            // reaches the whole-view display style.
            if (componentNameOrEnum != null)
            {
                var enumType = GetDisplayStyleEnumType(style, methodName);

                if (enumType != null)
                {
                    // Convert component name to enum if needed
                    object? enumValue = null;

                    // A caller can pass a ready enum value of the exact parameter type. Values of
                    // another enum type, or numbers, are not strings either, so they leave
                    // enumValue null and produce a null result.
                    if (componentNameOrEnum.GetType() == enumType)
                    {
                        enumValue = componentNameOrEnum;
                    }
                    else if (componentNameOrEnum is string componentName)
                    {
                        // With ignoreCase true, Enum.TryParse matches "triangles" to Triangles. It
                        // also accepts a numeric string such as "3" as that underlying value, and
                        // a comma-separated list of names combined into one value. The loop below
                        // runs only when TryParse fails, and it matches a declared name ignoring
                        // case.
                        if (!Enum.TryParse(enumType, componentName, true, out enumValue))
                        {
                            var enumNames = Enum.GetNames(enumType);
                            var matchingName = enumNames.FirstOrDefault(name =>
                                name.Equals(componentName, StringComparison.OrdinalIgnoreCase));
                            if (matchingName != null)
                            {
                                enumValue = Enum.Parse(enumType, matchingName);
                            }
                        }
                    }

                    // An unrecognised component name gives null, so the caller reports the
                    // component as not found instead of using the whole-view display style.
                    if (enumValue != null)
                    {
                        // The overload is looked up by the exact enum parameter type. If none
                        // binds, control drops to the parameterless overload below instead of
                        // failing.
                        var method = styleType.GetMethod(methodName, new[] { enumType });
                        if (method != null)
                        {
                            // Invoke wraps any exception thrown by the style in a
                            // TargetInvocationException, which the outer catch turns into null.
                            return method.Invoke(style, new[] { enumValue });
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
            }

            // Fallback to method without parameters
            var noParamMethod = styleType.GetMethod(methodName, Type.EmptyTypes);
            // Reached with no component, with no enum overload on the style, or when the typed
            // overload could not be found. A style whose display method exists only with an enum
            // parameter returns null here.
            if (noParamMethod != null)
            {
                return noParamMethod.Invoke(style, null);
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Name is the identifier clients call. The Description texts are sent to clients as the tool's
    /// schema text, so the operation and collection names listed in them need to stay in step with
    /// the switch in QueryOrModifyStylesInternal and with GetStyleCollection.
    /// </summary>
    [McpServerTool(Name = "civil3dQueryModifyStyles", Title = "Modify object styles")]
    [Description("Query and modify Civil 3D styles including entity styles, embedded styles, and display styles. Supports BATCH PROCESSING to minimize tool calls - use comma-separated lists for multiple entities/properties, or 'all' for all entities. Supports accessing and modifying embedded styles within main styles (e.g., SurfaceStyle.BoundaryStyle, PressurePipeStyle.PlanOption). Display style operations return visual properties like Visible, Layer, Color, Linetype, Lineweight, LinetypeScale for each component.")]
    public static Task<string> QueryOrModifyStyles(
        [Description("Operation to perform: get_style, list_styles, get_style_properties, set_entity_style, modify_style_property, copy_style, get_embedded_style, list_embedded_styles, modify_embedded_style_property, list_display_components, get_display_component_properties, modify_display_component, get_label_styles_detailed, get_label_style_property_names")] string operation,
        [Description("Type of style collection: alignment_styles, surface_styles, parcel_styles, point_styles, pipe_styles, structure_styles, pressure_pipe_styles, pressure_fitting_styles, pressure_appurtenance_styles, label_styles, table_styles, band_styles, marker_styles, etc.")] string collectionType,
        [Description("Name of the style (required for most operations)")] string? styleName = null,
        [Description("BATCH PROCESSING SUPPORTED: ObjectId(s) of entities to apply style to. Formats: 1) Single: 'xxxxxxx' 2) Multiple: '123456,789012,345678' (comma-separated, no spaces). For set_entity_style operation.")] string? entityId = null,
        [Description("BATCH PROCESSING SUPPORTED: Property name(s) to modify. Formats: 1) Single: 'Visible' 2) Multiple: 'Visible,Layer,Color' (comma-separated, no spaces). For display components, common properties are: Visible, Layer, Color, Linetype, Lineweight, LinetypeScale. When using multiple properties, provide matching number of values in propertyValue.")] string? propertyName = null,
        [Description("BATCH PROCESSING SUPPORTED: New property value(s). Formats: 1) Single: 'true' 2) Multiple: 'true,C-TOPO-SURF,red' (comma-separated, no spaces). Must match the number of properties in propertyName when using multiple values. Use consistent ordering.")] string? propertyValue = null,
        [Description("New style name (for copy_style operation)")] string? newStyleName = null,
        [Description("View type for display style operations: Plan, Model, Section, Profile. Different view types may have different display component behaviors.")] string? viewType = null,
        [Description("BATCH PROCESSING SUPPORTED: Component name(s) for display component operations. Formats: 1) Single: 'Triangles' 2) Multiple: 'Triangles,Boundary,MajorContours' (comma-separated, no spaces). Examples: surface_styles (Points, Triangles, Boundary, MajorContours, MinorContours), alignment_styles (Tangent, Curve, Spiral, Arrow), pipe_styles (CenterLine, InsideWalls, OutsideWalls, Hatch, EndLine, Solid), parcel_styles (LineSegments, AreaFill). Each component has visual properties like Visible, Layer, Color, Linetype.")] string? componentName = null,
        [Description("Embedded style name for embedded style operations. Examples: surface_styles (BoundaryStyle, ContourStyle, DirectionStyle, ElevationStyle, GridStyle, PointStyle, SlopeArrowStyle, SlopeStyle, WatershedStyle, TriangleStyle), pressure_pipe_styles (PlanOption, ProfileOption), alignment_styles (ArrowHeadOption), profile_view_styles (GraphStyle, GridStyle, TopAxis, BottomAxis, LeftAxis, RightAxis)")] string? embeddedStyleName = null,
        [Description("Optional JSON string containing filters for list operations")] string? filters = null,
        [Description("Optional JSON array of specific properties to include in results")] string? includeProperties = null,
        [Description("Maximum number of results to return (default: 100, max: 1000)")] int limit = 100,
        [Description("Optional path to a side drawing file to query instead of the active drawing. If provided, styles will be queried from the specified external drawing file.")] string? sideDrawingPath = null)
    {
        // RunOnDatabase receives the work as a lambda, with sideDrawingPath passed alongside, and
        // supplies the Database the lambda works on. Every other argument is forwarded unchanged.
        return Common.Util.ToolHelper.RunOnDatabase(
            db => QueryOrModifyStylesInternal(db, operation, collectionType, styleName, entityId, propertyName,
                propertyValue, newStyleName, viewType, componentName, embeddedStyleName, filters, includeProperties, limit),
            sideDrawingPath
        );
    }

    /// <summary>
    /// Returns JSON text in every case. Handler results are serialized, and argument and runtime
    /// errors caught below become JSON error objects, so this method does not throw.
    /// </summary>
    private static string QueryOrModifyStylesInternal(
        Database db,
        string operation,
        string collectionType,
        string? styleName = null,
        string? entityId = null,
        string? propertyName = null,
        string? propertyValue = null,
        string? newStyleName = null,
        string? viewType = null,
        string? componentName = null,
        string? embeddedStyleName = null,
        string? filters = null,
        string? includeProperties = null,
        int limit = 100)
    {
        try
        {
            if (string.IsNullOrEmpty(operation))
                throw new ArgumentException("Operation is required");
            if (string.IsNullOrEmpty(collectionType))
                throw new ArgumentException("Collection type is required");
            // The limit bound applies to every operation, though only list_styles reads it. A
            // limit of 0 or 1001 therefore fails any call with an ArgumentException before a
            // transaction is started.
            if (limit < 1 || limit > 1000)
                throw new ArgumentException("Limit must be between 1 and 1000");

            // An active document is required even when db comes from a side drawing. With none
            // open, the call returns an InvalidOperationException error object.
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
                throw new InvalidOperationException("No active document found");

            // The Civil document is taken from the passed database, not from the active document,
            // so style lookups follow whichever drawing RunOnDatabase supplied.
            var civilDoc = CivilDocument.GetCivilDocument(db);
            
            // Parse JSON parameters
            Dictionary<string, object>? filterDict = null;
            // Deserializing into Dictionary<string, object> leaves every value as a JsonElement,
            // which is why ApplyFilters passes values through ExtractStringFromFilterValue. The
            // literal JSON null deserializes to null and raises the ArgumentException below. The
            // JsonException handler does not catch it, so it goes straight to the outer
            // ArgumentException handler.
            if (!string.IsNullOrEmpty(filters))
            {
                try
                {
                    filterDict = JsonSerializer.Deserialize<Dictionary<string, object>>(filters);
                    if (filterDict == null)
                        throw new ArgumentException("filters deserialized to null");
                }
                catch (JsonException ex)
                {
                    // Doubled braces in the interpolated string print single braces, so the
                    // message shows a literal JSON object example.
                    throw new ArgumentException($"Invalid JSON format for filters: {ex.Message}. Expected a JSON object with key-value pairs, e.g., {{\"name_pattern\": \"*EG*\", \"layer_name\": \"C-TOPO\"}}");
                }
            }

            string[]? includePropArray = null;
            // Only a JSON array of strings is accepted. A bare list such as Name,Description is
            // not JSON and produces the format error below.
            if (!string.IsNullOrEmpty(includeProperties))
            {
                try
                {
                    includePropArray = JsonSerializer.Deserialize<string[]>(includeProperties);
                    if (includePropArray == null)
                        throw new ArgumentException("includeProperties deserialized to null");
                }
                catch (JsonException ex)
                {
                    throw new ArgumentException($"Invalid JSON format for includeProperties: {ex.Message}. Expected a JSON array of strings, e.g., [\"Name\", \"Description\"]");
                }
            }

            using Transaction trans = db.TransactionManager.StartTransaction();
            // One transaction covers the whole operation: handlers open styles and entities in it,
            // and it is committed only after the handler returns. Batch handlers catch per-item
            // errors themselves, so a partly failed batch still commits its successful items; only
            // an exception escaping a handler aborts every change.
            try
            {
                // Operation names are matched after ToLower, so "Get_Style" works. The two label
                // operations skip the collection lookup and receive the raw includeProperties
                // string instead of the parsed array.
                object results = operation.ToLower() switch
                {
                    "get_style" => GetStyle(civilDoc, trans, collectionType, styleName, includePropArray),
                    "list_styles" => ListStyles(civilDoc, trans, collectionType, filterDict, includePropArray, limit),
                    "get_style_properties" => GetStyleProperties(civilDoc, trans, collectionType, styleName, includePropArray),
                    "set_entity_style" => SetEntityStyle(db, trans, entityId, styleName, collectionType),
                    "modify_style_property" => ModifyStyleProperty(civilDoc, trans, collectionType, styleName, propertyName, propertyValue),
                    "copy_style" => CopyStyle(civilDoc, trans, collectionType, styleName, newStyleName),
                    "get_embedded_style" => GetEmbeddedStyle(civilDoc, trans, collectionType, styleName, embeddedStyleName, includePropArray),
                    "list_embedded_styles" => ListEmbeddedStyles(civilDoc, trans, collectionType, styleName),
                    "modify_embedded_style_property" => ModifyEmbeddedStyleProperty(civilDoc, trans, collectionType, styleName, embeddedStyleName, propertyName, propertyValue),
                    "list_display_components" => ListDisplayComponents(civilDoc, trans, collectionType, styleName, viewType),
                    "get_display_component_properties" => GetDisplayComponentProperties(civilDoc, trans, collectionType, styleName, viewType, componentName),
                    "modify_display_component" => ModifyDisplayComponent(civilDoc, trans, collectionType, styleName, viewType, componentName, propertyName, propertyValue),
                    "get_label_styles_detailed" => Civil.Mcp.C3DUtil.LabelStyleUtils.ListLabelStylesWithComponents(civilDoc, trans, styleName, null, includeProperties),
                    "get_label_style_property_names" => Civil.Mcp.C3DUtil.LabelStyleUtils.GetAllLabelStylePropertyNames(),
                    _ => throw new ArgumentException($"Unknown operation: {operation}")
                };

                trans.Commit();

                // A handler result that is already a string is passed through untouched. Anything
                // else, an anonymous object or a dictionary, is serialized with indentation.
                return results as string ?? JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true });
            }
            catch (Exception)
            {
                // Aborting rolls back every write made in this transaction, including property
                // changes from earlier batch items, before the exception reaches the handlers
                // below.
                trans.Abort();
                throw;
            }
        }
        catch (ArgumentException ex)
        {
            // ArgumentException covers validation failures and unknown names. The error object
            // echoes operation and collectionType so the client can see which call failed.
            var error = new { error = ex.Message, type = ex.GetType().Name, operation, collectionType };
            return JsonSerializer.Serialize(error, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (InvalidOperationException ex)
        {
            var error = new { error = ex.Message, type = ex.GetType().Name, operation, collectionType };
            return JsonSerializer.Serialize(error, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception ex)
        {
            // Unexpected exceptions also report the inner exception's message. That message
            // carries the underlying cause when a reflection Invoke or a handler wrapped the first
            // error.
            var error = new
            {
                error = ex.Message,
                type = ex.GetType().Name,
                operation,
                collectionType,
                details = ex.InnerException?.Message
            };
            return JsonSerializer.Serialize(error, new JsonSerializerOptions { WriteIndented = true });
        }
    }

    #endregion

    #region Implementation Methods

    private static object GetStyle(CivilDocument civilDoc, Transaction trans, string collectionType, string? styleName, string[]? includeProperties)
    {
        // GetStyle is the shared path for get_style and get_style_properties: validate the name,
        // resolve the collection, resolve the id, open ForRead, then extract.
        if (string.IsNullOrEmpty(styleName))
            throw new ArgumentException("Style name is required for get_style operation");

        var styleCollection = GetStyleCollection(civilDoc, collectionType);
        var styleId = GetStyleIdFromCollection(styleCollection, styleName);
        
        // GetStyleIdFromCollection returns ObjectId.Null for any lookup failure. A missing name, a
        // wrong collection and an indexer exception therefore all produce this same not-found
        // message.
        if (styleId.IsNull)
            throw new ArgumentException($"Style '{styleName}' not found in collection '{collectionType}'");

        // ForRead is enough because ExtractStyleData only reads. The object stays usable until the
        // transaction in QueryOrModifyStylesInternal ends.
        var style = trans.GetObject(styleId, OpenMode.ForRead);
        return ExtractStyleData(style, includeProperties);
    }

    private static object ListStyles(CivilDocument civilDoc, Transaction trans, string collectionType, dynamic? filters, string[]? includeProperties, int limit)
    {
        // filters is the dictionary parsed from the JSON filters argument, typed dynamic here. At
        // run time it binds to the dictionary parameter of ApplyFilters.
        var styleCollection = GetStyleCollection(civilDoc, collectionType);
        var results = new List<object>();
        int count = 0;

        // Get all style IDs from the collection
        if (styleCollection is System.Collections.IEnumerable collection)
        {
            foreach (ObjectId styleId in collection)
            {
                // limit caps the number of matching styles returned, not the number examined. With
                // limit 5 and a filter that matches every third style, styles 3, 6, 9, 12 and 15
                // fill the list, and the loop stops on reaching the 16th.
                if (count >= limit) break;

                var style = trans.GetObject(styleId, OpenMode.ForRead);

                // Apply filters if provided
                if (ApplyFilters(style, filters))
                {
                    var styleData = ExtractStyleData(style, includeProperties);
                    results.Add(styleData);
                    count++;
                }
            }
        }

        // total is the number returned after filtering and the limit, not the size of the
        // collection, so it never exceeds limit.
        return new { styles = results, total = results.Count, collectionType };
    }

    /// <summary>
    /// Kept as its own operation name but delegates entirely to GetStyle, so both operations return
    /// the same data and the same errors.
    /// </summary>
    private static object GetStyleProperties(CivilDocument civilDoc, Transaction trans, string collectionType, string? styleName, string[]? includeProperties)
    {
        // Similar to GetStyle but focused on properties
        return GetStyle(civilDoc, trans, collectionType, styleName, includeProperties);
    }

    /// <summary>
    /// Splits the comma-separated id list and converts each piece with ToolHelper.StringToObjectId.
    /// Pieces that throw, or convert to a null id, are dropped silently. For "123456, bad ,789012"
    /// the spaces are trimmed and the middle piece is skipped if its conversion fails, giving two
    /// ids. A blank string returns an empty list.
    /// </summary>
    private static List<ObjectId> ParseEntityIds(Database db, Transaction trans, string entityIdString, string collectionType)
    {
        var entityIds = new List<ObjectId>();

        if (string.IsNullOrWhiteSpace(entityIdString))
            return entityIds;

        foreach (var id in entityIdString.Trim().Split(','))
        {
            try
            {
                var entityId = Common.Util.ToolHelper.StringToObjectId(db, id.Trim());
                if (!entityId.IsNull)
                {
                    entityIds.Add(entityId);
                }
            }
            catch
            {
                continue;
            }
        }

        return entityIds;
    }

    private static List<Type> GetEntityTypesForCollection(string collectionType)
    {
        var entityTypes = new List<Type>();

        try
        {
            switch (collectionType.ToLower())
            {
                case "alignment_styles":
                case "alignmentstyles":
                    entityTypes.Add(typeof(C3DDObjects.Alignment));
                    break;
                case "surface_styles":
                case "surfacestyles":
                    entityTypes.Add(typeof(C3DDObjects.TinSurface));
                    entityTypes.Add(typeof(C3DDObjects.GridSurface));
                    entityTypes.Add(typeof(C3DDObjects.TinVolumeSurface));
                    entityTypes.Add(typeof(C3DDObjects.GridVolumeSurface));
                    break;
                case "parcel_styles":
                case "parcelstyles":
                    entityTypes.Add(typeof(C3DDObjects.Parcel));
                    break;
                case "point_styles":
                case "pointstyles":
                    entityTypes.Add(typeof(C3DDObjects.CogoPoint));
                    break;
                case "profile_styles":
                case "profilestyles":
                    entityTypes.Add(typeof(C3DDObjects.Profile));
                    break;
                case "pipe_styles":
                case "pipestyles":
                    entityTypes.Add(typeof(C3DDObjects.Pipe));
                    break;
                case "structure_styles":
                case "structurestyles":
                    entityTypes.Add(typeof(C3DDObjects.Structure));
                    break;
                case "pressure_pipe_styles":
                case "pressurepipestyles":
                    entityTypes.Add(typeof(C3DDObjects.PressurePipe));
                    break;
                case "corridor_styles":
                case "corridorstyles":
                    entityTypes.Add(typeof(C3DDObjects.Corridor));
                    break;
                case "assembly_styles":
                case "assemblystyles":
                    entityTypes.Add(typeof(C3DDObjects.Assembly));
                    break;
                case "catchment_styles":
                case "catchmentstyles":
                    entityTypes.Add(typeof(C3DDObjects.Catchment));
                    break;
                case "feature_line_styles":
                case "featurelinestyles":
                    entityTypes.Add(typeof(C3DDObjects.FeatureLine));
                    break;
                case "grading_styles":
                case "gradingstyles":
                    entityTypes.Add(typeof(C3DDObjects.Grading));
                    break;
                case "intersectionstyles":
                case "intersection_styles":
                    entityTypes.Add(typeof(C3DDObjects.Intersection));
                    break;
                case "samplelinestyles":
                case "sample_line_styles":
                    entityTypes.Add(typeof(C3DDObjects.SampleLine));
                    break;
                case "section_styles":
                case "sectionstyles":
                    entityTypes.Add(typeof(C3DDObjects.Section));
                    break;
                case "survey_figure_styles":
                case "surveyfigurestyles":
                    entityTypes.Add(typeof(C3DDObjects.SurveyFigure));
                    break;
                case "surveynetworkstyles":
                case "survey_network_styles":
                    entityTypes.Add(typeof(C3DDObjects.SurveyNetworkEntity));
                    break;
                default:
                    // For unknown types, use Entity as fallback
                    entityTypes.Add(typeof(C3DDObjects.Entity));
                    break;
            }
        }
        catch
        {
            entityTypes.Add(typeof(C3DDObjects.Entity));
        }

        return entityTypes;
    }

    /// <summary>
    /// Splits on commas, trims each name and drops empty ones, so "Visible,,Layer " yields two
    /// names. ModifyDisplayComponent also uses this to split component names.
    /// </summary>
    private static List<string> ParsePropertyNames(string? propertyNameString)
    {
        var propertyNames = new List<string>();

        if (string.IsNullOrWhiteSpace(propertyNameString))
            return propertyNames;

        foreach (var name in propertyNameString.Split(','))
        {
            var trimmedName = name.Trim();
            if (!string.IsNullOrEmpty(trimmedName))
            {
                propertyNames.Add(trimmedName);
            }
        }

        return propertyNames;
    }

    /// <summary>
    /// Unlike names, values keep their empty entries, so "true,,red" yields three values with an
    /// empty middle one. The count then has to match the names exactly, and the empty value later
    /// fails in ConvertStringToType. Only a wholly blank string returns an empty list.
    /// </summary>
    private static List<string> ParsePropertyValues(string? propertyValueString)
    {
        var propertyValues = new List<string>();

        if (string.IsNullOrWhiteSpace(propertyValueString))
            return propertyValues;

        foreach (var value in propertyValueString.Split(','))
        {
            propertyValues.Add(value); // Don't trim values - they might be intentionally space-padded
        }

        return propertyValues;
    }

    /// <summary>
    /// Applies one style to each listed entity and reports a result per entity. The style comes
    /// from the collection named by collectionType alone; the entity's own type plays no part in
    /// choosing it.
    /// </summary>
    private static object SetEntityStyle(Database db, Transaction trans, string? entityId, string? styleName, string collectionType)
    {
        if (string.IsNullOrEmpty(entityId))
            throw new ArgumentException("Entity ID is required for set_entity_style operation");
        if (string.IsNullOrEmpty(styleName))
            throw new ArgumentException("Style name is required for set_entity_style operation");

        var entityIds = ParseEntityIds(db, trans, entityId, collectionType);

        // Reached only when every piece of entityId failed to convert. A partly valid list
        // proceeds with the valid ids only.
        if (entityIds.Count == 0)
            throw new ArgumentException($"No valid entity IDs found in '{entityId}'");

        // The Civil document is fetched again from db here because this handler receives the
        // database rather than the CivilDocument.
        var civilDoc = CivilDocument.GetCivilDocument(db);
        var styleCollection = GetStyleCollection(civilDoc, collectionType);
        var styleId = GetStyleIdFromCollection(styleCollection, styleName);

        if (styleId.IsNull)
            throw new ArgumentException($"Style '{styleName}' not found in collection '{collectionType}'");

        var results = new List<object>();
        int successCount = 0;
        int failureCount = 0;

        foreach (var currentEntityId in entityIds)
        {
            try
            {
                // Each entity is opened ForWrite in the shared transaction. An id that cannot be
                // opened throws here and is recorded under "Failed to access entity", and the loop
                // continues.
                var entity = trans.GetObject(currentEntityId, OpenMode.ForWrite);

                if (entity is not Autodesk.Civil.DatabaseServices.Entity civilEntity)
                {
                    results.Add(new { entityId = currentEntityId.ToString(), success = false, error = "Entity is not a Civil 3D entity" });
                    failureCount++;
                    continue;
                }

                try
                {
                    // StyleId is preferred and receives the ObjectId found above. Only when
                    // StyleId is missing or read-only is a writable StyleName given the name
                    // string; when neither exists, the entity counts as a failure.
                    var stylePropertyInfo = civilEntity.GetType().GetProperty("StyleId");
                    if (stylePropertyInfo != null && stylePropertyInfo.CanWrite)
                    {
                        stylePropertyInfo.SetValue(civilEntity, styleId);
                    }
                    else
                    {
                        var styleNameProperty = civilEntity.GetType().GetProperty("StyleName");
                        if (styleNameProperty != null && styleNameProperty.CanWrite)
                        {
                            styleNameProperty.SetValue(civilEntity, styleName);
                        }
                        else
                        {
                            throw new ArgumentException($"Cannot set style on entity type {civilEntity.GetType().Name}");
                        }
                    }

                    results.Add(new { entityId = currentEntityId.ToString(), success = true, newStyle = styleName });
                    successCount++;
                }
                catch (Exception ex)
                {
                    // A setter failure reached through reflection arrives as a
                    // TargetInvocationException, so ex.Message here may be the generic invocation
                    // text rather than the setter's own message.
                    results.Add(new { entityId = currentEntityId.ToString(), success = false, error = $"Failed to set style: {ex.Message}" });
                    failureCount++;
                }
            }
            catch (Exception ex)
            {
                results.Add(new { entityId = currentEntityId.ToString(), success = false, error = $"Failed to access entity: {ex.Message}" });
                failureCount++;
            }
        }

        // successCount plus failureCount equals totalEntities, because every id adds exactly one
        // result.
        return new
        {
            operation = "set_entity_style",
            styleName,
            collectionType,
            totalEntities = entityIds.Count,
            successCount,
            failureCount,
            results
        };
    }

    /// <summary>
    /// Sets one or more properties on a style, pairing names and values by position.
    /// "Visible,Layer" with "true,C-TOPO" sets Visible to true and Layer to C-TOPO. Each name may
    /// be a dotted path, and each pair succeeds or fails on its own.
    /// </summary>
    private static object ModifyStyleProperty(CivilDocument civilDoc, Transaction trans, string collectionType, string? styleName, string? propertyName, string? propertyValue)
    {
        if (string.IsNullOrEmpty(styleName))
            throw new ArgumentException("Style name is required for modify_style_property operation");
        if (string.IsNullOrEmpty(propertyName))
            throw new ArgumentException("Property name is required for modify_style_property operation");
        if (string.IsNullOrEmpty(propertyValue))
            throw new ArgumentException("Property value is required for modify_style_property operation");

        var propertyNames = ParsePropertyNames(propertyName);
        var propertyValues = ParsePropertyValues(propertyValue);

        if (propertyNames.Count == 0)
            throw new ArgumentException($"No valid property names found in '{propertyName}'");
        if (propertyValues.Count == 0)
            throw new ArgumentException($"No valid property values found in '{propertyValue}'");
        if (propertyNames.Count != propertyValues.Count)
            throw new ArgumentException($"Number of property names ({propertyNames.Count}) must match number of property values ({propertyValues.Count})");

        var styleCollection = GetStyleCollection(civilDoc, collectionType);
        var styleId = GetStyleIdFromCollection(styleCollection, styleName);

        if (styleId.IsNull)
            throw new ArgumentException($"Style '{styleName}' not found in collection '{collectionType}'");

        // The style is opened ForWrite once, and every path in the batch is written on it within
        // the same transaction.
        var style = trans.GetObject(styleId, OpenMode.ForWrite);
        var results = new List<object>();
        int successCount = 0;
        int failureCount = 0;

        for (int i = 0; i < propertyNames.Count; i++)
        {
            var currentPropertyName = propertyNames[i];
            var currentPropertyValue = propertyValues[i];

            try
            {
                // Navigate to sub-property if needed (e.g. SurfaceStyle.BoundaryStyle.Visible)
                var propertyParts = currentPropertyName.Split('.');
                // dynamic lets the walk start on the style and continue on whatever object each
                // step returns. It is also what allows GetDisplayStyleWithComponent to be called
                // with the current value at run time.
                dynamic currentObject = style;
                PropertyInfo? propertyInfo = null;
                string originalValueStr = "unknown";

                for (int partIndex = 0; partIndex < propertyParts.Length; partIndex++)
                {
                    var part = propertyParts[partIndex];

                    // Handle DisplayStyles access on first level
                    if (partIndex == 0 && IsViewType(part))
                    {
                        // Only the first segment may name a view, and no component is passed, so
                        // "Plan.Visible" edits the whole-view plan display style. If the lookup
                        // returns null, the segment is tried below as an ordinary property named
                        // "Plan".
                        var displayStyle = GetDisplayStyleWithComponent(currentObject, part);
                        if (displayStyle != null)
                        {
                            currentObject = displayStyle;
                            continue;
                        }
                    }

                    // Standard property access
                    var currentProp = currentObject.GetType().GetProperty(part);
                    // Property lookup is case-sensitive, so "visible" fails where "Visible" works.
                    if (currentProp == null)
                        throw new ArgumentException($"Property '{part}' not found on {currentObject.GetType().Name}");

                    // The final segment is not followed. Its current value is captured only for
                    // the report, and a getter that throws just leaves "unknown".
                    if (partIndex == propertyParts.Length - 1)
                    {
                        // We're at the last part, this is what we want to set and report on
                        propertyInfo = currentProp;
                        try
                        {
                            originalValueStr = currentProp.GetValue(currentObject)?.ToString() ?? "null";
                        }
                        catch
                        {
                            originalValueStr = "unknown";
                        }
                    }
                    else
                    {
                        if (!currentProp.CanRead)
                            throw new ArgumentException($"Property '{part}' is not readable");

                        // Each intermediate segment must be readable and non-null. For "A.B.C",
                        // the value of A is read, then B is read on that value, and C is set on
                        // B's value.
                        var nextObject = currentProp.GetValue(currentObject);
                        if (nextObject == null)
                            throw new ArgumentException($"Property '{part}' returned null, cannot navigate further");

                        currentObject = nextObject;
                    }
                }

                if (propertyInfo == null)
                    throw new ArgumentException($"Could not resolve property path '{currentPropertyName}'");

                if (!propertyInfo.CanWrite)
                    throw new ArgumentException($"Property '{currentPropertyName}' is read-only");

                // Conversion uses the declared type of the final property, so "true" becomes a
                // bool for a Boolean property and a member for an enum property. A failure throws
                // ArgumentException into this pair's catch.
                var convertedValue = ConvertStringToType(currentPropertyValue, propertyInfo.PropertyType);
                propertyInfo.SetValue(currentObject, convertedValue);

                // newValue is the converted value's text, not a re-read of the property, so it
                // does not show any adjustment the setter may make.
                results.Add(new
                {
                    propertyName = currentPropertyName,
                    propertyParts = propertyParts,
                    originalValue = originalValueStr,
                    newValue = convertedValue?.ToString(),
                    type = propertyInfo.PropertyType.Name,
                    success = true
                });
                successCount++;
            }
            catch (Exception ex)
            {
                // A failed pair records only the name and the message. Later pairs still run, and
                // earlier successful writes stay in effect.
                results.Add(new { propertyName = currentPropertyName, error = ex.Message, success = false });
                failureCount++;
            }
        }

        return new
        {
            operation = "modify_style_property",
            styleName,
            collectionType,
            totalProperties = propertyNames.Count,
            successCount,
            failureCount,
            results
        };
    }

    /// <summary>
    /// Duplicates the named style under newStyleName through StyleBase.CopyAsSibling and reports
    /// the new style's ObjectId.
    /// </summary>
    private static object CopyStyle(CivilDocument civilDoc, Transaction trans, string collectionType, string? styleName, string? newStyleName)
    {
        if (string.IsNullOrEmpty(styleName))
            throw new ArgumentException("Style name is required for copy_style operation");

        if (string.IsNullOrEmpty(newStyleName))
            throw new ArgumentException("New style name is required for copy_style operation");

        var styleCollection = GetStyleCollection(civilDoc, collectionType);
        var styleId = GetStyleIdFromCollection(styleCollection, styleName);
        
        if (styleId.IsNull)
            throw new ArgumentException($"Style '{styleName}' not found in collection '{collectionType}'");

        var style = trans.GetObject(styleId, OpenMode.ForRead);
        
        // Check if the style has a Copy method (Civil 3D styles typically do)
        if (style is not C3DStyles.StyleBase styleBase)
            throw new ArgumentException($"Style '{styleName}' is not a valid StyleBase object");

        // Any failure in the copy is rethrown as InvalidOperationException with the first
        // exception kept as inner. The client sees "Failed to copy style:" followed by the
        // original message.
        try
        {
            // Call the Copy method directly on the style object
            var copiedStyleId = styleBase.CopyAsSibling(newStyleName);

            return new
            {
                success = true,
                originalStyleName = styleName,
                newStyleName = newStyleName,
                newStyleId = copiedStyleId.ToString()
            };
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to copy style: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Reads one embedded style from the main style by name and serializes it. The lookup goes
    /// through GetEmbeddedStyle on the opened style object, and a null result is reported as not
    /// found.
    /// </summary>
    private static object GetEmbeddedStyle(
        CivilDocument civilDoc, 
        Transaction trans, 
        string collectionType, 
        string? styleName, 
        string? embeddedStyleName, 
        string[]? includeProperties)
    {
        if (string.IsNullOrEmpty(styleName))
            throw new ArgumentException("Style name is required for get_embedded_style operation");
        if (string.IsNullOrEmpty(embeddedStyleName))
            throw new ArgumentException("Embedded style name is required for get_embedded_style operation");

        var styleCollection = GetStyleCollection(civilDoc, collectionType);
        var styleId = GetStyleIdFromCollection(styleCollection, styleName);
        
        if (styleId.IsNull)
            throw new ArgumentException($"Style '{styleName}' not found in collection '{collectionType}'");

        var style = trans.GetObject(styleId, OpenMode.ForRead);
        
        // Everything in this block, including the not-found ArgumentException, is rewrapped as
        // InvalidOperationException. The client's error type is therefore
        // InvalidOperationException, with "Failed to get embedded style:" prefixed to the message.
        try
        {
            var embeddedStyle = style.GetEmbeddedStyle(embeddedStyleName);
            if (embeddedStyle == null)
                throw new ArgumentException($"Embedded style '{embeddedStyleName}' not found in style '{styleName}'");

            // Extract properties from embedded style
            if (embeddedStyle is Autodesk.AutoCAD.DatabaseServices.DBObject dbObject)
            {
                // Embedded styles that are database objects get the id, handle and style metadata
                // from ExtractStyleData. Other objects go through ExtractObjectData, which writes
                // no id or handle keys.
                return ExtractStyleData(dbObject, includeProperties);
            }
            else
            {
                // For non-DBObject embedded styles, extract properties directly
                return ExtractObjectData(embeddedStyle, includeProperties);
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get embedded style: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Reports the embedded style names a main style offers, as returned by
    /// GetAvailableEmbeddedStyles, with the concrete style class name. count is that result's own
    /// Count.
    /// </summary>
    private static object ListEmbeddedStyles(CivilDocument civilDoc, Transaction trans, string collectionType, string? styleName)
    {
        if (string.IsNullOrEmpty(styleName))
            throw new ArgumentException("Style name is required for list_embedded_styles operation");

        var styleCollection = GetStyleCollection(civilDoc, collectionType);
        var styleId = GetStyleIdFromCollection(styleCollection, styleName);
        
        if (styleId.IsNull)
            throw new ArgumentException($"Style '{styleName}' not found in collection '{collectionType}'");

        var style = trans.GetObject(styleId, OpenMode.ForRead);
        
        try
        {
            var availableEmbeddedStyles = style.GetAvailableEmbeddedStyles();
            return new
            {
                mainStyleName = styleName,
                collectionType = collectionType,
                styleClass = style.GetType().Name,
                availableEmbeddedStyles = availableEmbeddedStyles,
                count = availableEmbeddedStyles.Count
            };
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to list embedded styles: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Uses the same name/value pairing and dotted-path writing as ModifyStyleProperty, but rooted
    /// at the embedded style and without the view-type step. A first segment of "Plan" is therefore
    /// treated as an ordinary property.
    /// </summary>
    private static object ModifyEmbeddedStyleProperty(
        CivilDocument civilDoc, 
        Transaction trans, 
        string collectionType, 
        string? styleName, 
        string? embeddedStyleName, 
        string? propertyName, 
        string? propertyValue)
    {
        if (string.IsNullOrEmpty(styleName))
            throw new ArgumentException("Style name is required for modify_embedded_style_property operation");
        if (string.IsNullOrEmpty(embeddedStyleName))
            throw new ArgumentException("Embedded style name is required for modify_embedded_style_property operation");
        if (string.IsNullOrEmpty(propertyName))
            throw new ArgumentException("Property name is required for modify_embedded_style_property operation");
        if (string.IsNullOrEmpty(propertyValue))
            throw new ArgumentException("Property value is required for modify_embedded_style_property operation");

        var propertyNames = ParsePropertyNames(propertyName);
        var propertyValues = ParsePropertyValues(propertyValue);

        if (propertyNames.Count == 0)
            throw new ArgumentException($"No valid property names found in '{propertyName}'");
        if (propertyValues.Count == 0)
            throw new ArgumentException($"No valid property values found in '{propertyValue}'");
        if (propertyNames.Count != propertyValues.Count)
            throw new ArgumentException($"Number of property names ({propertyNames.Count}) must match number of property values ({propertyValues.Count})");

        var styleCollection = GetStyleCollection(civilDoc, collectionType);
        var styleId = GetStyleIdFromCollection(styleCollection, styleName);
        
        if (styleId.IsNull)
            throw new ArgumentException($"Style '{styleName}' not found in collection '{collectionType}'");

        // The main style is opened ForWrite before the embedded style is fetched, so the owner is
        // already open for write when the embedded object is changed.
        var style = trans.GetObject(styleId, OpenMode.ForWrite);
        
        // Per-property failures are caught inside the loop; only setup and the not-found check
        // reach the outer catch. Whatever reaches it comes back as InvalidOperationException, with
        // the embedded style name in the message.
        try
        {
            var embeddedStyle = style.GetEmbeddedStyle(embeddedStyleName);
            if (embeddedStyle == null)
                throw new ArgumentException($"Embedded style '{embeddedStyleName}' not found in style '{styleName}'");

            var results = new List<object>();
            int successCount = 0;
            int failureCount = 0;

            for (int i = 0; i < propertyNames.Count; i++)
            {
                var currentPropertyName = propertyNames[i];
                var currentPropertyValue = propertyValues[i];

                try
                {
                    var propertyParts = currentPropertyName.Split('.');
                    dynamic currentObject = embeddedStyle;
                    PropertyInfo? propertyInfo = null;
                    string originalValueStr = "unknown";

                    for (int partIndex = 0; partIndex < propertyParts.Length; partIndex++)
                    {
                        var part = propertyParts[partIndex];
                        // There is no display-style step here. Every segment, including the first,
                        // must be a public property of the current object, matched with exact
                        // case.
                        var currentProp = currentObject.GetType().GetProperty(part);
                        
                        if (currentProp == null)
                            throw new ArgumentException($"Property '{part}' not found on {currentObject.GetType().Name}");

                        if (partIndex == propertyParts.Length - 1)
                        {
                            propertyInfo = currentProp;
                            try
                            {
                                originalValueStr = currentProp.GetValue(currentObject)?.ToString() ?? "null";
                            }
                            catch
                            {
                                originalValueStr = "unknown";
                            }
                        }
                        else
                        {
                            if (!currentProp.CanRead)
                                throw new ArgumentException($"Property '{part}' is not readable");

                            var nextObject = currentProp.GetValue(currentObject);
                            if (nextObject == null)
                                throw new ArgumentException($"Property '{part}' returned null, cannot navigate further");

                            currentObject = nextObject;
                        }
                    }

                    if (propertyInfo == null)
                        throw new ArgumentException($"Could not resolve property path '{currentPropertyName}'");
                    if (!propertyInfo.CanWrite)
                        throw new ArgumentException($"Property '{currentPropertyName}' is read-only");

                    var convertedValue = ConvertStringToType(currentPropertyValue, propertyInfo.PropertyType);
                    propertyInfo.SetValue(currentObject, convertedValue);

                    results.Add(new
                    {
                        propertyName = currentPropertyName,
                        propertyParts = propertyParts,
                        originalValue = originalValueStr,
                        newValue = convertedValue?.ToString(),
                        type = propertyInfo.PropertyType.Name,
                        success = true
                    });
                    successCount++;
                }
                catch (Exception ex)
                {
                    results.Add(new { propertyName = currentPropertyName, error = ex.Message, success = false });
                    failureCount++;
                }
            }

            // The result repeats both style names so a client can tell which embedded style a
            // batch changed.
            return new
            {
                operation = "modify_embedded_style_property",
                mainStyleName = styleName,
                embeddedStyleName = embeddedStyleName,
                collectionType = collectionType,
                totalProperties = propertyNames.Count,
                successCount,
                failureCount,
                results
            };
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to access embedded style '{embeddedStyleName}': {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Lists which display components of a style exist for one view. Candidate names come from the
    /// view method's enum; each is probed, and only those that yield a display style are reported,
    /// with visual properties from ExtractDisplayComponentData.
    /// </summary>
    private static object ListDisplayComponents(CivilDocument civilDoc, Transaction trans, string collectionType, string? styleName, string? viewType)
    {
        if (string.IsNullOrEmpty(styleName))
            throw new ArgumentException("Style name is required for list_display_components operation");
        if (string.IsNullOrEmpty(viewType))
            throw new ArgumentException("View type is required for list_display_components operation");

        var styleCollection = GetStyleCollection(civilDoc, collectionType);
        var styleId = GetStyleIdFromCollection(styleCollection, styleName);
        
        if (styleId.IsNull)
            throw new ArgumentException($"Style '{styleName}' not found in collection '{collectionType}'");

        var style = trans.GetObject(styleId, OpenMode.ForRead);
        
        try
        {
            // An unknown view type, or a style without an enum overload, gives an empty list here,
            // leaving only the fallback below.
            var componentNames = GetKnownComponentNames(style, viewType);
            var displayStyles = new List<object>();
            
            // Try each known component name to see if it exists
            foreach (var componentName in componentNames)
            {
                try
                {
                    // Each name is probed on its own. A null result leaves that component out, and
                    // any exception while probing or reading one component skips only that
                    // component.
                    var displayStyle = GetDisplayStyleWithComponent(style, viewType, componentName);
                    if (displayStyle != null)
                    {
                        var styleObj = new
                        {
                            componentName = componentName,
                            displayStyleType = displayStyle.GetType().Name,
                            properties = ExtractDisplayComponentData(displayStyle, componentName)
                        };
                        displayStyles.Add(styleObj);
                    }
                }
                catch
                {
                    // Skip components that don't exist
                    continue;
                }
            }
            
            // If no specific components found, try to get the general display style
            if (displayStyles.Count == 0)
            {
                // When no component is found, the whole-view display style from the parameterless
                // method is reported under the name "Default". If that is also null, components is
                // an empty list and the call still succeeds.
                var displayStyle = GetDisplayStyleWithComponent(style, viewType, null);
                if (displayStyle != null)
                {
                    displayStyles.Add(new
                    {
                        componentName = "Default",
                        displayStyleType = displayStyle.GetType().Name,
                        properties = ExtractDisplayComponentData(displayStyle, "Default")
                    });
                }
            }

            // availableComponentTypes is the full enum name list, so it can be longer than
            // components when some probes returned null.
            return new
            {
                styleName = styleName,
                collectionType = collectionType,
                viewType = viewType,
                availableComponentTypes = componentNames,
                components = displayStyles
            };
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to list display components: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Reads the visual properties of one display component in one view. componentName is passed
    /// through as one string and is not split on commas.
    /// </summary>
    private static object GetDisplayComponentProperties(
        CivilDocument civilDoc, 
        Transaction trans, 
        string collectionType, 
        string? styleName, 
        string? viewType, 
        string? componentName)
    {
        if (string.IsNullOrEmpty(styleName))
            throw new ArgumentException("Style name is required for get_display_component_properties operation");
        if (string.IsNullOrEmpty(viewType))
            throw new ArgumentException("View type is required for get_display_component_properties operation");
        if (string.IsNullOrEmpty(componentName))
            throw new ArgumentException("Component name is required for get_display_component_properties operation");

        var styleCollection = GetStyleCollection(civilDoc, collectionType);
        var styleId = GetStyleIdFromCollection(styleCollection, styleName);
        
        if (styleId.IsNull)
            throw new ArgumentException($"Style '{styleName}' not found in collection '{collectionType}'");

        var style = trans.GetObject(styleId, OpenMode.ForRead);
        
        try
        {
            // An unrecognised component name gives null and is reported as not found.
            var displayStyle = GetDisplayStyleWithComponent(style, viewType, componentName);
            // Null covers an unknown component, an unknown view and a style with no matching
            // display method. The ArgumentException thrown here is rewrapped as
            // InvalidOperationException by the catch below.
            if (displayStyle == null)
                throw new ArgumentException($"Display style for component '{componentName}' and view type '{viewType}' not found on style '{styleName}'");

            var data = ExtractDisplayComponentData(displayStyle, componentName);
            return new
            {
                styleName = styleName,
                collectionType = collectionType,
                viewType = viewType,
                componentName = componentName,
                properties = data
            };
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get display component properties: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Applies property changes to one or more display components of one view in a single batch.
    /// Components and properties are split with ParsePropertyNames and values with
    /// ParsePropertyValues. The pairing rules below decide which value each component and property
    /// receives, and every outcome is recorded separately.
    /// </summary>
    private static object ModifyDisplayComponent(
        CivilDocument civilDoc,
        Transaction trans,
        string collectionType,
        string? styleName,
        string? viewType,
        string? componentName,
        string? propertyName,
        string? propertyValue)
    {
        if (string.IsNullOrEmpty(styleName))
            throw new ArgumentException("Style name is required for modify_display_component operation");
        if (string.IsNullOrEmpty(viewType))
            throw new ArgumentException("View type is required for modify_display_component operation");
        if (string.IsNullOrEmpty(componentName))
            throw new ArgumentException("Component name is required for modify_display_component operation");
        if (string.IsNullOrEmpty(propertyName))
            throw new ArgumentException("Property name is required for modify_display_component operation");
        if (string.IsNullOrEmpty(propertyValue))
            throw new ArgumentException("Property value is required for modify_display_component operation");

        // With components "Triangles,Boundary", property "Visible" and value "false", both
        // components get false. With values "true,false", Triangles gets true and Boundary false.
        // With properties "Visible,Color" and values "true,red", each component gets both
        // settings. One property with three values for two components is rejected.
        var componentNames = ParsePropertyNames(componentName);
        var propertyNames = ParsePropertyNames(propertyName);
        var propertyValues = ParsePropertyValues(propertyValue);

        if (componentNames.Count == 0)
            throw new ArgumentException($"No valid component names found in '{componentName}'");
        if (propertyNames.Count == 0)
            throw new ArgumentException($"No valid property names found in '{propertyName}'");
        if (propertyValues.Count == 0)
            throw new ArgumentException($"No valid property values found in '{propertyValue}'");

        // Handle different scenarios:
        // 1. Single property + single value = apply to all components
        // 2. Multiple properties + matching values = set different properties on all components
        if (propertyNames.Count == 1)
        {
            // Single property name
            if (propertyValues.Count != 1 && propertyValues.Count != componentNames.Count)
                throw new ArgumentException($"For single property '{propertyNames[0]}', values must be single (apply to all components) or match component count ({componentNames.Count}). Got {propertyValues.Count} values.");
        }
        else
        {
            // Multiple property names - must match value count exactly
            if (propertyValues.Count != propertyNames.Count)
                throw new ArgumentException($"For multiple properties, number of property names ({propertyNames.Count}) must match number of property values ({propertyValues.Count})");
        }

        // Value counts are checked before the style is looked up, so a malformed batch never opens
        // the style for write.
        var styleCollection = GetStyleCollection(civilDoc, collectionType);
        var styleId = GetStyleIdFromCollection(styleCollection, styleName);

        if (styleId.IsNull)
            throw new ArgumentException($"Style '{styleName}' not found in collection '{collectionType}'");

        // The style is opened ForWrite once, and every component's display style is fetched from
        // this same object.
        var style = trans.GetObject(styleId, OpenMode.ForWrite);
        var results = new List<object>();
        int successCount = 0;
        int failureCount = 0;

        // For each component
        for (int componentIndex = 0; componentIndex < componentNames.Count; componentIndex++)
        {
            var currentComponentName = componentNames[componentIndex];

            try
            {
                // A null here marks only this component as failed; the other components in the
                // batch are still processed.
                var displayStyle = GetDisplayStyleWithComponent(style, viewType, currentComponentName);
                if (displayStyle == null)
                {
                    results.Add(new
                    {
                        componentName = currentComponentName,
                        error = $"Display style for component '{currentComponentName}' and view type '{viewType}' not found on style '{styleName}'",
                        success = false
                    });
                    failureCount++;
                    continue;
                }

                // Apply properties
                if (propertyNames.Count == 1)
                {
                    // Single property name - might have single value or multiple values (one per component)
                    var currentPropertyName = propertyNames[0];
                    // With one value, every component shares it. Otherwise the component's
                    // position picks its value, and the earlier count check keeps that index in
                    // range.
                    var currentPropertyValue = propertyValues.Count == 1 ? propertyValues[0] : propertyValues[componentIndex];

                    try
                    {
                        // Lookup on the display style is exact-case, and this branch does not
                        // follow dotted paths, so "visible" or "A.B" fails for this component.
                        var propInfo = displayStyle.GetType().GetProperty(currentPropertyName);
                        if (propInfo == null)
                            throw new ArgumentException($"Property '{currentPropertyName}' not found on component '{currentComponentName}'");
                        if (!propInfo.CanWrite)
                            throw new ArgumentException($"Property '{currentPropertyName}' is read-only");

                        var originalValue = "unknown";
                        try
                        {
                            originalValue = propInfo.GetValue(displayStyle)?.ToString() ?? "null";
                        }
                        catch
                        {
                            originalValue = "unknown";
                        }

                        // ConvertStringToType picks the conversion from the property's declared
                        // type. A Boolean property needs true or false, and an AutoCAD Color
                        // property sends the text through Civil3DUtils.
                        var convertedValue = ConvertStringToType(currentPropertyValue, propInfo.PropertyType);
                        propInfo.SetValue(displayStyle, convertedValue);

                        results.Add(new
                        {
                            componentName = currentComponentName,
                            propertyName = currentPropertyName,
                            originalValue = originalValue,
                            newValue = convertedValue?.ToString(),
                            type = propInfo.PropertyType.Name,
                            success = true
                        });
                        successCount++;
                    }
                    catch (Exception ex)
                    {
                        results.Add(new
                        {
                            componentName = currentComponentName,
                            propertyName = currentPropertyName,
                            error = ex.Message,
                            success = false
                        });
                        failureCount++;
                    }
                }
                else
                {
                    // Multiple property names - set each property with corresponding value
                    for (int propIndex = 0; propIndex < propertyNames.Count; propIndex++)
                    {
                        // Each property takes the value at its own position, and the same list is
                        // reused for every component, so components cannot receive different
                        // values in this mode.
                        var currentPropertyName = propertyNames[propIndex];
                        var currentPropertyValue = propertyValues[propIndex];

                        try
                        {
                            var propInfo = displayStyle.GetType().GetProperty(currentPropertyName);
                            if (propInfo == null)
                                throw new ArgumentException($"Property '{currentPropertyName}' not found on component '{currentComponentName}'");
                            if (!propInfo.CanWrite)
                                throw new ArgumentException($"Property '{currentPropertyName}' is read-only");

                            var originalValue = "unknown";
                            try
                            {
                                originalValue = propInfo.GetValue(displayStyle)?.ToString() ?? "null";
                            }
                            catch
                            {
                                originalValue = "unknown";
                            }

                            var convertedValue = ConvertStringToType(currentPropertyValue, propInfo.PropertyType);
                            propInfo.SetValue(displayStyle, convertedValue);

                            results.Add(new
                            {
                                componentName = currentComponentName,
                                propertyName = currentPropertyName,
                                originalValue = originalValue,
                                newValue = convertedValue?.ToString(),
                                type = propInfo.PropertyType.Name,
                                success = true
                            });
                            successCount++;
                        }
                        catch (Exception ex)
                        {
                            results.Add(new
                            {
                                componentName = currentComponentName,
                                propertyName = currentPropertyName,
                                error = ex.Message,
                                success = false
                            });
                            failureCount++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                results.Add(new
                {
                    componentName = currentComponentName,
                    error = $"Failed to access component: {ex.Message}",
                    success = false
                });
                failureCount++;
            }
        }

        // totalPropertyOperations counts recorded outcomes. Two components with three properties
        // each give six when both resolve, but a component whose display style is missing adds one
        // failure instead of three.
        return new
        {
            operation = "modify_display_component",
            styleName,
            collectionType,
            viewType,
            totalComponents = componentNames.Count,
            totalPropertyOperations = successCount + failureCount,
            successCount,
            failureCount,
            results
        };
    }

    /// <summary>
    /// Maps a collection name to a collection from the drawing's StylesRoot. Both the underscored
    /// and the joined spelling are accepted and case is ignored, so "Surface_Styles" and
    /// "surfacestyles" both resolve. The result is returned as object, and callers use it only
    /// through reflection or IEnumerable.
    /// </summary>
    private static object GetStyleCollection(CivilDocument civilDoc, string collectionType)
    {
        C3DStyles.StylesRoot styles = civilDoc.Styles;

        // The three pressure network collections come from StylesRootPressurePipesExtension
        // methods rather than StylesRoot properties, and label_styles comes from
        // LabelStyleUtils.GetAllLabelStyleIds. An unrecognised name throws ArgumentException,
        // which the caller reports as an error object.
        return collectionType.ToLower() switch
        {
            "alignment_styles" or "alignmentstyles" => styles.AlignmentStyles,
            "surface_styles" or "surfacestyles" => styles.SurfaceStyles,
            "parcel_styles" or "parcelstyles" => styles.ParcelStyles,
            "point_styles" or "pointstyles" => styles.PointStyles,
            "profile_styles" or "profilestyles" => styles.ProfileStyles,
            "profile_view_styles" or "profileviewstyles" => styles.ProfileViewStyles,
            "section_styles" or "sectionstyles" => styles.SectionStyles,
            "section_view_styles" or "sectionviewstyles" => styles.SectionViewStyles,
            "samplelinestyles" or "sample_line_styles" => styles.SampleLineStyles,
            "pipe_styles" or "pipestyles" => styles.PipeStyles,
            "structure_styles" or "structurestyles" => styles.StructureStyles,
            "pressurepipestyles" or "pressure_pipe_styles" => C3DStyles.StylesRootPressurePipesExtension.GetPressurePipeStyles(styles),
            "pressure_fitting_styles" or "pressurefittingstyles" => C3DStyles.StylesRootPressurePipesExtension.GetPressureFittingStyles(styles),
            "pressure_appurtenance_styles" or "pressureappurtenancestyles" => C3DStyles.StylesRootPressurePipesExtension.GetPressureAppurtenanceStyles(styles),
            "corridor_styles" or "corridorstyles" => styles.CorridorStyles,
            "assembly_styles" or "assemblystyles" => styles.AssemblyStyles,
            "intersection_styles" or "intersectionstyles" => styles.IntersectionStyles,
            "grading_styles" or "gradingstyles" => styles.GradingStyles,
            "catchment_styles" or "catchmentstyles" => styles.CatchmentStyles,
            "surveyfigurestyles" or "survey_figure_styles" => styles.SurveyFigureStyles,
            "surveynetworkstyles" or "survey_network_styles" => styles.SurveyNetworkStyles,
            "marker_styles" or "markerstyles" => styles.MarkerStyles,
            "feature_line_styles" or "featurelinestyles" => styles.FeatureLineStyles,
            "masshaullinestyles" or "mass_haul_line_styles" => styles.MassHaulLineStyles,
            "masshaulviewstyles" or "mass_haul_view_styles" => styles.MassHaulViewStyles,
            "matchlinestyles" or "match_line_styles" => styles.MatchLineStyles,
            "viewframestyles" or "view_frame_styles" => styles.ViewFrameStyles,
            "sheet_styles" or "sheetstyles" => styles.SheetStyles,
            "buildingsitestyles" or "building_site_styles" => styles.BuildingSiteStyles,
            "cant_view_styles" or "cantviewstyles" => styles.CantViewStyles,
            "superelevation_view_styles" or "superelevationviewstyles" => styles.SuperelevationViewStyles,
            "pointcloudstyles" or "point_cloud_styles" => styles.PointCloudStyles,
            "slopepatternstyles" or "slope_pattern_styles" => styles.SlopePatternStyles,
            "projectionstyles" or "projection_styles" => styles.ProjectionStyles,
            "interference_styles" or "interferencestyles" => styles.InterferenceStyles,
            "link_styles" or "linkstyles" => styles.LinkStyles,
            "shape_styles" or "shapestyles" => styles.ShapeStyles,
            "code_set_styles" or "codesetstyles" => styles.CodeSetStyles,
            "label_styles" or "labelstyles" => Civil.Mcp.C3DUtil.LabelStyleUtils.GetAllLabelStyleIds(),
            "table_styles" or "tablestyles" => styles.TableStyles,
            "band_styles" or "bandstyles" => styles.BandStyles,
            _ => throw new ArgumentException($"Unknown collection type: {collectionType}")
        };
    }

    /// <summary>
    /// Looks the style up through the collection's string indexer, or by name in a plain id
    /// collection; any failure, including "not found", gives ObjectId.Null.
    /// </summary>
    private static ObjectId GetStyleIdFromCollection(object collection, string styleName)
    {
        // Try Item property with string parameter
        var itemProperty = collection.GetType().GetProperty("Item", new[] { typeof(string) });
        // When a string indexer exists, the IEnumerable scan below is not tried, even if the
        // indexer throws or returns something other than an ObjectId.
        if (itemProperty != null)
        {
            try
            {
                // Name matching here is whatever the collection's indexer does, whereas the scan
                // below compares names ignoring case.
                var result = itemProperty.GetValue(collection, new object[] { styleName });
                if (result is ObjectId objectId)
                {
                    return objectId;
                }
            }
            catch
            {
                // Style not found in the collection
            }
        }
        // The label styles come as a plain id collection without that indexer: their names are read.
        else if (collection is System.Collections.IEnumerable ids)
        {
            // Each id is opened with GetObject, which relies on the caller's open transaction. The
            // first StyleBase whose Name matches ignoring case wins, and ids that are not
            // StyleBase objects are skipped.
            foreach (ObjectId id in ids)
                if (id.GetObject(OpenMode.ForRead) is C3DStyles.StyleBase style && style.Name.Equals(styleName, StringComparison.OrdinalIgnoreCase))
                    return id;
        }

        return ObjectId.Null;
    }

    /// <summary>
    /// Builds the key/value map for one style. Identity keys come first, then StyleBase metadata,
    /// then either the requested property paths or every public property that passes
    /// IsPropertySafeToSerialize; finally FilterProperties trims the map to the requested keys.
    /// </summary>
    private static object ExtractStyleData(DBObject style, string[]? includeProperties)
    {
        var data = new Dictionary<string, object?>
        {
            ["object_id"] = style.ObjectId.ToString(),
            ["handle"] = style.Handle.ToString(),
            ["type"] = style.GetType().Name
        };

        // Add common Civil 3D style properties
        if (style is C3DStyles.StyleBase civilStyle)
        {
            // name and the four metadata keys are lowercase snake-case. A missing or unreadable
            // metadata property becomes an empty string rather than being left out.
            data["name"] = civilStyle.Name;
            // Only include safe properties on StyleBase - skip potentially unmanaged ones like IsModified
            data["created_by"] = GetSafePropertyValue(civilStyle, "CreatedBy") ?? "";
            data["modified_by"] = GetSafePropertyValue(civilStyle, "ModifiedBy") ?? "";
            data["date_created"] = GetSafePropertyValue(civilStyle, "DateCreated") ?? "";
            data["date_modified"] = GetSafePropertyValue(civilStyle, "DateModified") ?? "";
        }

        // Add specific properties if requested - use safer reflection
        if (includeProperties != null && includeProperties.Length > 0)
        {
            foreach (var prop in includeProperties)
            {
                // The lowercase check skips paths that duplicate a key already filled. Requesting
                // "Name" finds "name" present, so it is not read again, and FilterProperties later
                // returns the "name" value under the key "Name". Paths that resolve to null are
                // left out.
                if (!data.ContainsKey(prop.ToLower()))
                {
                    var value = GetSafePropertyValue(style, prop);
                    if (value != null)
                        data[prop] = value;
                }
            }
        }
        else
        {
            // Include all safely readable properties using reflection
            var properties = style.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var prop in properties)
            {
                // Keys are compared in lowercase, so the Name property is skipped because "name"
                // exists. A CreatedBy property, if the type has one, still gets its own key, since
                // "createdby" differs from "created_by". A getter that throws just leaves its
                // property out.
                if (prop.CanRead && !data.ContainsKey(prop.Name.ToLower()) &&
                    IsPropertySafeToSerialize(prop))
                {
                    try
                    {
                        var value = prop.GetValue(style);
                        var serializableValue = ConvertToSerializableValue(value);
                        if (serializableValue != null)
                            data[prop.Name] = serializableValue;
                    }
                    catch
                    {
                        // Skip properties that can't be accessed or serialized
                    }
                }
            }
        }

        // With includeProperties set, this drops object_id, handle, type and the metadata unless
        // they are requested by name. Without it, the whole map is returned.
        return FilterProperties(data, includeProperties);
    }

    /// <summary>
    /// Has the same shape as ExtractStyleData, for objects that are not database objects. Only type
    /// and name are filled up front, and no id or handle keys are written.
    /// </summary>
    private static object ExtractObjectData(object obj, string[]? includeProperties)
    {
        var data = new Dictionary<string, object?>
        {
            ["type"] = obj.GetType().Name
        };

        // Try to get common properties safely
        var nameValue = GetSafePropertyValue(obj, "Name");
        if (nameValue != null)
            data["name"] = nameValue;

        // Add specific properties if requested
        if (includeProperties != null && includeProperties.Length > 0)
        {
            foreach (var prop in includeProperties)
            {
                if (!data.ContainsKey(prop.ToLower()))
                {
                    var value = GetSafePropertyValue(obj, prop);
                    if (value != null)
                        data[prop] = value;
                }
            }
        }
        else
        {
            // Include all safely readable properties using reflection
            var properties = obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var prop in properties)
            {
                if (prop.CanRead && !data.ContainsKey(prop.Name.ToLower()) &&
                    IsPropertySafeToSerialize(prop))
                {
                    try
                    {
                        var value = prop.GetValue(obj);
                        var serializableValue = ConvertToSerializableValue(value);
                        if (serializableValue != null)
                            data[prop.Name] = serializableValue;
                    }
                    catch
                    {
                        // Skip properties that can't be accessed or serialized
                    }
                }
            }
        }

        return FilterProperties(data, includeProperties);
    }

    /// <summary>
    /// A style passes when every filter whose key resolves to a value matches. Keys that name no
    /// property, or resolve to null, are ignored rather than excluding the style, and an empty or
    /// absent filter set passes everything.
    /// </summary>
    private static bool ApplyFilters(DBObject style, Dictionary<string, object>? filters)
    {
        if (filters == null || filters.Count == 0)
            return true;

        try
        {
            foreach (var filter in filters)
            {
                // Keys are property paths read through GetSafePropertyValue, so dotted and
                // view-prefixed paths work as filter keys too. The value compared is the text of
                // its serialized form.
                var propertyValue = GetSafePropertyValue(style, filter.Key);
                if (propertyValue != null)
                {
                    // Handle JsonElement values from System.Text.Json
                    var filterValue = ExtractStringFromFilterValue(filter.Value);
                    var propertyStr = propertyValue?.ToString();

                    if (filterValue != null && propertyStr != null)
                    {
                        // A * becomes .* in an anchored, case-insensitive pattern, so "*EG*" turns
                        // into ^.*EG.*$ and matches "Existing EG Surface". Other regex characters
                        // are escaped first and match literally.
                        if (filterValue.Contains("*"))
                        {
                            var pattern = "^" + Regex.Escape(filterValue).Replace("\\*", ".*") + "$";
                            if (!Regex.IsMatch(propertyStr, pattern, RegexOptions.IgnoreCase))
                                return false;
                        }
                        else
                        {
                            // Without a star, the comparison is whole-string and case-insensitive,
                            // so "eg" does not match "EG Surface".
                            if (!propertyStr.Equals(filterValue, StringComparison.OrdinalIgnoreCase))
                                return false;
                        }
                    }
                }
            }
            return true;
        }
        catch (Exception)
        {
            // Any exception while filtering keeps the style in the list instead of dropping it.
            return true; // If filtering fails, include the item
        }
    }

    /// <summary>
    /// Turns a filter value into comparable text; System.Text.Json hands these values over as
    /// JsonElement. Strings come out unquoted, booleans as lowercase true or false, and arrays and
    /// objects as their raw JSON text. A JSON null yields null, so that filter is skipped.
    /// </summary>
    private static string? ExtractStringFromFilterValue(object? filterValue)
    {
        if (filterValue == null)
            return null;

        try
        {
            // Handle JsonElement from System.Text.Json
            if (filterValue is JsonElement jsonElement)
            {
                // A number goes through decimal, so 5 becomes "5". A number too large for decimal
                // throws, is caught below, and that filter then has no value and is ignored.
                return jsonElement.ValueKind switch
                {
                    JsonValueKind.String => jsonElement.GetString(),
                    JsonValueKind.Number => jsonElement.GetDecimal().ToString(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    JsonValueKind.Null => null,
                    _ => jsonElement.ToString()
                };
            }
            
            // For other types, use standard ToString()
            return filterValue.ToString();
        }
        catch
        {
            return null;
        }
    }

    private static object? GetProperty(object obj, string propertyName)
    {
        try
        {
            var property = obj.GetType().GetProperty(propertyName);
            if (property != null)
                return property.GetValue(obj);

            // Try as method
            var method = obj.GetType().GetMethod(propertyName, Type.EmptyTypes);
            if (method != null)
                return method.Invoke(obj, null);

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads a property path and returns it in serializable form, or null when any step is missing,
    /// unreadable, null or throws. For "Plan.Triangles.Visible", the first two segments become one
    /// display style lookup via GetDisplayStyleWithComponent, then Visible is read on that object.
    /// A lone "Plan" returns the serialized whole-view display style.
    /// </summary>
    private static object? GetSafePropertyValue(object obj, string propertyName)
    {
        try
        {
            // Check if this is a multi-level property (contains dots)
            var parts = propertyName.Split('.');
            object current = obj;

            // Navigate through each level of the property path
            for (int i = 0; i < parts.Length; i++)
            {
                var part = parts[i];

                // Check if we're dealing with DisplayStyles collection at first level
                if (i == 0 && IsViewType(part))
                {
                    // The view segment consumes the next segment as its component name. If that
                    // lookup gives null, the view segment is retried below as an ordinary
                    // property, and the component segment is then read normally after it.
                    if (i + 1 < parts.Length)
                    {
                        var nextPart = parts[i + 1];
                        var displayStyle = GetDisplayStyleWithComponent(current, part, nextPart);
                        if (displayStyle != null)
                        {
                            current = displayStyle;
                            i++; // skip next part
                            continue;
                        }
                    }
                    else
                    {
                        var displayStyle = GetDisplayStyleWithComponent(current, part);
                        if (displayStyle != null)
                        {
                            current = displayStyle;
                            continue;
                        }
                    }
                }

                // Standard property access
                var property = current.GetType().GetProperty(part);
                // Lookup is case-sensitive, matching C# property names exactly.
                if (property == null)
                    return null;

                if (!property.CanRead)
                    return null;

                var value = property.GetValue(current);
                if (value == null)
                    return null;

                current = value;
            }

            // The final value passes through ConvertToSerializableValue, so callers get strings,
            // primitives, lists or small dictionaries rather than live AutoCAD objects.
            return ConvertToSerializableValue(current);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Decides which properties the bulk reflection loops may read. It rejects IntPtr members,
    /// types whose name contains UnmanagedObject, anything from the AutoCAD Colors,
    /// GraphicsInterface, Geometry or Runtime namespaces, and any other AutoCAD class except
    /// string. AutoCAD structs such as ObjectId and Civil types still pass. Color is rejected here,
    /// which is why ExtractDisplayComponentData reads it by name.
    /// </summary>
    private static bool IsPropertySafeToSerialize(PropertyInfo property)
    {
        var type = property.PropertyType;

        // Skip known problematic types that contain unmanaged references
        if (type == typeof(IntPtr) || type == typeof(IntPtr?) ||
            type.Name.Contains("UnmanagedObject") ||
            type.FullName?.Contains("Autodesk.AutoCAD.Colors") == true ||
            type.FullName?.Contains("Autodesk.AutoCAD.GraphicsInterface") == true ||
            type.FullName?.Contains("Autodesk.AutoCAD.Geometry") == true ||
            type.FullName?.Contains("Autodesk.AutoCAD.Runtime") == true)
            return false;

        // Skip complex Civil 3D object types that might have circular references
        if (type.IsClass && type != typeof(string) &&
            type.FullName?.StartsWith("Autodesk.AutoCAD") == true)
            return false;

        return true;
    }

    /// <summary>
    /// Values are expanded through depth 3, and anything deeper becomes its ToString text.
    /// Primitives, strings, decimals, dates and Guids pass through; enums become names; ObjectId
    /// and Handle become text by type name. AutoCAD and Civil types are handled before the
    /// collection branch, so such a type that is also enumerable is never expanded into a list.
    /// </summary>
    private static object? ConvertToSerializableValue(object? value, int depth = 0)
    {
        if (value == null)
            return null;

        // Prevent infinite recursion
        if (depth > 3)
            return value.ToString();

        var type = value.GetType();

        // Handle primitive types and common .NET types that are safe
        if (type.IsPrimitive || type == typeof(string) || type == typeof(decimal) ||
            type == typeof(DateTime) || type == typeof(Guid))
            return value;

        // Handle enums
        if (type.IsEnum)
            return value.ToString();

        // Handle Nullable types
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
            return ConvertToSerializableValue(value, depth + 1);

        // Handle ObjectId specifically
        if (type.Name == "ObjectId")
            return value.ToString();

        // Handle Handle specifically
        if (type.Name == "Handle")
            return value.ToString();

        // Handle common AutoCAD/Civil 3D types that are safe
        if (type.FullName?.Contains("Autodesk.AutoCAD.Colors") == true)
        {
            // For Color objects, try to extract basic color info safely
            try
            {
                // A color object is reduced to its ColorIndex. A color type without that property
                // falls through to the AutoCAD branch below and comes back as its type name and
                // text.
                var colorProperty = type.GetProperty("ColorIndex");
                if (colorProperty != null)
                {
                    return new { Color = colorProperty.GetValue(value), Type = "AutoCAD_Color" };
                }
            }
            catch
            {
                return new { Type = "AutoCAD_Color", Value = value.ToString() };
            }
        }

        // Handle other AutoCAD/Civil 3D complex types - try to extract key info
        if (type.FullName?.StartsWith("Autodesk.AutoCAD") == true ||
            type.FullName?.StartsWith("Autodesk.Civil") == true)
        {
            // Try to extract key properties from style objects
            if (type.Name.Contains("Style") && depth < 2)
            {
                // Only types whose name contains Style, at depth 0 or 1, get this summary. It
                // reads Visible, Color, Layer, Linetype and Lineweight when present, with Color
                // recursing one level deeper. An exception part-way keeps the keys already filled.
                var result = new Dictionary<string, object?>
                {
                    ["type"] = type.Name,
                    ["value"] = value.ToString() ?? "null"
                };

                // Try to extract common style properties safely
                try
                {
                    var visibleProperty = type.GetProperty("Visible");
                    if (visibleProperty != null && visibleProperty.CanRead)
                    {
                        var visible = visibleProperty.GetValue(value);
                        result["visible"] = visible?.ToString() ?? "unknown";
                    }

                    var colorProperty = type.GetProperty("Color");
                    if (colorProperty != null && colorProperty.CanRead)
                    {
                        var color = colorProperty.GetValue(value);
                        if (color != null)
                        {
                            var colorInfo = ConvertToSerializableValue(color, depth + 1);
                            if (colorInfo != null)
                                result["color"] = colorInfo;
                        }
                    }

                    var layerProperty = type.GetProperty("Layer");
                    if (layerProperty != null && layerProperty.CanRead)
                    {
                        var layer = layerProperty.GetValue(value);
                        result["layer"] = layer?.ToString() ?? "unknown";
                    }

                    var linetypeProperty = type.GetProperty("Linetype");
                    if (linetypeProperty != null && linetypeProperty.CanRead)
                    {
                        var linetype = linetypeProperty.GetValue(value);
                        result["linetype"] = linetype?.ToString() ?? "unknown";
                    }

                    var lineweightProperty = type.GetProperty("Lineweight");
                    if (lineweightProperty != null && lineweightProperty.CanRead)
                    {
                        var lineweight = lineweightProperty.GetValue(value);
                        result["lineweight"] = lineweight?.ToString() ?? "unknown";
                    }
                }
                catch
                {
                    // If extracting properties fails, return basic type info
                }

                return result;
            }

            // For other AutoCAD/Civil 3D types, just return type info
            return new { Type = type.Name, Value = value.ToString() };
        }

        // Handle collections - limit depth to avoid issues
        if (value is System.Collections.IEnumerable enumerable && type != typeof(string) && depth < 2)
        {
            // Collections outside the Autodesk namespaces, at depth 0 or 1, become lists of their
            // first ten non-null converted items, so a 15-item List<int> returns items 0 to 9. At
            // depth 2 or 3, a collection falls through to its ToString text.
            var list = new List<object?>();
            foreach (var item in enumerable)
            {
                var serializedItem = ConvertToSerializableValue(item, depth + 1);
                if (serializedItem != null)
                    list.Add(serializedItem);
                if (list.Count >= 10) break; // Limit collection size
            }
            return list;
        }

        // For other types, return string representation
        return value.ToString();
    }

    /// <summary>
    /// Keeps only the requested keys, matching case-insensitively but writing each key as the
    /// caller spelled it: requesting "NAME" returns the "name" value under "NAME". Requested keys
    /// with no entry are omitted, and when nothing is requested the map is returned unchanged.
    /// </summary>
    private static object FilterProperties(Dictionary<string, object?> data, string[]? includeProperties)
    {
        if (includeProperties == null || includeProperties.Length == 0)
            return data;

        var filtered = new Dictionary<string, object?>();
        foreach (var prop in includeProperties)
        {
            var key = data.Keys.FirstOrDefault(k => k.Equals(prop, StringComparison.OrdinalIgnoreCase));
            if (key != null)
                filtered[prop] = data[key];
        }
        return filtered;
    }

    /// <summary>
    /// Converts one value's text to a property's declared type, throwing ArgumentException on any
    /// failure so the batch loops can record it per item. Blank text is rejected and strings are
    /// kept untrimmed. int, double and float are parsed with the current culture, bool takes true
    /// or false in any case, enums are matched ignoring case, and the AutoCAD Color class goes
    /// through Civil3DUtils.
    /// </summary>
    private static object? ConvertStringToType(string value, Type targetType)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("Value cannot be null or empty");

        if (targetType == null)
            throw new ArgumentException("Target type cannot be null");

        try
        {
            // Handle basic primitive types with explicit parsing
            if (targetType == typeof(string))
                return value;

            if (targetType == typeof(int))
                return int.Parse(value);

            if (targetType == typeof(double))
                return double.Parse(value);

            if (targetType == typeof(bool))
                return bool.Parse(value);

            if (targetType == typeof(float))
                return float.Parse(value);

            // Handle enum types
            if (targetType.IsEnum)
                return Enum.Parse(targetType, value, true);

            // Special handling for AutoCAD Color type
            if (targetType.FullName == "Autodesk.AutoCAD.Colors.Color")
                return Civil.Mcp.C3DUtil.Civil3DUtils.ConvertStringToAutoCADColor(value);

            // Handle Nullable types
            if (targetType.IsGenericType && targetType.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                // For Nullable<int>, the text is converted as a plain int. Blank text is rejected
                // first, so null cannot be assigned this way.
                var underlyingType = Nullable.GetUnderlyingType(targetType);
                if (underlyingType != null)
                    return ConvertStringToType(value, underlyingType);
            }

            // As a last resort, try JSON deserialization for complex types
            try
            {
                // Any other type must be given as JSON: a short property accepts "5", and a
                // class-typed property needs a JSON object. The text "null" deserializes to null
                // and is rejected.
                var jsonValue = JsonSerializer.Deserialize(value, targetType);
                return jsonValue ?? throw new ArgumentException($"Deserialization resulted in null for type {targetType.Name}");
            }
            catch (JsonException jsonEx)
            {
                throw new ArgumentException($"Cannot deserialize '{value}' to type {targetType.Name}: {jsonEx.Message}");
            }
        }
        catch (FormatException ex)
        {
            // int.Parse("12.5") raises FormatException and int.Parse("99999999999") raises
            // OverflowException. Both come back as ArgumentException naming the value and the
            // target type.
            throw new ArgumentException($"Cannot convert '{value}' to type {targetType.Name}: Invalid format. {ex.Message}");
        }
        catch (OverflowException ex)
        {
            throw new ArgumentException($"Cannot convert '{value}' to type {targetType.Name}: Value out of range. {ex.Message}");
        }
        catch (ArgumentException)
        {
            // Re-throw ArgumentException as-is
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, such as an exception from the Color conversion helper, becomes an
            // ArgumentException with the first exception kept as inner.
            throw new ArgumentException($"Cannot convert '{value}' to type {targetType.Name}: {ex.Message}", ex);
        }
    }

    // Helper methods for display styles (extending existing pattern)
    private static object ExtractDisplayStyleData(object displayStyle, string viewType, string[]? includeProperties)
    {
        var data = new Dictionary<string, object?>
        {
            ["view_type"] = viewType,
            ["type"] = displayStyle.GetType().Name
        };

        // Extract properties from display style object
        if (includeProperties != null && includeProperties.Length > 0)
        {
            foreach (var prop in includeProperties)
            {
                var value = GetSafePropertyValue(displayStyle, prop);
                if (value != null)
                    data[prop] = value;
            }
        }
        else
        {
            // Include all safely readable properties using reflection
            var properties = displayStyle.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var prop in properties)
            {
                if (prop.CanRead && IsPropertySafeToSerialize(prop))
                {
                    try
                    {
                        var value = prop.GetValue(displayStyle);
                        var serializableValue = ConvertToSerializableValue(value);
                        if (serializableValue != null)
                            data[prop.Name] = serializableValue;
                    }
                    catch
                    {
                        // Skip properties that can't be accessed or serialized
                    }
                }
            }
        }

        return data;
    }

    /// <summary>
    /// Builds the property map for one display component. The seven common visual properties are
    /// read first through GetSafePropertyValue, which skips the type filter, so Color still appears
    /// as its color index. Then every other public property that passes IsPropertySafeToSerialize
    /// is added.
    /// </summary>
    private static object ExtractDisplayComponentData(object displayStyle, string componentName)
    {
        var data = new Dictionary<string, object?>
        {
            ["component_name"] = componentName,
            ["type"] = displayStyle.GetType().Name
        };

        // Extract common display component properties
        var commonProps = new[] { "Visible", "Layer", "Color", "Linetype", "Lineweight", "LinetypeScale", "PlotStyle" };
        foreach (var prop in commonProps)
        {
            var value = GetSafePropertyValue(displayStyle, prop);
            if (value != null)
                data[prop] = value;
        }

        // Include all other safely readable properties
        var properties = displayStyle.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
        foreach (var prop in properties)
        {
            // The key check here is exact-case, unlike the lowercase check in ExtractStyleData,
            // because the common property names are stored with their real casing.
            if (prop.CanRead && !data.ContainsKey(prop.Name) && IsPropertySafeToSerialize(prop))
            {
                try
                {
                    var value = prop.GetValue(displayStyle);
                    var serializableValue = ConvertToSerializableValue(value);
                    if (serializableValue != null)
                        data[prop.Name] = serializableValue;
                }
                catch
                {
                    // Skip properties that can't be accessed or serialized
                }
            }
        }

        return data;
    }

    private static bool IsViewType(string name)
    {
        // The four names match the view cases in GetDisplayStyleWithComponent and
        // GetKnownComponentNames ignoring case, so a first path segment of "plan" or "PLAN" is
        // treated as a view.
        return new[] { "Plan", "Model", "Section", "Profile" }.Contains(name, StringComparer.OrdinalIgnoreCase);
    }

    #endregion
}
