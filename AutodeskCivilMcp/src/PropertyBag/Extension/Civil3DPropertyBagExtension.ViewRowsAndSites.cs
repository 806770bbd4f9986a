/*
 * Turns Civil 3D profile and section view details into plain row dictionaries and registers a JSON
 * schema for sites. The band, grade point and graph override extractors take a view that may be
 * null, return an empty array when the view or its collection is missing, and otherwise build one
 * string-keyed dictionary per item, with invalid ObjectIds stored as null. RegisterSiteSchema
 * attaches four child levels to the site type: parcels, catchments, alignments and feature lines.
 * Each level gets its items from ExtractSiteEntities and reads its fields back from those
 * dictionaries by key. The site collection comes from the civil document's site ids and is ordered
 * by site name.
 */
using Acdb = Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension;

public partial class Civil3DPropertyBagExtension : AutoCADPropertyBagExtension
{
    /// <summary>
    /// Uses the view's own SectionViewGroupName when it holds non-whitespace text. Otherwise it
    /// asks GetSectionViewGroup for the group. A null view, a null group or an exception from that
    /// lookup yields null. For example, a name of "   " falls through to the group lookup.
    /// </summary>
    private static string? ExtractSectionViewGroupName(SectionView? sectionView)
    {
        if (sectionView == null)
        {
            return null;
        }

        var directName = sectionView.SectionViewGroupName;
        if (!string.IsNullOrWhiteSpace(directName))
        {
            return directName;
        }

        // The catch-all lets a failing group lookup give no name instead of stopping the property
        // extraction.
        try
        {
            return sectionView.GetSectionViewGroup()?.Name;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the value only when the row is an IDictionary&lt;string, object?&gt; that contains
    /// the key. Any other row type, or a missing key, gives null, so a stored null cannot be told
    /// apart from an absent key.
    /// </summary>
    private static object? GetField(object row, string key)
    {
        if (row is IDictionary<string, object?> dict && dict.TryGetValue(key, out var val))
        {
            return val;
        }
        return null;
    }

    /// <summary>
    /// The top flag chooses the top band items; false chooses the bottom ones. Each row records the
    /// item's runtime type name, its band type as text, its style id, its label flag and its gap.
    /// </summary>
    private static object ExtractBandRows(ProfileView? profileView, bool top)
    {
        // A null view or null Bands gives an empty array rather than null, so callers always
        // receive an array.
        if (profileView?.Bands == null)
        {
            return System.Array.Empty<object>();
        }

        List<object> rows = new List<object>();
        var items = top ? profileView.Bands.GetTopBandItems() : profileView.Bands.GetBottomBandItems();
        foreach (var item in items)
        {
            // An invalid style id is stored as a null ObjectId? instead of the id itself, so
            // consumers see null rather than an unusable id.
            rows.Add(new Dictionary<string, object?>
            {
                ["type"] = item.GetType().Name,
                ["bandType"] = item.BandType.ToString(),
                ["style"] = item.BandStyleId.IsValid ? item.BandStyleId : (ObjectId?)null,
                ["showLabels"] = item.ShowLabels,
                ["gap"] = item.Gap
            });
        }

        return rows.ToArray();
    }

    /// <summary>
    /// Works the same way as the profile overload, but each row also carries the section1, section2
    /// and sample line ids. Each of these becomes null when invalid.
    /// </summary>
    private static object ExtractBandRows(SectionView? sectionView, bool top)
    {
        if (sectionView?.Bands == null)
        {
            return System.Array.Empty<object>();
        }

        List<object> rows = new List<object>();
        var items = top ? sectionView.Bands.GetTopBandItems() : sectionView.Bands.GetBottomBandItems();
        foreach (var item in items)
        {
            rows.Add(new Dictionary<string, object?>
            {
                ["type"] = item.GetType().Name,
                ["bandType"] = item.BandType.ToString(),
                ["style"] = item.BandStyleId.IsValid ? item.BandStyleId : (ObjectId?)null,
                ["showLabels"] = item.ShowLabels,
                ["gap"] = item.Gap,
                ["section1"] = item.Section1Id.IsValid ? item.Section1Id : (ObjectId?)null,
                ["section2"] = item.Section2Id.IsValid ? item.Section2Id : (ObjectId?)null,
                ["sampleLine"] = item.SampleLineId.IsValid ? item.SampleLineId : (ObjectId?)null
            });
        }

        return rows.ToArray();
    }

    /// <summary>
    /// The foreach declares SectionViewProfileGradePoint explicitly, so each element of
    /// ProfileGradePoints is cast to that type. Each row holds the alignment, profile and marker
    /// style ids, each nulled when invalid, plus the IsShow flag.
    /// </summary>
    private static object ExtractSectionProfileGradePointRows(SectionView? sectionView)
    {
        if (sectionView == null)
        {
            return System.Array.Empty<object>();
        }

        List<object> rows = new List<object>();
        foreach (SectionViewProfileGradePoint point in sectionView.ProfileGradePoints)
        {
            rows.Add(new Dictionary<string, object?>
            {
                ["type"] = point.GetType().Name,
                ["alignment"] = point.AlignmentId.IsValid ? point.AlignmentId : (ObjectId?)null,
                ["isShow"] = point.IsShow,
                ["profile"] = point.ProfileId.IsValid ? point.ProfileId : (ObjectId?)null,
                ["markerStyle"] = point.MarkerStyleId.IsValid ? point.MarkerStyleId : (ObjectId?)null
            });
        }
        return rows.ToArray();
    }

    /// <summary>
    /// Builds one row per graph override with its draw and override-style settings and its section
    /// identity. The label group ids are fetched by passing a lambda to TryGetObjectIds, so
    /// GetSectionLabelGroupIds runs inside that helper rather than directly here.
    /// </summary>
    private static object ExtractSectionGraphOverrideRows(SectionView? sectionView)
    {
        if (sectionView == null)
        {
            return System.Array.Empty<object>();
        }

        List<object> rows = new List<object>();
        foreach (var graphOverride in sectionView.GraphOverrides)
        {
            rows.Add(new Dictionary<string, object?>
            {
                ["type"] = graphOverride.GetType().Name,
                ["draw"] = graphOverride.Draw,
                ["useOverrideStyle"] = graphOverride.UseOverrideStyle,
                ["overrideStyleName"] = graphOverride.OverrideStyleName,
                ["overrideStyle"] = graphOverride.OverrideStyleId.IsValid ? graphOverride.OverrideStyleId : (ObjectId?)null,
                ["section"] = graphOverride.SectionId.IsValid ? graphOverride.SectionId : (ObjectId?)null,
                ["sectionName"] = graphOverride.SectionName,
                ["labelGroupIds"] = TryGetObjectIds(() => graphOverride.GetSectionLabelGroupIds())
            });
        }
        return rows.ToArray();
    }

    /// <summary>
    /// Every level's id and description accessors cast the resolved item to Dictionary&lt;string,
    /// object?&gt; and index it by key, so ExtractSiteEntities must yield that exact type with both
    /// keys present. Otherwise the cast or the indexer throws. The third resolver argument is the
    /// label text for each level. Catchment ids come from GetCatchmentIdsForSiteFromGroups, not
    /// from a site method. The collection resolver enumerates the civil document's site ids and
    /// sorts the sites by Name.
    /// </summary>
    private void RegisterSiteSchema()
    {
        // Register Site schema with ObjectIdCollection properties
        JsonSchemaRegistrationExtensions.Register(
            JsonSchemaBuilder.Create<Site>()
                .WithDescription("Civil3D site container for parcels, alignments, and feature lines")
                .WithCategory("Civil3D_Entities")
                .InheritsFrom("civil3d_entity")

                // Parcels (direct children of site)
                .AddLevel<Parcel>("parcels", level => level
                    .WithDescription("Parcels in this site")
                    .WithCustomResolver(obj => ExtractSiteEntities<Parcel>(obj, site => site.GetParcelIds(), "parcels"))
                    .AddField<object>("id", "object{name?:string, handle:string}", dict => ((Dictionary<string, object?>)dict)["id"])
                    .AddField<object>("description", "string", dict => ((Dictionary<string, object?>)dict)["description"]))

                // Catchments (direct children of site)
                .AddLevel<Catchment>("catchments", level => level
                    .WithDescription("Catchments associated with this site")
                    .WithCustomResolver(obj => ExtractSiteEntities<Catchment>(obj, site => GetCatchmentIdsForSiteFromGroups(site), "catchments"))
                    .AddField<object>("id", "object{name?:string, handle:string}", dict => ((Dictionary<string, object?>)dict)["id"])
                    .AddField<object>("description", "string", dict => ((Dictionary<string, object?>)dict)["description"]))

                // Alignments (children of site)
                .AddLevel<Alignment>("alignments", level => level
                    .WithDescription("Alignments in this site")
                    .WithCustomResolver(obj => ExtractSiteEntities<Alignment>(obj, site => site.GetAlignmentIds(), "alignments"))
                    .AddField<object>("id", "object{name?:string, handle:string}", dict => ((Dictionary<string, object?>)dict)["id"])
                    .AddField<object>("description", "string", dict => ((Dictionary<string, object?>)dict)["description"]))

                // Feature lines (children of site)
                .AddLevel<FeatureLine>("featurelines", level => level
                    .WithDescription("Feature lines in this site")
                    .WithCustomResolver(obj => ExtractSiteEntities<FeatureLine>(obj, site => site.GetFeatureLineIds(), "feature lines"))
                    .AddField<object>("id", "object{name?:string, handle:string}", dict => ((Dictionary<string, object?>)dict)["id"])
                    .AddField<object>("description", "string", dict => ((Dictionary<string, object?>)dict)["description"]))
                .Build(),
            typeName: "civil3d_site",
            collectionResolver: db => GetEntitiesOfType<Site>(db, Autodesk.Civil.ApplicationServices.CivilDocument.GetCivilDocument(db).GetSiteIds().Cast<ObjectId>()).OrderBy(site => site.Name),
            aliases: System.Array.Empty<string>());
    }

}
