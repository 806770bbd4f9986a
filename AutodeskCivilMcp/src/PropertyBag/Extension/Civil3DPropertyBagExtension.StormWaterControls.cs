/*
 * Registers JSON property-bag schemas for Civil 3D stormwater controls: a base schema for every
 * control, plus pond and underground storage schemas that inherit from it. Each registration pairs
 * a built schema with a type name and an enumerator. The enumerator asks the Civil document for
 * the matching object ids and resolves them to entities through the base class. Tabular data
 * (stage storage, stage design, boundary points) goes through custom resolvers that turn Civil
 * collections into arrays of string-keyed dictionaries. The shared storage fields reach both
 * subtypes through one generic helper, so the two schemas declare them with the same names, types
 * and descriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension;

/// <summary>
/// Civil3D-specific property bag extension that provides addon-specific AutoCAD document entity type implementations.
/// </summary>
public partial class Civil3DPropertyBagExtension : AutoCADPropertyBagExtension
{
	/// <summary>
	/// Builds and registers three schemas. The base "civil3d_stormwatercontrol" schema is
	/// registered first, before the pond and underground storage schemas that name it in
	/// InheritsFrom.
	/// </summary>
	private void RegisterPondSchema()
	{
		JsonSchemaRegistrationExtensions.Register(JsonSchemaBuilder.Create<StormWaterControl>()
			.WithDescription("Civil3D stormwater control base class (Pond, Underground Storage)")
			.WithCategory("Civil3D_Entities")
			.InheritsFrom("civil3d_entity")
			.AddField(
				"location", 
				"array[number]", 
				(StormWaterControl obj) => obj.Location, 
				"Centroid of the facility's outer boundary")
			.AddField(
				"topElevation", 
				"number", 
				(StormWaterControl obj) => obj.TopElevation)
			.AddField(
				"bottomElevation", 
				"number", 
				(StormWaterControl obj) => obj.BottomElevation)
			.AddField(
				"depth", 
				"number", 
				(StormWaterControl obj) => obj.Depth)
			.AddField(
				"sideInfiltrationRate", 
				"number", 
				(StormWaterControl obj) => obj.SideInfiltrationRate)
			.AddField(
				"safetyFactor", 
				"number", 
				(StormWaterControl obj) => obj.SafetyFactor, 
				"Reduces the infiltration rate during analysis (range: 1.0–50.0)")
			.AddField(
				"enableInfiltration", 
				"boolean", 
				(StormWaterControl obj) => obj.EnableInfiltration)
			.AddField(
				"inflowPipes", 
				"array[object{name?:string, handle:string}]", 
				(StormWaterControl obj) =>
				{
					// Casting to object below makes the null test a plain reference check,
					// whatever equality operator the collection type defines. When the collection
					// is missing, the field resolves to null rather than to an empty array.
					ObjectIdCollection inflowPipes = obj.GetInflowPipes();
					if (!((object)inflowPipes == null))
					{
						// The non-generic collection is cast to ObjectId so a typed array is
						// returned. The values are raw ObjectIds, while the field type string
						// describes each entry as a name/handle object.
						return inflowPipes.Cast<ObjectId>().ToArray();
					}
					return null;
				})
			.AddField(
				"outflowPipes", 
				"array[object{name?:string, handle:string}]", 
				(StormWaterControl obj) =>
				{
					ObjectIdCollection outflowPipes = obj.GetOutflowPipes();
					if (!((object)outflowPipes == null))
					{
						return outflowPipes.Cast<ObjectId>().ToArray();
					}
					return null;
				})
			.AddLevel<object>("stageStorage", (JsonLevelBuilder level) =>
			{
				// The custom resolver produces the rows. Each field accessor then casts a row back
				// to a dictionary and indexes it by key, so these keys must match those written in
				// ExtractStageStorageItems exactly; a renamed key fails at lookup. Rows keep the
				// order of the underlying collection.
				level.WithDescription("Computed analysis table (depth/area/volume), sorted bottom-to-top")
					.WithCustomResolver((object obj) => ExtractStageStorageItems(obj as StormWaterControl))
					.AddField(
						"depth", 
						"number", 
						(object row) => ((Dictionary<string, object>)row)["depth"])
					.AddField(
						"area", 
						"number", 
						(object row) => ((Dictionary<string, object>)row)["area"])
					.AddField(
						"volume", 
						"number", 
						(object row) => ((Dictionary<string, object>)row)["volume"]);
			})
			.Build(), "civil3d_stormwatercontrol", (Database db) => base.GetEntitiesOfType<StormWaterControl>(db, CivilDocumentStormWaterControlExtension.GetStormWaterControlIds(CivilDocument.GetCivilDocument(db)).Cast<ObjectId>()), Array.Empty<string>());
		// The builder is kept in a variable because the shared storage fields must be appended
		// before Build is called.
		JsonSchemaBuilder<Pond> pondBuilder = JsonSchemaBuilder.Create<Pond>()
			.WithDescription("Civil3D pond stormwater control entity")
			.WithCategory("Civil3D_Entities")
			.InheritsFrom("civil3d_stormwatercontrol")
			.AddField(
				"pondType", 
				"string", 
				(Pond obj) => obj.PondType.ToString(), 
				"ContourBased or SurfaceBased")
			.AddField(
				"stageStorageCalculationMethod", 
				"string", 
				(Pond obj) => obj.GetStageStorageCalculationMethod().ToString(), 
				"SurfaceVolume, ConicApproximation, or AverageEndArea. SurfaceBased ponds always use SurfaceVolume");
		// The nine resolvers are positional and most are typed as returning object, so swapping
		// two would compile but publish values under the wrong field names.
		AddSharedStorageFields<Pond>(pondBuilder, (Pond obj) => obj.BottomInfiltrationRate, (Pond obj) => obj.InfiltrationType.ToString(), (Pond obj) => obj.TravelTimeLength, (Pond obj) => obj.Freeboard, (Pond obj) => obj.Porosity, (Pond obj) => obj.InitialDepth, (Pond obj) => obj.PerimeterType.ToString(), (Pond obj) => obj.VelocityType.ToString(), (Pond obj) => obj.VelocityRoughness);
		JsonSchemaRegistrationExtensions.Register(pondBuilder.Build(), "civil3d_pond", (Database db) => base.GetEntitiesOfType<Pond>(db, CivilDocumentStormWaterControlExtension.GetPondIds(CivilDocument.GetCivilDocument(db)).Cast<ObjectId>()), Array.Empty<string>());
		JsonSchemaBuilder<UndergroundStorage> undergroundStorageBuilder = JsonSchemaBuilder.Create<UndergroundStorage>()
			.WithDescription("Civil3D underground storage stormwater control entity")
			.WithCategory("Civil3D_Entities")
			.InheritsFrom("civil3d_stormwatercontrol")
			.AddLevel<object>("boundaryPoints", (JsonLevelBuilder level) =>
			{
				// Rows come from ExtractBoundaryPoints, which drops a repeated closing vertex, so
				// the polygon is returned open.
				level.WithDescription("UGS boundary polygon vertices in drawing coordinates")
					.WithCustomResolver((object obj) => ExtractBoundaryPoints(obj as UndergroundStorage))
					.AddField(
						"x", 
						"number", 
						(object row) => ((Dictionary<string, object>)row)["x"])
					.AddField(
						"y", 
						"number", 
						(object row) => ((Dictionary<string, object>)row)["y"]);
			})
			.AddLevel<object>("stageDesign", (JsonLevelBuilder level) =>
			{
				// The last two fields hold collection-wide settings that ExtractStageDesignItems
				// copies into every row.
				level.WithDescription("UGS design table (depth/footprintArea/voidRatio/volume), sorted bottom-to-top")
					.WithCustomResolver((object obj) => ExtractStageDesignItems(obj as UndergroundStorage))
					.AddField(
						"depth", 
						"number", 
						(object row) => ((Dictionary<string, object>)row)["depth"])
					.AddField(
						"footprintArea", 
						"number", 
						(object row) => ((Dictionary<string, object>)row)["footprintArea"])
					.AddField(
						"voidRatio", 
						"number", 
						(object row) => ((Dictionary<string, object>)row)["voidRatio"])
					.AddField(
						"volume", 
						"number", 
						(object row) => ((Dictionary<string, object>)row)["volume"])
					.AddField(
						"useOverallVoidRatio", 
						"boolean", 
						(object row) => ((Dictionary<string, object>)row)["useOverallVoidRatio"])
					.AddField(
						"overallVoidRatio", 
						"number", 
						(object row) => ((Dictionary<string, object>)row)["overallVoidRatio"]);
			});
		AddSharedStorageFields<UndergroundStorage>(undergroundStorageBuilder, (UndergroundStorage obj) => obj.BottomInfiltrationRate, (UndergroundStorage obj) => obj.InfiltrationType.ToString(), (UndergroundStorage obj) => obj.TravelTimeLength, (UndergroundStorage obj) => obj.Freeboard, (UndergroundStorage obj) => obj.Porosity, (UndergroundStorage obj) => obj.InitialDepth, (UndergroundStorage obj) => obj.PerimeterType.ToString(), (UndergroundStorage obj) => obj.VelocityType.ToString(), (UndergroundStorage obj) => obj.VelocityRoughness);
		JsonSchemaRegistrationExtensions.Register(undergroundStorageBuilder.Build(), "civil3d_undergroundstorage", (Database db) => base.GetEntitiesOfType<UndergroundStorage>(db, CivilDocumentStormWaterControlExtension.GetUndergroundStorageIds(CivilDocument.GetCivilDocument(db)).Cast<ObjectId>()), Array.Empty<string>());
	}

	/// <summary>
	/// An `as` cast that fails passes null here, and the null-conditional call turns that into the
	/// empty result. Any exception thrown while reading the table also yields an empty array
	/// instead of propagating.
	/// </summary>
	private static object[] ExtractStageStorageItems(StormWaterControl? swc)
	{
		try
		{
			StageStorageCollection stageStorage = swc?.GetStageStorage();
			if (stageStorage == null || stageStorage.Count == 0)
			{
				return Array.Empty<object>();
			}
			// The array is sized up front and filled by index, so row i of the result is item i of
			// the collection.
			object[] items = new object[stageStorage.Count];
			for (int i = 0; i < stageStorage.Count; i++)
			{
				StageStorageItem item = stageStorage[i];
				items[i] = new Dictionary<string, object>
				{
					["depth"] = item.Depth,
					["area"] = item.Area,
					["volume"] = item.Volume
				};
			}
			return items;
		}
		catch
		{
			return Array.Empty<object>();
		}
	}

	private static object[] ExtractStageDesignItems(UndergroundStorage? ugs)
	{
		try
		{
			// A null control or an empty table gives an empty array, the same result as a failure.
			StageDesignCollection stageDesign = ugs?.GetStageDesign();
			if (stageDesign == null || stageDesign.Count == 0)
			{
				return Array.Empty<object>();
			}
			// Both values are read once from the collection and repeated in each row. For example,
			// three items with UseOverallVoidRatio true and OverallVoidRatio 0.4 give three rows
			// that each carry true and 0.4 beside their own per-item voidRatio.
			bool useOverallVoidRatio = stageDesign.UseOverallVoidRatio;
			double overallVoidRatio = stageDesign.OverallVoidRatio;
			object[] items = new object[stageDesign.Count];
			for (int i = 0; i < stageDesign.Count; i++)
			{
				StageDesignItem item = stageDesign[i];
				items[i] = new Dictionary<string, object>
				{
					["depth"] = item.Depth,
					["footprintArea"] = item.FootprintArea,
					["voidRatio"] = item.VoidRatio,
					["volume"] = item.Volume,
					["useOverallVoidRatio"] = useOverallVoidRatio,
					["overallVoidRatio"] = overallVoidRatio
				};
			}
			return items;
		}
		catch
		{
			return Array.Empty<object>();
		}
	}

	/// <summary>
	/// Converts the boundary polygon into x/y dictionaries. Null input, an empty collection or any
	/// exception yields an empty array.
	/// </summary>
	private static object[] ExtractBoundaryPoints(UndergroundStorage? ugs)
	{
		try
		{
			Point2dCollection boundaryPoints = ugs?.BoundaryPoints;
			if (boundaryPoints == null || boundaryPoints.Count == 0)
			{
				return Array.Empty<object>();
			}
			int count = boundaryPoints.Count;
			// A closed polygon that repeats its first vertex at the end loses that last copy. For
			// example, five points whose last equals the first within the default tolerance give
			// four rows. The count > 1 guard stops a single point from matching itself and leaving
			// zero rows.
			if (count > 1)
			{
				Point2d first = boundaryPoints[0];
				if (first.IsEqualTo(boundaryPoints[count - 1]))
				{
					count--;
				}
			}
			object[] points = new object[count];
			for (int i = 0; i < count; i++)
			{
				Point2d point = boundaryPoints[i];
				points[i] = new Dictionary<string, object>
				{
					["x"] = point.X,
					["y"] = point.Y
				};
			}
			return points;
		}
		catch
		{
			return Array.Empty<object>();
		}
	}

	/// <summary>
	/// Appends the nine storage fields that Pond and UndergroundStorage both expose but the base
	/// type does not. Each resolver reads the subtype's own property. The builder is returned so
	/// callers can keep chaining or call Build.
	/// </summary>
	private static JsonSchemaBuilder<TStorage> AddSharedStorageFields<TStorage>(JsonSchemaBuilder<TStorage> builder, Func<TStorage, double> bottomInfiltrationRateResolver, Func<TStorage, object> infiltrationTypeResolver, Func<TStorage, object> travelTimeLengthResolver, Func<TStorage, object> freeboardResolver, Func<TStorage, object> porosityResolver, Func<TStorage, object> initialDepthResolver, Func<TStorage, object> perimeterTypeResolver, Func<TStorage, object> velocityTypeResolver, Func<TStorage, object> velocityRoughnessResolver) where TStorage : StormWaterControl
	{
		// Only the bottom infiltration rate resolver is typed as returning double. It is wrapped
		// in a lambda so its result is boxed, because delegate variance does not convert
		// value-type returns to object.
		return builder
			.AddField("bottomInfiltrationRate", "number", (TStorage obj) => bottomInfiltrationRateResolver(obj))
			.AddField("infiltrationType", "string", infiltrationTypeResolver, "BottomAndSide, Side, or Bottom")
			.AddField("travelTimeLength", "number", travelTimeLengthResolver)
			.AddField("freeboard", "number", freeboardResolver)
			.AddField("porosity", "number", porosityResolver, "0.01–1.0, where 1.0 = 100%")
			.AddField("initialDepth", "number", initialDepthResolver)
			.AddField("perimeterType", "string", perimeterTypeResolver, "Circular, Rectangular, or Square")
			.AddField("velocityType", "string", velocityTypeResolver, "Manning or ColebrookWhite")
			.AddField("velocityRoughness", "number", velocityRoughnessResolver, "Dimensionless roughness coefficient for Manning or Colebrook-White equation");
	}
}
