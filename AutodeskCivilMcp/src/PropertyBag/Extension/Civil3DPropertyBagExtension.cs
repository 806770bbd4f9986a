/*
 * Layers Civil 3D support onto the AutoCAD property bag by registering schemas and resolvers when
 * Initialize runs. The registration adds Civil 3D collection counts and a coordinate system object
 * to the existing "drawing" type, and registers a "drawing_units" type that carries Civil 3D
 * ambient settings. It also wraps the "linetype" collection resolver so that linetype scales come
 * out in meters, and registers a base "civil3d_entity" schema with data shortcut fields. A fixed
 * sequence of per-type schema registrations follows. The generic RegisterCivil3D*Type helpers all
 * pass through RegisterType and differ only in the category string and the constraint on T.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.Settings;
using AcadEntity = Autodesk.AutoCAD.DatabaseServices.Entity;
using CivilEntity = Autodesk.Civil.DatabaseServices.Entity;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension
{
    /// <summary>
    /// Civil 3D-specific property bag extension with comprehensive type hierarchy support
    /// </summary>
    public partial class Civil3DPropertyBagExtension : AutoCADPropertyBagExtension
    {
        /// <summary>
        /// Delegates to InitializeCivil3DTypes, so every Civil 3D registration in this class
        /// happens during this single call.
        /// </summary>
        public override void Initialize()
        {
            // Initialize Civil 3D-specific types
            InitializeCivil3DTypes();
        }

        /// <summary>
        /// Builds coordinate system data from the database, adding Civil 3D coordinate zone info when available.
        /// </summary>
        private static CoordinateSystemData BuildCoordinateSystemWithCivil3DZone(Database db)
        {
            // The AutoCAD-side data is built first and outside the try, so a Civil 3D failure
            // still returns the UCS data, with only Civil3DZone replaced by an error.
            var data = BuildCoordinateSystemBase(db);

            // Any exception not caught by the inner handlers lands in the outer catch, for example
            // when the Civil document or its settings cannot be obtained. That catch swaps the
            // whole zone object for an error-only one.
            try
            {
                var civilDoc = CivilDocument.GetCivilDocument(db);
                var drawingSettings = civilDoc.Settings.DrawingSettings;
                // A null code is normalized to an empty string, so Code in the result is never
                // null.
                string code = drawingSettings.UnitZoneSettings.CoordinateSystemCode ?? string.Empty;

                // The zone fields start as empty strings so they stay non-null when the lookup
                // returns null or throws.
                string category = string.Empty;
                string zoneDescription = string.Empty;
                string projection = string.Empty;
                string datum = string.Empty;
                string unit = string.Empty;

                // Only ArgumentException is handled here. An unrecognized code is reported in
                // Description while Code and the transformation fields are still filled in.
                try
                {
                    var zoneInfo = SettingsUnitZone.GetCoordinateSystemByCode(code);
                    if (zoneInfo != null)
                    {
                        category = zoneInfo.Category ?? string.Empty;
                        zoneDescription = zoneInfo.Description ?? string.Empty;
                        projection = zoneInfo.Projection ?? string.Empty;
                        datum = zoneInfo.Datum ?? string.Empty;
                        unit = zoneInfo.Unit ?? string.Empty;
                    }
                }
                catch (ArgumentException ex)
                {
                    // For example, a rejected code yields Description "[invalid code: <exception
                    // message>]", with Category, Projection, Datum and Unit left empty.
                    zoneDescription = $"[invalid code: {ex.Message}]";
                }

                // The transformation values are read only when the drawing applies transform
                // settings. Otherwise they keep neutral defaults: empty point arrays, rotation 0,
                // scale factor 1.0 and spheroid radius 0.
                bool applyTransform = drawingSettings.ApplyTransformSettings;
                double[] localRefPoint = [];
                double[] gridRefPoint = [];
                double rotationToGridNorth = 0;
                double gridScaleFactor = 1.0;
                double spheroidRadius = 0;

                if (applyTransform)
                {
                    try
                    {
                        var trans = drawingSettings.TransformationSettings;
                        // Each reference point becomes a two-element [X, Y] array rounded to four
                        // decimals, so an X of 1234.567891 is reported as 1234.5679.
                        localRefPoint = [Math.Round(trans.LocalReferencePoint.X, 4), Math.Round(trans.LocalReferencePoint.Y, 4)];
                        gridRefPoint = [Math.Round(trans.GridReferencePoint.X, 4), Math.Round(trans.GridReferencePoint.Y, 4)];
                        rotationToGridNorth = Math.Round(trans.RotationToGridNorth, 4);
                        gridScaleFactor = Math.Round(trans.GridScaleFactor, 4);
                        spheroidRadius = Math.Round(trans.SpheroidRadius, 4);
                    }
                    catch (InvalidOperationException)
                    {
                        // When reading the transformation settings throws
                        // InvalidOperationException, the flag is reported as false. Any values
                        // assigned before the throw keep what was read, and later ones keep their
                        // defaults.
                        applyTransform = false;
                    }
                }

                // The zone record combines the lookup results and the transformation values
                // gathered above, with Error left unset on this path.
                data.Civil3DZone = new Civil3DZoneData
                {
                    Code = code,
                    Category = category,
                    Description = zoneDescription,
                    Projection = projection,
                    Datum = datum,
                    Unit = unit,
                    ApplyTransformSettings = applyTransform,
                    LocalReferencePoint = localRefPoint,
                    GridReferencePoint = gridRefPoint,
                    RotationToGridNorth = rotationToGridNorth,
                    GridScaleFactor = gridScaleFactor,
                    SpheroidRadius = spheroidRadius
                };
            }
            catch (Exception ex)
            {
                // Only Error is set on this path, and the base coordinate system data from the
                // first step is kept in the result.
                data.Civil3DZone = new Civil3DZoneData
                {
                    Error = $"Civil 3D coordinate zone not available: {ex.Message}"
                };
            }

            return data;
        }

        /// <summary>
        /// Register a non-database object type
        /// </summary>
        protected void RegisterCivil3DNonDbObjectType<T>(
                           string typeName,
                           JsonSchemaDefinition schema,
                           Func<Database, IEnumerable<object>>? collectionResolver = null)
        {
            // Non-database types get no constraint on T and are filed under the
            // "Civil3D_NonDbObjects" category.
            RegisterType(typeName, typeof(T), schema, collectionResolver, "Civil3D_NonDbObjects");
        }

        /// <summary>
        /// Registers a Civil 3D object type for property bag integration through inheritance from AutoCAD DBObject.
        /// </summary>
        /// <typeparam name="T">The .NET type representing the Civil 3D object (must inherit from DBObject).</typeparam>
        /// <param name="typeName">The property bag type name identifier used for referencing this type in property requests.</param>
        /// <param name="schema">The JSON schema definition for serializing instances of this type.</param>
        /// <param name="collectionResolver">Optional function that resolves a collection of objects of this type from a database.</param>
        protected void RegisterCivil3DObjectType<T>(
            string typeName,
            JsonSchemaDefinition schema,
            Func<Database, IEnumerable<object>>? collectionResolver = null) where T : DBObject
        {
            // The DBObject constraint limits this helper to database-resident objects, which are
            // filed under "Civil3D_Objects".
            RegisterType(typeName, typeof(T), schema, collectionResolver, "Civil3D_Objects");
        }

        /// <summary>
        /// Registers a Civil 3D entity type for property bag integration through inheritance from AutoCAD Entity.
        /// </summary>
        /// <typeparam name="T">The .NET type representing the Civil 3D entity (must inherit from Entity).</typeparam>
        /// <param name="typeName">The property bag type name identifier used for referencing this type in property requests.</param>
        /// <param name="schema">The JSON schema definition for serializing instances of this type.</param>
        /// <param name="collectionResolver">Optional function that resolves a collection of entities of this type from a database.</param>
        protected void RegisterCivil3DEntityType<T>(
            string typeName,
            JsonSchemaDefinition schema,
            Func<Database, IEnumerable<object>>? collectionResolver = null) where T : AcadEntity
        {
            // Entities are filed under "Civil3D_Entities". Because Entity derives from DBObject,
            // the category chosen depends on which helper a caller uses.
            RegisterType(typeName, typeof(T), schema, collectionResolver, "Civil3D_Entities");
        }

        /// <summary>
        /// Initializes and registers all Civil 3D-specific types with comprehensive inheritance
        /// </summary>
        private void InitializeCivil3DTypes()
        {
            // Civil3D type prefix for Vertical cross-domain discovery (alignments, surfaces, etc.)
            AddVerticalTypePrefix("civil3d_", "Civil3D");

            // Extend drawing with Civil 3D collections
            var extension = new JsonSchemaDefinition
            {
                Description = "AutoCAD drawing database with Civil3D enhancements",
                Fields = new[]
                {
            new JsonFieldDefinition
            {
                // Each count resolver casts its input to Database, so it assumes it is invoked
                // with the drawing's database. It looks up the CivilDocument again on every call
                // rather than caching it.
                Name = "alignmentCount",
                Type = "number",
                CustomResolver = (obj) =>
                {
                    var db = (Database)obj;
                    var civilDoc = CivilDocument.GetCivilDocument(db);
                    // The count is taken from the collection of object ids, so it reflects the
                    // alignments present in the document at the moment of the call.
                    return civilDoc.GetAlignmentIds().Count;
                }
            },
            new JsonFieldDefinition
            {
                Name = "corridorCount",
                Type = "number",
                CustomResolver = (obj) =>
                {
                    var db = (Database)obj;
                    var civilDoc = CivilDocument.GetCivilDocument(db);
                    // Corridors are counted through CorridorCollection instead of an id query, but
                    // the field is still a plain number.
                    return civilDoc.CorridorCollection.Count;
                }
            },
            new JsonFieldDefinition
            {
                Name = "surfaceCount",
                Type = "number",
                CustomResolver = (obj) =>
                {
                    var db = (Database)obj;
                    var civilDoc = CivilDocument.GetCivilDocument(db);
                    return civilDoc.GetSurfaceIds().Count;
                }
            },
            new JsonFieldDefinition
            {
                Name = "assemblyCount",
                Type = "number",
                CustomResolver = (obj) =>
                {
                    var db = (Database)obj;
                    var civilDoc = CivilDocument.GetCivilDocument(db);
                    return civilDoc.AssemblyCollection.Count;
                }
            },
            new JsonFieldDefinition
            {
                Name = "subassemblyCount",
                Type = "number",
                CustomResolver = (obj) =>
                {
                    var db = (Database)obj;
                    var civilDoc = CivilDocument.GetCivilDocument(db);
                    return civilDoc.SubassemblyCollection.Count;
                }
            },
            new JsonFieldDefinition
            {
                Name = "pipeNetworkCount",
                Type = "number",
                CustomResolver = (obj) =>
                {
                    var db = (Database)obj;
                    var civilDoc = CivilDocument.GetCivilDocument(db);
                    return civilDoc.GetPipeNetworkIds().Count;
                }
            },
            new JsonFieldDefinition
            {
                Name = "siteCount",
                Type = "number",
                CustomResolver = (obj) =>
                {
                    var db = (Database)obj;
                    var civilDoc = CivilDocument.GetCivilDocument(db);
                    return civilDoc.GetSiteIds().Count;
                }
            },
            new JsonFieldDefinition
            {
                Name = "pointCount",
                Type = "number",
                CustomResolver = (obj) =>
                {
                    var db = (Database)obj;
                    var civilDoc = CivilDocument.GetCivilDocument(db);
                    // Points are counted from the document's CogoPoints collection. A drawing with
                    // no points yields 0.
                    return civilDoc.CogoPoints.Count;
                }
            },
            new JsonFieldDefinition
            {
                Name = "coordinateSystem",
                Type = "object",
                Description = "UCS geometry, settings, and Civil 3D coordinate zone",
                CustomResolver = (obj) => BuildCoordinateSystemWithCivil3DZone((Database)obj)
            }
                }
            };

            // These fields are added to the already registered "drawing" type under that same type
            // name.
            ExtendType("drawing", extension);

            // Register drawing_units so type "drawing_units" returns Civil 3D–only fields (ambientSettings)
            JsonSchemaRegistrationExtensions.Register(
                JsonSchemaBuilder.Create<DrawingUnitsData>()
                    .WithDescription("Drawing units (high-level). Use this type for unitSystem and measurement context when needed.")
                    .WithCategory("Metadata")
                    .AddField<DrawingUnitsData>("unitSystem", "string", du => du.UnitSystem, "metric or imperial")
                    .AddField<DrawingUnitsData>("measurement", "string", du => du.Measurement)
                    .AddField<DrawingUnitsData>("lengthUnit", "string", du => du.LengthUnit)
                    .AddField<DrawingUnitsData>("lengthPrecision", "number", du => du.LengthPrecision)
                    .AddField<DrawingUnitsData>("angleUnit", "string", du => du.AngleUnit)
                    .AddField<DrawingUnitsData>("anglePrecision", "number", du => du.AnglePrecision)
                    .AddField<DrawingUnitsData>("angleDirection", "string", du => du.AngleDirection)
                    .AddField<DrawingUnitsData>("angleBaseDeg", "number", du => du.AngleBaseDeg)
                    .AddField<DrawingUnitsData>("insertionScale", "string", du => du.InsertionScale)
                    .AddField<DrawingUnitsData>("lighting", "string", du => du.Lighting)
                    .AddField<DrawingUnitsData>("dimensionLengthUnit", "string", du => du.DimensionLengthUnit)
                    .AddField<DrawingUnitsData>("dimensionPrecision", "number", du => du.DimensionPrecision)
                    .AddField<DrawingUnitsData>("drawingUnits", "string", du => du.DrawingUnits)
                    .AddField<DrawingUnitsData>("angularUnits", "string", du => du.AngularUnits)
                    .AddField<DrawingUnitsData>("imperialToMetricConversion", "string", du => du.ImperialToMetricConversion)
                    .AddField<DrawingUnitsData>("ambientSettings", "object", du => du.AmbientSettings, "Civil 3D ambient unit and format settings")
                    .Build(),
                "drawing_units",
                db => new[] { GetDrawingUnitsForCivil3D(db) });

            // Ambient linetype.scale is in drawing units; convert to meters for consumers
            WrapCollectionResolver("linetype", (db, items) =>
                items.Select(item =>
                {
                    // Items that are not LinetypeData pass through unchanged, so the wrapper can
                    // never drop or replace other item kinds.
                    if (item is not LinetypeData lt) return item;
                    // The factor converts one drawing unit to meters; for example, Centimeters
                    // gives 0.01. Any other Insunits value, such as millimeters or unitless, falls
                    // to 1.0 and leaves the scale numerically unchanged.
                    double metersPerUnit = db.Insunits switch
                    {
                        UnitsValue.Feet => MetersPerFoot,
                        UnitsValue.Inches => MetersPerInch,
                        UnitsValue.Meters => 1.0,
                        UnitsValue.Centimeters => 0.01,
                        _ => 1.0
                    };
                    // Every factor above converts to meters, so the scale is labelled "meters".
                    string unitName = "meters";
                    // A new LinetypeData is built rather than modifying the one produced by the
                    // wrapped resolver. Example: a ScaleInDrawingLength of 250 in a centimeter
                    // drawing becomes 250 × 0.01 = 2.5 after rounding to six decimals. A null
                    // scale stays null.
                    var updated = new LinetypeData
                    {
                        Name = lt.Name,
                        Description = lt.Description,
                        PatternLength = lt.PatternLength,
                        PatternSegments = lt.PatternSegments,
                        Scaling = lt.Scaling,
                        ScaleInDrawingLength = lt.ScaleInDrawingLength.HasValue ? Math.Round(lt.ScaleInDrawingLength.Value * metersPerUnit, 6) : null,
                        DrawingLengthUnit = unitName
                    };
                    // Only the scale and unit label differ from the input item. Name, description,
                    // pattern and scaling are copied as they are.
                    return updated;
                })
            );
            // Concrete Civil3D Entity base
            JsonSchemaRegistrationExtensions.Register(
                JsonSchemaBuilder.Create<CivilEntity>()
                    .WithDescription("Base type for all Civil3D entities with common properties")
                    .WithCategory("Civil3D_Entities")
                    .InheritsFrom("entity")
                    .AddField<CivilEntity>("name", "string", obj => obj.Name)
                    .AddField<CivilEntity>("description", "string", obj => obj.Description)
                    .AddField<CivilEntity>("style", "object{name?:string, handle:string}", obj => obj.StyleId)
                    .AddField<CivilEntity>("isReferenceObject", "boolean", obj =>
                        GetCivilEntityForReferenceInfo(obj).IsReferenceObject,
                        "Indicates whether this object is created from a data shortcut (DREF)")
                    .AddField<CivilEntity>("isReferenceStale", "boolean", obj =>
                        {
                            // The stale flag is consulted only for reference objects. Any entity
                            // that is not a data shortcut reports false.
                            var civil = GetCivilEntityForReferenceInfo(obj);
                            return civil.IsReferenceObject ? civil.IsReferenceStale : false;
                        }, "Indicates whether the source data shortcut has been modified since this reference was created")
                    .AddField<CivilEntity>("dataShortcutName", "string", obj =>
                        {
                            var civil = GetCivilEntityForReferenceInfo(obj);
                            // GetReferenceInfo is called only when IsReferenceObject is true.
                            // Non-reference entities get an empty string for the name, the type
                            // and the source drawing fields.
                            return civil.IsReferenceObject ? civil.GetReferenceInfo().Name : string.Empty;
                        })
                    .AddField<CivilEntity>("dataShortcutType", "string", obj =>
                        {
                            var civil = GetCivilEntityForReferenceInfo(obj);
                            return civil.IsReferenceObject ? civil.GetReferenceInfo().Type.ToString() : string.Empty;
                        })
                    .AddField<CivilEntity>("isDataShortcutBroken", "boolean", obj =>
                        {
                            var civil = GetCivilEntityForReferenceInfo(obj);
                            // Short-circuit evaluation makes non-reference entities never count as
                            // broken. A reference counts as broken when it is invalid or when its
                            // source no longer exists.
                            return civil.IsReferenceObject && (!civil.IsReferenceValid || !civil.IsReferencedSourceExisting);
                        })
                    .AddField<CivilEntity>("dataShortcutSourceDrawing", "string", obj =>
                        {
                            var civil = GetCivilEntityForReferenceInfo(obj);
                            return civil.IsReferenceObject ? civil.GetReferenceInfo().SourceDrawing : string.Empty;
                        })
                    .Build(),
                "civil3d_entity",
                db => GetEntitiesOfType<CivilEntity>(db));

            // The per-type schemas are registered after the drawing extension, the drawing_units
            // type, the linetype wrapper and the base civil3d_entity schema, in the order listed
            // here.
            RegisterAlignmentSchema();

            RegisterCorridorSchema();

            RegisterSurfaceSchema();

            RegisterAssemblySchema();

            RegisterSubassemblySchema();

            RegisterSiteSchema();

            RegisterProfileSchema();

            RegisterLabelSchema();

            RegisterParcelSchema();

            RegisterNetworkSchema();

            RegisterChannelSchema();

            RegisterPointGroupSchema();

            RegisterPipeSchema();

            RegisterFeatureLineSchema();

            RegisterCogoPointSchema();

            RegisterIntersectionSchema();

            RegisterSurveyFigureSchema();

            RegisterPressurePipeNetworkSchema();

            RegisterPressurePipePartSchema();

            RegisterBridgeSchema();

            RegisterTurnoutSchema();

            RegisterInterferenceSchema();

            RegisterSampleLineSchema();

            RegisterSectionSchema();

            RegisterPondSchema();

            RegisterCatchmentSchema();

            RegisterSectionViewSchema();

            RegisterProfileViewSchema();
        }

        // Builds Civil3D drawing units.
        private static DrawingUnitsData GetDrawingUnitsForCivil3D(Database db)
        {
            // The AutoCAD unit data is built first, and the Civil 3D ambient settings are then
            // filled into that same object.
            var units = GetDrawingUnitsForAutoCAD(db);
            var civilDoc = CivilDocument.GetCivilDocument(db);
            // When no Civil document is obtained, the AutoCAD-only units are returned without the
            // ambient fill step.
            if (civilDoc != null)
            {
                FillCivil3DAmbientUnits(units, civilDoc);
            }
            return units;
        }
    }
}
