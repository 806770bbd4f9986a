using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Mcp.Common;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension;

public partial class Civil3DPropertyBagExtension : AutoCADPropertyBagExtension
{
    /// <summary>
    /// Register Bridge JSON schemas
    /// </summary>
    private void RegisterBridgeSchema()
    {
        // Bridge Schema - Root entity
        JsonSchemaRegistrationExtensions.Register(JsonSchemaBuilder.Create<Bridge>()
            .WithDescription("Civil3D bridge entity with structures, abutments, piers")
            .WithCategory("Civil3D_Entities")
            .InheritsFrom("civil3d_entity")
            .AddField<Bridge>("guid", "string",
                obj => obj.BridgeGuid)
            .AddField<Bridge>("deck", "object{name?:string, handle:string}",
                obj => obj.DeckId)
            .Build(), "civil3d_bridge",
            db => base.GetEntitiesOfType<Bridge>(db,
                CivilDocument.GetCivilDocument(db).GetBridgeIds()
                    .Cast<ObjectId>()));

        // BridgeStructure Schema - Base bridge structure
        JsonSchemaRegistrationExtensions.Register(JsonSchemaBuilder.Create<BridgeStructure>()
            .WithDescription("Civil3D bridge structure component")
            .WithCategory("Civil3D_Entities")
            .InheritsFrom("civil3d_entity")
            .AddField<BridgeStructure>("guid", "string",
                obj => obj.BridgeStructureGuid)
            .AddField<BridgeStructure>("bridge", "object{name?:string, handle:string}",
                obj => obj.BridgeId)
            .AddField<BridgeStructure>("structureType", "string",
                obj => obj.BridgeStructureType)
            .AddField<BridgeStructure>("contentCount", "number",
                obj => obj.GetContentIds().Count)
            .Build(), "civil3d_bridgestructure",
            GetBridgeStructures);

        // BridgeAbutment Schema
        JsonSchemaRegistrationExtensions.Register(JsonSchemaBuilder.Create<BridgeAbutment>()
            .WithDescription("Civil3D bridge abutment structure")
            .WithCategory("Civil3D_Entities")
            .InheritsFrom("civil3d_bridgestructure")
            .AddField<BridgeAbutment>("foundation", "object{name?:string, handle:string}",
                obj => obj.FoundationId)
            .Build(), "civil3d_bridgeabutment",
            GetBridgeAbutments);

        // BridgePier Schema
        JsonSchemaRegistrationExtensions.Register(JsonSchemaBuilder.Create<BridgePier>()
            .WithDescription("Civil3D bridge pier structure")
            .WithCategory("Civil3D_Entities")
            .InheritsFrom("civil3d_bridgestructure")
            .AddField<BridgePier>("foundation", "object{name?:string, handle:string}",
                obj => obj.FoundationId)
            .Build(), "civil3d_bridgepier",
            GetBridgePiers);

        // BridgeDeck Schema
        JsonSchemaRegistrationExtensions.Register(
            JsonSchemaBuilder.Create<BridgeDeck>()
                .WithDescription("Civil3D bridge deck structure")
                .WithCategory("Civil3D_Entities")
                .InheritsFrom("civil3d_bridgestructure")
                .Build(), "civil3d_bridgedeck",
            db => base.GetEntitiesOfType<BridgeDeck>(db, Utils.GetBridgeDecksIds(db)));

        // BridgeFoundation Schema
        JsonSchemaRegistrationExtensions.Register(JsonSchemaBuilder.Create<BridgeFoundation>()
            .WithDescription("Civil3D bridge foundation structure")
            .WithCategory("Civil3D_Entities")
            .InheritsFrom("civil3d_bridgestructure")
            .AddField<BridgeFoundation>("abutment", "object{name?:string, handle:string}",
                obj => obj.AbutmentId)
            .AddField<BridgeFoundation>("pier", "object{name?:string, handle:string}",
                obj => obj.PierId)
            .Build(), "civil3d_bridgefoundation",
            GetBridgeFoundations);

        // BridgeGirder Schema
        JsonSchemaRegistrationExtensions.Register(JsonSchemaBuilder.Create<BridgeGirder>()
            .WithDescription("Civil3D bridge girder structure")
            .WithCategory("Civil3D_Entities")
            .InheritsFrom("civil3d_bridgestructure")
            .AddField<BridgeGirder>("girderGroup", "object{name?:string, handle:string}",
                obj => obj.GirderGroupId)
            .Build(), "civil3d_bridgegirder",
            GetBridgeGirders);

        // BridgeGirderGroup Schema
        JsonSchemaRegistrationExtensions.Register(JsonSchemaBuilder.Create<BridgeGirderGroup>()
            .WithDescription("Civil3D bridge girder group")
            .WithCategory("Civil3D_Entities")
            .InheritsFrom("civil3d_bridgestructure")
            .AddField<BridgeGirderGroup>("girders", "array[object{name?:string, handle:string}]",
                obj => obj.GetGirderIds()?.Cast<ObjectId>().ToArray(),
                "Girder references that belong to this specific girder group")
            .Build(), "civil3d_bridgegirdergroup",
            GetBridgeGirderGroups);

        // BridgeGenericObject Schema
        JsonSchemaRegistrationExtensions.Register(JsonSchemaBuilder.Create<BridgeGenericObject>()
            .WithDescription("Civil3D bridge generic object")
            .WithCategory("Civil3D_Entities")
            .InheritsFrom("civil3d_bridgestructure")
            .AddField<BridgeGenericObject>("genericObjectType", "string",
                obj => obj.GenericObjectType)
            .Build(), "civil3d_bridgegenericobject",
            GetBridgeGenericObjects);
    }
}
