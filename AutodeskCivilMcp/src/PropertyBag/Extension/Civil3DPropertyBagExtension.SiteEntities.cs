using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;
using Autodesk.Civil.DatabaseServices;
using CivilEntity = Autodesk.Civil.DatabaseServices.Entity;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension;

public partial class Civil3DPropertyBagExtension : AutoCADPropertyBagExtension
{
    private const double MetersPerFoot = 0.3048;
    private const double MetersPerInch = 0.0254;

    /// <summary>
    /// One row per object of type T among the site's ids ("id", "description"); ids of other
    /// types are skipped. The label names the kind of child in the error a failed read raises.
    /// </summary>
    private static IEnumerable<object> ExtractSiteEntities<T>(object obj, Func<Site, ObjectIdCollection> getIds, string label) where T : CivilEntity
    {
        if (obj is not Site site) return [];
        try
        {
            var rows = new List<object>();
            foreach (ObjectId id in getIds(site))
                if (id.GetObject(OpenMode.ForRead) is T entity)
                    rows.Add(new Dictionary<string, object?> { ["id"] = id, ["description"] = entity.Description });
            return rows;
        }
        catch (System.Exception ex)
        {
            throw new InvalidOperationException($"Failed to read the site's {label}: {ex.Message}", ex);
        }
    }
}
