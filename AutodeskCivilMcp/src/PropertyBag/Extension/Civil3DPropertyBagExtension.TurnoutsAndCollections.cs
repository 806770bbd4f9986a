/*
 * Describes Civil 3D turnouts and turnout catalogs as JSON schemas and provides getters that
 * gather Civil 3D objects from a drawing database. Most getters walk a parent collection (bridges,
 * sites, gravity or pressure pipe networks, alignments) and flatten each parent's child ids
 * through Utils.GetAllIdsFromCollection. The combined id stream then goes to GetEntitiesOfType,
 * which turns the ids into objects of the requested type. Each getter reads the parent ids from
 * the database again, so no enumeration state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension
{
	public partial class Civil3DPropertyBagExtension : AutoCADPropertyBagExtension
	{
		/// <summary>
		/// The reflection checks run at most once, on the first read of Value, and the result is
		/// then cached. The flag is true when Catchment exposes any one of the four named public
		/// instance members.
		/// </summary>
		private static readonly Lazy<bool> PreferObjectRunoffApi = new(() =>
			HasPublicInstanceMember(typeof(Catchment), "SWMMRunoffData")
			|| HasPublicInstanceMember(typeof(Catchment), "SCSRunoffData")
			|| HasPublicInstanceMember(typeof(Catchment), "RationalRunoffData")
			|| HasPublicInstanceMember(typeof(Catchment), "ModifiedRationalRunoffData"));

		public Civil3DPropertyBagExtension()
		{
		}

		private void RegisterTurnoutSchema()
		{
			// Registered under "civil3d_turnout" and inheriting the civil3d_entity fields. Its
			// source delegate reads every turnout id stored in the database.
			JsonSchemaBuilder.Create<Turnout>()
				.WithDescription("Civil3D turnout object")
				.WithCategory("Civil3D_Entities")
				.InheritsFrom("civil3d_entity")
				.AddField<Turnout>("catalog", "object{name?:string, handle:string}", obj => obj.CatalogId)
				.AddField<Turnout>("typeName", "string", obj => obj.TurnoutTypeName)
				.AddField<Turnout>("modelName", "string", obj => obj.TurnoutModelName)
				.AddField<Turnout>("direction", "string", obj => obj.TurnoutDirection)
				.AddField<Turnout>("alignmentSide", "string", obj => obj.TurnoutSide)
				.AddField<Turnout>("turnoutSide", "string", obj => obj.TurnoutOwnSide)
				.AddField<Turnout>("automaticUpdate", "boolean", obj => obj.AutomaticUpdate)
				.AddField<Turnout>("mainAlignment", "object{name?:string, handle:string}", obj => obj.MainAlignmentId)
				.AddField<Turnout>("mainProfile", "object{name?:string, handle:string}", obj => obj.MainProfileId)
				.Build()
				.Register("civil3d_turnout",
					db =>
						GetEntitiesOfType<Turnout>(
							db,
							Turnout.GetAllTurnoutIds(db).Cast<ObjectId>()
						)
				);

			// Catalogs inherit from the plain "object" schema rather than civil3d_entity. Their
			// name is therefore read by casting to the Civil Entity type.
			JsonSchemaBuilder.Create<TurnoutCatalog>()
				.WithDescription("Civil3D turnout catalog")
				.WithCategory("Civil3D_Objects")
				.InheritsFrom("object")
				.AddField<TurnoutCatalog>("name", "string", obj => ((Autodesk.Civil.DatabaseServices.Entity)obj).Name)
				.Build()
				.Register("civil3d_turnoutcatalog",
					db =>
					{
						// The null-conditional call lets a missing catalog manager produce null
						// ids, which the next line turns into an empty sequence instead of an
						// exception.
						var catalogIds = TurnoutCatalogManager.GetTurnoutCatalogManager(db)?.GetAllCatalogIds();
						return catalogIds == null
							? Enumerable.Empty<TurnoutCatalog>()
							: GetEntitiesOfType<TurnoutCatalog>(db, catalogIds.Cast<ObjectId>());
					}
				);
		}

		/// <summary>
		/// Passes null instead of an id list, so GetEntitiesOfType has to choose its own source of
		/// Civil entities.
		/// </summary>
		private IEnumerable<object> GetCivil3dEntities(Database db)
			=> GetEntitiesOfType<Autodesk.Civil.DatabaseServices.Entity>(db, null);
		
		#region BridgeDataExtraction
		
		/// <summary>
		/// Each bridge getter lists the document's bridge ids and uses a selector to pull one kind
		/// of child id from every bridge. All seven differ only in that selector and in the element
		/// type passed to GetEntitiesOfType.
		/// </summary>
		private IEnumerable<object> GetBridgeStructures(Database db)
			=> GetEntitiesOfType<BridgeStructure>(
				db,
				Utils.GetAllIdsFromCollection<Bridge>(
					db,
					CivilDocument.GetCivilDocument(db).GetBridgeIds(),
					bridge => bridge.GetAllStructureIds()
				)
			);

		private IEnumerable<object> GetBridgeAbutments(Database db)
			=> GetEntitiesOfType<BridgeAbutment>(
				db,
				Utils.GetAllIdsFromCollection<Bridge>(
					db,
					CivilDocument.GetCivilDocument(db).GetBridgeIds(),
					bridge => bridge.GetAbutmentIds()
				)
			);

		private IEnumerable<object> GetBridgePiers(Database db)
			=> GetEntitiesOfType<BridgePier>(
				db,
				Utils.GetAllIdsFromCollection<Bridge>(
					db,
					CivilDocument.GetCivilDocument(db).GetBridgeIds(),
					bridge => bridge.GetPierIds()
				)
			);

		private IEnumerable<object> GetBridgeFoundations(Database db)
			=> GetEntitiesOfType<BridgeFoundation>(
				db,
				Utils.GetAllIdsFromCollection<Bridge>(
					db,
					CivilDocument.GetCivilDocument(db).GetBridgeIds(),
					bridge => bridge.GetFoundationIds()
				)
			);

		private IEnumerable<object> GetBridgeGirders(Database db)
			=> GetEntitiesOfType<BridgeGirder>(
				db,
				Utils.GetAllIdsFromCollection<Bridge>(
					db,
					CivilDocument.GetCivilDocument(db).GetBridgeIds(),
					bridge => bridge.GetGirderIds()
				)
			);

		private IEnumerable<object> GetBridgeGirderGroups(Database db)
			=> GetEntitiesOfType<BridgeGirderGroup>(
				db,
				Utils.GetAllIdsFromCollection<Bridge>(
					db,
					CivilDocument.GetCivilDocument(db).GetBridgeIds(),
					bridge => bridge.GetGirderGroupIds()
				)
			);

		private IEnumerable<object> GetBridgeGenericObjects(Database db)
			=> GetEntitiesOfType<BridgeGenericObject>(
				db,
				Utils.GetAllIdsFromCollection<Bridge>(
					db,
					CivilDocument.GetCivilDocument(db).GetBridgeIds(),
					bridge => bridge.GetGenericObjectIds()
				)
			);
		
		#endregion BridgeDataExtraction

		/// <summary>
		/// Parcels are found only through sites: the parcel ids of every site are concatenated.
		/// </summary>
		private IEnumerable<object> GetParcels(Database db)
			=> GetEntitiesOfType<Parcel>(
				db,
				Utils.GetAllIdsFromCollection<Site>(
					db,
					CivilDocument.GetCivilDocument(db).GetSiteIds(),
					site => site.GetParcelIds()
				)
			);

		/// <summary>
		/// Pipes and structures both walk the gravity pipe networks and differ only in which id
		/// list they take from each network.
		/// </summary>
		private IEnumerable<object> GetPipes(Database db) => GetEntitiesOfType<Pipe>(
			db,
			Utils.GetAllIdsFromCollection<Network>(
				db,
				CivilDocument.GetCivilDocument(db).GetPipeNetworkIds(),
				network => network.GetPipeIds()
			)
		);

		private IEnumerable<object> GetStructures(Database db)
			=> GetEntitiesOfType<Structure>(
				db,
				Utils.GetAllIdsFromCollection<Network>(
					db,
					CivilDocument.GetCivilDocument(db).GetPipeNetworkIds(),
					network => network.GetStructureIds()
				)
			);

		/// <summary>
		/// Pressure network ids come from a static extension helper called on the CivilDocument,
		/// not from a member of CivilDocument itself.
		/// </summary>
		private IEnumerable<object> GetPressurePipes(Database db)
			=> GetEntitiesOfType<PressurePipe>(
				db,
				Utils.GetAllIdsFromCollection<PressurePipeNetwork>(
					db,
					CivilDocumentPressurePipesExtension.GetPressurePipeNetworkIds(CivilDocument.GetCivilDocument(db)),
					network => network.GetPipeIds()
				)
			);

		private IEnumerable<object> GetPressureFittings(Database db)
			=> GetEntitiesOfType<PressureFitting>(
				db,
				Utils.GetAllIdsFromCollection<PressurePipeNetwork>(
					db,
					CivilDocumentPressurePipesExtension.GetPressurePipeNetworkIds(CivilDocument.GetCivilDocument(db)),
					network => network.GetFittingIds()
				)
			);

		private IEnumerable<object> GetPressureAppurtenances(Database db)
			=> GetEntitiesOfType<PressureAppurtenance>(
				db,
				Utils.GetAllIdsFromCollection<PressurePipeNetwork>(
					db,
					CivilDocumentPressurePipesExtension.GetPressurePipeNetworkIds(CivilDocument.GetCivilDocument(db)),
					network => network.GetAppurtenanceIds()
				)
			);
		
		/// <summary>
		/// Profiles are reached through the alignments that own them, one alignment's profile ids
		/// after another.
		/// </summary>
		private IEnumerable<object> GetProfiles(Database db) => GetEntitiesOfType<Profile>(
			db,
			Utils.GetAllIdsFromCollection<Alignment>(
				db,
				CivilDocument.GetCivilDocument(db).GetAlignmentIds(),
				alignment => alignment.GetProfileIds()
			)
		);

		/// <summary>
		/// Sample line groups are also collected per alignment, in the same way as profiles.
		/// </summary>
		private IEnumerable<object> GetSampleLineGroups(Database db)
			=> GetEntitiesOfType<SampleLineGroup>(
				db,
				Utils.GetAllIdsFromCollection<Alignment>(
					db,
					CivilDocument.GetCivilDocument(db).GetAlignmentIds(),
					alignment => alignment.GetSampleLineGroupIds()
				)
			);

		/// <summary>
		/// Pairs a slope band, given by a lower and an upper bound, with a color index. The bounds
		/// are plain settable doubles, and nothing here checks that MinSlope does not exceed
		/// MaxSlope.
		/// </summary>
		private class SlopeRange
		{
			public double MinSlope { get; set; }

			public double MaxSlope { get; set; }

			public int ColorIndex { get; set; }
		}
	}
}
