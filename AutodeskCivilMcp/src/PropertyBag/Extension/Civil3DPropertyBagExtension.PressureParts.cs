/*
 * Builds and registers four JSON schemas that expose pressure network parts as property bags. The
 * first describes any pressure part. Its fields are part type, catalog description and family,
 * three related object ids, the connection count, and a nested "connections" level that lists the
 * part's ports. The pipe, fitting and appurtenance schemas each name that base schema in
 * InheritsFrom by the key "civil3d_pressurepart". Each adds its own geometry fields and a
 * "partData" level, which pulls single catalog values out of the part's catalog data through typed
 * helpers for string, double and bool. Every schema is built with the fluent builder and then
 * registered with a key and a function that supplies matching entities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;
using AcMp = Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.AutoCAD.Colors;
using AcAp = Autodesk.AutoCAD.ApplicationServices;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension
{
    /// <summary>
    /// Civil3D-specific property bag extension that registers schemas for Civil3D object types.
    /// </summary>
    public partial class Civil3DPropertyBagExtension : AutoCADPropertyBagExtension
    {
        /// <summary>
        /// Makes four Register calls in a fixed order: the base part schema, then pipe, fitting and
        /// appurtenance. Each call pairs a built schema with a string key and a source of entities.
        /// The base schema supplies its entities through a lambda over the database; the other
        /// three pass method groups. The base key is written as a literal here and again in each
        /// InheritsFrom call. Renaming "civil3d_pressurepart" therefore means changing four strings
        /// together, or the derived schemas point at a key that is no longer registered.
        /// </summary>
        private void RegisterPressurePipePartSchema()
        {
            // Register pressure pipe part base class schema
            JsonSchemaRegistrationExtensions.Register(
                JsonSchemaBuilder.Create<PressurePart>()
                    .WithDescription("Civil3D pressure part base class")
                    .WithCategory("Civil3D_Entities")
                    .InheritsFrom("civil3d_entity")
                    .AddField<PressurePart>("partType", "string",
                        obj => obj.PartType,
                        description: "Type of pressure part that determines available properties in partData level - Pipe: PressurePipe; Fitting: Elbow, Tee, Wye, Cross, Cap, Coupling, Plug, Reducer; Appurtenance: Valve, Pump, Hydrant")
                    .AddField<PressurePart>("partDescription", "string",
                        obj => obj.PartDescription,
                        description: "Human-readable description of this part from catalog that describes the partData content")
                    .AddField<PressurePart>("partFamilyName", "string",
                        obj => obj.PartFamilyName,
                        description: "Family/category name from catalog that groups similar parts and relates to partData properties")
                    .AddField<PressurePart>("networkId", "object{name?:string, handle:string}",
                        obj =>
                        {
                            // An invalid NetworkId, such as a null id, becomes null, so the field
                            // reads as absent rather than carrying an id that cannot be opened.
                            // Only networkId gets this check; the two reference ids below return
                            // their ObjectId as is.
                            if (!obj.NetworkId.IsValid)
                                return null;

                            // A valid id is returned boxed as object. The declared type string
                            // gives its shape as an object with a handle and an optional name.
                            return obj.NetworkId;
                        })
                    .AddField<PressurePart>("referenceSurfaceId", "object{name?:string, handle:string}",
                        obj => obj.ReferenceSurfaceId)
                    .AddField<PressurePart>("referenceAlignmentId", "object{name?:string, handle:string}",
                        obj => obj.ReferenceAlignmentId)
                    .AddField<PressurePart>("connectionCount", "number",
                        obj => obj.ConnectionCount,
                        description: "Number of connections (2 for pipes, varies for fittings/appurtenances based on ports)")
                    .AddLevel<PressurePartConnection>("connections", level =>
                    {
                        // The connections level yields one record per readable port. Each record
                        // carries that port's position, direction, open state, the part on the
                        // other side and sizing values. Direction is copied into a Point3d with
                        // the same X, Y and Z, so it uses the same point type as position. For an
                        // open port, connectedPartId is null and connectedPortIndex is -1. For a
                        // closed port whose ConnectedId is invalid, connectedPartId is null but
                        // connectedPortIndex still reports ConnectedIndex.
                        level.WithDescription("Connection information for each port of this pressure part")
                            .WithCustomResolver(obj =>
                            {
                                // The level object arrives typed as object. The as cast gives null
                                // for anything that is not a PressurePart, and that case returns
                                // an empty array rather than null, so the level always receives an
                                // array.
                                var part = obj as PressurePart;
                                if (part == null)
                                    return new PressurePartConnection[0];
                                
                                // A list is used because the number of ports that read
                                // successfully is not known until the loop ends.
                                var connections = new List<PressurePartConnection>();
                                // The outer try covers reading ConnectionCount. The loop condition
                                // reads it again on every pass, so a failure there ends the loop
                                // and keeps whatever connections were already collected.
                                try
                                {
                                    // Ports are read by index from 0 to ConnectionCount minus 1. A
                                    // count of zero or less skips the loop and yields an empty
                                    // array.
                                    for (int i = 0; i < part.ConnectionCount; i++)
                                    {
                                        // The inner try isolates one port, so an exception on one
                                        // index is swallowed and the loop moves on to the next
                                        // index instead of dropping every connection.
                                        try
                                        {
                                            // Each port is fetched by its index. The returned
                                            // connection object is what the per-connection field
                                            // lambdas below read from.
                                            var conn = part.GetConnectionAt(i);
                                            // Null results are skipped along with failed reads, so
                                            // the array can hold fewer items than connectionCount
                                            // reports.
                                            if (conn != null)
                                                connections.Add(conn);
                                        }
                                        catch { }
                                    }
                                }
                                catch { }
                                // Positions in this array are not port indexes. For example, with
                                // a ConnectionCount of 3 where index 1 throws, the array holds two
                                // items, for ports 0 and 2. A consumer matching connectedPortIndex
                                // values against array positions would then be off by one for port
                                // 2.
                                return connections.ToArray();
                            })
                            .AddField<PressurePartConnection>("position", "array[number]",
                                conn => conn.Position,
                                description: "3D position of the connection point")
                            .AddField<PressurePartConnection>("direction", "array[number]",
                                conn => new Autodesk.AutoCAD.Geometry.Point3d(conn.Direction.X, conn.Direction.Y, conn.Direction.Z),
                                description: "Direction vector of the connection")
                            .AddField<PressurePartConnection>("isOpen", "boolean",
                                conn => conn.Open,
                                description: "Whether this connection port is open (not connected)")
                            .AddField<PressurePartConnection>("connectedPartId", "object{name?:string, handle:string}",
                                conn => conn.Open ? (ObjectId?)null : (conn.ConnectedId.IsValid ? conn.ConnectedId : (ObjectId?)null),
                                description: "ObjectId of the connected part (null if open)")
                            .AddField<PressurePartConnection>("connectedPortIndex", "number",
                                conn => conn.Open ? -1 : conn.ConnectedIndex,
                                description: "Port index on the connected part (-1 if not connected)")
                            .AddField<PressurePartConnection>("nominalDiameter", "number",
                                conn => conn.NominalDiameter,
                                description: "Nominal diameter at this connection")
                            .AddField<PressurePartConnection>("outsideDiameter", "number",
                                conn => conn.OutsideDiameter,
                                description: "Outside diameter at this connection")
                            .AddField<PressurePartConnection>("wallThickness", "number",
                                conn => conn.WallThickness,
                                description: "Wall thickness at this connection")
                            .AddField<PressurePartConnection>("engagementLength", "number",
                                conn => conn.EngagementLength,
                                description: "Engagement length at this connection")
                            .AddField<PressurePartConnection>("deflection", "number",
                                conn => conn.Deflection,
                                description: "Maximum allowable angular deflection at this connection joint (typically in degrees).")
                            .AddField<PressurePartConnection>("jointEndType", "string",
                                conn => conn.JointEndType,
                                description: "Joint end type at this connection");
                    })
                    .Build(),
                "civil3d_pressurepart",
                db => GetPressurePartEntities(db));

            // Register pressure pipe schema
            JsonSchemaRegistrationExtensions.Register(
                JsonSchemaBuilder.Create<PressurePipe>()
                    .WithDescription("Civil3D pressure pipe with part data")
                    .WithCategory("Civil3D_Entities")
                    .InheritsFrom("civil3d_pressurepart")
                    .AddField<PressurePipe>("startCenterlinePoint", "array[number]",
                        obj => obj.StartPoint,
                        description: "3D point at the start of the pipe centerline (the geometric center axis running through the pipe)")
                    .AddField<PressurePipe>("endCenterlinePoint", "array[number]",
                        obj => obj.EndPoint,
                        description: "3D point at the end of the pipe centerline (the geometric center axis running through the pipe)")
                    .AddField<PressurePipe>("length2DCenterToCenter", "number",
                        obj => obj.Length2DCenterToCenter,
                        description: "2D length measured from center of start fitting to center of end fitting")
                    .AddField<PressurePipe>("length3DCenterToCenter", "number",
                        obj => obj.Length3DCenterToCenter,
                        description: "3D length measured from center of start fitting to center of end fitting")
                    .AddField<PressurePipe>("innerDiameter", "number", obj => obj.InnerDiameter)
                    .AddField<PressurePipe>("outerDiameter", "number", obj => obj.OuterDiameter)
                    .AddField<PressurePipe>("nominalDiameter", "number", obj => obj.NominalDiameter)
                    .AddField<PressurePipe>("slope", "number",
                        obj =>
                        {
                            // For vertical curves and pipes with vertical segments, return null
                            if (obj.IsVerticalCurve || obj.HasVerticalSegments)
                                return null;
                            // For vertical pipes (plan length is zero), return null (avoid division by zero)
                            if (Utils.FuzzyZero(obj.Length2DCenterToCenter))
                                return null;
                            // Slope in absolute value
                            return Math.Abs(obj.Slope);
                        },
                        description: "Pipe slope in absolute value. Returns null for tessellation pipes (curve with vertical segments), vertical curve pipes, pipes with multiple vertical segments, or vertical pipes where plan length is zero.")
                    .AddField<PressurePipe>("slopeDirection", "string",
                        obj =>
                        {
                            // For vertical curves and pipes with vertical segments, return null
                            if (obj.IsVerticalCurve || obj.HasVerticalSegments)
                                return null;
                            // For vertical pipes (plan length is zero), return null (avoid division by zero)
                            if (Utils.FuzzyZero(obj.Length2DCenterToCenter))
                                return null;
                            // Direction of slope: "downward" (slope >= 0) or "upward" (slope < 0)
                            return obj.Slope >= 0 ? "downward" : "upward";
                        },
                        description: "Direction of pipe slope from start to end: 'downward' (elevation decreases or equal) or 'upward' (elevation increases). Returns null if slope is null or plan length is zero.")
                    .AddField<PressurePipe>("isCurve", "boolean",
                        obj => obj.IsCurve,
                        description: "Whether the pipe is a curved pipe in plan (horizontal)")
                    .AddField<PressurePipe>("isVerticalCurve", "boolean",
                        obj => obj.IsVerticalCurve,
                        description: "Whether the pipe is a curved pipe in vertical")
                    .AddField<PressurePipe>("isVerticalSag", "boolean",
                        obj => obj.IsVerticalSag,
                        description: "Whether the pipe is a sag curved pipe in vertical (false for crest curved and straight pipe in vertical)")
                    .AddField<PressurePipe>("hasVerticalSegments", "boolean",
                        obj => obj.HasVerticalSegments,
                        description: "Whether the pipe has vertical segments (available if CutLength option is applied when laying out and editing network)")
                    .AddField<PressurePipe>("wallThickness", "number", obj => obj.WallThickness)
                    .AddField<PressurePipe>("startCenterlineElevation", "number",
                        obj => obj.StartElevation,
                        description: "Z-coordinate (elevation) of the start centerline point")
                    .AddField<PressurePipe>("endCenterlineElevation", "number",
                        obj => obj.EndElevation,
                        description: "Z-coordinate (elevation) of the end centerline point")
                    .AddField<PressurePipe>("startPartId", "object{name?:string, handle:string}",
                        obj => obj.StartPartId,
                        description: "Connected part at start of pipe (null if no connection)")
                    .AddField<PressurePipe>("endPartId", "object{name?:string, handle:string}",
                        obj => obj.EndPartId,
                        description: "Connected part at end of pipe (null if no connection)")
                    .AddField<PressurePipe>("bearing", "number",
                        obj => obj.Bearing,
                        description: "Horizontal bearing angle in radians, measured counterclockwise from the positive X-axis (East) in plan view. For curved pipes, this represents the chord bearing (direction from start point to end point in the XY plane).")
                    .AddField<PressurePipe>("startStation", "number",
                        obj => obj.StartStation,
                        description: "Station value at the start point of the pressure pipe along the reference alignment (distance along the alignment)")
                    .AddField<PressurePipe>("endStation", "number",
                        obj => obj.EndStation,
                        description: "Station value at the end point of the pressure pipe along the reference alignment (distance along the alignment)")
                    .AddField<PressurePipe>("startOffset", "number",
                        obj => obj.StartOffset,
                        description: "Lateral offset distance from the reference alignment to the start point of the pressure pipe (positive = right, negative = left)")
                    .AddField<PressurePipe>("endOffset", "number",
                        obj => obj.EndOffset,
                        description: "Lateral offset distance from the reference alignment to the end point of the pressure pipe (positive = right, negative = left)")
                    .AddField<PressurePipe>("minimumCover", "number", obj => obj.MinimumCover)
                    .AddField<PressurePipe>("maximumCover", "number", obj => obj.MaximumCover)
                    .AddField<PressurePipe>("horizontalRadius", "number", obj => obj.HorizontalRadius)
                    .AddField<PressurePipe>("verticalRadius", "number", obj => obj.VerticalRadius)
                    .AddField<PressurePipe>("chordLength", "number", obj => obj.ChordLength)
                    .AddField("startDir", "number",
                        (PressurePipe obj) => obj.StartDir,
                        description: "Horizontal direction angle at the start of the pipe in radians, measured counterclockwise from the positive X-axis (East) in plan view")
                    .AddField("endDir", "number",
                        (PressurePipe obj) => obj.EndDir,
                        description: "Horizontal direction angle at the end of the pipe in radians, measured counterclockwise from the positive X-axis (East) in plan view")
                    .AddField("centerPointLocation", "array[number]", (PressurePipe obj) => obj.CenterPointLocation)
                    .AddField("bulge", "number", (PressurePipe obj) => obj.Bulge)
                    .AddLevel<object>("partData", level =>
                    {
                        // This resolver passes the part's catalog data down as the level object.
                        // The fields below cast it with "as" and hand it to the extractor.
                        level.WithDescription("Complete catalog data properties for this pressure pipe. The part type, description, and family (see entity-level properties above) determine which catalog properties are available and populated in this level.")
                            .WithCustomResolver(obj => ((PressurePart)obj).PartData);
                        
                        // Register all possible catalog properties
                        // These are nullable and will be null if not present in the catalog data
                        level.AddField<object>("material", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.Material));
                        // This partData nominalDiameter is a catalog string read through the
                        // DiameterNominal context. The pipe's entity-level nominalDiameter,
                        // declared above, is a number read from the pipe. The two share a name but
                        // sit at different levels and have different types. The as cast hands the
                        // extractor null instead of throwing when the level object is not
                        // PressureNetworkPartData.
                        level.AddField<object>("nominalDiameter", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.DiameterNominal));
                        // Manufacturer comes from the same catalog object as text, so its value
                        // reflects the catalog entry the part was created from, not any
                        // drawing-level edit.
                        level.AddField<object>("manufacturer", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.Manufacturer));
                        // The model name is read through the ModelName context. It identifies the
                        // catalog model alongside manufacturer and family.
                        level.AddField<object>("modelName", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.ModelName));
                        // The compatible standard is read as a string. Like every string field
                        // here, what appears for a missing value is decided by
                        // ExtractPressurePartDataString.
                        level.AddField<object>("compatibleStandard", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.CompatibleStandard));
                        // The JSON field name "class" is given as a plain string, so its being a
                        // C# keyword does not matter here. Its value comes from the Class context.
                        level.AddField<object>("class", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.Class),
                            description: "Pressure class rating");
                        // Schedule, SDR and pressure class are alternative ways a catalog can rate
                        // a pipe, so a given pipe may have only some of these three filled.
                        level.AddField<object>("schedule", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.Schedule),
                            description: "Pipe schedule (wall thickness designation)");
                        // SDR is taken as text, not as a number, even though the description calls
                        // it a ratio. Consumers must parse it themselves if they need arithmetic.
                        level.AddField<object>("sdr", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.SDR),
                            description: "Standard Dimension Ratio (diameter to wall thickness ratio)");
                        // Series is read through its own context as a string. It sits with the
                        // other catalog rating strings that follow.
                        level.AddField<object>("series", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.Series));
                        // Strength class and thickness class are separate catalog contexts and are
                        // exposed as two independent string fields.
                        level.AddField<object>("strengthClass", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.StrengthClass));
                        // The JSON name thicknessClass maps to the context member ThickClass.
                        // Searching for one name will not find the other.
                        level.AddField<object>("thicknessClass", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.ThickClass));
                        // Version is the catalog's own version value for this entry, read as a
                        // string like the fields above.
                        level.AddField<object>("version", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.Version));
                        // Inside and outside coatings are separate contexts, so a part can report
                        // one, both or neither.
                        level.AddField<object>("coatingInside", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.CoatingInside));
                        // This is the last of the shared string fields. The fitting and
                        // appurtenance partData levels repeat the list up to this point, with the
                        // same names and types.
                        level.AddField<object>("coatingOutside", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.CoatingOutside));
                        // From here on, the pipe's catalog values are read as doubles through
                        // ExtractPressurePartDataDouble, so they are declared as "number" instead
                        // of "string".
                        level.AddField<object>("cutLength", "number", obj => ExtractPressurePartDataDouble(obj as PressureNetworkPartData, PressurePartContextType.CutLength));
                        // The catalog inside diameter is separate from the pipe's entity-level
                        // innerDiameter above. One comes from catalog data and the other from the
                        // pipe object, so the two can be compared side by side.
                        level.AddField<object>("diameterInside", "number", obj => ExtractPressurePartDataDouble(obj as PressureNetworkPartData, PressurePartContextType.DiameterInside));
                        // The catalog outside diameter likewise parallels the entity-level
                        // outerDiameter field, read from a different source.
                        level.AddField<object>("diameterOutside", "number", obj => ExtractPressurePartDataDouble(obj as PressureNetworkPartData, PressurePartContextType.DiameterOutside));
                        // The minimum flex radius is the catalog's bending limit, exposed as a
                        // number. It sits next to the pipe's actual horizontalRadius and
                        // verticalRadius at entity level.
                        level.AddField<object>("minFlexRadius", "number", obj => ExtractPressurePartDataDouble(obj as PressureNetworkPartData, PressurePartContextType.MinFlexRadius));
                        // Catalog thickness is the last pipe-only numeric context. It has no
                        // counterpart in the fitting or appurtenance levels.
                        level.AddField<object>("thickness", "number", obj => ExtractPressurePartDataDouble(obj as PressureNetworkPartData, PressurePartContextType.Thickness));
                    })
                    .Build(),
                "civil3d_pressurepipe",
                GetPressurePipes);

            // Register pressure fitting schema
            JsonSchemaRegistrationExtensions.Register(
                JsonSchemaBuilder.Create<PressureFitting>()
                    .WithDescription("Civil3D pressure fitting")
                    .WithCategory("Civil3D_Entities")
                    .InheritsFrom("civil3d_pressurepart")
                    .AddField<PressureFitting>("location", "array[number]", obj => obj.Location)
                    .AddField<PressureFitting>("insertionPointStation", "number", obj => obj.InsertionPointStation)
                    .AddField<PressureFitting>("insertionPointOffset", "number", obj => obj.InsertionPointOffset)
                    .AddField<PressureFitting>("resultantHorizontalAngle", "number", obj => obj.ResultantHorizontalAngle)
                    .AddField<PressureFitting>("resultantVerticalAngle", "number", obj => obj.ResultantVerticalAngle)
                    .AddLevel<object>("partData", level =>
                    {
                        // Same pattern as the pipe level: the part data is passed through and cast
                        // per field. The first thirteen string fields repeat the pipe list with
                        // the same names and types, so edits to one list should be mirrored in the
                        // others.
                        level.WithDescription("Complete catalog data properties for this pressure fitting. The part type, description, and family (see entity-level properties above) determine which catalog properties are available and populated in this level.")
                            .WithCustomResolver(obj => ((PressurePart)obj).PartData);

                        // Register all possible catalog properties
                        // These are nullable and will be null if not present in the catalog data
                        level.AddField<object>("material", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.Material));
                        // As in the pipe level, this catalog nominalDiameter is a string. Fittings
                        // have no separate numeric nominalDiameter at entity level, so the
                        // per-port values in connections are the numeric source.
                        level.AddField<object>("nominalDiameter", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.DiameterNominal));
                        // Manufacturer is read from the fitting's catalog data. When the level
                        // object is not PressureNetworkPartData, the cast passes null into the
                        // extractor.
                        level.AddField<object>("manufacturer", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.Manufacturer));
                        // The model name repeats the pipe field exactly, so a consumer can read it
                        // the same way for both part kinds.
                        level.AddField<object>("modelName", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.ModelName));
                        // The compatible standard uses the same context and type as on pipes.
                        level.AddField<object>("compatibleStandard", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.CompatibleStandard));
                        // The "class" name matches the pipe and appurtenance levels, so one field
                        // name serves all three schemas.
                        level.AddField<object>("class", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.Class),
                            description: "Pressure class rating");
                        // Schedule is kept on fittings because fittings can be rated by the
                        // schedule of the pipe they join.
                        level.AddField<object>("schedule", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.Schedule),
                            description: "Pipe schedule (wall thickness designation)");
                        // SDR is read as a string here too, so its type stays the same across the
                        // three levels.
                        level.AddField<object>("sdr", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.SDR),
                            description: "Standard Dimension Ratio (diameter to wall thickness ratio)");
                        // Series is one of the shared catalog strings, unchanged from the pipe
                        // level.
                        level.AddField<object>("series", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.Series));
                        // Strength class uses the same catalog context as on pipes.
                        level.AddField<object>("strengthClass", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.StrengthClass));
                        // thicknessClass again maps to ThickClass.
                        level.AddField<object>("thicknessClass", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.ThickClass));
                        // Version is read the same way as in the other two levels.
                        level.AddField<object>("version", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.Version));
                        // Coating inside is shared with pipes and appurtenances.
                        level.AddField<object>("coatingInside", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.CoatingInside));
                        // Coating outside closes the shared string block. The five numeric fields
                        // after it are specific to fittings.
                        level.AddField<object>("coatingOutside", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.CoatingOutside));
                        // The angle is a fitting-only numeric context, read as a double. An
                        // elbow's bend would be reported here, while a tee or cross uses the
                        // branch angles below.
                        level.AddField<object>("angle", "number", obj => ExtractPressurePartDataDouble(obj as PressureNetworkPartData, PressurePartContextType.Angle));
                        // Two separate branch-angle contexts let a fitting with more than one
                        // branch report each angle. A fitting with a single branch may leave the
                        // second one empty.
                        level.AddField<object>("branchAngle1", "number", obj => ExtractPressurePartDataDouble(obj as PressureNetworkPartData, PressurePartContextType.BranchAngle1));
                        // The second branch angle is read independently of the first, so one can
                        // be present without the other.
                        level.AddField<object>("branchAngle2", "number", obj => ExtractPressurePartDataDouble(obj as PressureNetworkPartData, PressurePartContextType.BranchAngle2));
                        // The curve radius comes from the catalog and is distinct from the pipe's
                        // horizontalRadius and verticalRadius at entity level.
                        level.AddField<object>("curveRadius", "number", obj => ExtractPressurePartDataDouble(obj as PressureNetworkPartData, PressurePartContextType.CurveRadius));
                        // The cutback angle is the last fitting-only field. Like the other
                        // doubles, its missing-value result is decided by
                        // ExtractPressurePartDataDouble.
                        level.AddField<object>("cutbackAngle", "number", obj => ExtractPressurePartDataDouble(obj as PressureNetworkPartData, PressurePartContextType.CutbackAngle));
                    })
                    .Build(),
                "civil3d_pressurefitting",
                GetPressureFittings);

            // Register pressure appurtenance schema
            JsonSchemaRegistrationExtensions.Register(
                JsonSchemaBuilder.Create<PressureAppurtenance>()
                    .WithDescription("Civil3D pressure appurtenance (valves, pumps, hydrants)")
                    .WithCategory("Civil3D_Entities")
                    .InheritsFrom("civil3d_pressurepart")
                    .AddField<PressureAppurtenance>("location", "array[number]", obj => obj.Location)
                    .AddField<PressureAppurtenance>("insertionPointStation", "number", obj => obj.InsertionPointStation)
                    .AddField<PressureAppurtenance>("insertionPointOffset", "number", obj => obj.InsertionPointOffset)
                    .AddLevel<object>("partData", level =>
                    {
                        // Same as the pipe and fitting levels: the part's catalog data is passed
                        // down and cast per field. The shared fields keep identical names across
                        // all three partData levels.
                        level.WithDescription("Complete catalog data properties for this pressure appurtenance. The part type, description, and family (see entity-level properties above) determine which catalog properties are available and populated in this level.")
                            .WithCustomResolver(obj => ((PressurePart)obj).PartData);

                        // Register all possible catalog properties
                        // These are nullable and will be null if not present in the catalog data
                        level.AddField<object>("material", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.Material));
                        // The appurtenance partData level repeats the thirteen shared string
                        // fields first. Its own fields start after coatingOutside.
                        level.AddField<object>("nominalDiameter", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.DiameterNominal));
                        // Manufacturer is read exactly as for pipes and fittings.
                        level.AddField<object>("manufacturer", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.Manufacturer));
                        // The model name is shared with the other part kinds.
                        level.AddField<object>("modelName", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.ModelName));
                        // The compatible standard is shared, with the same context and type.
                        level.AddField<object>("compatibleStandard", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.CompatibleStandard));
                        // "class" keeps the same name as in the pipe and fitting levels.
                        level.AddField<object>("class", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.Class),
                            description: "Pressure class rating");
                        // Schedule is included even on appurtenances, so the shared block stays
                        // identical across levels.
                        level.AddField<object>("schedule", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.Schedule),
                            description: "Pipe schedule (wall thickness designation)");
                        // SDR is a string, as in the other levels.
                        level.AddField<object>("sdr", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.SDR),
                            description: "Standard Dimension Ratio (diameter to wall thickness ratio)");
                        // Series uses the same context as elsewhere.
                        level.AddField<object>("series", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.Series));
                        // Strength class is shared with the other levels.
                        level.AddField<object>("strengthClass", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.StrengthClass));
                        // thicknessClass reads ThickClass here as well.
                        level.AddField<object>("thicknessClass", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.ThickClass));
                        // Version is the catalog version string.
                        level.AddField<object>("version", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.Version));
                        // Coating inside is shared with pipes and fittings.
                        level.AddField<object>("coatingInside", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.CoatingInside));
                        // Coating outside ends the shared block. The fields after it are
                        // appurtenance-only.
                        level.AddField<object>("coatingOutside", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.CoatingOutside));
                        // Size is a string designation, not a numeric diameter. The numeric outlet
                        // sizes follow as separate fields.
                        level.AddField<object>("size", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.Size),
                            description: "Appurtenance size designation");
                        // Outlet diameters are three fixed fields, not a list. A part with fewer
                        // outlets leaves the extra ones to whatever the double extractor returns
                        // when a context is missing.
                        level.AddField<object>("outCon1Dia", "number", obj => ExtractPressurePartDataDouble(obj as PressureNetworkPartData, PressurePartContextType.OutCon1Dia),
                            description: "Outlet connection 1 diameter");
                        // The second outlet diameter is read independently of the first and third.
                        level.AddField<object>("outCon2Dia", "number", obj => ExtractPressurePartDataDouble(obj as PressureNetworkPartData, PressurePartContextType.OutCon2Dia),
                            description: "Outlet connection 2 diameter");
                        // The third outlet diameter is the last fixed slot. A part with more
                        // outlets has no field for them here.
                        level.AddField<object>("outCon3Dia", "number", obj => ExtractPressurePartDataDouble(obj as PressureNetworkPartData, PressurePartContextType.OutCon3Dia),
                            description: "Outlet connection 3 diameter");
                        // This and the next three fields mostly apply to pumps. They stay on every
                        // appurtenance, so valves and hydrants carry them too, usually empty.
                        level.AddField<object>("coolingMethod", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.CoolingMethod),
                            description: "Cooling method (typically for pumps, may be null for other types)");
                        // The power requirement is read as text, not as a number, so units and
                        // format are whatever the catalog stores.
                        level.AddField<object>("powerRequirement", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.PowerRequirement),
                            description: "Power requirement specification (typically for pumps, may be null for other types)");
                        // The priming method is a descriptive string, paired with the boolean
                        // primingRequired below.
                        level.AddField<object>("primingMethod", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.PrimingMethod),
                            description: "Priming method (typically for pumps, may be null for other types)");
                        // This is the only field in the document read through
                        // ExtractPressurePartDataBool, and its declared type is "boolean" to
                        // match.
                        level.AddField<object>("primingRequired", "boolean", obj => ExtractPressurePartDataBool(obj as PressureNetworkPartData, PressurePartContextType.PrimingRequired),
                            description: "Whether priming is required (typically for pumps, may be null for other types)");
                        // The valve actuator type is the last appurtenance field, read as a
                        // string. It mostly applies to valves and may be empty on pumps and
                        // hydrants.
                        level.AddField<object>("valveActuator", "string", obj => ExtractPressurePartDataString(obj as PressureNetworkPartData, PressurePartContextType.ValveActuator),
                            description: "Valve actuator type (typically for valves, may be null for other types)");
                    })
                    .Build(),
                "civil3d_pressureappurtenance",
                GetPressureAppurtenances);
        }
    }
}
