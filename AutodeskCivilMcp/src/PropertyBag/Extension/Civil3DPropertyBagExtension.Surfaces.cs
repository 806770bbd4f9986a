/*
 * Builds and registers the property schema for Civil3D surface entities under the key
 * "civil3d_surface", as one part of the partial Civil3DPropertyBagExtension class. The schema
 * inherits from "civil3d_entity" and adds read extractors for surface state, statistics and volume
 * figures. It has one writable field, slopeAnalysisData, which has both a getter and a setter. It
 * also has a nested "operations" level that lists the operations applied to the surface. Fields
 * are shown or hidden by the values of surfaceType and operationType. The registered enumerator
 * takes the surface ids from the database's Civil document and passes them to the base class to
 * load the entities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using CivilSurface = Autodesk.Civil.DatabaseServices.Surface;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension;

/// <summary>
/// Civil3D-specific PropertyBag extension for handling Civil3D entity properties and objects
/// Extends AutoCADPropertyBagExtension with Civil3D-specific schema registration and field extractors
/// </summary>
public partial class Civil3DPropertyBagExtension : AutoCADPropertyBagExtension
{


    /// <summary>
    /// Builds the complete surface schema in a single fluent chain and then registers it. Each
    /// field is declared by name, by a JSON type string and by a lambda that reads the value from a
    /// CivilSurface. Some fields also have a description that callers see. Two sets of values
    /// control which fields appear: the surfaceType values "TinSurface", "GridSurface",
    /// "TinVolumeSurface" and "GridVolumeSurface", and the operationType strings of the operations
    /// level. The enumerator passed to Register casts each id from GetSurfaceIds to ObjectId and
    /// hands the sequence to base.GetEntitiesOfType, so every surface in the Civil document is
    /// covered. It passes an empty string array as the last argument.
    /// </summary>
    private void RegisterSurfaceSchema()
    {
        // surfaceType is read from the runtime class name, so the WithConditionalFields keys
        // further down must match those class names exactly. For example, a TinSurface instance
        // gives "TinSurface", which turns on area2D through minTriangleLength. A GridSurface gives
        // the same five terrain fields plus spacingX, spacingY and orientation. Both volume
        // surface types turn on the same ten baseSurface and volume fields. slopeAnalysisData is
        // listed in WithWritableFields and also has its own setter lambda. Its description tells
        // callers that minSlope must be greater than 0 and less than maxSlope, and that colorIndex
        // must be between 1 and 255.
        JsonSchemaBuilder.Create<CivilSurface>()
            .WithDescription("Civil3D surface entity base class")
            .WithCategory("Civil3D_Entities")
            .InheritsFrom("civil3d_entity")
            .WithWritableFields("slopeAnalysisData")
            .AddField<CivilSurface>("surfaceType", "string", obj => obj.GetType().Name, 
                "Surface type (TinSurface, GridSurface, TinVolumeSurface, GridVolumeSurface.)")
            .AddField<CivilSurface>("isVolumeSurface", "boolean", obj => obj.IsVolumeSurface)
            .AddField<CivilSurface>("isOutOfDate", "boolean", obj => obj.IsOutOfDate, "True if surface needs to be rebuilt.")
            .AddField<CivilSurface>("autoRebuild", "boolean", obj => obj.AutoRebuild)
            .AddField<CivilSurface>("lock", "boolean", obj => obj.Lock)
            .AddField<CivilSurface>("hasSnapshot", "boolean", obj => obj.HasSnapshot)
            .AddField<CivilSurface>("isSnapshotOutOfDate", "boolean", obj => obj.IsSnapshotOutOfDate)
            .AddField<CivilSurface>("originationType", "string", obj => obj.OriginationType.ToString(), 
                "Surface origination type (indicates if surface is created from Corridor or Grading)")
            .AddField<CivilSurface>("numberOfPoints", "number", obj => ExtractSurfaceGeneralProperty(obj, "NumberOfPoints"), 
                "Total number of points in the surface")
            .AddField<CivilSurface>("minX", "number", obj => ExtractSurfaceGeneralProperty(obj, "MinimumCoordinateX"), 
                "Minimum X coordinate of surface boundary")
            .AddField<CivilSurface>("minY", "number", obj => ExtractSurfaceGeneralProperty(obj, "MinimumCoordinateY"), 
                "Minimum Y coordinate of surface boundary")
            .AddField<CivilSurface>("maxX", "number", obj => ExtractSurfaceGeneralProperty(obj, "MaximumCoordinateX"), 
                "Maximum X coordinate of surface boundary")
            .AddField<CivilSurface>("maxY", "number", obj => ExtractSurfaceGeneralProperty(obj, "MaximumCoordinateY"), 
                "Maximum Y coordinate of surface boundary")
            .AddField<CivilSurface>("minElevation", "number", obj => ExtractSurfaceGeneralProperty(obj, "MinimumElevation"))
            .AddField<CivilSurface>("maxElevation", "number", obj => ExtractSurfaceGeneralProperty(obj, "MaximumElevation"))
            .AddField<CivilSurface>("meanElevation", "number", obj => ExtractSurfaceGeneralProperty(obj, "MeanElevation"))
            .AddField<CivilSurface>("slopeAnalysisData", "array", 
                obj => GetSurfaceSlopeAnalysisData(obj), 
                (obj, value) => SetSurfaceSlopeAnalysisData(obj, value),
                "Slope analysis data ranges. Array of objects with minSlope (>0), maxSlope, colorIndex (1-255). " +
                "minSlope must be greater than 0 and less than maxSlope. " +
                "Example: [{\"minSlope\":0.01,\"maxSlope\":0.05,\"colorIndex\":3},{\"minSlope\":0.05,\"maxSlope\":0.15,\"colorIndex\":2}]. " +
                "This field replaces the modifyC3DSurfaceSlope tool functionality.")
            // Surface operations collection with conditional fields
            .AddLevel<object>("operations", level => 
            {
                // Items in this level come from ExtractSurfaceOperations, and each item is treated
                // as a Dictionary<string, object>. operationType and enabled are read straight
                // from the dictionary indexer, so every item must contain both keys, or the
                // indexer throws KeyNotFoundException. All other fields are read through
                // ExtractConditionalOperationProperty. Each WithConditionalFields call names the
                // fields that belong to one operationType string. Field names shared by several
                // operations, such as location, description, elevation and midLocation, are
                // declared only once, in the common block at the end of the level. An
                // operationType of "Unsupported" comes with the description telling the caller
                // which operation kinds it stands for.
                level
                    .WithDescription("Surface operations collection - contains all operations applied to the surface")
                    .WithCustomResolver(obj => ExtractSurfaceOperations(obj))
                    .AddField<object>("operationType", "string", dict => ((Dictionary<string, object>)dict)["operationType"], 
                        "Type of surface operation. If value is 'Unsupported', inform the user that this is one of the following unsupported operation types: CreateDifferenceGrid, EditSubdivideGridCell, CreateComposite, CreateGridFromDEM, DataImportXmlTin, AddGradingFaces, CopyOfSurface, CreateSnapshot, AddPointsFromPointCloud, Extrapolate, CreateFromAlignmentAndProfile, DRefBoundary.")
                    .AddField<object>("enabled", "boolean", dict => ((Dictionary<string, object>)dict)["enabled"])
                 // Conditional fields for AddTinVertex
                 .WithConditionalFields("operationType", "AddTinVertex", "location")
                 // Conditional fields for AddPointFile
                 .WithConditionalFields("operationType", "AddPointFile", "pointFileName", "fileFormat", "useAdjustedElevation", "shouldTransformPointCoordinates", "shouldExpandCoordinateData")
                 .AddField<object>("pointFileName", "string", dict => ExtractConditionalOperationProperty(dict, "pointFileName"))
                 .AddField<object>("fileFormat", "string", dict => ExtractConditionalOperationProperty(dict, "fileFormat"))
                 .AddField<object>("useAdjustedElevation", "boolean", dict => ExtractConditionalOperationProperty(dict, "useAdjustedElevation"))
                 .AddField<object>("shouldTransformPointCoordinates", "boolean", dict => ExtractConditionalOperationProperty(dict, "shouldTransformPointCoordinates"))
                 .AddField<object>("shouldExpandCoordinateData", "boolean", dict => ExtractConditionalOperationProperty(dict, "shouldExpandCoordinateData"))
                 // Conditional fields for AddPointGroup
                 .WithConditionalFields("operationType", "AddPointGroup", "pointGroupId")
                 .AddField<object>("pointGroupId", "object{name?:string, handle:string}", dict => ExtractConditionalOperationProperty(dict, "pointGroupId"))
                 // Conditional fields for AddDEMFile
                 .WithConditionalFields("operationType", "AddDEMFile", "demFileName", "coordinateSystemCode", "useCustomNullElevation", "customeNullElevation")
                 .AddField<object>("demFileName", "string", dict => ExtractConditionalOperationProperty(dict, "demFileName"))
                 .AddField<object>("coordinateSystemCode", "string", dict => ExtractConditionalOperationProperty(dict, "coordinateSystemCode"))
                 .AddField<object>("useCustomNullElevation", "boolean", dict => ExtractConditionalOperationProperty(dict, "useCustomNullElevation"))
                 .AddField<object>("customeNullElevation", "number", dict => ExtractConditionalOperationProperty(dict, "customeNullElevation"))
                 // Conditional fields for AddBreakline
                 .WithConditionalFields("operationType", "AddBreakline", "description", "breaklineCount", "breaklineType", "midOrdinateDistance", "maxDistance", "weedingDistance", "weedingAngle")
                 .AddField<object>("breaklineCount", "number", dict => ExtractConditionalOperationProperty(dict, "breaklineCount"))
                 .AddField<object>("breaklineType", "string", dict => ExtractConditionalOperationProperty(dict, "breaklineType"))
                 // Conditional fields for AddBoundary
                 .WithConditionalFields("operationType", "AddBoundary", "name", "boundaryType", "boundaryCount", "isTrimmed", "midOrdinateDistance")
                 .AddField<object>("name", "string", dict => ExtractConditionalOperationProperty(dict, "name"))
                 .AddField<object>("boundaryType", "string", dict => ExtractConditionalOperationProperty(dict, "boundaryType"))
                 .AddField<object>("boundaryCount", "number", dict => ExtractConditionalOperationProperty(dict, "boundaryCount"))
                 .AddField<object>("isTrimmed", "boolean", dict => ExtractConditionalOperationProperty(dict, "isTrimmed"))
                 // Conditional fields for AddDrawingObject
                 .WithConditionalFields("operationType", "AddDrawingObject", "description", "objectType", "maintainEdge")
                 // Conditional fields for ModifyTinVertexElevation
                 .WithConditionalFields("operationType", "ModifyTinVertexElevation", "newElevation", "location")
                 // Conditional fields for DeleteTinVertex
                 .WithConditionalFields("operationType", "DeleteTinVertex", "location")
                 // Conditional fields for Smooth
                 .WithConditionalFields("operationType", "Smooth", "smoothMethod", "outputPointCount")
                 .AddField<object>("smoothMethod", "string", dict => ExtractConditionalOperationProperty(dict, "smoothMethod"))
                 .AddField<object>("outputPointCount", "number", dict => ExtractConditionalOperationProperty(dict, "outputPointCount"))
                 // Conditional fields for Simplify
                 .WithConditionalFields("operationType", "Simplify", "simplifyOptions", "removedPointCount")
                 .AddField<object>("simplifyOptions", "string", dict => ExtractConditionalOperationProperty(dict, "simplifyOptions"))
                 .AddField<object>("removedPointCount", "number", dict => ExtractConditionalOperationProperty(dict, "removedPointCount"))
                 // Conditional fields for PasteSurface
                 .WithConditionalFields("operationType", "PasteSurface", "surfaceId")
                 .AddField<object>("surfaceId", "object{name?:string, handle:string}", dict => ExtractConditionalOperationProperty(dict, "surfaceId"))
                 // Conditional fields for Raise
                 .WithConditionalFields("operationType", "Raise", "deltaElevation")
                 .AddField<object>("deltaElevation", "number", dict => ExtractConditionalOperationProperty(dict, "deltaElevation"))
                 // Conditional fields for AddLine
                 .WithConditionalFields("operationType", "AddLine", "startLocation", "endLocation")
                 .AddField<object>("startLocation", "array[number]", dict => ExtractConditionalOperationProperty(dict, "startLocation"))
                 .AddField<object>("endLocation", "array[number]", dict => ExtractConditionalOperationProperty(dict, "endLocation"))
                 // Conditional fields for DeleteLine and SwapEdge
                 .WithConditionalFields("operationType", "DeleteLine", "midLocation")
                 .WithConditionalFields("operationType", "SwapEdge", "midLocation")
                 // Conditional fields for MoveTinVertex
                 .WithConditionalFields("operationType", "MoveTinVertex", "originalLocation", "newLocation")
                 .AddField<object>("originalLocation", "array[number]", dict => ExtractConditionalOperationProperty(dict, "originalLocation"))
                 .AddField<object>("newLocation", "array[number]", dict => ExtractConditionalOperationProperty(dict, "newLocation"))
                 // Conditional fields for AddTinMultipleVertices
                 .WithConditionalFields("operationType", "AddTinMultipleVertices", "locations")
                 // Conditional fields for MinimizeFlatAreas
                 .WithConditionalFields("operationType", "MinimizeFlatAreas", "minimizeOptions", "addedPointCount", "removedPointCount")
                 .AddField<object>("minimizeOptions", "object", dict => ExtractConditionalOperationProperty(dict, "minimizeOptions"))
                 .AddField<object>("addedPointCount", "number", dict => ExtractConditionalOperationProperty(dict, "addedPointCount"))
                 .AddField<object>("removedPointCount", "number", dict => ExtractConditionalOperationProperty(dict, "removedPointCount"))
                 // Conditional fields for AddContour
                 .WithConditionalFields("operationType", "AddContour", "description", "summary", "midOrdinateDistance", "maxDistance", "weedingDistance", "weedingAngle")
                 .AddField<object>("summary", "string", dict => ExtractConditionalOperationProperty(dict, "summary"))
                 .AddField<object>("midOrdinateDistance", "number", dict => ExtractConditionalOperationProperty(dict, "midOrdinateDistance"))
                 // Conditional fields for DeleteMultipleTinVertices
                 .WithConditionalFields("operationType", "DeleteMultipleTinVertices", "locations")
                 // Conditional fields for DeleteMultipleLines
                 .WithConditionalFields("operationType", "DeleteMultipleLines", "midLocations")
                 .AddField<object>("midLocations", "array", dict => ExtractConditionalOperationProperty(dict, "midLocations"))
                 // Conditional fields for ModifyMultipleTinVerticesElevation
                 .WithConditionalFields("operationType", "ModifyMultipleTinVerticesElevation", "elevation", "isDeltaElevation", "locations")
                 .AddField<object>("isDeltaElevation", "boolean", dict => ExtractConditionalOperationProperty(dict, "isDeltaElevation"))
                 // Conditional fields for AddGridPoint
                 .WithConditionalFields("operationType", "AddGridPoint", "gridLocation", "elevation")
                 // Conditional fields for DeleteGridPoint
                 .WithConditionalFields("operationType", "DeleteGridPoint", "gridLocation")
                 // Conditional fields for ModifyGridPointElevation
                 .WithConditionalFields("operationType", "ModifyGridPointElevation", "gridLocation", "newElevation")
                 // Conditional fields for ModifyMultipleGridPointsElevation
                 .WithConditionalFields("operationType", "ModifyMultipleGridPointsElevation", "gridLocations", "elevation", "isDeltaElevation")
                 .AddField<object>("isDeltaElevation", "boolean", dict => ExtractConditionalOperationProperty(dict, "isDeltaElevation"))
                 // Conditional fields for DeleteMultipleGridPoints
                 .WithConditionalFields("operationType", "DeleteMultipleGridPoints", "gridLocations")
                 // Conditional fields for AddTinFile
                 .WithConditionalFields("operationType", "AddTinFile", "tinFileName")
                 .AddField<object>("tinFileName", "string", dict => ExtractConditionalOperationProperty(dict, "tinFileName"))
                 // Conditional fields for AddXmlFile
                 .WithConditionalFields("operationType", "AddXmlFile", "xmlFileName")
                 .AddField<object>("xmlFileName", "string", dict => ExtractConditionalOperationProperty(dict, "xmlFileName"))
                 // Conditional fields for AddImxFile
                 .WithConditionalFields("operationType", "AddImxFile", "imxFileName", "surfaceName", "query", "gitHash", "doCoordinateConversion")
                 .AddField<object>("imxFileName", "string", dict => ExtractConditionalOperationProperty(dict, "imxFileName"))
                 .AddField<object>("surfaceName", "string", dict => ExtractConditionalOperationProperty(dict, "surfaceName"))
                 .AddField<object>("query", "string", dict => ExtractConditionalOperationProperty(dict, "query"))
                 .AddField<object>("gitHash", "string", dict => ExtractConditionalOperationProperty(dict, "gitHash"))
                 .AddField<object>("doCoordinateConversion", "boolean", dict => ExtractConditionalOperationProperty(dict, "doCoordinateConversion"))
                 // Conditional fields for TransformBy
                 .WithConditionalFields("operationType", "TransformBy", "transformType", "transformMatrix")
                 .AddField<object>("transformType", "string", dict => ExtractConditionalOperationProperty(dict, "transformType"))
                 .AddField<object>("transformMatrix", "string", dict => ExtractConditionalOperationProperty(dict, "transformMatrix"))
                 // Conditional fields for CreatedFromCorridor
                 .WithConditionalFields("operationType", "CreatedFromCorridor", "corridorId", "corridorSurfaceName")
                 .AddField<object>("corridorId", "object{name?:string, handle:string}", dict => ExtractConditionalOperationProperty(dict, "corridorId"))
                 .AddField<object>("corridorSurfaceName", "string", dict => ExtractConditionalOperationProperty(dict, "corridorSurfaceName"))
                 // Conditional fields for CreateByCropping
                 .WithConditionalFields("operationType", "CreateByCropping", "sourceFileName", "croppedBoundary")
                 .AddField<object>("sourceFileName", "string", dict => ExtractConditionalOperationProperty(dict, "sourceFileName"))
                 .AddField<object>("croppedBoundary", "array", dict => ExtractConditionalOperationProperty(dict, "croppedBoundary"))
                 // Conditional fields for AddSurveyQuery
                 .WithConditionalFields("operationType", "AddSurveyQuery", "projectGuid", "projectName", "queryGuid", "queryName", "description", "surveyQueryType")
                 .AddField<object>("projectGuid", "string", dict => ExtractConditionalOperationProperty(dict, "projectGuid"))
                 .AddField<object>("projectName", "string", dict => ExtractConditionalOperationProperty(dict, "projectName"))
                 .AddField<object>("queryGuid", "string", dict => ExtractConditionalOperationProperty(dict, "queryGuid"))
                 .AddField<object>("queryName", "string", dict => ExtractConditionalOperationProperty(dict, "queryName"))
                 .AddField<object>("surveyQueryType", "string", dict => ExtractConditionalOperationProperty(dict, "surveyQueryType"))
                 // Conditional fields for AddPointSurveyQuery
                 .WithConditionalFields("operationType", "AddPointSurveyQuery", "projectGuid", "projectName", "queryGuid", "queryName", "description", "surveyQueryType")
                 // Conditional fields for AddFigureSurveyQuery
                 .WithConditionalFields("operationType", "AddFigureSurveyQuery", "projectGuid", "projectName", "queryGuid", "queryName", "description", "surveyQueryType")
                 // Conditional fields for Add3DFaces
                 .WithConditionalFields("operationType", "Add3DFaces", "description", "objectType", "maintainEdge")
                 // Conditional fields for AddBreaklineFromFile
                 .WithConditionalFields("operationType", "AddBreaklineFromFile", "description", "breaklineFileName")
                 .AddField<object>("breaklineFileName", "string", dict => ExtractConditionalOperationProperty(dict, "breaklineFileName"))
                 // Common operation fields
                 .AddField<object>("location", "array[number]", dict => ExtractConditionalOperationProperty(dict, "location"))
                 .AddField<object>("description", "string", dict => ExtractConditionalOperationProperty(dict, "description"))
                 .AddField<object>("elevation", "number", dict => ExtractConditionalOperationProperty(dict, "elevation"))
                 .AddField<object>("newElevation", "number", dict => ExtractConditionalOperationProperty(dict, "newElevation"))
                 .AddField<object>("objectType", "string", dict => ExtractConditionalOperationProperty(dict, "objectType"))
                 .AddField<object>("maintainEdge", "boolean", dict => ExtractConditionalOperationProperty(dict, "maintainEdge"))
                 .AddField<object>("locations", "array", dict => ExtractConditionalOperationProperty(dict, "locations"))
                 .AddField<object>("midLocation", "array[number]", dict => ExtractConditionalOperationProperty(dict, "midLocation"))
                 .AddField<object>("maxDistance", "number", dict => ExtractConditionalOperationProperty(dict, "maxDistance"))
                 .AddField<object>("weedingDistance", "number", dict => ExtractConditionalOperationProperty(dict, "weedingDistance"))
                 .AddField<object>("weedingAngle", "number", dict => ExtractConditionalOperationProperty(dict, "weedingAngle"))
                 .AddField<object>("gridLocation", "array[number]", dict => ExtractConditionalOperationProperty(dict, "gridLocation"),
                     "Grid surface location specified as [columnIndex, rowIndex] coordinates")
                 .AddField<object>("gridLocations", "array", dict => ExtractConditionalOperationProperty(dict, "gridLocations"),
                     "Array of grid surface locations, each specified as [columnIndex, rowIndex] coordinates");
            })
            // Conditional fields based on surface type
            .WithConditionalFields("surfaceType", "TinSurface", "area2D", "area3D", "minGradeOrSlope", "maxGradeOrSlope", "meanGradeOrSlope", "numberOfTriangles", "maxTriangleArea", "minTriangleArea", "maxTriangleLength", "minTriangleLength")
            .WithConditionalFields("surfaceType", "GridSurface", "area2D", "area3D", "minGradeOrSlope", "maxGradeOrSlope", "meanGradeOrSlope", "spacingX", "spacingY", "orientation")
            // Terrain-specific general properties
            .AddField<CivilSurface>("area2D", "number", obj => ExtractTerrainSurfaceGeneralProperty(obj, "Area2d"))
            .AddField<CivilSurface>("area3D", "number", obj => ExtractTerrainSurfaceGeneralProperty(obj, "Area3d"))
            .AddField<CivilSurface>("minGradeOrSlope", "number", obj => ExtractTerrainSurfaceGeneralProperty(obj, "MinimumGradeOrSlope"),
                "Minimum slope as a ratio (rise/run). Multiply by 100 to convert to percentage (e.g., 0.25 = 25% slope).")
            .AddField<CivilSurface>("maxGradeOrSlope", "number", obj => ExtractTerrainSurfaceGeneralProperty(obj, "MaximumGradeOrSlope"),
                "Maximum slope as a ratio (rise/run). Multiply by 100 to convert to percentage (e.g., 0.25 = 25% slope).")
            .AddField<CivilSurface>("meanGradeOrSlope", "number", obj => ExtractTerrainSurfaceGeneralProperty(obj, "MeanGradeOrSlope"),
                "Mean (area-weighted average) slope as a ratio (rise/run). Multiply by 100 to convert to percentage (e.g., 0.25 = 25% slope).")
            // TIN Surface specific properties
            .AddField<CivilSurface>("numberOfTriangles", "number", obj => ExtractTinSurfaceProperty(obj, "NumberOfTriangles"))
            .AddField<CivilSurface>("maxTriangleArea", "number", obj => ExtractTinSurfaceProperty(obj, "MaximumTriangleArea"))
            .AddField<CivilSurface>("minTriangleArea", "number", obj => ExtractTinSurfaceProperty(obj, "MinimumTriangleArea"))
            .AddField<CivilSurface>("maxTriangleLength", "number", obj => ExtractTinSurfaceProperty(obj, "MaximumTriangleLength"))
            .AddField<CivilSurface>("minTriangleLength", "number", obj => ExtractTinSurfaceProperty(obj, "MinimumTriangleLength"))
            // Grid Surface specific properties
            .AddField<CivilSurface>("spacingX", "number", obj => ExtractGridSurfaceProperty(obj, "SpacingX"))
            .AddField<CivilSurface>("spacingY", "number", obj => ExtractGridSurfaceProperty(obj, "SpacingY"))
            .AddField<CivilSurface>("orientation", "number", obj => ExtractGridSurfaceProperty(obj, "Orientation"), 
                "Grid orientation in degrees")
            // Volume Surface specific properties  
            .WithConditionalFields("surfaceType", "TinVolumeSurface", 
                "baseSurface", "comparisonSurface", "cutFactor", "fillFactor", 
                "adjustedCutVolume", "adjustedFillVolume", "adjustedNetVolume",
                "unadjustedCutVolume", "unadjustedFillVolume", "unadjustedNetVolume")
            .AddField<CivilSurface>("baseSurface", "object{name?:string, handle:string}", obj => ExtractVolumeSurfaceProperty(obj, "BaseSurface"), 
                "Base surface ObjectId")
            .AddField<CivilSurface>("comparisonSurface", "object{name?:string, handle:string}", obj => ExtractVolumeSurfaceProperty(obj, "ComparisonSurface"), 
                "Comparison surface ObjectId")
            .AddField<CivilSurface>("cutFactor", "number", obj => ExtractVolumeSurfaceProperty(obj, "CutFactor"), 
                "Cut factor for volume calculations")
            .AddField<CivilSurface>("fillFactor", "number", obj => ExtractVolumeSurfaceProperty(obj, "FillFactor"), 
                "Fill factor for volume calculations")
            .AddField<CivilSurface>("adjustedCutVolume", "number", obj => ExtractVolumeSurfaceProperty(obj, "AdjustedCutVolume"))
            .AddField<CivilSurface>("adjustedFillVolume", "number", obj => ExtractVolumeSurfaceProperty(obj, "AdjustedFillVolume"))
            .AddField<CivilSurface>("adjustedNetVolume", "number", obj => ExtractVolumeSurfaceProperty(obj, "AdjustedNetVolume"))
            .AddField<CivilSurface>("unadjustedCutVolume", "number", obj => ExtractVolumeSurfaceProperty(obj, "UnadjustedCutVolume"))
            .AddField<CivilSurface>("unadjustedFillVolume", "number", obj => ExtractVolumeSurfaceProperty(obj, "UnadjustedFillVolume"))
            .AddField<CivilSurface>("unadjustedNetVolume", "number", obj => ExtractVolumeSurfaceProperty(obj, "UnadjustedNetVolume"))
            .WithConditionalFields("surfaceType", "GridVolumeSurface", 
                "baseSurface", "comparisonSurface", "cutFactor", "fillFactor", 
                "adjustedCutVolume", "adjustedFillVolume", "adjustedNetVolume",
                "unadjustedCutVolume", "unadjustedFillVolume", "unadjustedNetVolume")
            .Build()
            .Register("civil3d_surface",
                (Database db) => base.GetEntitiesOfType<CivilSurface>(db, CivilDocument.GetCivilDocument(db).GetSurfaceIds().Cast<ObjectId>()),
                Array.Empty<string>());
    }
}
