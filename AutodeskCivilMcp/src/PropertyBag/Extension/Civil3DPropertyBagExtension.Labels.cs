/*
 * Registers JSON schemas for three Civil 3D label kinds: the base label, single labels and group
 * labels. Each schema pairs a name and a parent schema with field accessors and a query that pulls
 * matching entities from a database. The base schema also exposes derived text fields and a nested
 * "textblocks" level. These come from private helpers that each call
 * Civil3DUtils.ExtractLabelTextBlocks and turn any exception into a console message plus an empty
 * or zero result. Because each derived field calls the helper on its own, one label's text blocks
 * can be extracted up to three times per read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using doc = Autodesk.AutoCAD.ApplicationServices.Application;
using ACADException = Autodesk.AutoCAD.Runtime.Exception;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.Mcp.C3DUtil;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension
{
    public partial class Civil3DPropertyBagExtension : AutoCADPropertyBagExtension
    {
        
        /// <summary>
        /// Builds and registers the "civil3d_labelbase", "civil3d_singlelabel" and
        /// "civil3d_grouplabel" schemas. The single and group schemas name "civil3d_labelbase" as
        /// their parent, so they add only their own fields to it. In the textblocks level, width
        /// and height are derived from the block extents: MinX 2 and MaxX 7 give a width of 5. The
        /// group label query drops groups whose SubEntityCount is 0, so empty groups never appear
        /// as results.
        /// </summary>
        private void RegisterLabelSchema()
        {
            // LabelBase - base label object with extracted text
            JsonSchemaRegistrationExtensions.Register(
                JsonSchemaBuilder.Create<LabelBase>()
                    .WithDescription("Civil3D label base object with extracted text content")
                    .WithCategory("Civil3D_Entities")
                    .InheritsFrom("civil3d_entity")
                    .AddField<LabelBase>("labelType", "string", obj => obj.LabelType)
                    .AddField<LabelBase>("feature", "object{name?:string, handle:string}", obj => obj.FeatureId)
                    .AddField<LabelBase>("view", "object{name?:string, handle:string}", obj => obj.ViewId)
                    .AddField<LabelBase>("autoStagger", "string", obj => obj.AutoStagger)
                    .AddField<LabelBase>("mask", "string", obj => obj.Mask)
                    .AddField<LabelBase>("rotationType", "string", obj => obj.RotationType)
                    .AddField<LabelBase>("allowsAnchorMarker", "boolean", obj => obj.AllowsAnchorMarker)
                    .AddField<LabelBase>("allowsDimensionAnchors", "boolean", obj => obj.AllowsDimensionAnchors)
                    .AddField<LabelBase>("allowsDragging", "boolean", obj => obj.AllowsDragging)
                    .AddField<LabelBase>("allowsFlipping", "boolean", obj => obj.AllowsFlipping)
                    .AddField<LabelBase>("allowsLeaderAttachment", "boolean", obj => obj.AllowsLeaderAttachment)
                    .AddField<LabelBase>("allowsPinning", "boolean", obj => obj.AllowsPinning)
                    .AddField<LabelBase>("allowsReversing", "boolean", obj => obj.AllowsReversing)
                    // Extracted convenience fields
                    .AddField<LabelBase>("extractedText", "string", 
                        obj => ExtractLabelText(obj))
                    .AddField<LabelBase>("textBlockCount", "number", 
                        obj => ExtractLabelTextBlockCount(obj))
                    .AddLevel<Civil3DUtils.LabelTextBlock>("textblocks", level => level
                        .WithDescription("Individual text blocks extracted from the label")
                        .WithCustomResolver(obj => ExtractLabelTextBlocks((LabelBase)obj))
                        .AddField<Civil3DUtils.LabelTextBlock>("labelText", "string", obj => obj.LabelText)
                        .AddField<Civil3DUtils.LabelTextBlock>("extentMin", "array[number]", obj => new[] { obj.MinX, obj.MinY, obj.MinZ })
                        .AddField<Civil3DUtils.LabelTextBlock>("extentMax", "array[number]", obj => new[] { obj.MaxX, obj.MaxY, obj.MaxZ })
                        .AddField<Civil3DUtils.LabelTextBlock>("width", "number", obj => obj.MaxX - obj.MinX)
                        .AddField<Civil3DUtils.LabelTextBlock>("height", "number", obj => obj.MaxY - obj.MinY))
                    .Build(),
                "civil3d_labelbase",
                db => GetEntitiesOfType<LabelBase>(db)
            );

            // SingleLabel - single label objects
            JsonSchemaRegistrationExtensions.Register(
                JsonSchemaBuilder.Create<Label>()
                    .WithDescription("Civil3D single label entity")
                    .WithCategory("Civil3D_Entities")
                    .InheritsFrom("civil3d_labelbase")
                    .AddField<Label>("dragged", "boolean", obj => obj.Dragged)
                    .AddField<Label>("pinned", "boolean", obj => obj.Pinned)
                    .AddField<Label>("flipped", "boolean", obj => obj.Flipped)
                    .AddField<Label>("reversed", "boolean", obj => obj.Reversed)
                    .AddField<Label>("canRotate", "boolean", obj => obj.CanRotate)
                    .AddField<Label>("rotationAngle", "number", obj => obj.RotationAngle)
                    .AddField<Label>("anchorMarkerRotationAngle", "number", obj => obj.AnchorMarkerRotationAngle)
                    .AddField<Label>("labelLocation", "array[number]", obj => obj.LabelLocation)
                    .AddField<Label>("draggedOffset", "array[number]", obj => obj.DraggedOffset, "Dragged offset vector (obsolete, use labelLocation instead)")
                    .AddField<Label>("dimensionAnchorOption", "string", obj => obj.DimensionAnchorOption)
                    .AddField<Label>("dimensionAnchorValue", "number", obj => obj.DimensionAnchorValue)
                    .AddField<Label>("leaderAttachment", "string", obj => obj.LeaderAttachment)
                    .AddField<Label>("leaderTailVisibility", "string", obj => obj.LeaderTailVisibility)
                    .AddField<Label>("leaderVisibility", "string", obj => obj.LeaderVisibility)
                    .AddField<Label>("anchorMarkerStyle", "object{name?:string, handle:string}", obj => obj.AnchorMarkerStyleId)
                    .Build(),
                "civil3d_singlelabel",
                db => GetEntitiesOfType<Label>(db)
            );

            // LabelGroup - grouped label objects  
            JsonSchemaRegistrationExtensions.Register(
                JsonSchemaBuilder.Create<LabelGroup>()
                    .WithDescription("Civil3D group label entity")
                    .WithCategory("Civil3D_Entities")
                    .InheritsFrom("civil3d_labelbase")
                    .AddField<LabelGroup>("subEntityCount", "number", obj => obj.SubEntityCount)
                    .Build(),
                "civil3d_grouplabel",
                db => GetEntitiesOfType<LabelGroup>(db).Where(lg => lg.SubEntityCount != 0)
            );
        }

        // Helper methods for label extraction
        private object ExtractLabelTextBlocks(LabelBase label)
        {
            // A failed extraction yields an empty list, so the textblocks level resolves to no
            // rows instead of propagating the error out of the resolver.
            try
            {
                // The result is returned as object because the level's custom resolver takes
                // whatever sequence this produces.
                return C3DUtil.Civil3DUtils.ExtractLabelTextBlocks(label);
            }
            catch (System.Exception ex)
            {
                // Only the exception message goes to the console; the stack trace is not kept.
                System.Console.WriteLine($"Error extracting label text blocks: {ex.Message}");
                // The empty list uses the same element type that the textblocks level declares for
                // its rows.
                return new System.Collections.Generic.List<C3DUtil.Civil3DUtils.LabelTextBlock>();
            }
        }

        /// <summary>
        /// Backs the "textBlockCount" field. It takes object because the field accessor passes the
        /// entity untyped, and any non-label input counts as 0.
        /// </summary>
        private object ExtractLabelTextBlockCount(object obj)
        {
            if (!(obj is LabelBase label))
                return 0;
            
            try
            {
                // This runs a separate extraction from the one behind the textblocks level, so the
                // count reflects the label's state at the moment this field is read.
                var textBlocks = C3DUtil.Civil3DUtils.ExtractLabelTextBlocks(label);
                // Count() enumerates the returned sequence, and a null result maps to 0. For
                // example, a label with three text blocks gives 3.
                return textBlocks?.Count() ?? 0;
            }
            catch (System.Exception ex)
            {
                // Errors are logged and reported as a count of 0, so a failing label cannot be
                // told apart from one with no text.
                System.Console.WriteLine($"Error extracting label text block count: {ex.Message}");
                return 0;
            }
        }
        
        /// <summary>
        /// Backs the "extractedText" field, flattening all text blocks of a label into one
        /// space-separated string.
        /// </summary>
        private object ExtractLabelText(object obj)
        {
            // Non-label input yields an empty string rather than null, so the field always has a
            // string value.
            if (!(obj is LabelBase label))
                return "";
            
            try
            {
                var textBlocks = C3DUtil.Civil3DUtils.ExtractLabelTextBlocks(label);
                // This check returns early for a null result. Without it, Select on null would
                // throw and land in the catch block, logging a spurious error.
                if (textBlocks == null || !textBlocks.Any())
                    return "";
                    
                // For example, blocks with text "STA 1+00" and "EL 100.50" give "STA 1+00 EL
                // 100.50". string.Join treats a null LabelText as empty, which leaves a doubled
                // space at that spot.
                return string.Join(" ", textBlocks.Select(tb => tb.LabelText));
            }
            catch (System.Exception ex)
            {
                // Any exception from extraction or from reading LabelText ends up here and is
                // logged by message only.
                System.Console.WriteLine($"Error extracting label text: {ex.Message}");
                // An empty string on failure matches the result for a label with no text blocks.
                return "";
            }
        }

    }
}
