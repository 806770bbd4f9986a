/*
 * Registers property-bag schemas for Civil 3D feature lines, pipe-network interferences and road
 * intersections. Each schema pairs a field layout built with JsonSchemaBuilder with a resolver
 * that takes a Database and returns entities through GetEntitiesOfType. Feature lines are gathered
 * from two ID sources, site-owned and siteless, which are joined before the lookup. Intersections
 * come from the Civil document's own intersection ID list, while interferences use the overload
 * that receives only the database. Every schema inherits from "civil3d_entity" and is registered
 * under its own key; the intersection schema also nests road and region levels resolved from each
 * parent intersection.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension;

public partial class Civil3DPropertyBagExtension : Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension.AutoCADPropertyBagExtension
{
    /// <summary>
    /// The resolver builds its ID list from two separate queries on the CivilDocument, so feature
    /// lines from either source end up in the same result.
    /// </summary>
    private void RegisterFeatureLineSchema()
    {
        // Site and relative-surface fields expose ObjectIds but are declared as a name/handle
        // object type, so consumers see a reference object rather than a raw ID.
        JsonSchemaRegistrationExtensions.Register(
            JsonSchemaBuilder.Create<FeatureLine>()
                .WithDescription("Civil3D feature line entity")
                .WithCategory("Civil3D_Entities")
                .InheritsFrom("civil3d_entity")
                .AddField<FeatureLine>("length3D", "number", obj => obj.Length3D)
                .AddField<FeatureLine>("length2D", "number", obj => obj.Length2D)
                .AddField<FeatureLine>("maxElevation", "number", obj => obj.MaxElevation)
                .AddField<FeatureLine>("minElevation", "number", obj => obj.MinElevation)
                .AddField<FeatureLine>("maxGrade", "number", obj => obj.MaxGrade)
                .AddField<FeatureLine>("minGrade", "number", obj => obj.MinGrade)
                .AddField<FeatureLine>("pointsCount", "number", obj => obj.PointsCount)
                .AddField<FeatureLine>("piPointsCount", "number", obj => obj.PIPointsCount)
                .AddField<FeatureLine>("elevationPointsCount", "number", obj => obj.ElevationPointsCount)
                .AddField<FeatureLine>("curvesCount", "number", obj => obj.CurvesCount)
                .AddField<FeatureLine>("site", "object{name?:string, handle:string}", obj => obj.SiteId)
                .AddField<FeatureLine>("relativeSurface", "object{name?:string, handle:string}", obj => obj.RelativeSurfaceId)
                .Build(),
            "civil3d_featureline", db =>
            {
                // Collect all feature line IDs from sites and sites without site associations
                var civilDoc = CivilDocument.GetCivilDocument(db);

                // Get feature lines from all sites
                var sites = civilDoc.GetSiteIds();
                // The site IDs are passed with a selector that calls GetFeatureLineIds on each
                // opened Site, so one helper call covers every site in the document.
                var siteFeatureLineIds = Utils.GetAllIdsFromCollection<Site>(db, sites,
                    site => site.GetFeatureLineIds());

                // Get feature lines from model space (not associated with any site)
                var modelSpaceFeatureLineIds = civilDoc.GetSitelessFeatureLineIds().Cast<ObjectId>();

                // Combine all feature line IDs
                var allFeatureLineIds = siteFeatureLineIds.Concat(modelSpaceFeatureLineIds);

                // Concat only chains the two sequences and keeps duplicates, so an ID present in
                // both would reach GetEntitiesOfType twice; the combined sequence is read when
                // that method enumerates it.
                return GetEntitiesOfType<FeatureLine>(db, allFeatureLineIds);
            });
    }

    /// <summary>
    /// Interference fields report the two pipe networks involved as name/handle references taken
    /// from Network1Id and Network2Id.
    /// </summary>
    private void RegisterInterferenceSchema()
    {
        // Unlike the other two resolvers, no ID list is supplied here; only the database and the
        // Interference type argument go to GetEntitiesOfType.
        JsonSchemaRegistrationExtensions.Register(
            JsonSchemaBuilder.Create<Interference>()
                .WithDescription("Civil3D interference between pipe network elements")
                .WithCategory("Civil3D_Entities")
                .InheritsFrom("civil3d_entity")
                .AddField<Interference>("network1", "object{name?:string, handle:string}", interference => interference.Network1Id)
                .AddField<Interference>("network2", "object{name?:string, handle:string}", interference => interference.Network2Id)
                .Build(),
            "civil3d_interference", db => GetEntitiesOfType<Interference>(db));
    }

    /// <summary>
    /// Top-level intersection fields name their source property as a string instead of a lambda,
    /// and the extra fourth argument on the grade rule and driving direction fields is a
    /// description listing the expected enum values.
    /// </summary>
    private void RegisterIntersectionSchema()
    {
        // Both nested levels use a custom resolver that casts the parent to Intersection and
        // copies its collection into an array with Cast and ToArray; the hard cast throws
        // InvalidCastException if the resolver is handed any other object, and Cast throws if a
        // collection element is not of the level's type. The region angle field is documented in
        // radians, so consumers converting to degrees must multiply by 180/π, for example 1.5708
        // becomes about 90.
        JsonSchemaRegistrationExtensions.Register(
            JsonSchemaBuilder.Create<Intersection>()
                .WithDescription("Civil3D road intersection design object")
                .WithCategory("Civil3D_Entities")
                .InheritsFrom("civil3d_entity")
                .AddField<Intersection>("intersectionPoint", "array[number]", "Location")
                .AddField<Intersection>("mainRoadAlignmentId", "object{name?:string, handle:string}", "MainRoadAlignmentId")
                .AddField<Intersection>("crossingRoadAlignmentId", "object{name?:string, handle:string}", "CrossingRoadAlignmentId")
                .AddField<Intersection>("corridor", "object{name?:string, handle:string}", "CorridorId")
                .AddField<Intersection>("gradeRuleType", "string", "GradeRuleType",
                    "Corridor grade rule type (PrimaryRoadCrownMaintained, AllCrownsMaintained)")
                .AddField<Intersection>("roadwayDrivingDirection", "string", "RoadwayDrivingDirection",
                    "Driving direction (LeftSideOfTheRoad, RightSideOfTheRoad)")
                .AddLevel<IntersectionRoad>("roads", level =>
                    level.WithDescription("Road components managed by the intersection")
                         .WithApiName("IntersectionRoads")
                         .WithCustomResolver(obj => ((Intersection)obj).IntersectionRoads.Cast<IntersectionRoad>().ToArray())
                        .AddField<IntersectionRoad>("centerlineAlignment", "object{name?:string, handle:string}",
                            road => road.CenterlineAlignmentId)
                        .AddField<IntersectionRoad>("centerlineProfile", "object{name?:string, handle:string}",
                            road => road.CenterlineProfileId)
                        .AddField<IntersectionRoad>("offsetLeftAlignment", "object{name?:string, handle:string}",
                            road => road.OffsetLeftAlignmentId)
                        .AddField<IntersectionRoad>("offsetLeftProfile", "object{name?:string, handle:string}",
                            road => road.OffsetLeftProfileId)
                        .AddField<IntersectionRoad>("offsetRightAlignment", "object{name?:string, handle:string}",
                            road => road.OffsetRightAlignmentId)
                        .AddField<IntersectionRoad>("offsetRightProfile", "object{name?:string, handle:string}",
                            road => road.OffsetRightProfileId))
                .AddLevel<IntersectionRegion>("regions", level =>
                    level.WithDescription("Curb return regions in the intersection area")
                         .WithApiName("IntersectionRegions")
                         .WithCustomResolver(obj => ((Intersection)obj).IntersectionRegions.Cast<IntersectionRegion>().ToArray())
                        .AddField<IntersectionRegion>("name", "string", region => region.Name)
                        .AddField<IntersectionRegion>("curbReturnAlignment", "object{name?:string, handle:string}",
                            region => region.CurbReturnAlignmentId)
                        .AddField<IntersectionRegion>("curbReturnProfile", "object{name?:string, handle:string}",
                            region => region.CurbReturnProfileId)
                        .AddField<IntersectionRegion>("inAlignment", "object{name?:string, handle:string}",
                            region => region.InAlignmentId)
                        .AddField<IntersectionRegion>("outAlignment", "object{name?:string, handle:string}",
                            region => region.OutAlignmentId)
                        .AddField<IntersectionRegion>("angle", "number", region => region.Angle, "Region angle in radians"))
                .Build(),
            "civil3d_intersection", db => GetEntitiesOfType<Intersection>(db,
                CivilDocument.GetCivilDocument(db).GetIntersectionIds().Cast<ObjectId>()));
    }
}
