/*
 * Extends the AutoCAD property bag with Civil 3D data. It appends Civil category names, registers
 * drawing-level extractors and supplies per-entity properties for Civil object types. The
 * extractors count alignments, corridors, surfaces and other Civil collections, or report
 * coordinate system and unit values. Both registration overrides call their base first, so AutoCAD
 * entries exist before the Civil ones are added. Entity requests go through a switch on the
 * lowercased type name, and only names it does not recognize fall back to the AutoCAD base. For
 * template files, the linetype list gains an in-memory DASHED2 entry when none is present.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Model;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Handler;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Aec.DatabaseServices;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.Mcp.Common.Util;
using System.Reflection;
using System.Text.Json;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using CivilEntity = Autodesk.Civil.DatabaseServices.Entity;
using Section = Autodesk.Civil.DatabaseServices.Section;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension;

/// <summary>
/// Civil3D-specific PropertyBag extension that extends AutoCAD functionality
/// </summary>
public partial class Civil3DPropertyBagExtension : AutoCADPropertyBagExtension
{
    #region Civil3D Categories
    
    /// <summary>
    /// Builds the category list by running the AutoCAD registration and then appending the Civil
    /// names, so the AutoCAD categories come first in PropertyCategories.
    /// </summary>
    protected override void RegisterCategories()
    {
        // Must run before AddRange; if it ran later, the base could reset or reorder the list and
        // lose the Civil names.
        base.RegisterCategories(); // Register all AutoCAD categories
        
        // Add Civil3D-specific categories
        PropertyCategories.AddRange([
            "Alignments",
            "Corridors", 
            "Surfaces",
            "Assemblies",
            "Subassemblies",
            "PipeNetworks",
            "Sites",
            "COGO Points",
        ]);
    }
    #endregion
    
    #region Civil3D Properties
    
    /// <summary>
    /// Registers the drawing-level extractors under category keys. Each count extractor casts its
    /// argument to Database and reads a collection count from the CivilDocument of that database.
    /// </summary>
    protected override void RegisterPropertiesExtractor()
    {
        // Runs first so every AutoCAD extractor is in place before the Civil registrations below
        // are added.
        base.RegisterPropertiesExtractor(); // Register all AutoCAD properties
        
        // Register Civil3D-specific properties
        RegisterProperties("Alignments", 
            new MultiValueProperty(PropertyType.Int, "Total Alignments", "Total alignments in drawing", 
                db => CivilDocument.GetCivilDocument((Database)db).GetAlignmentIds().Count));
                
        // Corridors, assemblies, subassemblies and COGO points are counted through collection
        // properties, while the others use Get…Ids() calls; both report a Count.
        RegisterProperties("Corridors", 
            new MultiValueProperty(PropertyType.Int, "Total Corridors", "Total corridors in drawing", 
                db => CivilDocument.GetCivilDocument((Database)db).CorridorCollection.Count));
                
        RegisterProperties("Surfaces", 
            new MultiValueProperty(PropertyType.Int, "Total Surfaces", "Total surfaces in drawing", 
                db => CivilDocument.GetCivilDocument((Database)db).GetSurfaceIds().Count));
                
        RegisterProperties("Assemblies", 
            new MultiValueProperty(PropertyType.Int, "Total Assemblies", "Total assemblies in drawing", 
                db => CivilDocument.GetCivilDocument((Database)db).AssemblyCollection.Count));
                
        RegisterProperties("Subassemblies", 
            new MultiValueProperty(PropertyType.Int, "Total Subassemblies", "Total subassemblies in drawing", 
                db => CivilDocument.GetCivilDocument((Database)db).SubassemblyCollection.Count));
                
        RegisterProperties("PipeNetworks", 
            new MultiValueProperty(PropertyType.Int, "Total Pipe Networks", "Total pipe networks in drawing", 
                db => CivilDocument.GetCivilDocument((Database)db).GetPipeNetworkIds().Count));
                
        RegisterProperties("Sites", 
            new MultiValueProperty(PropertyType.Int, "Total Sites", "Total sites in drawing", 
                db => CivilDocument.GetCivilDocument((Database)db).GetSiteIds().Count));
                
        RegisterProperties("COGO Points", 
            new MultiValueProperty(PropertyType.Int, "Total COGO Points", "Total COGO points in drawing", 
                db => CivilDocument.GetCivilDocument((Database)db).CogoPoints.Count));

        // The extractor casts its argument to Database, so it throws InvalidCastException when
        // given any other object; the string itself comes from
        // BuildCoordinateSystemWithCivil3DZone.
        RegisterProperties("CoordinateSystem",
            new MultiValueProperty(PropertyType.String,
                "Coordinate System",
                "Drawing coordinate system code",
                db => BuildCoordinateSystemWithCivil3DZone((Database)db)));

       // Civil Drawing Units
        RegisterProperties("DrawingUnits",
            new MultiValueProperty(PropertyType.String,
                "Unit System",
                "Engineering (imperial) or Architectural (metric)",
                du => du.UnitSystem),

            new MultiValueProperty(PropertyType.String,
                "Drawing mode",
                "AutoCAD MEASUREMENT (Imperial or Metric)",
                du => du.Measurement),

            new MultiValueProperty(PropertyType.String,
                "Length Unit",
                "AutoCAD linear unit format (decimal, feet, architectural, etc.)",
                du => du.LengthUnit),

            new MultiValueProperty(PropertyType.String,
                "Length Precision",
                "AutoCAD LUPREC value",
                du => du.LengthPrecision),

            new MultiValueProperty(PropertyType.String,
                "Angle Unit",
                "AutoCAD angular unit format (decimal degrees, DMS, etc.)",
                du => du.AngleUnit),

            new MultiValueProperty(PropertyType.String,
                "Angle Precision",
                "AutoCAD AUPREC value",
                du => du.AnglePrecision),

            new MultiValueProperty(PropertyType.String,
                "Angle Direction",
                "AutoCAD ANGDIR (0=CCW, 1=CW)",
                du => du.AngleDirection),

            new MultiValueProperty(PropertyType.String,
                "Angle Base",
                "AutoCAD ANGBASE, in degrees",
                du => du.AngleBaseDeg),

            new MultiValueProperty(PropertyType.String,
                "Insertion Scale",
                "AutoCAD INSUNITS",
                du => du.InsertionScale),

            new MultiValueProperty(PropertyType.String,
                "Lighting",
                "AutoCAD PSLTSCALE",
                du => du.Lighting),

            new MultiValueProperty(PropertyType.String,
                "Dimension Unit",
                "DIMLUNIT dimension linear unit format",
                du => du.DimensionLengthUnit),

            new MultiValueProperty(PropertyType.String,
                "Dimension Precision",
                "DIMLDEC dimension precision",
                du => du.DimensionPrecision),

            new MultiValueProperty(PropertyType.String,
                "Drawing Units",
                "Surveying drafting unit format INSUNIT",
                du => du.DrawingUnits),

            new MultiValueProperty(PropertyType.String,
                "Angular Units",
                "ANGLE units",
                du => du.AngularUnits),

            new MultiValueProperty(PropertyType.String,
                "Imperial Conversion",
                "IMPERIALTOMETRIC",
                du => du.ImperialToMetricConversion),

            new MultiValueProperty(PropertyType.String,
                "Ambient Settings",
                "AMBIENTUNIT civil unit format",
                du => du.AmbientSettings));
    }

    /// <summary>
    /// Supplies the objects handed to the object-level extractors. It is an iterator, so
    /// GetDrawingUnitsForCivil3D runs only when the sequence is enumerated. The types dictionary is
    /// not read.
    /// </summary>
    protected override IEnumerable<object> GetObjectPropertiesList(Database db, Dictionary<string, string> types)
    {
        // Yields exactly one element, so callers get a single drawing-units object per database
        // and no other objects from this override.
        yield return GetDrawingUnitsForCivil3D(db);
    }
    #endregion

    #region LineType Support
    
    /// <summary>
    /// Modifies linetype list to include Civil 3D linetypes (similar to SHX fonts for text)
    /// </summary>
    protected override IEnumerable<object> ModifyLineTypeListForContextIfNeeded(Database db, IEnumerable<object> baseItems)
    {
        // Cast throws InvalidCastException if any base item is not a LinetypeTableRecord. ToList
        // builds a new list, so the Add below never changes baseItems.
        var linetypes = baseItems.Cast<LinetypeTableRecord>().ToList();
        
        // For .dwt template files, add Civil 3D linetypes that aren't loaded
        var document = ToolHelper.GetDocument(db);
        // Prefers the open document's name and falls back to db.Filename when no document is
        // found. Path.GetFileName returns null for a null input.
        var fileName = Path.GetFileName(document?.Name ?? db.Filename);

        // The null guard keeps GetExtension from seeing null. The comparison ignores case, so
        // "Site.DWT" and "site.dwt" both count as templates.
        if (".dwt".Equals(Path.GetExtension(fileName ?? ""), StringComparison.OrdinalIgnoreCase))
        {
            // Check if Civil 3D DASHED2 linetype needs to be added
            if (!linetypes.Any(lt => lt.Name.Equals("DASHED2", StringComparison.OrdinalIgnoreCase)))
            {
                // The record is created in memory and only placed in the returned list; nothing
                // here adds it to the database's linetype table. The case-insensitive name check
                // above means an existing "dashed2" prevents a duplicate.
                linetypes.Add(new LinetypeTableRecord
                {
                    Name = "DASHED2",
                    AsciiDescription = "Dashed (.5x) _ _ _ _ _ _ _ _ _ _ _ _ _ _ _ _ _",
                    NumDashes = 2
                });
            }
        }
        
        // For non-template files this is the base list unchanged, in its original order.
        return linetypes;
    }
    #endregion

    #region Entity Type-Specific Properties
    
    /// <summary>
    /// Extends entity properties extractor with Civil 3D-specific entities
    /// </summary>
    protected override bool TryGetEntityTypeSpecificProperties(
        string entityType, 
        Entity obj, 
        string category, 
        Action<string, JsonElement?> setProperty)
    {
        // Try Civil3D-specific entity types first
        if (TryGetCivil3DEntityProperties(entityType, obj, category, setProperty))
        {
            // Returning here skips the base entirely, so a type name the Civil switch handles
            // never gets the AutoCAD entity-specific properties, even when no properties were
            // registered for it.
            return true;
        }
        
        // Fall back to AutoCAD base for standard AutoCAD entities
        return base.TryGetEntityTypeSpecificProperties(entityType, obj, category, setProperty);
    }
    
    /// <summary>
    /// Gets Civil 3D-specific entity properties (alignments, corridors, surfaces, etc.)
    /// </summary>
    private bool TryGetCivil3DEntityProperties(
        string entityType, 
        Entity obj, 
        string category, 
        Action<string, JsonElement?> setProperty)
    {
        // A null entityType throws here. Every case that breaks falls through to return true at
        // the end, including the empty ones. Only the default case returns false, and only then
        // does the AutoCAD base get a turn. Each case uses a direct cast, so an obj that does not
        // match its type name throws InvalidCastException.
        switch (entityType.ToLower())
        {
            // The "civil" case registers the properties common to all Civil entities: name,
            // description, style and the reference (Xref) details.
            case "civil":
                // The cast is to the Civil Entity alias, not the AutoCAD Entity type of the
                // parameter.
                var civilEntity = (CivilEntity)obj;

                // Common Civil 3D entity properties (on Entity, not CoordinateBasedObject)
                RegisterTypedProperty(category, "Name", () => civilEntity.Name, setProperty,
                                      new JsonSchema { Type = "string", Description = "Name of Civil3d object" });

                RegisterTypedProperty(category, "Description", () => civilEntity.Description, setProperty,
                                      new JsonSchema { Type = "string", Description = "Description of Civil3d object" });

                RegisterTypedProperty(category, "StyleId", () => civilEntity.StyleId, setProperty,
                                      new JsonSchema { Type = "string", Description = "Style ObjectId of Civil3d object" });
                
                // Reference Object Issues properties
                RegisterTypedProperty(category, "IsReferenceObject", () => GetCivilEntityForReferenceInfo(civilEntity).IsReferenceObject, setProperty,
                                      new JsonSchema { Type = "boolean", Description = "Entity is Xref. Show Xref Issues (no effect if not Xref) - true or false" });

                // Each reference lambda calls GetCivilEntityForReferenceInfo on its own. The stale
                // flag is read only when the object is a reference, and non-reference objects
                // report false.
                RegisterTypedProperty(category, "IsReferenceStale", () => { var o = GetCivilEntityForReferenceInfo(civilEntity); return o.IsReferenceObject ? o.IsReferenceStale : false; }, setProperty,
                                      new JsonSchema { Type = "boolean", Description = "If Entity is Xref, show Xref Issues -  Is stale of the Xref object" });

                // For non-reference objects, GetReferenceInfo is not called and an empty string is
                // returned.
                RegisterTypedProperty(category, "ReferenceName", () => { var o = GetCivilEntityForReferenceInfo(civilEntity); return o.IsReferenceObject ? o.GetReferenceInfo().Name : string.Empty; }, setProperty,
                                      new JsonSchema { Type = "string", Description = "If Entity is Xref show Xref Issues -  Show Xref DWG reference name" });

                RegisterTypedProperty(category, "ReferenceType", () => { var o = GetCivilEntityForReferenceInfo(civilEntity); return o.IsReferenceObject ? o.GetReferenceInfo().Type.ToString() : string.Empty; }, setProperty,
                                      new JsonSchema { Type = "string", Description = "If Entity is Xref show Xref Issues - Show Xref type" });

                // Reports true when the object is a reference and either the reference is invalid
                // or the source is not found. Non-reference objects always report false.
                RegisterTypedProperty(category, "IsReferenceSourceMissing", () => { var o = GetCivilEntityForReferenceInfo(civilEntity); return o.IsReferenceObject ? (!o.IsReferenceValid || !o.IsReferencedSourceExisting) : false; }, setProperty,
                                      new JsonSchema { Type = "boolean", Description = "If Entity is Xref and the source DWG cannot be found, return true, otherwise return false" });

                RegisterTypedProperty(category, "ReferenceSourceDrawing", () => { var o = GetCivilEntityForReferenceInfo(civilEntity); return o.IsReferenceObject ? o.GetReferenceInfo().SourceDrawing : string.Empty; }, setProperty,
                                      new JsonSchema { Type = "string", Description = "If the Entity is Xref and the source DWG cannot be found, return the path of the source DWG" });

                // Returns directly instead of breaking; the result is the same true as the shared
                // return at the end.
                return true;
                
            // The alignment properties expose profile and sample line group ids through the
            // alignment's Get calls.
            case "alignment":
                var alignment = (Alignment)obj;

                RegisterTypedProperty(category, "ProfileIds", () => alignment.GetProfileIds(), setProperty,
                    new JsonSchema { Type = "string", Description = "IDs of profiles of the alignment" });

                RegisterTypedProperty(category, "SampleLineGroupIds", () => alignment.GetSampleLineGroupIds(), setProperty,
                    new JsonSchema { Type = "string", Description = "IDs of sample line groups of the alignment" });
                break;
                
            // This and the other empty cases register nothing but still return true, so these
            // types get no properties from the AutoCAD base either.
            case "corridor":
                break;

            // The bridge properties expose structure ids grouped by part kind, plus one list of
            // every structure id.
            case "bridge":
                var bridge = (Bridge)obj;
                
                RegisterTypedProperty(category, "AllStructures", () => bridge.GetAllStructureIds(), setProperty,
                    new JsonSchema { Type = "string", Description = "IDs of all structures in the bridge (abutments, piers, foundations, girders)" });

                RegisterTypedProperty(category, "Abutments", () => bridge.GetAbutmentIds(), setProperty,
                    new JsonSchema { Type = "string", Description = "IDs of Abutment parts of the bridge" });

                RegisterTypedProperty(category, "Piers", () => bridge.GetPierIds(), setProperty,
                    new JsonSchema { Type = "string", Description = "IDs of Pier parts of the bridge" });

                RegisterTypedProperty(category, "Foundations", () => bridge.GetFoundationIds(), setProperty,
                    new JsonSchema { Type = "string", Description = "IDs of Foundation parts of the bridge" });

                RegisterTypedProperty(category, "Girders", () => bridge.GetGirderIds(), setProperty,
                    new JsonSchema { Type = "string", Description = "IDs of Girder parts of the bridge" });

                RegisterTypedProperty(category, "GirderGroups", () => bridge.GetGirderGroupIds(), setProperty,
                    new JsonSchema { Type = "string", Description = "IDs of Girder Group parts of the bridge" });

                RegisterTypedProperty(category, "GenericParts", () => bridge.GetGenericObjectIds(), setProperty,
                    new JsonSchema { Type = "string", Description = "IDs of Generic parts of the bridge" });
                break;

            // If TargetIds is null, the count falls back to 0 rather than null.
            case "subassemblytargetinfo":
                var targetInfo = (SubassemblyTargetInfo)obj;
                
                // Count of target IDs
                RegisterTypedProperty(category, "TargetIdCount", () => targetInfo.TargetIds?.Count ?? 0, setProperty,
                    new JsonSchema { Type = "number", Description = "Number of target object IDs" });
                break;

            // Each feature line is read with ?., so a missing FeatureLine1 or FeatureLine2 gives
            // null for both its code and its style.
            case "corridorslopepattern":
                var pattern = (CorridorSlopePattern)obj;

                // FeatureLine1 properties
                RegisterTypedProperty(category, "FeatureLine1Code", () => pattern.FeatureLine1?.CodeName, setProperty,
                    new JsonSchema { Type = "string", Description = "Code name of the first feature line" });

                RegisterTypedProperty(category, "FeatureLine1Style", () => pattern.FeatureLine1?.StyleId, setProperty,
                    new JsonSchema { Type = "string", Description = "Style object ID of the first feature line" });

                // FeatureLine2 properties
                RegisterTypedProperty(category, "FeatureLine2Code", () => pattern.FeatureLine2?.CodeName, setProperty,
                    new JsonSchema { Type = "string", Description = "Code name of the second feature line" });

                RegisterTypedProperty(category, "FeatureLine2Style", () => pattern.FeatureLine2?.StyleId, setProperty,
                    new JsonSchema { Type = "string", Description = "Style object ID of the second feature line" });
                break;

            // A null Boundaries or Masks collection is reported as a count of 0.
            case "corridorsurface":
                var corridorSurface = (CorridorSurface)obj;

                // Count of boundaries
                RegisterTypedProperty(category, "BoundaryCount", () => corridorSurface.Boundaries?.Count ?? 0, setProperty,
                    new JsonSchema { Type = "number", Description = "Number of boundaries" });

                // Count of masks
                RegisterTypedProperty(category, "MaskCount", () => corridorSurface.Masks?.Count ?? 0, setProperty,
                    new JsonSchema { Type = "number", Description = "Number of masks" });
                break;

            // The parcel ids come straight from the site's GetParcelIds.
            case "site":
                var site = (Site)obj;

                // Get parcel IDs directly
                RegisterTypedProperty(category, "ParcelIds", () => site.GetParcelIds(), setProperty,
                    new JsonSchema { Type = "string", Description = "IDs of parcels in the site" });
                break;

            // The lambda returns an array that already exists: empty when there is no PartData, or
            // one element holding it.
            case "pipe":
                var pipe = (Pipe)obj;
                // Starts empty, so the property is an empty array rather than null when PartData
                // is missing.
                PartDataRecord[] pipeParts = [];
                
                if (pipe?.PartData != null)
                {
                    pipeParts = [pipe.PartData];
                }
                
                RegisterTypedProperty(category, "Parts", () => pipeParts, setProperty,
                    new JsonSchema { Type = "string", Description = "Pipe part records with flow labels (no PartData)" });
                break;

            // Pairs the structure's PartData with its PartType as a string in one anonymous
            // object. The Array-typed variable holds either that one-element array or an empty
            // object array.
            case "structure":
                var structure = (Structure)obj;
                Array structureParts;

                if (structure?.PartData != null)
                {
                    // Create anonymous type with PartData and PartType
                    var partWithType = new
                    {
                        PartData = structure.PartData,
                        PartType = structure.PartType.ToString()
                    };
                    structureParts = new[] { partWithType };
                }
                else
                {
                    // Keeps the property an empty array, never null, when the structure has no
                    // PartData.
                    structureParts = Array.Empty<object>();
                }

                RegisterTypedProperty(category, "Parts", () => structureParts, setProperty,
                    new JsonSchema { Type = "string", Description = "Structure part records with flow labels and complete data (no nested PartData)" });
                break;

            // The network properties expose pipe and structure ids from the network's Get calls.
            case "network":
                var network = (Network)obj;

                // Get collections directly
                RegisterTypedProperty(category, "PipeIds", () => network.GetPipeIds(), setProperty,
                    new JsonSchema { Type = "string", Description = "IDs of pipes in the network" });

                RegisterTypedProperty(category, "StructureIds", () => network.GetStructureIds(), setProperty,
                    new JsonSchema { Type = "string", Description = "IDs of structures in the network" });
                break;

            // Pressure pipes, fittings and appurtenances all follow the same pattern: a
            // one-element PressureNetworkPartData array when PartData exists, otherwise an empty
            // array.
            case "pressurepipe":
                var pressurePipe = (PressurePipe)obj;
                PressureNetworkPartData pipePartData = null;

                if (pressurePipe?.PartData != null)
                {
                    pipePartData = pressurePipe?.PartData;
                }

                // Create array with single element if PartData exists, otherwise empty array
                var pipePartDataArray = pipePartData != null ? new[] { pipePartData } : Array.Empty<PressureNetworkPartData>();

                // Pipe - returns single part or empty array (like Pipe)
                RegisterTypedProperty(category, "Parts", () => pipePartDataArray, setProperty,
                    new JsonSchema { Type = "object", Description = "Pipe part data for all pipe instances" });
                break;

            // The pressure network properties expose pipe, fitting and appurtenance ids from three
            // separate Get calls.
            case "pressurepipenetwork":
                var pressureNetwork = (PressurePipeNetwork)obj;
                
                // Get collections directly
                RegisterTypedProperty(category, "PipeIds", () => pressureNetwork.GetPipeIds(), setProperty,
                    new JsonSchema { Type = "string", Description = "IDs of pipes in the network" });
                    
                RegisterTypedProperty(category, "FittingIds", () => pressureNetwork.GetFittingIds(), setProperty,
                    new JsonSchema { Type = "string", Description = "IDs of fittings in the network" });
                    
                RegisterTypedProperty(category, "AppurtenanceIds", () => pressureNetwork.GetAppurtenanceIds(), setProperty,
                    new JsonSchema { Type = "string", Description = "IDs of appurtenances in the network" });
                break;

            case "pressurefitting":
                var pressureFitting = (PressureFitting)obj;
                PressureNetworkPartData fittingPartData = null;

                if (pressureFitting?.PartData != null)
                {
                    fittingPartData = pressureFitting?.PartData;
                }

                // Create array with single element if PartData exists, otherwise empty array
                var fittingPartDataArray = fittingPartData != null ? new[] { fittingPartData } : Array.Empty<PressureNetworkPartData>();

                RegisterTypedProperty(category, "Parts", () => fittingPartDataArray, setProperty,
                    new JsonSchema { Type = "object", Description = "Fitting part data for all fitting instances" });
                break;

            case "pressureappurtenance":
                var pressureAppurtenance = (PressureAppurtenance)obj;
                PressureNetworkPartData appPartData = null;

                if (pressureAppurtenance?.PartData != null)
                {
                    appPartData = pressureAppurtenance?.PartData;
                }

                // Create array with single element if PartData exists, otherwise empty array
                var appPartDataArray = appPartData != null ? new[] { appPartData } : Array.Empty<PressureNetworkPartData>();

                RegisterTypedProperty(category, "Parts", () => appPartDataArray, setProperty,
                    new JsonSchema { Type = "object", Description = "Appurtenance part data for all appurtenance instances" });
                break;

            case "alignmentatgraderef":
                break;

            case "alignmentsubentityline":
                break;
                
            case "alignmentsubentityarc":
                break;
                
            case "alignmentsubentityspiral":
                break;
                
            // Sections report a point count and the locations of the first and last section
            // points.
            case "section":
                var section = (Section)obj;
                
                // Section properties
                RegisterTypedProperty(category, "PointCount", () => section.SectionPoints?.Count ?? 0, setProperty,
                    new JsonSchema { Type = "number", Description = "Number of points that this section contains" });

                // Start and End points
                RegisterTypedProperty(category, "StartPoint", () => 
                {
                    // The guard covers both a null collection and an empty one, so indexing at 0
                    // cannot go out of range.
                    if (section.SectionPoints != null && section.SectionPoints.Count > 0)
                    {
                        var firstPoint = section.SectionPoints[0];
                        if (firstPoint != null)
                        {
                            return firstPoint.Location;
                        }
                    }
                    // Null is also returned when the first entry itself is null.
                    return null;
                }, setProperty, new JsonSchema { Type = "array", Description = "Start point of the section [X, Y, Z]" });

                RegisterTypedProperty(category, "EndPoint", () => 
                {
                    if (section.SectionPoints != null && section.SectionPoints.Count > 0)
                    {
                        // Count minus one is the last valid index; with 5 points it is 4. With a
                        // single point, start and end are the same point.
                        var lastIndex = section.SectionPoints.Count - 1;
                        var lastPoint = section.SectionPoints[lastIndex];
                        if (lastPoint != null)
                        {
                            return lastPoint.Location;
                        }
                    }
                    return null;
                }, setProperty, new JsonSchema { Type = "array", Description = "End point of the section [X, Y, Z]" });
                break;

            // The subassembly properties read the geometry generator with ?., so a subassembly
            // without one reports null for all three generator properties.
            case "subassembly":
                var subassembly = (Subassembly)obj;
                
                // Add geometry generator properties (same as Assembly)
                RegisterTypedProperty(category, "GeometryGenerateMode", () => subassembly.GeometryGenerator?.GeometryGenerateMode, setProperty,
                    new JsonSchema { Type = "enum", EnumValues = ["None", "Only front slopes", "Only back slopes", "All"], Description = "Geometry generation mode" });
                    
                RegisterTypedProperty(category, "GenerateProjectName", () => subassembly.GeometryGenerator?.ProjectOrAssemblyName, setProperty,
                    new JsonSchema { Type = "string", Description = "Project name for geometry generation" });
                    
                RegisterTypedProperty(category, "GenerateClassName", () => subassembly.GeometryGenerator?.MacroOrClassName, setProperty,
                    new JsonSchema { Type = "string", Description = "Class name for geometry generation" });
                break;
                
            case "pointcodesetting":
                break;
                
            case "producedfeatureline":
                break;
                
            // Returning false here is the only path that lets TryGetEntityTypeSpecificProperties
            // fall back to the AutoCAD base.
            default:
                return false; // Not a Civil3D entity type
        }
        
        // Reached by every case that breaks, whether or not it registered any properties.
        return true; // Successfully handled a Civil3D entity type
    }
    #endregion
}
