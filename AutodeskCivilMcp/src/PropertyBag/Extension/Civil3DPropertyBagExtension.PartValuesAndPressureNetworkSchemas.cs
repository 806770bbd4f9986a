/*
 * Derives pipe invert, crown and slope values, reads part data fields and a structure's connected
 * pipe ids, and registers JSON schemas for pressure pipe networks and pressure pipe runs. The
 * network schema exposes part and run counts, plus a "statistics" level whose custom resolver
 * calls ExtractPressureNetworkStatistics. That method opens every pipe, fitting and appurtenance
 * read-only and gathers distinct reference alignment and surface ids. Each schema is built and
 * then registered under a collection name with a resolver that takes a database and returns the
 * matching objects. The part data and structure extractors catch exceptions and return null or an
 * empty array instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension;

public partial class Civil3DPropertyBagExtension : AutoCADPropertyBagExtension
{
    #region Value Extraction Functions

    #region Pipe Value Extractors

    /// <summary>
    /// StartPoint is treated as mid-height of the bore. For example, Z 100.0 with InnerHeight 0.6
    /// gives an invert of 99.7.
    /// </summary>
    private static double ExtractPipeStartInvertElevation(Pipe pipe)
    {
        // Calculate invert at start point: Z coordinate minus half of inner height
        return pipe.StartPoint.Z - (pipe.InnerHeight / 2.0);
    }

    private static double ExtractPipeEndInvertElevation(Pipe pipe)
    {
        // Calculate invert at end point: Z coordinate minus half of inner height
        return pipe.EndPoint.Z - (pipe.InnerHeight / 2.0);
    }
  
    /// <summary>
    /// With the same numbers (Z 100.0, InnerHeight 0.6) the crown is 100.3, so crown minus invert
    /// always equals InnerHeight at a given end.
    /// </summary>
    private static double ExtractPipeStartCrownElevation(Pipe pipe)
    {
        // Calculate crown at start point: Z coordinate plus half of inner height
        return pipe.StartPoint.Z + (pipe.InnerHeight / 2.0);
    }

    private static double ExtractPipeEndCrownElevation(Pipe pipe)
    {
        // Calculate crown at end point: Z coordinate plus half of inner height
        return pipe.EndPoint.Z + (pipe.InnerHeight / 2.0);
    }
    
    /// <summary>
    /// Uses centerline Z values, so the result matches the invert slope only because both ends
    /// subtract the same half height. Example: start Z 10, end Z 9, Length2D 50 gives -0.02, a fall
    /// from start to end. A zero or negative Length2D returns 0 instead of dividing by zero.
    /// </summary>
    private static double ExtractPipeSlopeHoldStart(Pipe pipe)
    {
        // Calculate slope at start point: (end elevation - start elevation) / length
        if (pipe.Length2D <= 0)
        {
            return 0.0;
        }
        return (pipe.EndPoint.Z - pipe.StartPoint.Z) / pipe.Length2D;
    }

    /// <summary>
    /// Mirror of ExtractPipeSlopeHoldStart: the same pipe gives +0.02, and the two results are
    /// always negations of each other except in the zero-length case, where both are 0.
    /// </summary>
    private static double ExtractPipeSlopeHoldEnd(Pipe pipe)
    {
        // Calculate slope at end point: (start elevation - end elevation) / length
        if (pipe.Length2D <= 0)
        {
            return 0.0;
        }
        return (pipe.StartPoint.Z - pipe.EndPoint.Z) / pipe.Length2D;
    }

    #endregion

    #region PartDataRecord Value Extractors

    /// <summary>
    /// Returns the text of the field matching contextType. The result is null when the record is
    /// null, no field matches, its value is null, or any call throws.
    /// </summary>
    private static string? ExtractPartDataStringValueFromPartData(PartDataRecord partData, PartContextType contextType)
    {
        try
        {
            if (partData == null) return null;

            var field = partData.GetDataFieldBy(contextType);
            if (field?.Value == null) return null;

            return field.Value.ToString();
        }
        catch
        {
            return null;
        }
    }

    private static double? ExtractPartDataValueFromPartData(PartDataRecord partData, PartContextType contextType)
    {
        try
        {
            if (partData == null) return null;

            var field = partData.GetDataFieldBy(contextType);
            if (field?.Value == null) return null;

            return Convert.ToDouble(field.Value);
        }
        catch
        {
            return null;
        }
    }

    #endregion

    #region Structure Value Extractors

    /// <summary>
    /// Extracts connected pipes from a structure
    /// </summary>
    private static ObjectId[] ExtractConnectedPipes(Structure structure)
    {
        // Walks indices 0 to ConnectedPipesCount minus one and keeps only valid ids, so the array
        // can be shorter than the count. Any exception returns an empty array and discards pipes
        // already collected.
        try
        {
            if (structure == null)
                return Array.Empty<ObjectId>();

            var pipes = new List<ObjectId>();
            var pipeCount = structure.ConnectedPipesCount;
            
            for (int i = 0; i < pipeCount; i++)
            {
                var pipeId = structure.get_ConnectedPipe(i);
                if (pipeId.IsValid)
                {
                    pipes.Add(pipeId);
                }
            }

            return pipes.ToArray();
        }
        catch
        {
            return Array.Empty<ObjectId>();
        }
    }

    #endregion

    #endregion

    #region Pressure Pipes Schema Overrides

    /// <summary>
    /// Both builder chains must end with Build before Register. The network collection resolves ids
    /// from the database's civil document and loads them through GetEntitiesOfType.
    /// </summary>
    private void RegisterPressurePipeNetworkSchema()
    {
        JsonSchemaBuilder
            .Create<PressurePipeNetwork>()
            .WithDescription("Civil3D pressure pipe network containing pipes, fittings, appurtenances, and pipe runs")
            .WithCategory("Civil3D_Entities")
            .InheritsFrom("civil3d_entity")
            .AddField<PressurePipeNetwork>(
                "partsList",
                "object{name?:string, handle:string}",
                obj => obj.PartsListId)
            .AddField<PressurePipeNetwork>(
                "minimumElevation",
                "number", 
                obj => obj.MinimumElevation)
            .AddField<PressurePipeNetwork>(
                "maximumElevation",
                "number",
                obj => obj.MaximumElevation)
            .AddField<PressurePipeNetwork>(
                "referenceAlignmentName",
                "string",
                obj => obj.ReferenceAlignmentName)
            .AddField<PressurePipeNetwork>(
                "pipeCount",
                "number",
                obj => obj.GetPipeIds().Count)
            .AddField<PressurePipeNetwork>(
                "fittingCount",
                "number",
                obj => obj.GetFittingIds().Count)
            .AddField<PressurePipeNetwork>(
                "appurtenanceCount",
                "number", 
                obj => obj.GetAppurtenanceIds().Count)
            .AddField<PressurePipeNetwork>(
                "pipeRunCount",
                "number",
                obj => obj.PipeRuns.Count)
            .AddLevel<object>("statistics", level => level
                .WithDescription("Network statistics including reference alignments and surfaces from pipes, fittings, and appurtenances")
                .WithCustomResolver(network => 
                {
                    // The resolver wraps the single statistics dictionary in a one-element array,
                    // so the level always yields exactly one row. Its field selectors then index
                    // that dictionary dynamically by the same key strings that
                    // ExtractPressureNetworkStatistics sets.
                    var pressureNetwork = (PressurePipeNetwork)network;
                    var stats = ExtractPressureNetworkStatistics(pressureNetwork);
                    return new[] { stats };
                })
                .AddField<object>("referenceAlignments", "array[object{name?:string, handle:string}]", stat => ((dynamic)stat)["referenceAlignments"])
                .AddField<object>("referenceSurfaces", "array[object{name?:string, handle:string}]", stat => ((dynamic)stat)["referenceSurfaces"]))
            .Build()
            // Register entity collection
            .Register(
                "civil3d_pressurepipenetwork",
                db => GetEntitiesOfType<PressurePipeNetwork>(db, CivilDocument.GetCivilDocument(db).GetPressurePipeNetworkIds().Cast<ObjectId>()
                )
            );

        // Invalid alignment and profile ids are mapped to null so unset references come out as
        // null rather than as an object with a handle. partIds is null when GetPartIds returns
        // null.
        JsonSchemaBuilder
            .Create<PressurePipeRun>()
            .WithDescription("Civil3D pressure pipe run with horizontal and vertical paths")
            .WithCategory("Civil3D_Objects")
            .InheritsFrom("object")

            // Basic identification
            .AddField<PressurePipeRun>("name", "string", obj => obj.Name)

            // Alignment references
            .AddField<PressurePipeRun>("alignmentId", "object{name?:string, handle:string}",
                obj => obj.AlignmentId.IsValid ? obj.AlignmentId : null)
            .AddField<PressurePipeRun>("profileId", "object{name?:string, handle:string}",
                obj => obj.ProfileId.IsValid ? obj.ProfileId : null)
            .AddField<PressurePipeRun>("referenceProfileId", "object{name?:string, handle:string}",
                obj => obj.ReferenceProfileId.IsValid ? obj.ReferenceProfileId : null)

            // Offset settings
            .AddField<PressurePipeRun>("verticalOffsetType", "string", obj => obj.VerticalOffsetType,
                "How parts follow vertical path (CutLength, OffsetAtBends)")
            .AddField<PressurePipeRun>("verticalOffset", "number", obj => obj.VerticalOffset)

            // Part references
            .AddField<PressurePipeRun>("partIds", "array[object{name?:string, handle:string}]",
                obj => obj.GetPartIds() is { } ids ? ids.Cast<ObjectId>().ToArray() : null)
            .Build()
            .Register(
                "civil3d_pressurepiperun",
                db => Utils.GetPressurePipeRuns(db));
    }

    private static Dictionary<string, object> ExtractPressureNetworkStatistics(PressurePipeNetwork network)
    {
        // Both keys are seeded with empty arrays so the statistics level still finds them if
        // collection fails before the final assignment.
        var stats = new Dictionary<string, object>
        {
            ["referenceAlignments"] = Array.Empty<ObjectId>(),
            ["referenceSurfaces"] = Array.Empty<ObjectId>()
        };

        try
        {
            // Sets remove duplicates, since many parts typically share one reference alignment or
            // surface.
            var alignments = new HashSet<ObjectId>();
            var surfaces = new HashSet<ObjectId>();

            // Get all pipes, fittings, and appurtenances
            var pipeIds = network.GetPipeIds();
            var fittingIds = network.GetFittingIds();
            var appurtenanceIds = network.GetAppurtenanceIds();

            // Collect from all part IDs
            foreach (var partId in pipeIds.Cast<ObjectId>().Concat(fittingIds.Cast<ObjectId>()).Concat(appurtenanceIds.Cast<ObjectId>()).ToList())
            {
                try
                {
                    // Ids that do not open as a PressurePart are skipped. The inner try/catch lets
                    // one unreadable part be passed over without abandoning the rest.
                    var part = partId.GetObject(OpenMode.ForRead) as PressurePart;
                    if (part != null)
                    {
                        var referenceAlignmentId = part.ReferenceAlignmentId;
                        if (referenceAlignmentId.IsValid)
                            alignments.Add(referenceAlignmentId);

                        var referenceSurfaceId = part.ReferenceSurfaceId;
                        if (referenceSurfaceId.IsValid)
                            surfaces.Add(referenceSurfaceId);
                    }
                }
                catch
                {
                    // Skip parts that can't be read
                }
            }

            // Also check the network itself
            var networkAlignmentId = network.ReferenceAlignmentId;
            // The network's own references go into the same sets, so an id already found on a part
            // is not listed twice.
            if (networkAlignmentId.IsValid)
                alignments.Add(networkAlignmentId);

            var networkSurfaceId = network.ReferenceSurfaceId;
            if (networkSurfaceId.IsValid)
                surfaces.Add(networkSurfaceId);

            // Array order follows HashSet enumeration, which is unspecified and need not match
            // part order.
            stats["referenceAlignments"] = alignments.ToArray();
            stats["referenceSurfaces"] = surfaces.ToArray();
        }
        catch (Exception ex)
        {
            // The failure is only written to the console, and the dictionary is returned with
            // whatever arrays it holds, normally the empty defaults.
            Console.WriteLine($"Error extracting pressure network statistics: {ex.Message}");
        }

        return stats;
    }
    #endregion
}
