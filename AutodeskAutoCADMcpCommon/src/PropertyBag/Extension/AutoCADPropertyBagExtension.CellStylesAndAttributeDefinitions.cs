/*
 * Describes two JSON schema levels: the cell styles of a table style and the attribute definitions
 * of a block definition. Each setter fills the JsonLevelBuilder it is given with a description, a
 * resolver that expands the parent object into items, and one field lambda per property. Table
 * style items are (TableStyle, cell style name) tuples. Per-row values come from mapping the
 * built-in names "_TITLE", "_HEADER" and "_DATA" to row types, while grid line style is read by
 * cell style name directly.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;

/// <summary>
/// AutoCAD schema extension - extension class for building deep model JSON schema for AutoCAD.
/// Contains AutoCAD-specific schema definitions for various object types (layers, blocks, entities, etc.).
/// </summary>
public partial class AutoCADPropertyBagExtension : IPropertyBagExtension
{
    /// <summary>
    /// Gives the alignment of a built-in cell style as its enum name. Any other name, such as a
    /// user-defined "Notes", maps to UnknownRow and yields a fixed placeholder text instead of a
    /// value.
    /// </summary>
    private string CellAlignmentFromStyleName(TableStyle ts, string styleName)
    {
        // The lookup goes through the row type, so only the three built-in cell style names can
        // reach the TableStyle call.
        RowType rowType = StyleNameToRowType(styleName);
        if (rowType != RowType.UnknownRow)
        {
            // For example, "_HEADER" becomes RowType.HeaderRow, and the result is
            // ts.Alignment(HeaderRow) converted with ToString.
            return ts.Alignment(rowType).ToString();
        }
        // The placeholder is a plain string, so the "alignment" field stays string-typed for every
        // cell style.
        return "Unknown due to AutoCAD .NET API gap";
    }

    /// <summary>
    /// Follows the same guard as CellAlignmentFromStyleName, but reads the line weight of one grid
    /// edge, chosen by type, for a built-in row type.
    /// </summary>
    private string LineWeightFromStyleName(TableStyle ts, string styleName, GridLineType type)
    {
        RowType rowType = StyleNameToRowType(styleName);
        // Names without a row type skip the TableStyle call and return the placeholder.
        if (rowType != RowType.UnknownRow)
        {
            // The LineWeight enum is emitted by its ToString name, which is why the weight fields
            // are declared as StringType rather than NumberType.
            return ts.GridLineWeight(type, rowType).ToString();
        }
        return "Unknown due to AutoCAD .NET API gap";
    }

    /// <summary>
    /// The resolver turns one table style into an array of (style, cell style name) tuples, so each
    /// field lambda sees both values and the same TableStyle appears once per cell style. Alignment
    /// and line weights go through the guarded helpers. The linetype fields pass StyleNameToRowType
    /// straight to GridLineLinetype, and grid line style passes the name itself.
    /// </summary>
    private void SetTableStyleTypeObject(JsonLevelBuilder level)
    {
        // The resolver casts its input to TableStyle, so any other object throws
        // InvalidCastException. A style with no cell styles produces an empty array and therefore
        // no items.
        level
            .WithDescription("Table cell styles")
            .WithCustomResolver(ts => ((TableStyle)ts).CellStyles.Select(name => ((TableStyle)ts, name)).ToArray())
            .AddField<(TableStyle, string)>("textStyle", ObjectReferenceType, ctx => ctx.Item1.TextStyleId)
            .AddField<(TableStyle, string)>("textHeight", NumberType, ctx => ctx.Item1.TextHeight(ctx.Item2))
            .AddField<(TableStyle, string)>("alignment", StringType, ctx => CellAlignmentFromStyleName(ctx.Item1, ctx.Item2))
            .AddField<(TableStyle, string)>("horizontalTopLinetype", ObjectReferenceType, ctx => ctx.Item1.GridLineLinetype(GridLineType.HorizontalTop, StyleNameToRowType(ctx.Item2)))
            .AddField<(TableStyle, string)>("horizontalInsideLinetype", ObjectReferenceType, ctx => ctx.Item1.GridLineLinetype(GridLineType.HorizontalInside, StyleNameToRowType(ctx.Item2)))
            .AddField<(TableStyle, string)>("horizontalBottomLinetype", ObjectReferenceType, ctx => ctx.Item1.GridLineLinetype(GridLineType.HorizontalBottom, StyleNameToRowType(ctx.Item2)))
            .AddField<(TableStyle, string)>("verticalLeftLinetype", ObjectReferenceType, ctx => ctx.Item1.GridLineLinetype(GridLineType.VerticalLeft, StyleNameToRowType(ctx.Item2)))
            .AddField<(TableStyle, string)>("verticalInsideLinetype", ObjectReferenceType, ctx => ctx.Item1.GridLineLinetype(GridLineType.VerticalInside, StyleNameToRowType(ctx.Item2)))
            .AddField<(TableStyle, string)>("verticalRightLinetype", ObjectReferenceType, ctx => ctx.Item1.GridLineLinetype(GridLineType.VerticalRight, StyleNameToRowType(ctx.Item2)))
            .AddField<(TableStyle, string)>("horizontalTopLineWeight", StringType, ctx => LineWeightFromStyleName(ctx.Item1, ctx.Item2, GridLineType.HorizontalTop))
            .AddField<(TableStyle, string)>("horizontalInsideLineWeight", StringType, ctx => LineWeightFromStyleName(ctx.Item1, ctx.Item2, GridLineType.HorizontalInside))
            .AddField<(TableStyle, string)>("horizontalBottomLineWeight", StringType, ctx => LineWeightFromStyleName(ctx.Item1, ctx.Item2, GridLineType.HorizontalBottom))
            .AddField<(TableStyle, string)>("verticalLeftLineWeight", StringType, ctx => LineWeightFromStyleName(ctx.Item1, ctx.Item2, GridLineType.VerticalLeft))
            .AddField<(TableStyle, string)>("verticalInsideLineWeight", StringType, ctx => LineWeightFromStyleName(ctx.Item1, ctx.Item2, GridLineType.VerticalInside))
            .AddField<(TableStyle, string)>("verticalRightLineWeight", StringType, ctx => LineWeightFromStyleName(ctx.Item1, ctx.Item2, GridLineType.VerticalRight))
            .AddField<(TableStyle, string)>("horizontalTopGridLineStyle", StringType, ctx => GridLineStyleFromGridLineType(ctx.Item1, ctx.Item2, GridLineType.HorizontalTop))
            .AddField<(TableStyle, string)>("horizontalInsideGridLineStyle", StringType, ctx => GridLineStyleFromGridLineType(ctx.Item1, ctx.Item2, GridLineType.HorizontalInside))
            .AddField<(TableStyle, string)>("horizontalBottomGridLineStyle", StringType, ctx => GridLineStyleFromGridLineType(ctx.Item1, ctx.Item2, GridLineType.HorizontalBottom))
            .AddField<(TableStyle, string)>("verticalLeftGridLineStyle", StringType, ctx => GridLineStyleFromGridLineType(ctx.Item1, ctx.Item2, GridLineType.VerticalLeft))
            .AddField<(TableStyle, string)>("verticalInsideGridLineStyle", StringType, ctx => GridLineStyleFromGridLineType(ctx.Item1, ctx.Item2, GridLineType.VerticalInside))
            .AddField<(TableStyle, string)>("verticalRightGridLineStyle", StringType, ctx => GridLineStyleFromGridLineType(ctx.Item1, ctx.Item2, GridLineType.VerticalRight));
    }

    /// <summary>
    /// Expands a block table record into its attribute definitions through GetAttributeDefinitions,
    /// and each field lambda receives one AttributeDefinition. The handle is emitted as its
    /// ToString text. The default value comes from GetAttributeDefinitionValue rather than from a
    /// property read here. The flag fields copy the definition's Boolean properties as they are.
    /// </summary>
    private void SetAttributeDefinitionTypeObject(JsonLevelBuilder level)
    {
        // The resolver casts its input to BlockTableRecord, so this level only applies where the
        // parent object is a block definition.
        level
            .WithDescription("Attribute definition templates (ATTDEF) stored in the block definition")
            .WithCustomResolver(btr => GetAttributeDefinitions((BlockTableRecord)btr))
            .AddField<AttributeDefinition>("handle", StringType, attdef => attdef.Handle.ToString())
            .AddField<AttributeDefinition>("tag", StringType, attdef => attdef.Tag)
            .AddField<AttributeDefinition>("prompt", StringType, attdef => attdef.Prompt)
            .AddField<AttributeDefinition>("defaultValue", StringType, attdef => GetAttributeDefinitionValue(attdef))
            .AddField<AttributeDefinition>("constant", BooleanType, attdef => attdef.Constant)
            .AddField<AttributeDefinition>("preset", BooleanType, attdef => attdef.Preset)
            .AddField<AttributeDefinition>("verifiable", BooleanType, attdef => attdef.Verifiable)
            .AddField<AttributeDefinition>("invisible", BooleanType, attdef => attdef.Invisible)
            .AddField<AttributeDefinition>("isMTextDefinition", BooleanType, attdef => attdef.IsMTextAttributeDefinition);
    }

    /// <summary>
    /// The row type a table style keeps for one of its built-in cell styles; user-defined cell
    /// styles have none.
    /// </summary>
    private static RowType StyleNameToRowType(string styleName) => styleName switch
    {
        "_TITLE" => RowType.TitleRow,
        "_HEADER" => RowType.HeaderRow,
        "_DATA" => RowType.DataRow,
        _ => RowType.UnknownRow
    };

    /// <summary>
    /// The grid line style of one edge of a cell style, as its enum name.
    /// </summary>
    private static string GridLineStyleFromGridLineType(TableStyle ts, string styleName, GridLineType type)
        => ts.GridLineStyle(type, styleName).ToString();
}
