using System.Collections;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Filtering;
using Autodesk.AutoCAD.Mcp.Common.Util;
using Autodesk.AutoCAD.Runtime;
namespace Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;

public partial class AutoCADPropertyBagExtension : IPropertyBagExtension
{
    #region ynamic Access to NOD Items

    /// <summary>
    /// Dynamically gets items from named object dictionaries (style dictionaries).
    /// This allows all boosters to access scalable dictionaries like ACAD_TABLESTYLE, ACAD_MLEADERSTYLE
    /// without needing to hardcode each type individually.
    /// </summary>
    /// <typeparam name="T">The DBObject type to retrieve</typeparam>
    /// <param name="database">The AutoCAD database</param>
    /// <param name="dictionaryName">The name of the dictionary (e.g., "ACAD_TABLESTYLE")</param>
    /// <returns>Collection of items from the dictionary, empty if not found</returns>
    private IEnumerable<T> GetNamedObjectDictionaryItems<T>(Database database, string dictionaryName)
        where T : DBObject
    {
        try
        {
            DBDictionary? namedObjectsDict = database.NamedObjectsDictionaryId.GetObject(OpenMode.ForRead) as DBDictionary;
            // The "!= true" form also covers a NamedObjectsDictionaryId that does not open as a
            // DBDictionary, where the null-conditional call yields null.
            if (namedObjectsDict?.Contains(dictionaryName) != true)
            {
                return Enumerable.Empty<T>();
            }

            // Get the specific dictionary
            ObjectId dictId = namedObjectsDict.GetAt(dictionaryName);
            // An entry whose value opens as something other than a DBDictionary gives an empty
            // result rather than an exception.
            DBDictionary? dict = dictId.GetObject(OpenMode.ForRead) as DBDictionary;
            if (dict is null)
            {
                return Enumerable.Empty<T>();
            }

            // The query is deferred, so each GetObject runs only when the caller enumerates the
            // result. The caller must enumerate while a transaction is still open, and errors
            // raised then are not caught by the catch below.
            return dict.Cast<DictionaryEntry>()
                      .Where(entry => entry.Value is ObjectId id && !id.IsNull)
                      .Select(entry => ((ObjectId)entry.Value).GetObject(OpenMode.ForRead))
                      .OfType<T>();
        }
        catch
        {
            // Any failure while the query is being built gives an empty sequence, so callers
            // cannot tell a missing dictionary from an error.
            return Enumerable.Empty<T>();
        }
    }

    /// <summary>
    /// Gets table styles using dynamic approach
    /// </summary>
    private IEnumerable<TableStyle> GetTableStyles(Database database)
    {
        return GetNamedObjectDictionaryItems<TableStyle>(database, "ACAD_TABLESTYLE");
    }

    /// <summary>
    /// Gets MLeader styles using dynamic approach
    /// </summary>
    private IEnumerable<MLeaderStyle> GetMLeaderStyles(Database database)
    {
        return GetNamedObjectDictionaryItems<MLeaderStyle>(database, "ACAD_MLEADERSTYLE");
    }

    #endregion

    #region Geometry Extraction Methods

    /// <summary>
    /// Extracts vertex coordinates from a Polyline as Point3d arrays
    /// </summary>
    private object ExtractPolylineVertices(object obj)
    {
        if (obj is not Polyline polyline)
            return Array.Empty<double[]>();

        var vertices = new List<double[]>();

        for (int i = 0; i < polyline.NumberOfVertices; i++)
        {
            var vertex = polyline.GetPoint3dAt(i);
            // Vertices are rounded to four decimal places, not formatted with the drawing's units.
            vertices.Add(RoundPointToArray(vertex, 4));  // ? Convert to double[]
        }

        return vertices.ToArray();
    }

    /// <summary>
    /// Extracts control point coordinates from a Spline as Point3d arrays
    /// </summary>
    private object ExtractSplineControlPoints(object obj)
    {
        if (obj is not Spline spline)
            return Array.Empty<double[]>();

        var controlPoints = new List<double[]>();

        for (int i = 0; i < spline.NumControlPoints; i++)
        {
            var point = spline.GetControlPointAt(i);
            controlPoints.Add(RoundPointToArray(point, 4));  // ? Convert to double[]
        }

        return controlPoints.ToArray();
    }

    /// <summary>
    /// Extracts fit point coordinates from a Spline as Point3d arrays
    /// </summary>
    private object ExtractSplineFitPoints(object obj)
    {
        if (obj is not Spline spline)
            return Array.Empty<double[]>();

        var fitPoints = new List<double[]>();

        for (int i = 0; i < spline.NumFitPoints; i++)
        {
            var point = spline.GetFitPointAt(i);
            fitPoints.Add(RoundPointToArray(point, 4));  // ? Convert to double[]
        }

        return fitPoints.ToArray();
    }

    /// <summary>
    /// Extracts vertex coordinates from a 3D Polyline as Point3d arrays
    /// </summary>
    private object ExtractPolyline3dVertices(object obj)
    {
        if (obj is not Polyline3d polyline3d)
            return Array.Empty<double[]>();

        var vertices = new List<double[]>();

        try
        {
            // Each vertex is opened separately, so a failure partway through returns only the
            // vertices read before it.
            foreach (ObjectId vertexId in polyline3d)
            {
                var vertex = vertexId.GetObject(OpenMode.ForRead) as PolylineVertex3d;
                if (vertex != null)
                {
                    vertices.Add(RoundPointToArray(vertex.Position, 4));  // ? Convert to double[]
                }
            }
        }
        catch
        {
            // If we can't iterate vertices, return what was collected
        }

        return vertices.ToArray();
    }
    /// <summary>
    /// Helper method to round Point3d coordinates as double[] for JSON serialization
    /// </summary>
    private double[] RoundPointToArray(Point3d point, int precision = 4)
    {
        var x = Math.Round(point.X, precision);
        var y = Math.Round(point.Y, precision);
        var z = Math.Round(point.Z, precision);

        // For 2D points (Z = 0), return a clean zero Z
        if (Math.Abs(z) < 1e-10)  // Use small epsilon instead of == 0
        {
            return new[] { x, y, 0.0 };
        }

        // For 3D points, return 3D array
        return new[] { x, y, z };
    }

    #endregion

    // Dictionary to track temporarily upgraded objects
    private readonly Dictionary<object, bool> _upgradedObjects = new();

    /// <summary>
    /// Gets the handle of an AutoCAD object
    /// </summary>
    public virtual string GetObjectHandle(object obj)
    {
        if (obj is DBObject dbObject)
        {
            return dbObject.Handle.ToString();
        }
        // Non-database objects have no handle, and an empty string is returned for them.
        return string.Empty;
    }

    /// <summary>
    /// Gets an object by its handle from the AutoCAD database
    /// </summary>
    public virtual object? GetObjectByHandle(object context, string handle)
    {
        // Handles can only be resolved against a Database context; any other context returns null.
        if (string.IsNullOrEmpty(handle) || context is not Database database)
            return null;

        try
        {
            // Use ToolHelper.StringToObjectId to convert handle to ObjectId
            ObjectId objId = Common.Util.ToolHelper.StringToObjectId(database, handle);
            // An invalid id, meaning the handle was not found in this database, returns null.
            if (objId.IsValid)
            {
                return objId.GetObject(OpenMode.ForRead);
            }
        }
        catch
        {
            // Ignore errors and return null
        }

        return null;
    }

    /// <summary>
    /// Starts a transaction for updating AutoCAD objects
    /// </summary>
    public virtual void StartUpdateTransaction(object context)
    {
        // Prevent nested transactions
        if (_transactionInProgress)
            return;

        // Only a Database context starts a transaction. For any other context no transaction is
        // opened, and the later Commit or Abort does nothing.
        if (context is Database database)
        {
            _currentTransaction = database.TransactionManager.StartTransaction();
            _transactionInProgress = true;
        }
    }

    /// <summary>
    /// Commits the current AutoCAD transaction
    /// </summary>
    public virtual void CommitUpdateTransaction(object context)
    {
        // Commit disposes and clears the transaction, so a second commit or a later abort is a
        // no-op until a new transaction is started.
        if (_currentTransaction != null && _transactionInProgress)
        {
            _currentTransaction.Commit();
            _currentTransaction.Dispose();
            _currentTransaction = null;
            _transactionInProgress = false;
        }
    }

    /// <summary>
    /// Aborts the current AutoCAD transaction
    /// </summary>
    public virtual void AbortUpdateTransaction(object context)
    {
        if (_currentTransaction != null && _transactionInProgress)
        {
            // Abort discards every change made through this transaction, including objects
            // upgraded with StartObjectUpdate.
            _currentTransaction.Abort();
            _currentTransaction.Dispose();
            _currentTransaction = null;
            _transactionInProgress = false;
        }
    }

    /// <summary>
    /// Opens an AutoCAD object for write, remembering whether the upgrade succeeded
    /// </summary>
    public virtual void StartObjectUpdate(object context, object obj)
    {
        // A repeated call for an object already tracked does nothing. A failed upgrade is recorded
        // as false so that EndObjectUpdate will not try to downgrade an object it never upgraded.
        if (obj is DBObject dbObject && !_upgradedObjects.ContainsKey(obj))
        {
            try
            {
                dbObject.UpgradeOpen();
                _upgradedObjects[obj] = true;
            }
            catch
            {
                _upgradedObjects[obj] = false;
            }
        }
    }

    /// <summary>
    /// Returns an object opened by StartObjectUpdate to read mode
    /// </summary>
    public virtual void EndObjectUpdate(object context, object obj)
    {
        if (obj is DBObject dbObject && _upgradedObjects.TryGetValue(obj, out bool wasUpgraded))
        {
            if (wasUpgraded)
            {
                try
                {
                    dbObject.DowngradeOpen();
                }
                catch
                {
                    // Leave the object as it is if it can't be downgraded
                }
            }
            // The entry is removed whether or not the downgrade worked, so a later
            // StartObjectUpdate on the same object tries the upgrade again.
            _upgradedObjects.Remove(obj);
        }
    }

    /// <summary>
    /// Gets the display name of an object using AutoCAD's built-in Name property.
    /// This works for most AutoCAD objects: laid out layouts, named blocks, layers, linetypes, 
    /// dimension styles, table styles, MLeader styles, text styles, and viewports.
    /// </summary>
    private bool GetObjectName(object obj, ref string name)
    {
        if (obj is null)
            return false;

        // Use the AutoCAD Name property - this works for all nameable objects
        // Examples: BlockTableRecord.Name, Layout.Name, LayerTableRecord.Name, etc.
        var nameValue = Common.PropertyBag.Filtering.ObjectFilter.ExtractPropertyValue(obj, "Name");
        if (nameValue is string objName)
        {
            name = objName;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Gets an object reference (name and handle) for the specified ObjectId
    /// </summary>
    /// <param name="objId">ObjectId to get reference for</param>
    /// <returns>Object reference with name and handle</returns>
    private object GetObjectReference(ObjectId objId)
    {
        string objName = string.Empty;
        var obj = objId.GetObject(OpenMode.ForRead);
        // If the object has no string Name, the reference still carries the handle with an empty
        // name.
        GetObjectName(obj, ref objName);
        return new
        {
            name = objName,
            handle = objId.Handle.ToString()
        };
    }    /// <summary>
         /// Formats an AutoCAD value for display
         /// </summary>
         /// <param name="value">The AutoCAD value to format</param>
         /// <param name="propertyName">Optional property name for context-specific formatting</param>
         /// <param name="sourceObject">Source DBObject containing the property (unit-typed fields are pointers into a specific drawing)</param>
         /// <param name="queryContext">Drawing or database context for proper unit formatting (preferred over sourceObject in some cases)</param>
         /// <returns>Formatted value suitable for API responses</returns>
    public virtual object FormatValue(object value, string propertyName, object sourceObject, object queryContext = null)
    {
        if (value == null)
            return null;

        // Unit-typed fields are pointers into a specific drawing — format against the object's
        // owning database so live-circle radii etc. are correct against non-open drawings.
        Database? db = sourceObject is DBObject sourceDbObj ? sourceDbObj.Database : queryContext as Database ?? (queryContext as DBObject)?.Database;

        // Convert AutoCAD-specific types to serializable formats
        if (value is Point3d point3d)
        {
            try
            {
                // For 2D points or points with negligible Z values, use a zero Z coordinate
                var z = Math.Abs(point3d.Z) < 1e-10 ? 0.0 : point3d.Z;

                // Get properly formatted coordinates with correct decimal places based on AutoCAD's LUPREC setting
                return new[] {
                        AutoCADUnitConverter.ToDisplayText(point3d.X, UnitType.Distance, db),
                        AutoCADUnitConverter.ToDisplayText(point3d.Y, UnitType.Distance, db),
                        AutoCADUnitConverter.ToDisplayText(z, UnitType.Distance, db)
                    };
            }
            catch
            {
                // Fallback to rounded values if formatting fails (returns double[])
                return RoundPointToArray(point3d, 4);
            }
        }
        else if (value is Point2d point2d)
        {
            try
            {
                return new[] {
                        AutoCADUnitConverter.ToDisplayText(point2d.X, UnitType.Distance, db),
                        AutoCADUnitConverter.ToDisplayText(point2d.Y, UnitType.Distance, db)
                    };
            }
            catch
            {
                // Same as the Point3d fallback: numbers instead of strings, rounded to four
                // decimals.
                return new[] { Math.Round(point2d.X, 4), Math.Round(point2d.Y, 4) };
            }
        }
        // Handle float values properly
        else if (value is double or float)
        {
            // Convert float to double
            double floatValue = value is double d ? d : (float)value;

            // Apply unit-aware formatting if this is a known unit type
            if (AutoCADUnitFieldMap.TryGetUnitType(propertyName, out UnitType unitType))
            {
                try
                {
                    UnitType effective = unitType;
                    // Raw angle fields skip the drawing's angle base and direction, while other
                    // angles are formatted with them applied.
                    if (unitType == UnitType.Angle && AutoCADUnitFieldMap.IsRawAngleField(propertyName))
                    {
                        // Raw angle fields are formatted without the drawing's angle base and direction.
                        effective = UnitType.AngleNotTransformed;
                    }
                    return AutoCADUnitConverter.ToDisplayText(floatValue, effective, db);
                }
                catch
                {
                    // If conversion fails, fall back to raw value with precision
                }
            }

            // Default: standard float/double formatting with 4 decimal places
            return Math.Round(floatValue, 4);
        }
        // Handle AutoCAD's specialized types
        else if (value is ObjectId objectId)
        {
            // A null ObjectId yields null, which array and list callers replace with the raw
            // ObjectId.
            if (objectId.IsNull)
                return null;

            // Include both the handle AND the name for referenced objects
            return GetObjectReference(objectId);
        }
        else if (value is Handle handle)
        {
            return handle.ToString(); // Convert handle to string representation
        }
        else if (value is Color color)
        {
            // Handle different color types
            if (color.IsByAci)
                // Extract index without #cb: prefix
                return new { colorIndex = color.ColorIndex };
            else if (color.IsByColor)
                // Extract numeric RGB without category prefix
                return new { r = color.Red, g = color.Green, b = color.Blue };
            else if (color.IsByLayer)
                return new { byLayer = true };
            else if (color.IsByBlock)
                return new { byBlock = true };
            else
                // Default fallback
                return new { colorIndex = color.ColorIndex };
        }
        else if (value is Transparency transparency)
        {
            if (transparency.IsByAlpha)
            {
                // Convert alpha to percentage (0-255 to 0-100%)
                var alphaValue = transparency.Alpha;
                // Alpha 255 means fully opaque and maps to 0 percent, and alpha 0 maps to 100
                // percent. For example, alpha 128 gives (127 / 255) * 100 = 49.8, which rounds to
                // 50.
                return new { percentage = (int)Math.Round((255 - alphaValue) / 255.0 * 100) };
            }
            else if (transparency.IsByLayer)
            {
                return new { byLayer = true };
            }
            else if (transparency.IsByBlock)
            {
                return new { byBlock = true };
            }
            else
            {
                // Any transparency method other than alpha, ByLayer or ByBlock yields null. Inside
                // arrays and lists, the caller then keeps the raw element instead.
                return null;
            }

        }
        else if (value is Enum enumValue)
        {
            return FormatEnum(enumValue);
        }

        // Primitive types, strings and decimals pass through unchanged
        var valueType = value.GetType();
        // Doubles and floats were handled above, so this passes through ints, bools, chars,
        // strings and decimals unchanged.
        if (valueType.IsPrimitive || valueType == typeof(string) || valueType == typeof(decimal))
        {
            return value;
        }

        // Handle arrays - process each element recursively
        if (value is Array array)
        {
            // Use the source DBObject as context for array elements, otherwise queryContext
            object? arrayElementContext = sourceObject as DBObject ?? queryContext;
            var formattedArray = new object[array.Length];
            for (int i = 0; i < array.Length; i++)
            {
                var element = array.GetValue(i);
                var formattedElement = FormatValue(element, propertyName, sourceObject, arrayElementContext);
                // A null formatted result, such as a null ObjectId or an unsupported transparency,
                // keeps the original element so the array length and positions are preserved.
                formattedArray[i] = formattedElement ?? element;
            }
            return formattedArray;
        }

        // Handle IList collections - process each element recursively
        if (value is IList list && !(value is System.Array))  // Arrays already handled above
        {
            // Use the source DBObject as context for list elements, otherwise queryContext
            object? listElementContext = sourceObject as DBObject ?? queryContext;
            var itemCount = list.Count;
            var formattedList = new object[itemCount];
            for (int i = 0; i < itemCount; i++)
            {
                var element = list[i];
                var formattedElement = FormatValue(element, propertyName, sourceObject, listElementContext);
                // Same rule as for arrays: a null formatted result keeps the raw element at its
                // index.
                formattedList[i] = formattedElement ?? element;
            }
            return formattedList;
        }

        // Handle anonymous types - convert them to dictionaries
        if (valueType.Name.Contains("AnonymousType"))
        {
            // Use the source DBObject as context for anonymous type properties, otherwise queryContext
            object? anonTypeContext = sourceObject as DBObject ?? queryContext;
            var anonymousTypeObject = new Dictionary<string, object?>();
            foreach (var prop in valueType.GetProperties())
            {
                try
                {
                    if (prop.CanRead)
                    {
                        var propValue = prop.GetValue(value);
                        // The anonymous object itself is passed as sourceObject. Because it is not
                        // a DBObject, db for its properties comes from anonTypeContext.
                        var formattedPropValue = FormatValue(propValue, prop.Name, value, anonTypeContext);
                        anonymousTypeObject[prop.Name] = formattedPropValue ?? propValue;
                    }
                }
                catch
                {
                    // Skip properties that can't be read
                }
            }
            return anonymousTypeObject;
        }

        // Pass-through: dictionaries already expose JSON-shaped content.
        if (value is IDictionary<string, object?> passthroughDict)
        {
            // Subclasses can claim a dictionary here. Otherwise it is returned as is, without
            // formatting its values.
            if (TryFormatProductSpecificDictionary(passthroughDict, sourceObject, queryContext, out object? productFormatted))
            {
                return productFormatted;
            }
            return passthroughDict;
        }

        // Civil 3D data objects (CoordinateSystemData, Civil3DZoneData, Civil3DAmbientUnits) — recursively
        // walk properties and emit a dictionary. Without this, these reach the final ToString fallback
        // and produce the binary-looking string "AutoCADMcp.Common.PropertyBag.Extension.CoordinateSystemData"
        // as user-facing data. These types live in Common/ (not in either product's tree) so the walk is done here.
        bool isKnownDataObject = value is CoordinateSystemData or Civil3DZoneData or Civil3DAmbientUnits;
        // Without this branch these objects would reach the ToString fallback and produce their
        // type name as data.
        if (isKnownDataObject)
        {
            return FormatDataObjectToDictionary(value, propertyName, sourceObject, queryContext);
        }

        // Any type not handled above is reduced to its ToString text.
        return value.ToString();  // Fallback
    }

    /// <summary>
    /// Product-specific dictionary formatting hook. Called by FormatValue for IDictionary values.
    /// Override in product-specific subclasses (ACAD / BRX / ARX) to recognize a dictionary as a type
    /// container and emit a properly-shaped object. Return true and set productFormatted to handle;
    /// return false to fall through to the default passthrough.
    /// Base implementation always returns false (recognizes no product-specific types).
    /// </summary>
    protected virtual bool TryFormatProductSpecificDictionary(
        IDictionary<string, object?> dict,
        object sourceObject,
        object? queryContext,
        out object? productFormatted)
    {
        productFormatted = null;
        return false;
    }

    /// <summary>
    /// Reflection walker for Civil 3D data objects with public read-write scalar properties
    /// (CoordinateSystemData, Civil3DZoneData, Civil3DAmbientUnits).
    /// Skips indexed properties and properties whose formatted value is null. Per-property failures are swallowed.
    /// Each property is recursively passed through FormatValue with sourceObject = value.
    /// </summary>
    private Dictionary<string, object?> FormatDataObjectToDictionary(object value, string propertyName, object sourceObject, object? queryContext = null)
    {
        object? propContext = sourceObject is DBObject srcDbObj ? srcDbObj : queryContext;

        var result = new Dictionary<string, object?>();

        foreach (var pi in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!pi.CanRead)
                continue;
            // Indexers would need arguments to read, so they are skipped.
            if (pi.GetIndexParameters().Length > 0)
                continue;

            // ToCamelCase lowers only the first character, so "Civil3DZone" becomes "civil3DZone"
            // and needs the fix-up on the next line.
            var key = ToCamelCase(pi.Name);
            // "Civil3DZone" snake-ish handling — C3D API exposed name with capital digit
            if (key == "civil3DZone") key = "civil3dZone";

            object? raw;
            try
            {
                raw = pi.GetValue(value);
            }
            catch
            {
                continue;
            }

            // Nested properties get the data object as sourceObject, so unit formatting resolves
            // the database from propContext.
            var formatted = raw == null ? null : FormatValue(raw, pi.Name, value, propContext);
            // Null values are left out of the dictionary rather than written as null.
            if (formatted != null)
                result[key] = formatted;
        }

        return result;
    }
    private static string ToCamelCase(string s)
        => string.IsNullOrEmpty(s) || char.IsLower(s[0]) ? s : char.ToLowerInvariant(s[0]) + s.Substring(1);
    /// <summary>
    /// Format enum values for display - can be overridden in subclasses
    /// </summary>
    protected virtual string FormatEnum(Enum enumValue)
    {
        if (enumValue is LineWeight lw)
        {
            // Special handling for lineweight enums
            switch (lw)
            {
                case LineWeight.ByLayer:
                    return "ByLayer";
                case LineWeight.ByBlock:
                    return "ByBlock";
                case LineWeight.ByLineWeightDefault:
                         // Get the default lineweight from AutoCAD
                    try
                    {
                        // LWDEFAULT is held in hundredths of a millimetre, so 25 becomes "Default
                        // (0.25 mm)".
                        var defaultLw = Convert.ToInt32(Application.GetSystemVariable("LWDEFAULT")) / 100.0;
                        return $"Default ({defaultLw:F2} mm)";
                    }
                    catch
                    {
                        return "Default";
                    }
                default:
                    // Regular lineweight - convert from 1/100 mm to mm
                    return $"{(int)lw / 100.0:F2} mm";
            }
        }
        else if (enumValue is LeaderType lt)
        {
            return lt switch
            {
                LeaderType.InVisibleLeader => "Invisible",
                LeaderType.StraightLeader => "Straight",
                LeaderType.SplineLeader => "Spline",
                _ => lt.ToString().Replace("Leader", "")
            };
        }
        else if (enumValue is AngleConstraint ac)
        {
            return ac switch
            {
                AngleConstraint.DegreesAny => "Any",
                AngleConstraint.Degrees015 => "15°",
                AngleConstraint.Degrees030 => "30°",
                AngleConstraint.Degrees045 => "45°",
                AngleConstraint.Degrees060 => "60°",
                AngleConstraint.Degrees090 => "90°",
                AngleConstraint.DegreesHorz => "Horizontal",
                _ => ac.ToString().Replace("Degrees", "")
            };
        }
        else if (enumValue is TextAngleType tat)
        {
            return tat switch
            {
                TextAngleType.InsertAngle => "As inserted",
                TextAngleType.HorizontalAngle => "Keep horizontal",
                TextAngleType.AlwaysRightReadingAngle => "Always right-reading",
                _ => tat.ToString().Replace("Angle", "")
            };
        }
        else if (enumValue is TextAttachmentDirection tadir)
        {
            return tadir switch
            {
                TextAttachmentDirection.AttachmentHorizontal => "Horizontal",
                TextAttachmentDirection.AttachmentVertical => "Vertical",
                _ => tadir.ToString().Replace("Attachment", "")
            };
        }
        else if (enumValue is TextAttachmentType tatype)
        {
            return tatype switch
            {
                TextAttachmentType.AttachmentTopOfTop => "Top of top line",
                TextAttachmentType.AttachmentMiddleOfTop => "Middle of top line",
                TextAttachmentType.AttachmentBottomOfTop => "Bottom of top line",
                TextAttachmentType.AttachmentBottomOfTopLine => "Underline top line",
                TextAttachmentType.AttachmentMiddle => "Middle of text",
                TextAttachmentType.AttachmentMiddleOfBottom => "Middle of bottom line",
                TextAttachmentType.AttachmentBottomOfBottom => "Bottom of bottom line",
                TextAttachmentType.AttachmentBottomLine => "Underline bottom line",
                TextAttachmentType.AttachmentAllLine => "Underline all text",
                TextAttachmentType.AttachmentCenter => "Center",
                TextAttachmentType.AttachmentLinedCenter => "Underline and center",
                _ => tatype.ToString().Replace("Attachment", "")
            };
        }
        else if (enumValue is BlockConnectionType bct)
        {
            return bct switch
            {
                BlockConnectionType.ConnectExtents => "Center Extents",
                BlockConnectionType.ConnectBase => "Insertion point",
                _ => bct.ToString().Replace("Connect", "")
            };
        }

        return enumValue.ToString();  // Default for unhandled enums
    }

    /// <summary>
    /// Gets drawing units information for AutoCAD platforms
    /// </summary>
    protected static DrawingUnitsData GetDrawingUnitsForAutoCAD(Database db)
    {
        DrawingUnitsData drawingUnits = new DrawingUnitsData();

        // A null database returns an object whose properties all keep their default values.
        if (db is null)
            return drawingUnits;

        try
        {
            // Get linear unit settings
            short lunits = (short)db.Lunits;
            short luprec = (short)db.Luprec;

            // Get angular unit settings
            short aunits = (short)db.Aunits;
            short auprec = (short)db.Auprec;

            // Get insertion units
            short insunits = (short)db.Insunits;

            // Additional settings
            double angbase = db.Angbase * 180 / Math.PI; // Convert from radians to degrees
            string measurement = db.Measurement == MeasurementValue.Metric ? "metric" : "imperial";
            bool angdir = db.Angdir; // True for clockwise, false for counterclockwise

            // Set the values in our result object
            drawingUnits.Measurement = measurement;
            drawingUnits.LengthUnit = GetLUnitsName(lunits);
            drawingUnits.LengthPrecision = luprec;
            drawingUnits.AngleUnit = GetAUnitsName(aunits);
            drawingUnits.AnglePrecision = auprec;
            drawingUnits.InsertionScale = GetInsUnitsName(insunits);
            drawingUnits.AngleBaseDeg = Math.Round(angbase, 4);
            drawingUnits.AngleDirection = angdir ? "clockwise" : "counterclockwise";

            // Get lighting-related information if available
            try
            {
                var lightUnits = Application.GetSystemVariable("LIGHTINGUNITS");
                // The value is unboxed straight to short. A different boxed type throws here and
                // lands in the catch below, which resets all three fields.
                drawingUnits.Lighting = lightUnits != null ? GetLightingUnitsName((short)lightUnits) : string.Empty;

                // Get dimension settings
                var dimLUnits = Application.GetSystemVariable("DIMLUNITS");
                drawingUnits.DimensionLengthUnit = dimLUnits != null ? GetLUnitsName((short)dimLUnits) : GetLUnitsName(lunits);

                var dimPrec = Application.GetSystemVariable("DIMDEC");
                drawingUnits.DimensionPrecision = dimPrec != null ? (short)dimPrec : luprec;
            }
            catch
            {
                drawingUnits.Lighting = string.Empty;
                drawingUnits.DimensionLengthUnit = GetLUnitsName(lunits);
                drawingUnits.DimensionPrecision = luprec;
            }
        }
        catch
        {
            // If anything fails, just return the default empty object
        }

        // If the outer try fails partway through, the fields set before the failure remain and the
        // rest keep their defaults.
        return drawingUnits;
    }

    // Helper methods for converting numeric units to descriptive names
    // Following AutoCAD's official LUNITS enumeration
    private static string GetLUnitsName(short v) =>
        v switch
        {
            1 => "Scientific",
            2 => "Decimal",
            3 => "Engineering",
            4 => "Architectural",
            5 => "Fractional",
            _ => $"Unknown (LUNITS={v})"
        };

    /// <summary>
    /// Values outside 0 to 4 map to "Unknown". Unlike the LUNITS names, the raw value is not
    /// included.
    /// </summary>
    private static string GetAUnitsName(short v) =>
        v switch
        {
            0 => "Decimal degrees",
            1 => "Degrees, minutes, seconds",
            2 => "Gradians",
            3 => "Radians",
            4 => "Surveyor's units",
            _ => "Unknown",
        };

    private static string GetInsUnitsName(short v) =>
        v switch
        {
            0 => "Unspecified",
            1 => "Inches",
            2 => "Feet",
            3 => "Miles",
            4 => "Millimeters",
            5 => "Centimeters",
            6 => "Meters",
            7 => "Kilometers",
            8 => "Microinches",
            9 => "Mils",
            10 => "Yards",
            11 => "Angstroms",
            12 => "Nanometers",
            13 => "Microns",
            14 => "Decimeters",
            15 => "Dekameters",
            16 => "Hectometers",
            17 => "Gigameters",
            18 => "Astronomical units",
            19 => "Light years",
            20 => "Parsecs",
            21 => "US Survey feet",
            22 => "US Survey inches",
            23 => "US Survey yards",
            24 => "US Survey miles",
            _ => "Unknown",
        };

    // Helper method for lighting units names
    private static string GetLightingUnitsName(short v) =>
        v switch
        {
            0 => "Off / No units",
            1 => "American (foot-candles, etc.)",
            2 => "International (SI, lux, etc.)",
            _ => "Unknown",
        };
}
