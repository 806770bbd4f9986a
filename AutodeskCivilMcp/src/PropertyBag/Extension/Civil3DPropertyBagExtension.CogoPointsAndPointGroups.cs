/*
 * Registers JSON property schemas for Civil 3D COGO points and point groups as part of the Civil
 * 3D property bag extension. Each registration method first builds a schema with the fluent
 * builder, naming its fields, type strings and getter lambdas. It then registers that schema under
 * a key together with a provider lambda. Given a database, the provider gets the CivilDocument and
 * enumerates the matching objects from its collection.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension
{
    /// <summary>
    /// AutoCAD extension that provides Civil 3D schema and object support
    /// </summary>
    public partial class Civil3DPropertyBagExtension : AutoCADPropertyBagExtension
    {
        /// <summary>
        /// Register schema for CogoPoint entities
        /// </summary>
        private void RegisterCogoPointSchema()
        {
            // Every field pairs a JSON name and a type string with a getter on the CogoPoint.
            // ObjectId-valued properties such as style and primary group ids are declared as an
            // object with an optional name and a handle. The schema names "entity" as its parent.
            var schema = JsonSchemaBuilder.Create<CogoPoint>()
                .WithDescription("Civil3D coordinate geometry point")
                .WithCategory("Civil3D_Entities")
                .InheritsFrom(new string[] { "entity" })
                .AddField<CogoPoint>("pointNumber", "number", obj => obj.PointNumber, null)
                .AddField<CogoPoint>("pointName", "string", obj => obj.PointName, null)
                .AddField<CogoPoint>("styleOverride", "object{name?:string, handle:string}", obj => obj.StyleIdOverride,
                    "if it's null, means point style is not overriden and should be read form its primary point group")
                .AddField<CogoPoint>("location", "array[number]", obj => obj.Location, null)
                .AddField<CogoPoint>("convergence", "number", obj => obj.Convergence, null)
                .AddField<CogoPoint>("latitude", "number", obj => obj.Latitude, null)
                .AddField<CogoPoint>("longitude", "number", obj => obj.Longitude, null)
                .AddField<CogoPoint>("gridNorthing", "number", obj => obj.GridNorthing, null)
                .AddField<CogoPoint>("gridEasting", "number", obj => obj.GridEasting, null)
                .AddField<CogoPoint>("elevationOverride", "number", obj => obj.ElevationOverride, null)
                .AddField<CogoPoint>("rawDescription", "string", obj => obj.RawDescription, null)
                .AddField<CogoPoint>("fullDescription", "string", obj => obj.FullDescription, null)
                .AddField<CogoPoint>("labelStyleOverride", "object{name?:string, handle:string}", obj => obj.LabelStyleIdOverride,
                    "if it's null, means label style is not overriden and should be read form its primary point group")
                .AddField<CogoPoint>("primaryPointGroup", "object{name?:string, handle:string}", obj => obj.PrimaryPointGroupId, null)
                .Build();

            // The provider casts the document's CogoPoints collection to ObjectIds and hands them
            // to GetEntitiesOfType<CogoPoint> to open them. Because the lambda only captures the
            // database, the collection is read again on each call, so points added after
            // registration are included.
            JsonSchemaRegistrationExtensions.Register(
                schema,
                "civil3d_cogopoint",
                db => GetEntitiesOfType<CogoPoint>(db, CivilDocument.GetCivilDocument(db).CogoPoints.Cast<ObjectId>()),
                Array.Empty<string>());
        }

        /// <summary>
        /// Register schema for PointGroup objects
        /// </summary>
        private void RegisterPointGroupSchema()
        {
            // Point groups name "object" rather than "entity" as their parent. The pointsNumbers
            // getter sorts ascending before copying to an array, so output order is fixed
            // regardless of what GetPointNumbers returns; for example, 12, 3, 7 becomes [3, 7,
            // 12].
            var schema = JsonSchemaBuilder.Create<PointGroup>()
                .WithDescription("Civil3D point group for organizing COGO points")
                .WithCategory("Civil3D_Objects")
                .InheritsFrom(new string[] { "object" })
                .AddField<PointGroup>("name", "string", obj => obj.Name, null)
                .AddField<PointGroup>("description", "string", obj => obj.Description, null)
                .AddField<PointGroup>("isAllPointsGroup", "boolean", obj => obj.IsAllPointsGroup, null)
                .AddField<PointGroup>("isOutOfDate", "boolean", obj => obj.IsOutOfDate, null)
                .AddField<PointGroup>("isLocked", "boolean", obj => obj.IsLocked, null)
                .AddField<PointGroup>("pointsCount", "number", obj => obj.PointsCount, null)
                .AddField<PointGroup>("pointsNumbers", "array[number]", obj => obj.GetPointNumbers().OrderBy(x => x).ToArray(), null)
                .AddField<PointGroup>("rawDescription", "string", obj => obj.RawDescription, null)
                .AddField<PointGroup>("isRawDescriptionOverridden", "boolean", obj => obj.IsRawDescriptionOverridden, null)
                .AddField<PointGroup>("isElevationOverridden", "boolean", obj => obj.IsElevationOverridden, null)
                .AddField<PointGroup>("isPointStyleOverridden", "boolean", obj => obj.IsPointStyleOverridden, null)
                .AddField<PointGroup>("pointStyle", "object{name?:string, handle:string}", obj => obj.PointStyleId, null)
                .AddField<PointGroup>("isPointLabelStyleOverridden", "boolean", obj => obj.IsPointLabelStyleOverridden, null)
                .AddField<PointGroup>("pointLabelStyle", "object{name?:string, handle:string}", obj => obj.PointLabelStyleId, null)
                .Build();

            // Unlike the COGO point provider, this one opens each id itself with
            // ObjectId.GetObject in read mode, which uses the database's top transaction, so it
            // must be enumerated while one is open. OfType drops any result that is not a
            // PointGroup. The sequence is lazy, so objects are opened only as the caller iterates.
            JsonSchemaRegistrationExtensions.Register(
                schema,
                "civil3d_pointgroup",
                db => CivilDocument.GetCivilDocument(db).PointGroups
                    .Cast<ObjectId>()
                    .Select(id => id.GetObject(OpenMode.ForRead))
                    .OfType<PointGroup>(),
                Array.Empty<string>());
        }
    }
}
