/*
 * Reads Civil 3D surface data into plain values for a property bag, and writes slope analysis
 * ranges back to a surface. Each reader casts the incoming object to a surface type, fetches a
 * properties snapshot from the Civil API, and maps the requested name to one field through a
 * switch. Wrong types, unknown names and API exceptions give null or an empty array rather than an
 * exception. Slope ranges and operations come back as anonymous objects or dictionaries so they
 * serialize to JSON. Writing goes through ParseSlopeRanges, then per-range validation, then
 * SetSlopeData and Rebuild, and unlike the readers it throws on any bad input.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;
using Autodesk.Civil.DatabaseServices;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension;

/// <summary>
/// Civil 3D-specific property bag extension that adds support for Civil 3D objects.
/// Inherits from AutoCAD extension and adds Civil 3D-specific property extraction capabilities.
/// </summary>
public partial class Civil3DPropertyBagExtension : AutoCADPropertyBagExtension
{
    /// <summary>
    /// Extract Terrain Surface GeneralProperty information.
    /// Supports: Area2d, Area3d, MinimumGradeOrSlope, MaximumGradeOrSlope, MeanGradeOrSlope.
    /// </summary>
    private object? ExtractTerrainSurfaceGeneralProperty(object obj, string propertyName)
    {
        // Any object that does not implement ITerrainSurface, including null, yields null rather
        // than an error.
        var terrainSurface = obj as ITerrainSurface;
        if (terrainSurface == null) return null;

        try
        {
            // The whole properties snapshot is fetched on every call even though only one field is
            // returned, so reading all five values makes five API calls.
            var properties = terrainSurface.GetTerrainProperties();
            // An unrecognised name also returns null, so callers cannot tell an unsupported name
            // from a failed read.
            return propertyName switch
            {
                "Area2d" => properties.SurfaceArea2D,
                "Area3d" => properties.SurfaceArea3D,
                "MinimumGradeOrSlope" => properties.MinimumGradeOrSlope,
                "MaximumGradeOrSlope" => properties.MaximumGradeOrSlope,
                "MeanGradeOrSlope" => properties.MeanGradeOrSlope,
                _ => null
            };
        }
        catch
        {
            // This catch discards the exception without logging, unlike the other readers in this
            // class.
            return null;
        }
    }

    /// <summary>
    /// Extract Surface GeneralProperty information using the GetGeneralProperties() API.
    /// Supports: RevisionNumber, NumberOfPoints, MinimumCoordinateX, MinimumCoordinateY, 
    /// MaximumCoordinateX, MaximumCoordinateY, MinimumElevation, MaximumElevation, MeanElevation.
    /// </summary>
    private object? ExtractSurfaceGeneralProperty(object obj, string propertyName)
    {
        var surface = obj as Surface;
        if (surface == null) return null;

        try
        {
            // GetGeneralProperties returns one snapshot holding counts, extents and elevation
            // statistics, and the switch picks a single field from it.
            var properties = surface.GetGeneralProperties();
            return propertyName switch
            {
                "RevisionNumber" => properties.RevisionNumber,
                "NumberOfPoints" => properties.NumberOfPoints,
                "MinimumCoordinateX" => properties.MinimumCoordinateX,
                "MinimumCoordinateY" => properties.MinimumCoordinateY,
                "MaximumCoordinateX" => properties.MaximumCoordinateX,
                "MaximumCoordinateY" => properties.MaximumCoordinateY,
                "MinimumElevation" => properties.MinimumElevation,
                "MaximumElevation" => properties.MaximumElevation,
                "MeanElevation" => properties.MeanElevation,
                _ => null
            };
        }
        catch (System.Exception ex)
        {
            // Log the error to help with debugging
            Console.WriteLine($"Error reading surface general data: {ex.Message}");
            // The failure is written to the console, and null is returned just as it is for an
            // unknown property name.
            return null;
        }
    }

    /// <summary>
    /// Get surface slope analysis data for JSON serialization
    /// </summary>
    private object? GetSurfaceSlopeAnalysisData(object obj)
    {
        // A non-surface gives an empty array rather than null, so the value serializes as []
        // instead of being left out.
        var surface = obj as Surface;
        if (surface == null) return new object[0];

        try
        {
            var slopeData = surface.Analysis.GetSlopeData();

            // A surface with no slope ranges defined also yields an empty array.
            if (slopeData == null || slopeData.Length == 0)
            {
                return new object[0];
            }

            // Convert to simple objects for JSON serialization
            var result = new List<object>();
            foreach (var item in slopeData)
            {
                // The camelCase names match the names ParseSlopeRanges accepts, because that
                // parser ignores case. Ranges read here can be passed back to the setter, but a
                // range starting at 0 would be rejected by its minSlope check.
                result.Add(new
                {
                    minSlope = item.MinimumSlope,
                    maxSlope = item.MaximumSlope,
                    colorIndex = item.Scheme.ColorIndex
                });
            }

            return result.ToArray();
        }
        catch (System.Exception ex)
        {
            // Log the error for debugging
            Console.WriteLine($"Error reading surface slope analysis data: {ex.Message}");
            return new object[0];
        }
    }

    /// <summary>
    /// Set surface slope analysis data from JSON value
    /// </summary>
    private bool SetSurfaceSlopeAnalysisData(object obj, object? value)
    {
        var surface = obj as Surface;
        if (surface == null)
        {
            // Unlike the readers, the setter throws, so the caller sees why nothing was applied.
            throw new InvalidOperationException($"Surface is not a Civil3D surface. Slope analysis is only supported for Civil3D surfaces. Current type: {obj?.GetType().Name}");
        }

        var slopeRanges = ParseSlopeRanges(value);
        // ParseSlopeRanges throws rather than returning null, so in practice this branch catches
        // an empty JSON array "[]".
        if (slopeRanges == null || slopeRanges.Count == 0)
        {
            throw new ArgumentException("Invalid or empty slope ranges provided. Expected array of objects with minSlope, maxSlope, and colorIndex properties.");
        }

        // Validate slope ranges
        foreach (var range in slopeRanges)
        {
            // Each range is checked on its own, and overlaps or gaps between ranges are not
            // tested. For example, 0.05 to 0.1 passes, 0 to 0.05 fails because minSlope must be
            // strictly above 0, and 0.1 to 0.1 fails because min must be below max.
            if (range.MinSlope <= 0 || range.MinSlope >= range.MaxSlope)
            {
                throw new ArgumentException($"Invalid slope range: {range.MinSlope} to {range.MaxSlope}. minSlope must be greater than 0 and less than maxSlope.");
            }
            // The limit is the AutoCAD Color Index range 1–255, so 0 (ByBlock) and 256 (ByLayer)
            // are refused.
            if (range.ColorIndex < 1 || range.ColorIndex > 255)
            {
                throw new ArgumentException($"Invalid color index: {range.ColorIndex}. Must be between 1 and 255.");
            }
        }

        // Every range is validated before this block runs, so invalid input never reaches the
        // surface.
        try
        {
            // Convert to AutoCAD slope data format
            var slopeDataList = new List<SurfaceAnalysisSlopeData>();
            foreach (var range in slopeRanges)
            {
                // The cast to short cannot overflow because the index was already limited to
                // 1–255.
                var color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                    Autodesk.AutoCAD.Colors.ColorMethod.ByAci,
                    (short)range.ColorIndex
                );

                slopeDataList.Add(new SurfaceAnalysisSlopeData(
                    range.MinSlope,
                    range.MaxSlope,
                    color
                ));
            }

            // Apply to surface
            surface.Analysis.SetSlopeData(slopeDataList.ToArray());
            // Rebuild runs after the new ranges are set. An exception from either call is wrapped
            // below.
            surface.Rebuild();
            return true;
        }
        catch (System.Exception ex)
        {
            // The surface name is added to the message, and the original exception is kept as the
            // inner exception.
            throw new InvalidOperationException($"Failed to apply slope analysis data to surface '{surface.Name}': {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Helper method to parse slope ranges from JSON value
    /// </summary>
    private List<SlopeRange> ParseSlopeRanges(object? value)
    {
        string? jsonString = null;

        // Check more specific types first
        if (value is string strValue)
        {
            // A string is treated as JSON text already. Serializing it again would turn it into a
            // quoted string literal that cannot deserialize to a list.
            jsonString = strValue;
        }
        else if (value is JsonElement jsonElement)
        {
            // GetRawText returns the element's JSON unchanged, whether it is an array or something
            // else.
            jsonString = jsonElement.GetRawText();
        }
        else
        {
            // Try to serialize to inspect the value
            try
            {
                // Any other value, such as a list of dictionaries, goes through JSON so it can be
                // re-read as SlopeRange objects. A null value serializes to the text null, which
                // deserializes to null and is rejected below.
                jsonString = JsonSerializer.Serialize(value);
            }
            catch (System.Exception ex)
            {
                throw new ArgumentException($"Cannot serialize slope ranges to JSON: {ex.Message}", ex);
            }
        }

        // Only a null or empty string input can reach this check.
        if (string.IsNullOrEmpty(jsonString))
        {
            throw new ArgumentException("Slope ranges data is null or empty");
        }

        // Parse as JSON array
        try
        {
            // Case-insensitive matching lets minSlope, MinSlope and MINSLOPE all bind to the same
            // property.
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            var result = JsonSerializer.Deserialize<List<SlopeRange>>(jsonString, options);
            if (result == null)
            {
                // This ArgumentException is not caught by the JsonException handler below, so it
                // reaches the caller unchanged.
                throw new ArgumentException("Failed to deserialize slope ranges - result is null");
            }
            return result;
        }
        catch (JsonException ex)
        {
            // JsonException covers malformed text and shape mismatches, for example a single
            // object where an array is expected.
            throw new ArgumentException($"Invalid JSON format for slope ranges: {ex.Message}. Expected format: [{{\"minSlope\":0,\"maxSlope\":0.05,\"colorIndex\":3}}]", ex);
        }
    }

    /// <summary>
    /// Extract TIN surface specific properties using TinSurfaceProperties and TinVolumeSurfaceProperties APIs.
    /// </summary>
    private object? ExtractTinSurfaceProperty(object obj, string propertyName)
    {
        // Only TIN and TIN volume surfaces are handled here. Any other object, including null,
        // returns null before any API call.
        if (!(obj is TinSurface) && !(obj is TinVolumeSurface))
            return null;

        try
        {
            // The two surface types expose GetTinProperties separately, so each branch calls its
            // own method, and both produce a TinSurfaceProperties.
            TinSurfaceProperties? properties = null;

            // Get properties based on surface type
            if (obj is TinSurface tinSurface)
            {
                properties = tinSurface.GetTinProperties();
            }
            else if (obj is TinVolumeSurface tinVolumeSurface)
            {
                properties = tinVolumeSurface.GetTinProperties();
            }

            if (properties == null) return null;

            return propertyName switch
            {
                "NumberOfTriangles" => properties.NumberOfTriangles,
                "MaximumTriangleArea" => properties.MaximumTriangleArea,
                "MinimumTriangleArea" => properties.MinimumTriangleArea,
                "MaximumTriangleLength" => properties.MaximumTriangleLength,
                "MinimumTriangleLength" => properties.MinimumTriangleLength,
                _ => null
            };
        }
        catch (System.Exception ex)
        {
            // The property name is logged with the error, so a failing field can be identified
            // from console output.
            Console.WriteLine($"Error extracting TIN surface property {propertyName}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Extract Grid surface specific properties using GridSurfaceProperties and GridVolumeSurfaceProperties APIs.
    /// </summary>
    private object? ExtractGridSurfaceProperty(object obj, string propertyName)
    {
        // Grid and grid volume surfaces are the only accepted types, which mirrors the TIN
        // extractor.
        if (!(obj is GridSurface) && !(obj is GridVolumeSurface))
            return null;

        try
        {
            GridSurfaceProperties? properties = null;

            // Get properties based on surface type
            if (obj is GridSurface gridSurface)
            {
                properties = gridSurface.GetGridProperties();
            }
            else if (obj is GridVolumeSurface gridVolumeSurface)
            {
                properties = gridVolumeSurface.GetGridProperties();
            }

            if (properties == null) return null;

            // Spacing and orientation are returned as the API reports them, with no unit
            // conversion.
            return propertyName switch
            {
                "SpacingX" => properties.SpacingX,
                "SpacingY" => properties.SpacingY,
                "Orientation" => properties.Orientation,
                _ => null
            };
        }
        catch (System.Exception ex)
        {
            Console.WriteLine($"Error extracting Grid surface property {propertyName}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Extract Volume surface specific properties using TinVolumeSurfaceProperties and GridVolumeSurfaceProperties APIs.
    /// </summary>
    private object? ExtractVolumeSurfaceProperty(object obj, string propertyName)
    {
        // There is no type guard up front. Objects that are neither volume surface type leave
        // properties null and return null below.
        try
        {
            VolumeSurfaceProperties? properties = null;

            // Get properties based on surface type
            if (obj is TinVolumeSurface tinVolumeSurface)
            {
                properties = tinVolumeSurface.GetVolumeProperties();
            }
            else if (obj is GridVolumeSurface gridVolumeSurface)
            {
                properties = gridVolumeSurface.GetVolumeProperties();
            }

            if (properties == null) return null;

            // An unset ObjectId is reported as null rather than as a null id value. A set id is
            // returned as an ObjectId, not as a surface name.
            return propertyName switch
            {
                "BaseSurface" => properties.BaseSurface != Autodesk.AutoCAD.DatabaseServices.ObjectId.Null
                    ? (object?)properties.BaseSurface : null,
                "ComparisonSurface" => properties.ComparisonSurface != Autodesk.AutoCAD.DatabaseServices.ObjectId.Null
                    ? (object?)properties.ComparisonSurface : null,
                "CutFactor" => properties.CutFactor,
                "FillFactor" => properties.FillFactor,
                "AdjustedCutVolume" => properties.AdjustedCutVolume,
                "AdjustedFillVolume" => properties.AdjustedFillVolume,
                "AdjustedNetVolume" => properties.AdjustedNetVolume,
                "UnadjustedCutVolume" => properties.UnadjustedCutVolume,
                "UnadjustedFillVolume" => properties.UnadjustedFillVolume,
                "UnadjustedNetVolume" => properties.UnadjustedNetVolume,
                _ => null
            };
        }
        catch (System.Exception ex)
        {
            Console.WriteLine($"Error extracting Volume surface property {propertyName}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Extract surface operations information from a Surface object.
    /// Returns array of operations that have been applied to the surface.
    /// </summary>
    private object? ExtractSurfaceOperations(object obj)
    {
        var surface = obj as Surface;
        // Like the slope reader, a non-surface gives an empty array so the serialized value is [].
        if (surface == null) return new object[0];

        try
        {
            var operations = surface.Operations;
            if (operations == null || operations.Count == 0)
            {
                return new object[0];
            }

            var result = new List<object>();
            // Each operation has its own try block, so one unreadable operation is logged and
            // skipped while the rest are still returned. The result can therefore hold fewer
            // entries than operations.Count.
            for (int i = 0; i < operations.Count; i++)
            {
                try
                {
                    var operation = operations[i];
                    if (operation != null)
                    {
                        // Get operation type name and clean it up
                        var operationType = operation.GetType().Name;
                        if (operationType.StartsWith("SurfaceOperation"))
                        {
                            // The common prefix is removed, so a type named SurfaceOperationXyz is
                            // reported as Xyz.
                            operationType = operationType.Substring("SurfaceOperation".Length);
                        }
                        
                        // Handle empty operation type (this indicates an unsupported/unknown operation type)
                        if (string.IsNullOrEmpty(operationType))
                        {
                            // This only happens when the type name is exactly SurfaceOperation,
                            // leaving nothing after the prefix is removed.
                            operationType = "Unsupported";
                        }
                        
                        // A dictionary is used instead of an anonymous object so
                        // AddOperationSpecificProperties can add keys that depend on the operation
                        // type.
                        var operationInfo = new Dictionary<string, object?>
                        {
                            ["operationType"] = operationType,
                            ["enabled"] = operation.Enabled
                        };

                        // Add type-specific information by checking object properties
                        AddOperationSpecificProperties(operation, operationInfo);
                        
                        result.Add(operationInfo);
                    }
                }
                catch (System.Exception ex)
                {
                    // The index is logged so a skipped operation can be located in the surface's
                    // operation list.
                    Console.WriteLine($"Error accessing surface operation at index {i}: {ex.Message}");
                }
            }
            
            return result.ToArray();
        }
        catch (System.Exception ex)
        {
            Console.WriteLine($"Error extracting surface operations: {ex.Message}");
            // A failure reading the collection itself discards all entries and returns an empty
            // array.
            return new object[0];
        }
    }
}
