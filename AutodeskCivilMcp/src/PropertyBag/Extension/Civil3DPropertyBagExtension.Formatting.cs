/*
 * Formats property values read from Civil 3D objects as unit-aware strings or as plain shapes that
 * serialize cleanly. FormatValue finds the DB object in the source object or the query context to
 * decide whether a value belongs to a Civil object. When the unit converter is unsupported, it
 * falls back to raw numbers or safe reference shapes and raises the notice flag. Otherwise it
 * tries drainage units, then mapped unit types, then points, vectors and arrays, before handing
 * the value to the AutoCAD base formatting. Dictionaries shaped like alignment geometry entities
 * or surface operations are rebuilt entry by entry through the same FormatValue path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Filtering;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.Internal;
using Autodesk.Civil.Settings;
using Entity = Autodesk.Civil.DatabaseServices.Entity;
using UnitType = Autodesk.Civil.Internal.UnitType;
using DBObject = Autodesk.AutoCAD.DatabaseServices.DBObject;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension
{
    /// <summary>
    /// Civil 3D extension of the shared property-bag core. Inherits
    /// generic AutoCAD behavior and adds unit-aware formatting of Civil values
    /// plus a Civil-only dictionary post-pass for alignment geometry entities
    /// and surface operations.
    /// </summary>
    public partial class Civil3DPropertyBagExtension : AutoCADPropertyBagExtension
    {
        /// <summary>
        /// Copies the drawing's unit system and every ambient unit setting into data as strings.
        /// The unit system is "metric" only when drawing units are meters, and any other drawing
        /// unit type reports "imperial". Each ambient unit is stored through its enum value's
        /// ToString, so the reported names are the enum member names.
        /// </summary>
        private static void FillCivil3DAmbientUnits(DrawingUnitsData data, CivilDocument civilDoc)
        {
            data.UnitSystem = civilDoc.Settings.DrawingSettings.UnitZoneSettings.DrawingUnits == DrawingUnitType.Meters
                ? "metric"
                : "imperial";

            var ambientSettings = civilDoc.Settings.DrawingSettings.AmbientSettings;
            data.AmbientSettings = new Civil3DAmbientUnits
            {
                SpeedUnit = ambientSettings.Speed.Unit.Value.ToString(),
                TimeUnit = ambientSettings.Time.Unit.Value.ToString(),
                AreaUnit = ambientSettings.Area.Unit.Value.ToString(),
                VolumeUnit = ambientSettings.Volume.Unit.Value.ToString(),
                AccelerationUnit = ambientSettings.Acceleration.Unit.Value.ToString(),
                PressureUnit = ambientSettings.Pressure.Unit.Value.ToString(),
                DistanceUnit = ambientSettings.Distance.Unit.Value.ToString(),
                ElevationUnit = ambientSettings.Elevation.Unit.Value.ToString(),
                CoordinateUnit = ambientSettings.Coordinate.Unit.Value.ToString(),
                GridCoordinateUnit = ambientSettings.GridCoordinate.Unit.Value.ToString(),
                StationUnit = ambientSettings.Station.Unit.Value.ToString(),
                AngleUnit = ambientSettings.Angle.Unit.Value.ToString(),
                DirectionUnit = ambientSettings.Direction.Unit.Value.ToString(),
                DimensionUnit = ambientSettings.Dimension.Unit.Value.ToString(),
                LatLongUnit = ambientSettings.LatLong.Unit.Value.ToString()
            };
        }

        /// <summary>
        /// For a pressure part, returns its owning pressure pipe network so that reference info
        /// describes the network. It falls back to the part itself when the network id is invalid
        /// or opens as some other type. Every other entity is returned unchanged.
        /// </summary>
        private static Entity? GetCivilEntityForReferenceInfo(Entity entity)
        {
            switch (entity)
            {
                case PressurePart pressurePart:
                {
                    var networkId = pressurePart.NetworkId;
                    // IsValid is checked first so that a null or erased network id is never
                    // opened.
                    if (networkId.IsValid &&
                        networkId.GetObject(OpenMode.ForRead) is PressurePipeNetwork pressurePipeNetwork)
                    {
                        return pressurePipeNetwork;
                    }

                    return entity;
                }
                default:
                    return entity;
            }
        }

        /// <summary>
        /// Null values return null at once, without going to the base class. Non-Civil values, and
        /// Civil values that no Civil formatter handles, go to the AutoCAD base formatting.
        /// </summary>
        public override object? FormatValue(object? value, string propertyName, object? sourceObject, object? queryContext = null)
        {
            if (value is null)
            {
                return null;
            }
            
            // When sourceObject is a dictionary, as in TryFormatProductSpecificDictionary, it is
            // not a DBObject, so the DB object passed as queryContext decides the Civil check
            // instead.
            bool isCivilObject = IsCivilObject(GetFormattingDbObject(sourceObject, queryContext));
            bool unsupportedCivilFallback = isCivilObject && !Civil3DUnitConverter.IsSupported;

            if (isCivilObject)
            {
                if (unsupportedCivilFallback)
                {
                    // Sets the shared service flag for every Civil value that takes this
                    // unsupported path, including values that are then returned in raw form.
                    PropertyBagService.isNeededAddNotices = true;
                    // The raw form is tried before the safe form, so a point becomes a number
                    // array rather than a safe shape. A value that neither handles is returned
                    // unchanged and never reaches base formatting.
                    if (TryFormatCivilRawValue(value, out object? rawValue))
                    {
                        return rawValue;
                    }

                    if (TryFormatCivilSafeValue(value, out object? safeValue))
                    {
                        return safeValue;
                    }

                    return value;
                }

                // Any exception from the unit or drainage formatters is swallowed, so a failing
                // conversion falls through to base formatting instead of aborting the whole
                // property bag.
                try
                {
                    if (TryFormatCivilValue(value, propertyName, sourceObject, queryContext, out object? formatted))
                    {
                        return formatted;
                    }
                }
                catch
                {
                }
            }

            return base.FormatValue(value, propertyName, sourceObject, queryContext);
        }

        /// <summary>
        /// Turns points and vectors into double arrays and passes numeric scalars through as they
        /// are. Arrays and lists become double[] only when every element is a non-null numeric
        /// primitive or a decimal. A single bad element fails the whole value: for example, [1,
        /// "a"] returns false and the caller then tries the safe form. An empty array or list gives
        /// an empty double[] and returns true.
        /// </summary>
        private static bool TryFormatCivilRawValue(object value, out object? rawValue)
        {
            rawValue = null;

            if (value == null)
            {
                return false;
            }

            switch (value)
            {
                case Point3d point3d:
                    rawValue = new[] { point3d.X, point3d.Y, point3d.Z };
                    return true;
                case Point2d point2d:
                    rawValue = new[] { point2d.X, point2d.Y };
                    return true;
                case Vector3d vector3d:
                    rawValue = new[] { vector3d.X, vector3d.Y, vector3d.Z };
                    return true;
                case Vector2d vector2d:
                    rawValue = new[] { vector2d.X, vector2d.Y };
                    return true;
            }

            Type valueType = value.GetType();
            // bool and char are primitive types in .NET but are not treated as numbers here, and
            // decimal is not primitive, so it is allowed explicitly.
            if (valueType == typeof(decimal) || (valueType.IsPrimitive && valueType != typeof(bool) && valueType != typeof(char)))
            {
                rawValue = value;
                return true;
            }

            if (value is Array array)
            {
                var converted = new double[array.Length];
                for (int index = 0; index < array.Length; index++)
                {
                    object? item = array.GetValue(index);
                    if (item == null)
                    {
                        return false;
                    }

                    Type itemType = item.GetType();
                    if (itemType != typeof(decimal) && (!itemType.IsPrimitive || itemType == typeof(bool) || itemType == typeof(char)))
                    {
                        return false;
                    }

                    try
                    {
                        converted[index] = Convert.ToDouble(item);
                    }
                    catch
                    {
                        return false;
                    }
                }

                rawValue = converted;
                return true;
            }

            // Non-array lists, such as List<int>, follow the same all-or-nothing rule as arrays
            // and are also returned as double[].
            if (value is IList list && value is not string)
            {
                var converted = new double[list.Count];
                for (int index = 0; index < list.Count; index++)
                {
                    object? item = list[index];
                    if (item == null)
                    {
                        return false;
                    }

                    Type itemType = item.GetType();
                    if (itemType != typeof(decimal) && (!itemType.IsPrimitive || itemType == typeof(bool) || itemType == typeof(char)))
                    {
                        return false;
                    }

                    try
                    {
                        converted[index] = Convert.ToDouble(item);
                    }
                    catch
                    {
                        return false;
                    }
                }

                rawValue = converted;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reduces values to shapes that need no live object to serialize. Ids become
        /// name-and-handle references, handles become strings, colors and transparency become small
        /// anonymous objects, and enums become their names. Arrays, lists and string-keyed
        /// dictionaries are rebuilt item by item. Unlike the raw path, an item that cannot be
        /// reduced is kept as it is instead of failing the whole collection. False is returned only
        /// for null or for unrecognized scalar types.
        /// </summary>
        private static bool TryFormatCivilSafeValue(object value, out object? safeValue)
        {
            safeValue = null;

            switch (value)
            {
                case null:
                    return false;
                case ObjectId objectId:
                    // A null ObjectId counts as handled with a null result, so
                    // BuildObjectReference never opens it.
                    if (objectId.IsNull)
                    {
                        safeValue = null;
                        return true;
                    }

                    safeValue = BuildObjectReference(objectId);
                    return true;
                case Handle handle:
                    safeValue = handle.ToString();
                    return true;
                case Color color:
                    // Color methods other than ACI, true color, ByLayer or ByBlock reach the last
                    // branch and are reported by their ColorIndex.
                    if (color.IsByAci)
                    {
                        safeValue = new { colorIndex = color.ColorIndex };
                    }
                    else if (color.IsByColor)
                    {
                        safeValue = new { r = color.Red, g = color.Green, b = color.Blue };
                    }
                    else if (color.IsByLayer)
                    {
                        safeValue = new { byLayer = true };
                    }
                    else if (color.IsByBlock)
                    {
                        safeValue = new { byBlock = true };
                    }
                    else
                    {
                        safeValue = new { colorIndex = color.ColorIndex };
                    }

                    return true;
                case Transparency transparency:
                    if (transparency.IsByAlpha)
                    {
                        int alpha = transparency.Alpha;
                        // Alpha 255 is fully opaque, so opacity is alpha / 255 as a
                        // percent; alpha 0 gives 0 and alpha 128 gives 50.
                        int opacityPercent = (int)Math.Round((alpha / 255.0) * 100.0);
                        safeValue = new { opacityPercent };
                    }
                    else if (transparency.IsByLayer)
                    {
                        safeValue = new { byLayer = true };
                    }
                    else if (transparency.IsByBlock)
                    {
                        safeValue = new { byBlock = true };
                    }
                    else
                    {
                        // A transparency that is not by alpha, layer or block gives null but still
                        // returns true, so the caller returns null for it.
                        safeValue = null;
                    }

                    return true;
                case Enum enumValue:
                    safeValue = enumValue.ToString();
                    return true;
                default:
                    Type valueType = value.GetType();
                    // Unlike the raw path, bool, char and string values pass through here
                    // unchanged.
                    if (valueType.IsPrimitive || valueType == typeof(string) || valueType == typeof(decimal))
                    {
                        safeValue = value;
                        return true;
                    }

                    if (value is Array array)
                    {
                        var safeItems = new object?[array.Length];
                        for (int index = 0; index < array.Length; index++)
                        {
                            object? item = array.GetValue(index);
                            safeItems[index] = item == null
                                ? null
                                : (TryFormatCivilSafeValue(item, out object? safeItem) ? safeItem : item);
                        }

                        safeValue = safeItems;
                        return true;
                    }

                    if (value is IList list && value is not string)
                    {
                        var safeItems = new object?[list.Count];
                        for (int index = 0; index < list.Count; index++)
                        {
                            object? item = list[index];
                            safeItems[index] = item == null
                                ? null
                                : (TryFormatCivilSafeValue(item, out object? safeItem) ? safeItem : item);
                        }

                        safeValue = safeItems;
                        return true;
                    }

                    // Only IDictionary<string, object> is recognized. A Dictionary<string, int>,
                    // for example, matches no branch and returns false.
                    if (value is IDictionary<string, object> dictionary)
                    {
                        var safeDictionary = new Dictionary<string, object?>(dictionary.Count);
                        foreach (var kvp in dictionary)
                        {
                            safeDictionary[kvp.Key] = kvp.Value == null
                                ? null
                                : (TryFormatCivilSafeValue(kvp.Value, out object? safeItem) ? safeItem : kvp.Value);
                        }

                        safeValue = safeDictionary;
                        return true;
                    }

                    return false;
            }
        }

        /// <summary>
        /// Opens the object for read and reads its Name through the filter helper. Any failure, or
        /// a missing or empty name, leaves the name empty. The handle is taken from the id itself,
        /// so it is present even when opening fails.
        /// </summary>
        private static object BuildObjectReference(ObjectId objectId)
        {
            string name = string.Empty;
            try
            {
                var objName = ObjectFilter.ExtractPropertyValue(objectId.GetObject(OpenMode.ForRead), "Name") as string;
                if (!string.IsNullOrEmpty(objName)) name = objName;
            }
            catch { name = string.Empty; }
            return new { name, handle = objectId.Handle.ToString() };
        }
        
        /// <summary>
        /// Only alignment geometry entity and surface operation dictionaries are handled; for any
        /// other dictionary this returns false and leaves it to the base class. Each entry goes
        /// through FormatValue with the entry key as the property name and the dictionary as the
        /// source. The unit-map lookup therefore runs on keys such as "startStation".
        /// </summary>
        protected override bool TryFormatProductSpecificDictionary(
            IDictionary<string, object> dict,
            object? sourceObject,
            object? queryContext,
            out object productFormatted)
        {
            if (!ShouldFormatCivilDictionary(dict))
            {
                productFormatted = null!;
                return false;
            }

            // When no DB object is found, the raw queryContext is passed on instead. The Civil
            // check then fails, and every entry goes to base formatting.
            object? dictionaryContext = GetFormattingDbObject(sourceObject, queryContext) ?? queryContext;
            var formattedDict = new Dictionary<string, object?>(dict.Count);
            foreach (var kvp in dict)
            {
                object? formattedValue = FormatValue(kvp.Value, kvp.Key, dict, dictionaryContext);
                // A null result keeps the original value, so every key of the input stays in the
                // output.
                formattedDict[kvp.Key] = formattedValue ?? kvp.Value;
            }

            productFormatted = formattedDict;
            return true;
        }

        /// <summary>
        /// Repeats the null, Civil and support checks, so it gives false rather than wrong output
        /// when called outside FormatValue. Scalars become one formatted string, while points,
        /// vectors and numeric arrays become one string per component. For example, an int 12 on a
        /// mapped property is converted to 12.0 and passed to the converter together with dbObject.
        /// </summary>
        private static bool TryFormatCivilValue(object value, string propertyName, object? sourceObject, object? queryContext, out object? result)
        {
            result = null;
            var dbObject = GetFormattingDbObject(sourceObject, queryContext);
            if (dbObject is null)
            {
                return false;
            }

            if (!IsCivilObject(dbObject))
            {
                return false;
            }

            if (!Civil3DUnitConverter.IsSupported)
            {
                return false;
            }

            // The drainage check runs before the general unit lookup, so a property name found in
            // both maps uses the drainage formatter.
            if (TryFormatInfiltrationRate(value, propertyName, dbObject, out result))
            {
                return true;
            }

            // A property name that is not in the unit map returns false here, which leaves the
            // value to base formatting in FormatValue.
            if (!TryResolveCivilUnitType(propertyName, sourceObject, out var unitType))
            {
                return false;
            }

            if (TryFormatSpecificScenarios(value, unitType, dbObject, out result))
            {
                return true;
            }

            Type valueType = value.GetType();
            // Values that are not numeric scalars and were not handled by the point, vector or
            // array scenarios stop here. This includes strings, bools and numeric arrays that have
            // a bad element.
            if (valueType != typeof(decimal) && (!valueType.IsPrimitive || valueType == typeof(bool) || valueType == typeof(char)))
            {
                return false;
            }

            double rawNumeric;
            try
            {
                rawNumeric = Convert.ToDouble(value);
            }
            catch
            {
                return false;
            }

            if (Civil3DUnitConverter.TryFormat(rawNumeric, unitType, dbObject, out string formatted))
            {
                result = formatted;
                return true;
            }

            return false;
        }

        /// <summary>
        /// The unit type is found from the property name alone, through the field map. When the
        /// name is not found, the out value is set to Undefined.
        /// </summary>
        private static bool TryResolveCivilUnitType(string propertyName, object? sourceObject, out UnitType unitType)
        {
            if (Civil3DUnitFieldMap.TryGetUnitType(propertyName, out unitType))
            {
                return true;
            }

            unitType = UnitType.Undefined;
            return false;
        }

        /// <summary>
        /// Applies only to names in the drainage field map, and only when the value is a boxed
        /// double; an int or float value falls through to the general path. A null or empty
        /// formatted string, or an exception, counts as not handled.
        /// </summary>
        private static bool TryFormatInfiltrationRate(object value, string propertyName, DBObject dbObject, out object? result)
        {
            result = null;
            if (!DrainageUnitFieldMap.TryGetDrainageUnitType(propertyName, out var unitType))
            {
                return false;
            }

            if (value is not double rawValue)
            {
                return false;
            }

            try
            {
                var formatted = DrainageUnitValueFormatter.Format(unitType, dbObject, rawValue);
                if (!string.IsNullOrEmpty(formatted))
                {
                    result = formatted;
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Formats each component of a point, vector or numeric array with the same unit type. For
        /// example, a Point3d gives a string[3]. An array with a null or non-numeric element
        /// returns false. Non-array lists are not handled here.
        /// </summary>
        private static bool TryFormatSpecificScenarios(object value, UnitType unitType, DBObject? dbObject, out object? result)
        {
            result = null;
            if (value is Point3d point3d)
            {
                if (TryFormatNumericSequence(new[] { point3d.X, point3d.Y, point3d.Z }, unitType, dbObject, out var formatted))
                {
                    result = formatted;
                    return true;
                }
            }
            else if (value is Point2d point2d)
            {
                if (TryFormatNumericSequence(new[] { point2d.X, point2d.Y }, unitType, dbObject, out var formatted))
                {
                    result = formatted;
                    return true;
                }
            }
            else if (value is Vector3d vector3d)
            {
                if (TryFormatNumericSequence(new[] { vector3d.X, vector3d.Y, vector3d.Z }, unitType, dbObject, out var formatted))
                {
                    result = formatted;
                    return true;
                }
            }
            else if (value is Vector2d vector2d)
            {
                if (TryFormatNumericSequence(new[] { vector2d.X, vector2d.Y }, unitType, dbObject, out var formatted))
                {
                    result = formatted;
                    return true;
                }
            }
            else if (value is Array array)
            {
                var values = new double[array.Length];
                for (int index = 0; index < array.Length; index++)
                {
                    object? item = array.GetValue(index);
                    if (item == null)
                    {
                        return false;
                    }

                    Type itemType = item.GetType();
                    if (itemType != typeof(decimal) && (!itemType.IsPrimitive || itemType == typeof(bool) || itemType == typeof(char)))
                    {
                        return false;
                    }

                    try
                    {
                        values[index] = Convert.ToDouble(item);
                    }
                    catch
                    {
                        return false;
                    }
                }

                if (TryFormatNumericSequence(values, unitType, dbObject, out var formatted))
                {
                    result = formatted;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// All or nothing: the first component that the converter rejects makes the whole call
        /// return false, and callers ignore the partly filled array. An empty input gives an empty
        /// array and returns true.
        /// </summary>
        private static bool TryFormatNumericSequence(double[] values, UnitType unitType, DBObject? dbObject, out string[] formatted)
        {
            formatted = new string[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                if (!Civil3DUnitConverter.TryFormat(values[i], unitType, dbObject, out var formattedComponent))
                {
                    return false;
                }

                formatted[i] = formattedComponent;
            }

            return true;
        }

        /// <summary>
        /// sourceObject wins whenever it is a DBObject; queryContext is used only as a fallback.
        /// </summary>
        private static DBObject? GetFormattingDbObject(object? sourceObject, object? queryContext)
        {
            return (sourceObject as DBObject) ?? (queryContext as DBObject);
        }

        /// <summary>
        /// The check goes only by the namespace prefix of the runtime type. Types under
        /// Autodesk.Civil qualify, while AutoCAD types such as Line do not. A null object, or a
        /// type with no namespace, gives false.
        /// </summary>
        private static bool IsCivilObject(object? obj)
        {
            return obj?.GetType().Namespace?.StartsWith("Autodesk.Civil", StringComparison.Ordinal) == true;
        }

        private static bool ShouldFormatCivilDictionary(IDictionary<string, object> dict)
        {
            return IsAlignmentGeometryEntityDictionary(dict) ||
                   IsCivilSurfaceOperationDictionary(dict);
        }

        /// <summary>
        /// All four keys must be present, so a dictionary that lacks "length", for example, is not
        /// treated as an alignment geometry entity.
        /// </summary>
        private static bool IsAlignmentGeometryEntityDictionary(IDictionary<string, object> dict)
        {
            return dict.ContainsKey("type") &&
                   dict.ContainsKey("startStation") &&
                   dict.ContainsKey("endStation") &&
                   dict.ContainsKey("length");
        }

        private static bool IsCivilSurfaceOperationDictionary(IDictionary<string, object> dict)
        {
            // Any dictionary with an "operationType" key qualifies, whatever other keys it holds.
            return dict.ContainsKey("operationType");
        }
    }
}
