/*
 * Reads Civil 3D label styles from the drawing and returns them as compact JSON for a caller that
 * gives a category path, a style name and, optionally, a list of property paths.
 * ListLabelStylesWithComponents drives the flow. It turns category paths into style ids through
 * the nested id handler and expands each id with GetLabelStyleDetailed into a dictionary of
 * component groups and property groups read by reflection. When property paths are given, it trims
 * each dictionary through the nested filter, then serializes the result. Category paths are "Root"
 * or "Root.Sub" strings built from reflected property names of the LabelStyles root, and the id
 * lookup resolves those same strings back by reflection, so both sides must keep the same naming
 * rules.
 */
using System.Reflection;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices.Styles;

#nullable enable

namespace Autodesk.Civil.Mcp.C3DUtil;

/// <summary>
/// Holds no mutable state; the only static field is the property-name catalogue, which is built
/// once and never changed.
/// </summary>
public static class LabelStyleUtils
{
    /// <summary>
    /// A fixed catalogue of top-level groups and their snake_case keys, serialized once when the
    /// class is first used. Callers read it to build includeProperties paths such as
    /// "text_components.text.height". It is written by hand rather than taken from any style, so it
    /// names possible keys without promising that each one appears in a given style's output.
    /// </summary>
    private static readonly string AllLabelStylePropertyNames = JsonSerializer.Serialize(new Dictionary<string, object>
    {
        ["label"] = new List<string> { "text_style", "visibility", "layer", "display_mode" },
        ["behavior"] = new List<string> { "orientation_reference", "inside_curve_option", "insert_option" },
        ["plan_readability"] = new List<string> { "plan_readable", "plan_readable_bias", "flip_anchors_with_text" },
        ["leader"] = new List<string>
            { "use_leader", "leader_type", "leader_color", "arrowhead_size", "arrowhead_style", "linetype", "lineweight" },
        ["dragged_state_components"] = new List<string> { "display", "leader_visibility" },
        ["text_components"] = new Dictionary<string, List<string>>
        {
            ["general"] = new List<string>
            {
                "name", "visible", "used_in", "anchor_component", "anchor_location", "span_outside_segments"
            },
            ["text"] = new List<string>
            {
                "contents", "height", "angle", "color", "x_offset", "y_offset", "attachment", "max_width",
                "lineweight"
            },
            ["border"] = new List<string>
                { "visible", "color", "linetype", "lineweight", "gap", "background_mask", "border_type" }
        },
        ["line_components"] = new Dictionary<string, List<string>>
        {
            ["general"] = new List<string>
            {
                "name", "visible", "used_in", "start_point_anchor_component", "start_anchor_point",
                "use_end_point_anchor", "end_point_anchor_component", "end_anchor_point"
            },
            ["line"] = new List<string>
            {
                "color", "linetype", "lineweight", "length_type", "fixed_length", "percent_length", "angle",
                "start_point_x_offset",
                "start_point_y_offset", "end_point_x_offset", "end_point_y_offset"
            }
        },
        ["block_components"] = new Dictionary<string, List<string>>
        {
            ["general"] = new List<string>
            {
                "name", "visible", "used_in", "anchor_component", "anchor_location", "span_outside_segments"
            },
            ["block"] = new List<string>
            {
                "block_name", "block_height", "color", "anchor_component",
                "anchor_location", "attachment", "x_offset", "y_offset", "rotation_angle", "linetype", "lineweight"
            }
        },
        ["tick_components"] = new Dictionary<string, List<string>>
        {
            ["general"] = new List<string>
            {
                "name", "visible", "used_in", "anchor_component", "anchor_location", "span_outside_segments"
            },
            ["tick"] = new List<string>
                { "block_name", "block_height", "color", "rotation_angle", "align_with_object", "linetype", "lineweight" }
        },
        ["direction_arrow_components"] = new Dictionary<string, List<string>>
        {
            ["general"] = new List<string>
            {
                "name", "visible", "used_in", "anchor_component", "anchor_location", "span_outside_segments"
            },
            ["arrow"] = new List<string>
            {
                "arrow_head_size", "arrowhead_style", "color", "linetype", "lineweight", "anchor_location",
                "fixed_length",
                "rotation_angle", "length_or_minimum_length", "x_offset", "y_offset"
            }
        },
        ["reference_text_components"] = new Dictionary<string, List<string>>
        {
            ["general"] = new List<string>
            {
                "name", "visible", "used_in", "anchor_component", "anchor_location", "span_outside_segments",
                "reference_text_object_type"
            },
            ["reference_text"] = new List<string>
            {
                "contents", "height", "color", "x_offset", "y_offset", "reference_text_object_type", "max_width",
                "angle", "attachment", "lineweight", "anchor_component", "anchor_location"
            }
        },
        ["text_for_each_components"] = new Dictionary<string, List<string>>
        {
            ["general"] = new List<string>
            {
                "name", "visible", "used_in", "anchor_component", "anchor_location", "span_outside_segments",
                "text_for_each"
            },
            ["text_for_each"] = new List<string>
            {
                "contents", "height", "color", "x_offset", "y_offset", "text_for_each", "curve_contents",
                "spiral_contents", "max_width", "angle", "attachment", "lineweight", "anchor_component",
                "anchor_location"
            }
        }
    });

    /// <summary>
    /// A null or empty path gathers ids from every category. The handler opens its own transaction
    /// on the active document rather than using a transaction from the caller, and it swallows
    /// failures, so a bad path gives an empty collection instead of an exception.
    /// </summary>
    public static ObjectIdCollection GetAllLabelStyleIds(string? categoryPath = null)
    {
        return LabelStyleIdHandler.GetAll(categoryPath);
    }

    /// <summary>
    /// Returns flattened "Root" or "Root.Sub" paths, sorted, in the same form that
    /// GetAllLabelStyleIds accepts.
    /// </summary>
    public static List<string> GetAllLabelStyleCategoryPaths(CivilDocument civilDoc, Transaction trans)
    {
        return LabelStyleCategoryHandler.GetAllCategoryPaths(civilDoc, trans);
    }

    /// <summary>
    /// Returns the same cached JSON string on every call.
    /// </summary>
    public static string GetAllLabelStylePropertyNames()
    {
        return AllLabelStylePropertyNames;
    }

    /// <summary>
    /// Always returns a JSON string, either the result or an error object; exceptions do not
    /// escape. includeProperties is itself a JSON array of dotted paths. A null styleName keeps
    /// every style, and otherwise names are matched case-insensitively.
    /// </summary>
    public static object ListLabelStylesWithComponents(CivilDocument civilDoc, Transaction trans, string? styleName,
        string? categoryPath, string? includeProperties = null)
    {
        try
        {
            string[]? includePropArray = null;
            if (!string.IsNullOrEmpty(includeProperties))
                try
                {
                    // The JSON literal null deserializes to a null array, which means no
                    // filtering, just as an empty or missing argument does.
                    includePropArray = JsonSerializer.Deserialize<string[]>(includeProperties);
                }
                catch (JsonException jsonEx)
                {
                    // Converted to ArgumentException so the outer catch reports it in the error
                    // object together with an example of the expected form.
                    throw new ArgumentException(
                        $"Invalid JSON format for includeProperties: {jsonEx.Message}. Expected a JSON array of strings, e.g., [\"name\", \"description\", \"label.text_style\"]");
                }

            var result = new Dictionary<string, object>();

            // With no category, every known category path is searched in turn; with a category,
            // only that path is looked up.
            if (string.IsNullOrEmpty(categoryPath))
            {
                var labelStyleCategories = GetAllLabelStyleCategoryPaths(civilDoc, trans);
                foreach (var styleCategory in labelStyleCategories)
                {
                    var styleIds = GetAllLabelStyleIds(styleCategory);
                    var detailedStyles = GetDetailedLabelStylesFromIds(trans, styleIds, styleName, includePropArray);
                    // Categories with no matching style are left out, so a search by name across
                    // all categories lists only the categories that contain it.
                    if (detailedStyles.Count > 0) result[styleCategory] = detailedStyles;
                }
            }
            else
            {
                var styleIds = GetAllLabelStyleIds(categoryPath);
                var detailedStyles = GetDetailedLabelStylesFromIds(trans, styleIds, styleName, includePropArray);
                // The explicit category is always present, even when its list is empty; an unknown
                // path also ends here with an empty list, because the id lookup returns nothing
                // for it.
                result[categoryPath] = detailedStyles;
            }

            var resultJson =
                JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = false });

            // The size is measured in UTF-8 bytes, not characters. The limit is 65,536 bytes; a
            // 70,000-byte result is reported as 68.4 KB over a 64 KB limit.
            var jsonSizeBytes = System.Text.Encoding.UTF8.GetByteCount(resultJson);
            const int maxJsonSizeBytes = 64 * 1024;

            // The check also applies when includeProperties was given, so a filter that still
            // yields too much data fails the same way, and no partial result is returned.
            if (jsonSizeBytes > maxJsonSizeBytes)
                throw new ArgumentException(
                    $"The result size ({jsonSizeBytes / 1024.0:F1} KB) exceeds the {maxJsonSizeBytes / 1024} KB limit for optimal MCP performance. You must provide 'includeProperties' to filter the output. Use the style json scheam or 'get_label_style_property_names' operation to see all available property, then specify which properties you want in the 'includeProperties' parameter. Example: [\"name\", \"label.text_style\", \"text_components.text.height\"]");

            return resultJson;
        }
        catch (Exception ex)
        {
            // Missing arguments are written as the string "null" so the error object always has
            // all four fields.
            return JsonSerializer.Serialize(new
            {
                error = ex.Message,
                operation = "list_label_styles_with_components",
                categoryPath = categoryPath ?? "null",
                includeProperties = includeProperties ?? "null"
            }, new JsonSerializerOptions { WriteIndented = false });
        }
    }

    /// <summary>
    /// Gathers the style's components in seven fixed groups, keyed by the same group names the
    /// catalogue uses. A group is read only when the style supports that component type. Each
    /// component is opened for read in the caller's transaction, and groups with no extracted
    /// components are omitted. Any failure is rethrown as InvalidOperationException with the
    /// original as its inner exception, which GetDetailedLabelStylesFromIds then records per style.
    /// </summary>
    private static object GetLabelStyleComponents(Transaction trans, LabelStyle style)
    {
        if (style == null) throw new ArgumentException("Style is required for get_label_style_component");

        try
        {
            var result = new Dictionary<string, object>();

            var componentTypes = new[]
            {
                (LabelStyleComponentType.Text, "text_components"),
                (LabelStyleComponentType.Line, "line_components"),
                (LabelStyleComponentType.Block, "block_components"),
                (LabelStyleComponentType.Tick, "tick_components"),
                (LabelStyleComponentType.ReferenceText, "reference_text_components"),
                (LabelStyleComponentType.DirectionArrow, "direction_arrow_components"),
                (LabelStyleComponentType.TextForEach, "text_for_each_components")
            };

            foreach (var (componentType, componentName) in componentTypes)
                if (style.IsSupportedComponent(componentType))
                {
                    var componentList = new List<object>();
                    var componentIds = style.GetComponents(componentType);

                    foreach (ObjectId componentId in componentIds)
                    {
                        var component = trans.GetObject(componentId, OpenMode.ForRead);
                        if (component == null) continue;
                        var extractedComponent = ExtractLabelStyleComponentProperties(component);
                        if (extractedComponent != null) componentList.Add(extractedComponent);
                    }

                    if (componentList.Count > 0) result[componentName] = componentList;
                }

            return result;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get label style components: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Builds one component's dictionary by reflection. It uses only public instance properties
    /// declared on the component's own runtime type, so inherited members are excluded. Each
    /// readable, non-indexed property other than Name is treated as a property group and expanded
    /// by ExtractSubsetProperties. Group keys are fully lowercased without underscores, unlike the
    /// snake_case keys used elsewhere, so a group named General becomes "general".
    /// </summary>
    private static object? ExtractLabelStyleComponentProperties(object? component)
    {
        if (component == null) return new Dictionary<string, object>();

        var propertyDict = new Dictionary<string, object>();

        // The name is added only for components that derive from StyleBase, and it is read through
        // the Civil DBObject base.
        if (component is StyleBase styleBase)
            propertyDict["name"] = ((Autodesk.Civil.DatabaseServices.DBObject)styleBase).Name;

        var properties = component.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance |
                                                           BindingFlags.DeclaredOnly);
        var filteredProperties = properties.Where(p => p.Name != "Name" && p.CanRead &&
                                                       !p.GetIndexParameters().Any());

        foreach (var labelStyleComponentProperty in filteredProperties)
            try
            {
                var subsetValue = labelStyleComponentProperty.GetValue(component);
                if (subsetValue == null) continue;

                // A group with no IProperty-valued members gives an empty dictionary and is left
                // out entirely.
                var subsetProperties = ExtractSubsetProperties(subsetValue);
                if (subsetProperties.Count > 0)
                    propertyDict[labelStyleComponentProperty.Name.ToLower()] =
                        subsetProperties;
            }
            catch (Exception)
            {
                // Skip properties that can't be read
            }

        return propertyDict;
    }

    /// <summary>
    /// Turns one property-group object into a snake_case-keyed dictionary. It reads every readable,
    /// non-indexed public instance property, inherited ones included, and keeps only values that
    /// implement IProperty, converted by HandlePropertyType. Null values, values that convert to
    /// null and getters that throw are all skipped, so a partly unreadable group still returns
    /// whatever could be read.
    /// </summary>
    private static Dictionary<string, object> ExtractSubsetProperties(object? subset)
    {
        var subsetDict = new Dictionary<string, object>();
        if (subset == null) return subsetDict;

        var properties = subset.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
        var filteredProperties = properties.Where(p => p.CanRead && !p.GetIndexParameters().Any());

        foreach (var property in filteredProperties)
        {
            try
            {
                var snakeCaseName = ToSnakeCase(property.Name);
                var propertyType = property.PropertyType;
                var value = property.GetValue(subset);

                if (value == null) continue;

                // Values that are not IProperty wrappers are dropped, so only wrapped settings
                // appear in the output.
                if (value is IProperty propertyValue)
                {
                    var extractedValue = HandlePropertyType(value, propertyType);
                    if (extractedValue != null) subsetDict[snakeCaseName] = extractedValue;
                }
            }
            catch (Exception)
            {
                // Skip properties that can't be read
            }
        }

        return subsetDict;
    }

    /// <summary>
    /// Lowercases the first character and puts an underscore before each later uppercase letter,
    /// which it also lowercases. For example, "MaxWidth" becomes "max_width" and "XOffset" becomes
    /// "x_offset". Runs of capitals are split letter by letter, so "ABC" becomes "a_b_c". Digits
    /// and other characters are copied unchanged, and a null or empty name is returned as is.
    /// </summary>
    private static string? ToSnakeCase(string? name)
    {
        if (string.IsNullOrEmpty(name)) return name;

        var result = new System.Text.StringBuilder();
        result.Append(char.ToLowerInvariant(name[0]));

        for (var i = 1; i < name.Length; i++)
            if (char.IsUpper(name[i]))
            {
                result.Append('_');
                result.Append(char.ToLowerInvariant(name[i]));
            }
            else
            {
                result.Append(name[i]);
            }

        return result.ToString();
    }

    /// <summary>
    /// Unwraps IProperty.Value and picks a conversion from the name of the declared property type.
    /// Enum-like wrappers become names, colours become strings, anchor points become names, and
    /// anything else is returned unchanged for the JSON serializer. A null inner value or any
    /// exception gives null, which makes the caller drop the property.
    /// </summary>
    private static object? HandlePropertyType(object? value, Type propertyType)
    {
        try
        {
            if (value is not IProperty) return null;

            var actualValue = ((IProperty?)value)?.Value;
            if (actualValue == null) return null;

            // Matched by substring, so a generic wrapper whose type name is "PropertyEnum`1" is
            // also caught.
            if (propertyType.Name.Contains("PropertyEnum") ||
                propertyType.FullName?.Contains("PropertyEnum") == true)
            {
                if (actualValue.GetType().IsEnum)
                    return actualValue.ToString();
                // An int inside an enum wrapper is turned into a name through the wrapper's first
                // generic argument when that argument is an enum that defines the value. An
                // undefined value, or a non-generic wrapper, falls back to the decimal string, for
                // example "42".
                if (actualValue is int intValue)
                {
                    if (propertyType.IsGenericType)
                    {
                        var genericArgs = propertyType.GetGenericArguments();
                        if (genericArgs.Length > 0)
                        {
                            var enumType = genericArgs[0];
                            if (enumType.IsEnum && Enum.IsDefined(enumType, intValue))
                                return Enum.GetName(enumType, intValue) ?? intValue.ToString();
                        }
                    }

                    return intValue.ToString();
                }

                return actualValue.ToString() ?? "null";
            }

            // A ByColor colour becomes "#RRGGBB" in uppercase hex; red 255, green 128 and blue 0
            // give "#FF8000". An ACI colour becomes "ByBlock" for index 0, "ByLayer" for 256 and
            // "ByEntity" for 257, and any other index becomes its number as text, such as "7".
            // Other colour methods use Color.ToString().
            if (propertyType.Name.Contains("PropertyColor"))
            {
                // A colour wrapper whose value is not a Color is reported as "Unknown" rather than
                // being dropped.
                var color = actualValue as Color;
                if (color == null) return "Unknown";
                switch (color.ColorMethod)
                {
                    case ColorMethod.ByColor:
                        return $"#{color.Red:X2}{color.Green:X2}{color.Blue:X2}";
                    case ColorMethod.ByAci:
                        {
                            string? colorValue;
                            switch (color.ColorIndex)
                            {
                                case 0:
                                    colorValue = "ByBlock";
                                    break;
                                case 256:
                                    colorValue = "ByLayer";
                                    break;
                                case 257:
                                    colorValue = "ByEntity";
                                    break;
                                default:
                                    colorValue = $"{color.ColorIndex}";
                                    break;
                            }

                            return colorValue;
                        }
                    default:
                        return actualValue.ToString() ?? "Unknown";
                }
            }

            if (propertyType.Name.Contains("PropertyAnchorPoint") ||
                propertyType.FullName?.Contains("PropertyAnchorPoint") == true)
            {
                if (actualValue.GetType().IsEnum)
                    return actualValue.ToString();
                // An int anchor value is named by scanning every type in the wrapper's assembly
                // for an enum called AnchorPointType, and this scan runs again for each such
                // value. An exception thrown while loading types is caught below and drops the
                // property.
                if (actualValue is int intVal)
                {
                    var assembly = propertyType.Assembly;
                    if (assembly != null)
                    {
                        var anchorPointType = assembly.GetTypes()
                            .FirstOrDefault(t => t.Name == "AnchorPointType" && t.IsEnum);
                        if (anchorPointType != null && Enum.IsDefined(anchorPointType, intVal))
                            return Enum.GetName(anchorPointType, intVal) ?? intVal.ToString();
                    }

                    return intVal.ToString();
                }

                return actualValue.ToString() ?? "null";
            }

            // Other values, such as numbers, booleans and strings, are passed through unchanged
            // for JsonSerializer to write.
            return actualValue;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds one style's full dictionary in the caller's transaction. It starts with name and
    /// object_id, adds the component groups, then adds each group from style.Properties under a
    /// snake_case key. Because groups are added in that order, a property group whose key matched a
    /// component group key would replace it. The filter is applied last. A null id or an object
    /// that is not a LabelStyle throws ArgumentException.
    /// </summary>
    public static Dictionary<string, object> GetLabelStyleDetailed(Transaction trans, ObjectId styleId,
        string[]? includeProperties = null)
    {
        if (styleId.IsNull) throw new ArgumentException("Style ID cannot be null");

        if (trans.GetObject(styleId, OpenMode.ForRead) is not LabelStyle style)
            throw new ArgumentException($"Object with ID ({styleId.Handle}) is not a label style");

        // object_id is the handle wrapped in parentheses, the same form the per-style error
        // entries use, so entries that succeed and entries that fail can be matched by id.
        var result = new Dictionary<string, object>
        {
            ["name"] = ((Autodesk.Civil.DatabaseServices.DBObject)style).Name ?? "Unknown",
            ["object_id"] = $"({styleId.Handle})"
        };

        // Component groups are merged at the top level next to name and object_id, not nested
        // under a key of their own.
        if (GetLabelStyleComponents(trans, style) is Dictionary<string, object> componentsData && componentsData.Count > 0)
            foreach (var component in componentsData)
                result[component.Key] = component.Value;

        var properties = style.Properties;
        if (properties != null)
        {
            // Each readable property of style.Properties is one group, and its snake_case name is
            // the top-level key; a group property named PlanReadability would become
            // "plan_readability".
            var propertiesProperties = properties.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            var filteredPropertiesProperties =
                propertiesProperties.Where(p => p.CanRead && !p.GetIndexParameters().Any());

            foreach (var prop in filteredPropertiesProperties)
                try
                {
                    var subsetValue = prop.GetValue(properties);
                    if (subsetValue == null) continue;

                    var subsetData = ExtractSubsetProperties(subsetValue);
                    if (subsetData.Count > 0)
                    {
                        var snakeCaseName = ToSnakeCase(prop.Name);
                        result[snakeCaseName] = subsetData;
                    }
                }
                catch (Exception)
                {
                    // Skip properties that can't be read
                }
        }

        // FilterProperties always returns a dictionary: a new one when filtering, or the same data
        // when the array is empty.
        var filteredResult = includeProperties != null
            ? LabelStyleFilter.FilterProperties(result, includeProperties) as Dictionary<string, object>
            : result;

        // The name is put back even when it was not requested, so every filtered entry can still
        // be identified. object_id is not restored in the same way.
        if (!filteredResult!.ContainsKey("name")) filteredResult["name"] = result["name"];

        return filteredResult;
    }

    /// <summary>
    /// Expands each id into a detailed dictionary and skips null ids. When styleName is given, the
    /// object is opened first and anything that is not a LabelStyle with that name, compared
    /// case-insensitively, is skipped; a matching style is then opened a second time by
    /// GetLabelStyleDetailed in the same transaction. A style that throws becomes an entry holding
    /// only object_id and error, so one bad style does not stop the rest of the list.
    /// </summary>
    private static List<object> GetDetailedLabelStylesFromIds(Transaction trans, ObjectIdCollection styleIds,
        string? styleName, string[]? includePropArray)
    {
        var detailedStyles = new List<object>();

        foreach (ObjectId styleId in styleIds)
        {
            if (styleId.IsNull) continue;

            try
            {
                if (styleName != null)
                {
                    if (trans.GetObject(styleId, OpenMode.ForRead) is not LabelStyle labelStyle ||
                        !string.Equals(styleName, ((Autodesk.Civil.DatabaseServices.DBObject)labelStyle).Name,
                            StringComparison.OrdinalIgnoreCase))
                        continue;
                }

                var styleData = GetLabelStyleDetailed(trans, styleId, includePropArray);
                if (styleData == null) continue;

                detailedStyles.Add(styleData);
            }
            catch (Exception ex)
            {
                detailedStyles.Add(new Dictionary<string, object>
                {
                    ["object_id"] = $"({styleId.Handle})",
                    ["error"] = $"Failed to process style: {ex.Message}"
                });
            }
        }

        return detailedStyles;
    }

    /// <summary>
    /// Resolves category paths to style ids by reflecting over the LabelStyles root of the active
    /// Civil document.
    /// </summary>
    private static class LabelStyleIdHandler
    {
        /// <summary>
        /// Takes "Root" or "Root.Sub"; segments after the second are ignored, so "A.B.C" is read as
        /// "A.B". Property names are looked up with Type.GetProperty(string), which is
        /// case-sensitive, whereas the output filter is not. An unknown root or subcategory, or any
        /// exception, gives whatever ids were collected so far, often none.
        /// </summary>
        public static ObjectIdCollection GetAll(string? categoryPath = null)
        {
            var objectIds = new ObjectIdCollection();

            try
            {
                // Both the Civil document and the AutoCAD database come from the currently active
                // document, not from any document a caller may hold.
                var civilDoc = CivilApplication.ActiveDocument;
                var db = Application.DocumentManager.MdiActiveDocument.Database;

                // The transaction is disposed at the end of the try block, so an exception before
                // Commit still ends it.
                using var trans = db.TransactionManager.StartTransaction();

                var labelStyles = civilDoc.Styles.LabelStyles;

                if (string.IsNullOrEmpty(categoryPath))
                {
                    AddAllLabelStyleIds(objectIds, labelStyles);
                }
                else
                {
                    var pathParts = categoryPath.Split('.');
                    var categoryPropName = pathParts[0];
                    var subcategoryPropName = pathParts.Length > 1 ? pathParts[1] : null;

                    var categoryProp = labelStyles.GetType().GetProperty(categoryPropName);

                    if (categoryProp is { CanRead: true })
                    {
                        var categoryRoot = categoryProp.GetValue(labelStyles);
                        if (categoryRoot != null)
                        {
                            if (string.IsNullOrEmpty(subcategoryPropName))
                                AddLabelStyleIdsFromCategory(objectIds, categoryRoot);
                            else
                                AddLabelStyleIdsFromSubcategory(objectIds, categoryRoot, subcategoryPropName);
                        }
                    }
                }

                trans.Commit();
            }
            catch (Exception)
            {
            }

            return objectIds;
        }

        /// <summary>
        /// Walks every readable property of the root whose type name contains "LabelStyles" or
        /// "LabelStyleCollection". This is the same test GetAllCategories uses, so the set of ids
        /// here matches the set of paths offered there. A direct collection is added as is; any
        /// other value is treated as a category root and expanded one level.
        /// </summary>
        private static void AddAllLabelStyleIds(ObjectIdCollection objectIds, LabelStylesRoot labelStyles)
        {
            try
            {
                var allPropertiesList = labelStyles.GetType().GetProperties().ToList();

                var propertiesList = allPropertiesList
                    .Where(p => p is { CanRead: true } && (p.PropertyType.Name.Contains("LabelStyles") ||
                                                           p.PropertyType.Name.Contains("LabelStyleCollection")))
                    .ToList();

                foreach (var prop in propertiesList)
                {
                    var propValue = prop.GetValue(labelStyles);
                    if (propValue == null) continue;

                    if (propValue is LabelStyleCollection labelStyleCollection)
                        AddLabelStyleIdsFromCollection(objectIds, labelStyleCollection);
                    else
                        AddLabelStyleIdsFromCategory(objectIds, propValue);
                }
            }
            catch
            {
                // Ignore errors
            }
        }

        /// <summary>
        /// Adds ids from every property of the category whose type name contains
        /// "LabelStyleCollection". When there are none, the category object itself is tried as a
        /// collection, which adds ids only if it is a LabelStyleCollection. Errors stop the walk
        /// silently, and ids added before the error are kept.
        /// </summary>
        private static void AddLabelStyleIdsFromCategory(ObjectIdCollection objectIds, object? categoryRoot)
        {
            try
            {
                if (categoryRoot == null) return;

                var allStyleProperties = categoryRoot.GetType().GetProperties();
                var labelStyleCollectionProperties = allStyleProperties.ToList();

                var subProperties = labelStyleCollectionProperties
                    .Where(p => p is { PropertyType: { Name: not null } } && p.PropertyType.Name.Contains("LabelStyleCollection") && p.CanRead)
                    .ToList();

                foreach (var subProp in subProperties)
                {
                    var collection = subProp.GetValue(categoryRoot);
                    AddLabelStyleIdsFromCollection(objectIds, collection);
                }

                if (subProperties.Count == 0)
                {
                    AddLabelStyleIdsFromCollection(objectIds, categoryRoot);
                }
            }
            catch
            {
                // Ignore errors
            }
        }

        /// <summary>
        /// Only a LabelStyleCollection is read, by index from 0 to Count - 1; other objects and
        /// null ids are ignored without error.
        /// </summary>
        private static void AddLabelStyleIdsFromCollection(ObjectIdCollection objectIds, object? collection)
        {
            try
            {
                if (collection == null) return;

                if (collection is not LabelStyleCollection labelStyleCollection) return;
                for (var i = 0; i < labelStyleCollection.Count; i++)
                {
                    var styleId = labelStyleCollection[i];
                    if (!styleId.IsNull) objectIds.Add(styleId);
                }
            }
            catch
            {
                // Ignore errors
            }
        }

        /// <summary>
        /// The subcategory must be an exact, case-sensitive property name on the category object,
        /// matching the names GetSubcategoriesFromCategoryRoot reports.
        /// </summary>
        private static void AddLabelStyleIdsFromSubcategory(ObjectIdCollection objectIds, object categoryRoot,
            string subcategoryName)
        {
            try
            {
                if (categoryRoot == null || string.IsNullOrEmpty(subcategoryName)) return;

                var subProp = categoryRoot.GetType().GetProperty(subcategoryName);
                if (subProp is not { CanRead: true }) return;
                var collection = subProp.GetValue(categoryRoot);
                AddLabelStyleIdsFromCollection(objectIds, collection);
            }
            catch
            {
                // Ignore errors
            }
        }
    }

    /// <summary>
    /// Builds the category paths offered to callers, using the same reflection rules the id handler
    /// uses to resolve them.
    /// </summary>
    private static class LabelStyleCategoryHandler
    {
        /// <summary>
        /// Maps each category name to its subcategory names, with properties taken in name order. A
        /// direct LabelStyleCollection maps to an empty list. A root with no collection-typed
        /// properties also maps to an empty list, so both kinds become single-segment paths. Any
        /// exception returns the categories gathered up to that point.
        /// </summary>
        public static Dictionary<string, List<string>> GetAllCategories(CivilDocument civilDoc)
        {
            var categories = new Dictionary<string, List<string>>();

            try
            {
                var labelStyles = civilDoc.Styles.LabelStyles;
                var allProperties = labelStyles.GetType().GetProperties().OrderBy(p => p.Name);
                var labelStyleProperties = allProperties.Where(p => p is { CanRead: true } &&
                                                                    (p.PropertyType.Name.Contains("LabelStyles") ||
                                                                     p.PropertyType.Name.Contains(
                                                                         "LabelStyleCollection")));
                var filteredProperties = labelStyleProperties.ToList();

                foreach (var prop in filteredProperties)
                {
                    var propValue = prop.GetValue(labelStyles);
                    if (propValue == null) continue;

                    if (propValue is LabelStyleCollection)
                        categories[prop.Name] = new List<string>();
                    else
                    {
                        var subcategories = GetSubcategoriesFromCategoryRoot(propValue);
                        categories[prop.Name] = subcategories;
                    }
                }
            }
            catch (Exception)
            {
            }

            return categories;
        }

        /// <summary>
        /// Flattens the map: an empty list gives "Root", and otherwise each subcategory gives
        /// "Root.Sub". The final list is sorted with the default string comparer.
        /// </summary>
        public static List<string> GetAllCategoryPaths(CivilDocument civilDoc, Transaction trans)
        {
            var paths = new List<string>();
            var categories = GetAllCategories(civilDoc);

            foreach (var category in categories)
                if (category.Value.Count == 0)
                {
                    paths.Add(category.Key);
                }
                else
                    foreach (var subCategory in category.Value)
                        paths.Add($"{category.Key}.{subCategory}");

            return paths.OrderBy(p => p).ToList();
        }

        /// <summary>
        /// Lists the names of the root's readable properties whose type name contains
        /// "LabelStyleCollection", sorted by name; any failure gives the names collected so far, or
        /// none.
        /// </summary>
        private static List<string> GetSubcategoriesFromCategoryRoot(object? categoryRoot)
        {
            var subcategories = new List<string>();

            try
            {
                if (categoryRoot == null) return subcategories;

                var allPropertiesList = categoryRoot.GetType().GetProperties();

                var labelStyleCollectionProperties = allPropertiesList
                    .Where(p => p is { CanRead: true } && p.PropertyType.Name.Contains("LabelStyleCollection")).ToList()
                    .OrderBy(p => p.Name);

                foreach (var prop in labelStyleCollectionProperties) subcategories.Add(prop.Name);
            }
            catch
            {
            }

            return subcategories;
        }
    }

    /// <summary>
    /// Trims a style dictionary down to the dotted paths a caller asked for, matching keys
    /// case-insensitively while keeping the source's own key casing.
    /// </summary>
    private static class LabelStyleFilter
    {
        /// <summary>
        /// Paths are grouped by their first segment; "text_components.text.height" and
        /// "text_components.general.name", for example, form one group. A group made of a single
        /// path with no dot copies the whole top-level value. Every other group goes to
        /// FilterHierarchicalPropertyGroup, where only the dotted paths are applied, so asking for
        /// both "label" and "label.text_style" keeps only text_style. Empty containers left behind
        /// are then pruned.
        /// </summary>
        public static object FilterProperties(Dictionary<string, object> data, string[] includeProperties)
        {
            if (includeProperties == null || includeProperties.Length == 0) return data;

            var selectiveResult = new Dictionary<string, object>();

            var groupedProperties = includeProperties
                .GroupBy(prop => prop.Contains(".") ? prop.Split('.')[0] : prop).ToList();

            foreach (var group in groupedProperties)
            {
                var rootProperty = group.Key;
                var propertyPaths = group.ToArray();

                if (propertyPaths.Length == 1 && !propertyPaths[0].Contains(".")) 
                {
                    var rootKey = data.Keys.FirstOrDefault(k => k.Equals(rootProperty, StringComparison.OrdinalIgnoreCase));
                    if (rootKey != null) selectiveResult[rootKey] = data[rootKey];
                }
                else
                    FilterHierarchicalPropertyGroup(data, selectiveResult, rootProperty, propertyPaths);
            }

            RemoveEmptyStructures(selectiveResult);

            return selectiveResult;
        }

         /// <summary>
         /// Prunes in place, depth first. A nested dictionary that ends up empty is removed. Inside
         /// a list, dictionary items that end up empty are removed, walking backwards so RemoveAt
         /// does not shift items not yet visited, and a list that ends up empty is removed too.
         /// Keys are iterated over a copy and removed after the loop, so the dictionary is never
         /// changed while it is being enumerated. Scalar values are never removed.
         /// </summary>
         private static void RemoveEmptyStructures(Dictionary<string, object> data)
        {
            var keysToRemove = new List<string>();

            foreach (var kvp in data.ToList())
            {
                switch (kvp.Value)
                {
                    case Dictionary<string, object> nestedDict:
                    {
                        RemoveEmptyStructures(nestedDict);
                        if (nestedDict.Count == 0) keysToRemove.Add(kvp.Key);

                        break;
                    }
                    case List<object> list:
                    {
                        for (var i = list.Count - 1; i >= 0; i--)
                            if (list[i] is Dictionary<string, object> listDict)
                            {
                                RemoveEmptyStructures(listDict);
                                if (listDict.Count == 0) list.RemoveAt(i);
                            }

                        if (list.Count == 0) keysToRemove.Add(kvp.Key);

                        break;
                    }
                }
            }

            foreach (var key in keysToRemove) data.Remove(key);
        }

        /// <summary>
        /// Applies one group's dotted paths with the root segment removed. A list root, such as the
        /// list of components under text_components, is filtered item by item, and each item keeps
        /// only the paths found in it; "text_components.text.height" gives each item {"text":
        /// {"height": ...}}, and items that match nothing are dropped. A dictionary root collects
        /// every path into one shared target dictionary. A root that is missing or a scalar adds
        /// nothing.
        /// </summary>
        private static void FilterHierarchicalPropertyGroup(Dictionary<string, object> sourceData,
            Dictionary<string, object> targetData, string rootProperty, string[] propertyPaths)
        {
            var actualRootKey =
                sourceData.Keys.FirstOrDefault(k => k.Equals(rootProperty, StringComparison.OrdinalIgnoreCase));
            if (actualRootKey == null) return;

            var rootValue = sourceData[actualRootKey];

            var allNestedPaths = propertyPaths
                .Where(p => p.Split('.').Length >= 2)
                .ToList();

            if (rootValue is not string and IEnumerable<object> collection)
            {
                // The target container is created before anything is known to match; if it stays
                // empty, RemoveEmptyStructures deletes it afterwards.
                if (!targetData.ContainsKey(actualRootKey)) targetData[actualRootKey] = new List<object>();

                if (targetData[actualRootKey] is List<object> targetList)
                    foreach (var item in collection)
                        if (item is Dictionary<string, object> itemDict)
                        {
                            var filteredItem = new Dictionary<string, object>();

                            foreach (var fullPath in allNestedPaths)
                            {
                                var pathParts = fullPath.Split('.');
                                if (pathParts.Length >= 2)
                                {
                                    var itemPath = string.Join(".", pathParts.Skip(1));
                                    FilterHierarchicalProperty(itemDict, filteredItem, itemPath);
                                }
                            }

                            if (filteredItem.Count > 0) targetList.Add(filteredItem);
                        }
            }
            else if (rootValue is Dictionary<string, object> rootDict)
            {
                if (!targetData.ContainsKey(actualRootKey)) targetData[actualRootKey] = new Dictionary<string, object>();

                if (targetData[actualRootKey] is Dictionary<string, object> targetDict)
                {
                    foreach (var fullPath in allNestedPaths)
                    {
                        var pathParts = fullPath.Split('.');
                        if (pathParts.Length >= 2)
                        {
                            var nestedPath = string.Join(".", pathParts.Skip(1));
                            FilterHierarchicalProperty(rootDict, targetDict, nestedPath);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies one dotted path from source to target, creating the intermediate containers on
        /// the way. A single segment copies that value whole. Otherwise it descends into a
        /// dictionary, or into each dictionary item of a list, and a path whose next key is missing
        /// copies nothing. Each call on a list appends its own entries, so two paths that reach the
        /// same list in one target produce separate entries rather than merged ones.
        /// </summary>
        private static void FilterHierarchicalProperty(Dictionary<string, object> sourceData,
            Dictionary<string, object> targetData, string propertyPath)
        {
            var parts = propertyPath.Split('.');

            if (parts.Length < 1) return;

            if (parts.Length == 1)
            {
                var propertyName = parts[0];
                var actualKey = sourceData.Keys.FirstOrDefault(k => k.Equals(propertyName, StringComparison.OrdinalIgnoreCase));
                if (actualKey != null) targetData[actualKey] = sourceData[actualKey];

                return;
            }

            var rootKey = parts[0];
            var remainingPath = string.Join(".", parts.Skip(1));

            var actualRootKey = sourceData.Keys.FirstOrDefault(k => k.Equals(rootKey, StringComparison.OrdinalIgnoreCase));
            if (actualRootKey == null) return;

            var value = sourceData[actualRootKey];

            if (value is Dictionary<string, object> dictValue)
            {
                if (!targetData.ContainsKey(actualRootKey)) targetData[actualRootKey] = new Dictionary<string, object>();

                if (targetData[actualRootKey] is Dictionary<string, object> targetDict)
                {
                    // With two segments the leaf is copied directly; a longer path recurses with
                    // its first segment removed, for example "text.height.value" becomes
                    // "height.value".
                    if (parts.Length == 2)
                    {
                        var actualPropKey = dictValue.Keys.FirstOrDefault(k => k.Equals(parts[1], StringComparison.OrdinalIgnoreCase));
                        if (actualPropKey != null)
                        {
                            targetDict[actualPropKey] = dictValue[actualPropKey];
                        }
                    }
                    else
                        FilterHierarchicalProperty(dictValue, targetDict, remainingPath);
                }
            }
            else
            {
                if (value is not string and IEnumerable<object> enumerableValue)
                {
                    if (!targetData.ContainsKey(actualRootKey)) targetData[actualRootKey] = new List<object>();

                    if (targetData[actualRootKey] is List<object> targetList)
                        foreach (var item in enumerableValue)
                            if (item is Dictionary<string, object> itemDict)
                            {
                                var nestedResult = new Dictionary<string, object>();
                                // For a list, each dictionary item gives its own result entry.
                                // With two segments, only items that have the key contribute; with
                                // longer paths, only items where the recursion found something
                                // contribute.
                                if (parts.Length == 2)
                                {
                                    var actualPropKey = itemDict.Keys.FirstOrDefault(k => k.Equals(parts[1], StringComparison.OrdinalIgnoreCase));
                                    if (actualPropKey != null)
                                    {
                                        nestedResult[actualPropKey] = itemDict[actualPropKey];
                                        targetList.Add(nestedResult);
                                    }
                                }
                                else
                                {
                                    FilterHierarchicalProperty(itemDict, nestedResult, remainingPath);
                                    if (nestedResult.Count > 0) targetList.Add(nestedResult);
                                }
                            }
                }
            }
        }
    }
}
