/*
 * Defines the civil3d_profile schema for Civil 3D profiles. A builder chain maps each Profile's
 * properties to typed fields, inherits the civil3d_entity fields, and adds a nested entities
 * level. Each nested row is a dictionary produced by ExtractProfileEntities, and every nested
 * field reads its value by key, so the keys that method writes must match the names declared here.
 * Fields that apply only to some geometry kinds are grouped by the literal entityType values
 * Tangent, Circular, ParabolaSymmetric and ParabolaAsymmetric, so the extractor must emit exactly
 * those strings. Register is called on the result of Build and binds the finished schema to
 * GetProfiles, which supplies the top-level rows.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension;

public partial class Civil3DPropertyBagExtension : AutoCADPropertyBagExtension
{
    /// <summary>
    /// Registers the "civil3d_profile" schema, whose rows come from GetProfiles, and nests
    /// one "entities" row per tangent or curve beneath each profile.
    /// </summary>
    private void RegisterProfileSchema()
    {
        // Object-id fields such as alignment, dataSource and designCheckSet are declared as
        // objects with an optional name and a handle. isOffsetProfile is computed, true only when
        // ProfileType equals OffsetProfile. In the entities level, the six shared fields use the
        // dictionary indexer, so a row missing one of those keys makes the lookup throw. The
        // conditional fields use TryGetValue and yield null when a key is absent. Tangent adds
        // only grade. Circular and ParabolaSymmetric share ten fields, including radius.
        // ParabolaAsymmetric drops radius and adds asymmetricLength1 and asymmetricLength2, giving
        // eleven.
        JsonSchemaBuilder.Create<Profile>()
            .WithDescription("Civil3D profile entity along an alignment with vertical geometry")
            .WithCategory("Civil3D_Entities")
            .InheritsFrom(["civil3d_entity"])
            .AddField<Profile>("alignment", "object{name?:string, handle:string}", obj => obj.AlignmentId)
            .AddField<Profile>("profileType", "string", obj => obj.ProfileType, description: "Profile type (EG, FG, Superimposed, OffsetProfile, etc.)")
            .AddField<Profile>("startStation", "number", obj => obj.StartingStation)
            .AddField<Profile>("endStation", "number", obj => obj.EndingStation)
            .AddField<Profile>("offset", "number", obj => obj.Offset)
            .AddField<Profile>("length", "number", obj => obj.Length)
            .AddField<Profile>("elevationMin", "number", obj => obj.ElevationMin)
            .AddField<Profile>("elevationMax", "number", obj => obj.ElevationMax)
            .AddField<Profile>("entitiesCount", "number", obj => obj.Entities.Count, description: "Number of profile entities (tangents and curves)")
            .AddField<Profile>("dataSource", "object{name?:string, handle:string}", obj => obj.DataSourceId, description: "Data source (surface, profile, or corridor)")
            .AddField<Profile>("updateMode", "string", obj => obj.UpdateMode, description: "Update mode (Static/Dynamic) - for surface profiles")
            .AddField<Profile>("plinegen", "boolean", obj => obj.Plinegen, description: "PLINEGEN setting for the profile")
            .AddField<Profile>("designSpeedBased", "boolean", obj => obj.DesignSpeedBased)
            .AddField<Profile>("useDesignCriteriaFile", "boolean", obj => obj.UseDesignCriteriaFile)
            .AddField<Profile>("useDesignCheckSet", "boolean", obj => obj.UseDesignCheckSet)
            .AddField<Profile>("designCheckSet", "object{name?:string, handle:string}", obj => obj.DesignCheckSetId)
            .AddField<Profile>("isOffsetProfile", "boolean", obj => obj.ProfileType == ProfileType.OffsetProfile)
            .AddField<Profile>("offsetParentAlignment", "object{name?:string, handle:string}", obj => obj.OffsetParameters.ParentAlignmentId)
            .AddField<Profile>("offsetParentProfile", "object{name?:string, handle:string}", obj => obj.OffsetParameters.ParentProfileId)
            .AddLevel<ProfileEntity>("entities", level => level
                .WithDescription("Profile vertical geometry entities (tangents and curves)")
                .WithCustomResolver(obj => ExtractProfileEntities(obj))
                .AddField<object>("entityType", "string", dict => ((Dictionary<string, object?>)dict)["entityType"], description: "Tangent, Circular, ParabolaSymmetric, ParabolaAsymmetric")
                .AddField<object>("length", "number", dict => ((Dictionary<string, object?>)dict)["length"])
                .AddField<object>("startStation", "number", dict => ((Dictionary<string, object?>)dict)["startStation"])
                .AddField<object>("endStation", "number", dict => ((Dictionary<string, object?>)dict)["endStation"])
                .AddField<object>("startElevation", "number", dict => ((Dictionary<string, object?>)dict)["startElevation"])
                .AddField<object>("endElevation", "number", dict => ((Dictionary<string, object?>)dict)["endElevation"])

                // Tangent-specific fields (only for Tangent entities)
                .WithConditionalFields("entityType", "Tangent", ["grade"])
                .AddField<object>("grade", "number", dict => ((Dictionary<string, object?>)dict).TryGetValue("grade", out var value) ? value : null, description: "Tangent grade (tangents only)")

                // Curve-specific fields (for Circular and Parabola entities)
                .WithConditionalFields("entityType", "Circular", ["curveType", "radius", "K", "gradeIn", "gradeOut", "gradeChange", "pviStation", "pviElevation", "highLowPointStation", "highLowPointElevation"])
                .WithConditionalFields("entityType", "ParabolaSymmetric", ["curveType", "radius", "K", "gradeIn", "gradeOut", "gradeChange", "pviStation", "pviElevation", "highLowPointStation", "highLowPointElevation"])
                .WithConditionalFields("entityType", "ParabolaAsymmetric", ["curveType", "K", "gradeIn", "gradeOut", "gradeChange", "pviStation", "pviElevation", "highLowPointStation", "highLowPointElevation", "asymmetricLength1", "asymmetricLength2"])
                .AddField<object>("curveType", "string", dict => ((Dictionary<string, object?>)dict).TryGetValue("curveType", out var value) ? value : null, description: "Curve type: Sag or Crest (curves only)")
                .AddField<object>("radius", "number", dict => ((Dictionary<string, object?>)dict).TryGetValue("radius", out var value) ? value : null, description: "Curve radius (circular and symmetric parabola curves only)")
                .AddField<object>("K", "number", dict => ((Dictionary<string, object?>)dict).TryGetValue("K", out var value) ? value : null, description: "K value - curve coefficient (curves only)")
                .AddField<object>("gradeIn", "number", dict => ((Dictionary<string, object?>)dict).TryGetValue("gradeIn", out var value) ? value : null, description: "Grade at curve start point (curves only)")
                .AddField<object>("gradeOut", "number", dict => ((Dictionary<string, object?>)dict).TryGetValue("gradeOut", out var value) ? value : null, description: "Grade at curve end point (curves only)")
                .AddField<object>("gradeChange", "number", dict => ((Dictionary<string, object?>)dict).TryGetValue("gradeChange", out var value) ? value : null, description: "Grade change from start to end (curves only)")
                .AddField<object>("pviStation", "number", dict => ((Dictionary<string, object?>)dict).TryGetValue("pviStation", out var value) ? value : null, description: "PVI station (curves only)")
                .AddField<object>("pviElevation", "number", dict => ((Dictionary<string, object?>)dict).TryGetValue("pviElevation", out var value) ? value : null, description: "PVI elevation (curves only)")
                .AddField<object>("highLowPointStation", "number", dict => ((Dictionary<string, object?>)dict).TryGetValue("highLowPointStation", out var value) ? value : null, description: "High/low point station (curves only)")
                .AddField<object>("highLowPointElevation", "number", dict => ((Dictionary<string, object?>)dict).TryGetValue("highLowPointElevation", out var value) ? value : null, description: "High/low point elevation (curves only)")
                .AddField<object>("asymmetricLength1", "number", dict => ((Dictionary<string, object?>)dict).TryGetValue("asymmetricLength1", out var value) ? value : null, description: "Length of parabola in (asymmetric parabola only)")
                .AddField<object>("asymmetricLength2", "number", dict => ((Dictionary<string, object?>)dict).TryGetValue("asymmetricLength2", out var value) ? value : null, description: "Length of parabola out (asymmetric parabola only)"))
            .Build()
            .Register("civil3d_profile", this.GetProfiles);
    }
}
