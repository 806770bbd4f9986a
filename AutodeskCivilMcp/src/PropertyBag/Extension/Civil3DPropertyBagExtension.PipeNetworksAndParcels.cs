/*
 * Registers JSON schemas for Civil3D pipe networks and parcels, each pairing field extractors with
 * a delegate that lists the drawing's objects of that type. The network schema adds a "statistics"
 * level whose resolver runs ExtractNetworkStatistics once per network and wraps the dictionary in
 * a one-element array. Each statistics field then reads its value from that dictionary by key, so
 * the field names and the dictionary keys must match exactly. The statistics walk opens every
 * structure and pipe of the network for read and merges elevations and reference ids across both
 * kinds of part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension;

/// <summary>
/// Civil3D-specific property bag extension that extends AutoCAD functionality
/// with Civil3D entity types like pipe networks and parcels.
/// </summary>
public partial class Civil3DPropertyBagExtension : AutoCADPropertyBagExtension
{
    /// <summary>
    /// Registers the Civil3D pipe network JSON schema including network statistics.
    /// </summary>
    private void RegisterNetworkSchema()
    {
        // The built schema is registered under the name "civil3d_pipenetwork", together with a
        // delegate that supplies the network objects for a given database.
        JsonSchemaRegistrationExtensions.Register(
            JsonSchemaBuilder.Create<Network>()
                .WithDescription("Civil3D pipe network containing pipes and structures")
                .WithCategory("Civil3D_Entities")
                .InheritsFrom("civil3d_entity")
                .AddField<Network>("partsList", "object{name?:string, handle:string}", obj => obj.PartsListId)
                .AddField<Network>("pipeCount", "number", obj => obj.GetPipeIds().Count)
                .AddField<Network>("structureCount", "number", obj => obj.GetStructureIds().Count)
                .AddLevel<object>("statistics", level => level
                    .WithDescription("Network statistics including elevations, inlet-outlet structure counts, and reference objects")
                    .WithCustomResolver(network =>
                    {
                        // Extract enhanced network data
                        return new[] { ExtractNetworkStatistics((Network)network) };
                    })
                    .AddField<object>("inletOutletStructureCount", "number", stat => ((dynamic)stat)["inletOutletStructureCount"])
                    .AddField<object>("referenceAlignments", "array[object{name?:string, handle:string}]", stat => ((dynamic)stat)["referenceAlignments"])
                    .AddField<object>("referenceSurfaces", "array[object{name?:string, handle:string}]", stat => ((dynamic)stat)["referenceSurfaces"])
                    .AddField<object>("minimumElevation", "number", stat => ((dynamic)stat)["minimumElevation"])
                    .AddField<object>("maximumElevation", "number", stat => ((dynamic)stat)["maximumElevation"]))
                .Build(),
            "civil3d_pipenetwork",
            db =>
            {
                // Network ids come from the Civil document's own pipe network list rather than
                // from a scan of the drawing's entities.
                var civilDoc = CivilDocument.GetCivilDocument(db);
                var networkIds = civilDoc.GetPipeNetworkIds();
                // Cast<ObjectId> turns the id collection into a typed sequence for
                // GetEntitiesOfType.
                return GetEntitiesOfType<Network>(db, networkIds.Cast<ObjectId>());
            });
    }

    /// <summary>
    /// Extracts comprehensive network statistics including elevations and reference objects.
    /// </summary>
    /// <param name="network">The network to analyze</param>
    /// <returns>Dictionary containing enhanced network statistics</returns>
    private static Dictionary<string, object> ExtractNetworkStatistics(Network network)
    {
        // These defaults are what callers get if an exception escapes before the final
        // assignments: a count of zero, empty arrays and null elevations.
        var stats = new Dictionary<string, object>
        {
            ["inletOutletStructureCount"] = 0,
            ["referenceAlignments"] = Array.Empty<ObjectId>(),
            ["referenceSurfaces"] = Array.Empty<ObjectId>(),
            ["minimumElevation"] = null,
            ["maximumElevation"] = null
        };

        try
        {
            // Min starts at MaxValue and max at MinValue, so the first Z seen replaces both. For
            // example, structures at Z 10 and 12 and a pipe from 9.5 to 11 give a min of 9.5 and a
            // max of 12.
            double minElevation = double.MaxValue;
            double maxElevation = double.MinValue;
            // This flag separates "no Z was read" from real values, so the sentinel extremes are
            // never reported.
            bool hasElevations = false;
            var inletOutletCount = 0;

            // The sets drop duplicates, so a surface referenced by many parts and by the network
            // itself is listed once.
            var alignmentIds = new HashSet<ObjectId>();
            var surfaceIds = new HashSet<ObjectId>();

            // Extract data from structures - check for inlet/outlet structures
            foreach (ObjectId structureId in network.GetStructureIds())
            {
                // Each structure has its own try, so one failing part is skipped without stopping
                // the loop. Anything it added before the throw, such as the inlet/outlet count,
                // stays.
                try
                {
                    var structure = structureId.GetObject(OpenMode.ForRead) as Structure;
                    if (structure != null)
                    {
                        // Only structures whose part type is StructInletOutlet are counted; other
                        // structure types still contribute elevations and references.
                        if (structure.PartType == PartType.StructInletOutlet)
                        {
                            inletOutletCount++;
                        }

                        // Extract elevation from structure location
                        var location = structure.Location;
                        // The min and max checks are independent rather than else-linked, because
                        // a single value can set both.
                        if (location.Z < minElevation)
                        {
                            minElevation = location.Z;
                            hasElevations = true;
                        }
                        if (location.Z > maxElevation)
                        {
                            maxElevation = location.Z;
                            hasElevations = true;
                        }

                        // Collect reference alignment and surface IDs from structures
                        var refAlignment = structure.RefAlignmentId;
                        // Invalid ids mark a part with no reference set, and they are left out of
                        // the sets.
                        if (refAlignment.IsValid)
                        {
                            alignmentIds.Add(refAlignment);
                        }

                        var refSurface = structure.RefSurfaceId;
                        if (refSurface.IsValid)
                        {
                            surfaceIds.Add(refSurface);
                        }
                    }
                }
                catch
                {
                    // Skip problematic structures
                }
            }

            // Extract data from pipes for elevations and reference objects
            foreach (ObjectId pipeId in network.GetPipeIds())
            {
                // Pipes get the same per-part try, so a failing pipe doesn't discard what the
                // structures already gathered.
                try
                {
                    var pipe = pipeId.GetObject(OpenMode.ForRead) as Pipe;
                    if (pipe != null)
                    {
                        // Extract elevation from pipe start and end points
                        var startPoint = pipe.StartPoint;
                        var endPoint = pipe.EndPoint;

                        // Both pipe endpoints are tested against the running min and max, so
                        // sloped pipes widen the range at either end.
                        if (startPoint.Z < minElevation)
                        {
                            minElevation = startPoint.Z;
                            hasElevations = true;
                        }
                        if (startPoint.Z > maxElevation)
                        {
                            maxElevation = startPoint.Z;
                            hasElevations = true;
                        }

                        if (endPoint.Z < minElevation)
                        {
                            minElevation = endPoint.Z;
                            hasElevations = true;
                        }
                        if (endPoint.Z > maxElevation)
                        {
                            maxElevation = endPoint.Z;
                            hasElevations = true;
                        }

                        // Collect reference alignment and surface IDs from pipes
                        var refAlignment = pipe.RefAlignmentId;
                        if (refAlignment.IsValid)
                        {
                            alignmentIds.Add(refAlignment);
                        }

                        var refSurface = pipe.RefSurfaceId;
                        if (refSurface.IsValid)
                        {
                            surfaceIds.Add(refSurface);
                        }
                    }
                }
                catch
                {
                    // Skip problematic pipes
                }
            }

            // Add network-level reference objects
            if (network.ReferenceAlignmentId.IsValid)
            {
                // References set on the network itself join the same sets as those gathered from
                // its parts.
                alignmentIds.Add(network.ReferenceAlignmentId);
            }
            if (network.ReferenceSurfaceId.IsValid)
            {
                surfaceIds.Add(network.ReferenceSurfaceId);
            }

            // Compile final statistics
            stats["inletOutletStructureCount"] = inletOutletCount;
            // The sets are copied to arrays only here, so an exception in the outer try leaves the
            // empty default arrays in place.
            stats["referenceAlignments"] = alignmentIds.ToArray();
            stats["referenceSurfaces"] = surfaceIds.ToArray();
            // With no readable structure or pipe, hasElevations stays false and both elevations
            // are reported as null rather than as the sentinels.
            stats["minimumElevation"] = hasElevations ? minElevation : null;
            stats["maximumElevation"] = hasElevations ? maxElevation : null;
        }
        catch (Exception ex)
        {
            // Log the error but return partial data
            Console.WriteLine($"Error extracting network statistics: {ex.Message}");
        }

        // The dictionary is always returned, whether filled in full or left at its defaults after
        // a logged error.
        return stats;
    }

    /// <summary>
    /// The parcel schema maps area, number, tax id and address straight from the Parcel, and
    /// GetParcels supplies the parcels of a database under the name "civil3d_parcel".
    /// </summary>
    private void RegisterParcelSchema()
    {
        // Register parcel schema
        JsonSchemaRegistrationExtensions.Register(
            JsonSchemaBuilder.Create<Parcel>()
                .WithDescription("Civil3D parcel entity with area and perimeter")
                .WithCategory("Civil3D_Entities")
                .InheritsFrom("civil3d_entity")
                .AddField<Parcel>("area", "number", obj => obj.Area)
                .AddField<Parcel>("number", "number", obj => obj.Number, "Unique parcel number that must be original or not used by other parcels")
                .AddField<Parcel>("taxId", "number", obj => obj.TaxId, "Tax ID of the parcel (returns zero if not set)")
                .AddField<Parcel>("address", "string", obj => obj.Address, "Address of the parcel (returns empty string if not set)")
                .Build(),
            "civil3d_parcel",
            GetParcels);
    }
}
