/*
 * Turns Civil 3D profile data into plain dictionaries and registers the "civil3d_profileview"
 * schema with the property bag. ExtractProfileEntities converts each entity of a profile into a
 * keyed dictionary. RegisterProfileViewSchema declares the flat fields of a profile view plus
 * three nested row lists. Two of those lists are band rows and one is labels, each filled by a
 * custom resolver. Its registration callback finds profile views by walking every alignment in the
 * drawing's Civil document, and ExtractProfileViewLabels and IsRangeModeAutomatic act as helpers
 * for the resolvers and boolean fields.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension
{
    /// <summary>
    /// Civil3D-specific entity metadata registrations
    /// </summary>
    public partial class Civil3DPropertyBagExtension : Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension.AutoCADPropertyBagExtension
    {
        /// <summary>
        /// Returns an object[] typed as object, with one dictionary per profile entity, and an
        /// empty array in every failure or non-matching case so callers never receive null.
        /// </summary>
        private object ExtractProfileEntities(object obj)
        {
            // Get the Profile object and extract profile entities (tangents, curves, etc.)
            if (obj is not Autodesk.Civil.DatabaseServices.Profile profile)
            {
                // Inputs that are not a Profile, including null, land here.
                return Array.Empty<object>();
            }

            // Any exception inside the loop discards all rows built so far, so the result is
            // either complete or empty.
            try
            {
                var entities = new List<object>();

                // Only extract entities if this is a finished ground (layout) profile
                if (profile.ProfileType != Autodesk.Civil.DatabaseServices.ProfileType.FG)
                {
                    // The list is still empty at this point, so this returns a zero-length array.
                    return entities.ToArray();
                }

                // Extract profile entities from the Entities property
                foreach (Autodesk.Civil.DatabaseServices.ProfileEntity entity in profile.Entities)
                {
                    // The six shared keys come from the ProfileEntity base, so an entity type
                    // outside the switch below still yields a six-key row.
                    var entityObj = new Dictionary<string, object>
                    {
                        ["entityType"] = entity.EntityType.ToString(),
                        ["length"] = entity.Length,
                        ["startStation"] = entity.StartStation,
                        ["endStation"] = entity.EndStation,
                        ["startElevation"] = entity.StartElevation,
                        ["endElevation"] = entity.EndElevation
                    };

                    // Add type-specific properties
                    switch (entity.EntityType)
                    {
                        // Each case uses an explicit cast chosen by EntityType; a mismatch would
                        // throw InvalidCastException and empty the whole result through the catch.
                        // A tangent row ends with 7 keys (6 shared plus grade).
                        case Autodesk.Civil.DatabaseServices.ProfileEntityType.Tangent:
                            var tangent = (Autodesk.Civil.DatabaseServices.ProfileTangent)entity;
                            entityObj["grade"] = tangent.Grade;
                            break;

                        // A circular row ends with 16 keys (6 shared plus 10 curve keys).
                        case Autodesk.Civil.DatabaseServices.ProfileEntityType.Circular:
                            var circular = (Autodesk.Civil.DatabaseServices.ProfileCircular)entity;
                            entityObj["curveType"] = circular.CurveType.ToString();
                            entityObj["radius"] = circular.Radius;
                            entityObj["K"] = circular.K;
                            entityObj["gradeIn"] = circular.GradeIn;
                            entityObj["gradeOut"] = circular.GradeOut;
                            entityObj["gradeChange"] = circular.GradeChange;
                            entityObj["pviStation"] = circular.PVIStation;
                            entityObj["pviElevation"] = circular.PVIElevation;
                            entityObj["highLowPointStation"] = circular.HighLowPointStation;
                            entityObj["highLowPointElevation"] = circular.HighLowPointElevation;
                            break;

                        // This case fills the same 10 curve keys as the circular one, so it also
                        // yields 16 keys.
                        case Autodesk.Civil.DatabaseServices.ProfileEntityType.ParabolaSymmetric:
                            var parabolaSym = (Autodesk.Civil.DatabaseServices.ProfileParabolaSymmetric)entity;
                            entityObj["curveType"] = parabolaSym.CurveType.ToString();
                            entityObj["radius"] = parabolaSym.Radius;
                            entityObj["K"] = parabolaSym.K;
                            entityObj["gradeIn"] = parabolaSym.GradeIn;
                            entityObj["gradeOut"] = parabolaSym.GradeOut;
                            entityObj["gradeChange"] = parabolaSym.GradeChange;
                            entityObj["pviStation"] = parabolaSym.PVIStation;
                            entityObj["pviElevation"] = parabolaSym.PVIElevation;
                            entityObj["highLowPointStation"] = parabolaSym.HighLowPointStation;
                            entityObj["highLowPointElevation"] = parabolaSym.HighLowPointElevation;
                            break;

                        // The asymmetric row has no "radius" but adds the two asymmetric lengths,
                        // giving 17 keys (6 plus 11).
                        case Autodesk.Civil.DatabaseServices.ProfileEntityType.ParabolaAsymmetric:
                            var parabolaAsym = (Autodesk.Civil.DatabaseServices.ProfileParabolaAsymmetric)entity;
                            entityObj["curveType"] = parabolaAsym.CurveType.ToString();
                            entityObj["K"] = parabolaAsym.K;
                            entityObj["gradeIn"] = parabolaAsym.GradeIn;
                            entityObj["gradeOut"] = parabolaAsym.GradeOut;
                            entityObj["gradeChange"] = parabolaAsym.GradeChange;
                            entityObj["pviStation"] = parabolaAsym.PVIStation;
                            entityObj["pviElevation"] = parabolaAsym.PVIElevation;
                            entityObj["highLowPointStation"] = parabolaAsym.HighLowPointStation;
                            entityObj["highLowPointElevation"] = parabolaAsym.HighLowPointElevation;
                            entityObj["asymmetricLength1"] = parabolaAsym.AsymmetricLength1;
                            entityObj["asymmetricLength2"] = parabolaAsym.AsymmetricLength2;
                            break;
                    }

                    entities.Add(entityObj);
                }

                // Rows keep the order in which profile.Entities enumerates them.
                return entities.ToArray();
            }
            catch (Exception ex)
            {
                // The error only reaches the console, and the caller sees an empty array just as
                // it would for a profile with no entities.
                Console.WriteLine($"Error extracting profile entities: {ex.Message}");
                return Array.Empty<object>();
            }
        }

        /// <summary>
        /// Builds and registers the profile view schema, and must run before the
        /// "civil3d_profileview" key can be resolved.
        /// </summary>
        private void RegisterProfileViewSchema()
        {
            // Each field selector returns the raw property, for example the ObjectId for
            // "alignment", while the type string declares the output shape. The top and bottom
            // band levels are identical except for the flag passed to ExtractBandRows (true for
            // top, false for bottom). In all three levels, each field hands its own key to
            // GetField, so those key strings pair with the keys that the row builders emit. The
            // "obj as ProfileView" casts pass null for any other object, and
            // ExtractProfileViewLabels answers null with an empty array.
            JsonSchemaBuilder
                .Create<ProfileView>()
                .WithDescription("Civil3D profile view entity – graphical display of vertical profiles plotted along an alignment")
                .WithCategory("Civil3D_Entities")
                .InheritsFrom("civil3d_entity")
                .AddField<ProfileView>("alignment", "object{name?:string, handle:string}",
                    obj => obj.AlignmentId)
                .AddField<ProfileView>("location", "array[number]",
                    obj => obj.Location)                                                    // Point3d location
                .AddField<ProfileView>("startStation", "number",
                    obj => obj.StationStart)                                                // StationStart
                .AddField<ProfileView>("endStation", "number",
                    obj => obj.StationEnd)                                                  // StationEnd
                .AddField<ProfileView>("isStationRangeAutomatic", "boolean",
                    obj => IsRangeModeAutomatic(obj.StationRangeMode))
                .AddField<ProfileView>("elevationMin", "number",
                    obj => obj.ElevationMin)                                                // ElevationMin
                .AddField<ProfileView>("elevationMax", "number",
                    obj => obj.ElevationMax)                                                // ElevationMax
                .AddField<ProfileView>("isElevationRangeAutomatic", "boolean",
                    obj => IsRangeModeAutomatic(obj.ElevationRangeMode))
                .AddLevel<object>("topBandItems", level => level
                    .WithCustomResolver(obj => ExtractBandRows(obj as ProfileView, true))
                    .AddField<object>("type", "string", row => GetField(row, "type"))
                    .AddField<object>("bandType", "string", row => GetField(row, "bandType"))
                    .AddField<object>("style", "object{name?:string, handle:string}", row => GetField(row, "style"))
                    .AddField<object>("showLabels", "boolean", row => GetField(row, "showLabels"))
                    .AddField<object>("gap", "number", row => GetField(row, "gap")))
                .AddLevel<object>("bottomBandItems", level => level
                    .WithCustomResolver(obj => ExtractBandRows(obj as ProfileView, false))
                    .AddField<object>("type", "string", row => GetField(row, "type"))
                    .AddField<object>("bandType", "string", row => GetField(row, "bandType"))
                    .AddField<object>("style", "object{name?:string, handle:string}", row => GetField(row, "style"))
                    .AddField<object>("showLabels", "boolean", row => GetField(row, "showLabels"))
                    .AddField<object>("gap", "number", row => GetField(row, "gap")))
                .AddLevel<object>("labels", level => level
                    .WithCustomResolver(obj => ExtractProfileViewLabels(obj as ProfileView))
                    .AddField<object>("id", "object{name?:string, handle:string}", row => GetField(row, "id"))
                    .AddField<object>("name", "string", row => GetField(row, "name"))
                    .AddField<object>("type", "string", row => GetField(row, "type")))
                .Build()
                .Register(
                    "civil3d_profileview",
                    database =>
                    {
                        // Profile views are reached only through the alignments returned by
                        // GetAlignmentIds, by collecting each alignment's GetProfileViewIds.
                        var civilDocument = CivilDocument.GetCivilDocument(database);
                        var profileViewIds = Utils.GetAllIdsFromCollection<Alignment>(
                            database,
                            civilDocument.GetAlignmentIds(),
                            alignment => alignment.GetProfileViewIds());
                        // The gathered ids are opened as ProfileView entities to form the schema's
                        // instance set.
                        return GetEntitiesOfType<ProfileView>(database, profileViewIds);
                    });
        }

        /// <summary>
        /// Merges four label sources into one list of label rows; a null view gives an empty array.
        /// </summary>
        private static object ExtractProfileViewLabels(ProfileView? profileView)
        {
            if (profileView == null)
            {
                return Array.Empty<object>();
            }

            // Each source is passed as a lambda rather than as an already-called result, so
            // TryGetObjectIds controls when each Civil call runs. The order here is pipe labels,
            // spanning pipe labels, structure labels, then profile view labels.
            var labelIds = MergeObjectIdArrays(
                TryGetObjectIds(() => profileView.GetAvailablePipeProfileLabelIds()),
                TryGetObjectIds(() => profileView.GetAvailableSpanningPipeProfileLabelIds()),
                TryGetObjectIds(() => profileView.GetAvailableStructureProfileLabelIds()),
                TryGetObjectIds(() => profileView.GetProfileViewLabelIds()));

            // Row building starts from the merged id array alone, so each row carries only what
            // BuildLabelRowsFromIds derives from an id.
            return BuildLabelRowsFromIds(labelIds);
        }

        /// <summary>
        /// Reads a range-mode enum through its text, so it works for both StationRangeMode and
        /// ElevationRangeMode without naming either enum type.
        /// </summary>
        private static bool IsRangeModeAutomatic(object mode)
        {
            // A null mode gives null text here, and null, empty or whitespace text returns false.
            var modeText = mode?.ToString();
            if (string.IsNullOrWhiteSpace(modeText))
            {
                return false;
            }

            // Matching ignores case, so text such as "Automatic" or "AUTO" returns true, while
            // text with no "auto" substring returns false.
            return modeText.IndexOf("Automatic", StringComparison.OrdinalIgnoreCase) >= 0
                || modeText.IndexOf("Auto", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
