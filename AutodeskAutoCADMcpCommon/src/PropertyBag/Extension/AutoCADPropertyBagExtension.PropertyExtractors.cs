/*
 * Turns a supported AutoCAD object into an ordered list of named property entries. Each entry
 * carries a type string and a value read from the object at the moment the entry is built.
 * TryExtractFor picks one extractor by matching the object's runtime type. For dimensions it runs
 * a shared style-variable pass and then one subtype-specific pass, and every pass appends to the
 * single list that TryExtractFor created. The dimension and leader extractors go through small
 * helpers that look up the type string by the entry name in GetDimVarType or GetPropertyType, so
 * the name written at each call site is also the lookup key. Objects of any unmatched type yield
 * null rather than a list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension
{
    /// <summary>
    /// AutoCAD-specific implementation of the property bag extension.
    /// Extracts properties from DBDictionary, Layout, HostApplicationServices,
    /// MLeaderStyle, TableStyle, Dimension, Leader, MLeader and Table objects.
    /// </summary>
    public partial class AutoCADPropertyBagExtension : IPropertyBagExtension
    {
        /// <inheritdoc />
        public IReadOnlyList<PropertyBagEntry>? TryExtractFor(object objectSource)
        {
            // A new list is created on every call and handed to the caller, so no entries carry
            // over between objects. Every extractor below only appends to it, and entries keep the
            // order in which they are added.
            var propertyBag = new List<PropertyBagEntry>();
            // Cases are tested top to bottom and only the first type pattern that matches runs. An
            // object that satisfies more than one pattern gets the entries of the earliest
            // matching case only, so reordering these cases can change the output for such
            // objects.
            switch (objectSource)
            {
                // A dictionary with no entries still takes this branch and yields two entries:
                // Count 0 and an empty Names list. It never yields null.
                case DBDictionary dbDictionary:
                    ExtractDBDictionaryProperties(dbDictionary, propertyBag);
                    break;
                case Layout layout:
                    ExtractLayoutProperties(layout, propertyBag);
                    break;
                case HostApplicationServices hostServices:
                    ExtractHostApplicationServicesProperties(hostServices, propertyBag);
                    break;
                case MLeaderStyle style:
                    ExtractMLeaderStyleProperties(style, propertyBag);
                    break;
                case TableStyle ts:
                    ExtractTableStyleProperties(ts, propertyBag);
                    break;
                // Dimensions get two passes into the same list. The shared style variables and
                // entity values come first, and the subtype geometry follows, so a rotated
                // dimension produces 28 shared entries and then 4 of its own, 32 in total.
                case Autodesk.AutoCAD.DatabaseServices.Dimension dimension:
                    ExtractDimensionStyleProperties(dimension, propertyBag);
                    // There is no default arm here. A dimension whose runtime type matches none of
                    // these patterns keeps only the 28 shared entries, and it is still returned as
                    // a list, not as null.
                    switch (dimension)
                    {
                        case RotatedDimension rotatedDim:
                            ExtractRotatedDimensionProperties(rotatedDim, propertyBag);
                            break;
                        case AlignedDimension alignedDim:
                            ExtractAlignedDimensionProperties(alignedDim, propertyBag);
                            break;
                        case RadialDimension radialDim:
                            ExtractRadialDimensionProperties(radialDim, propertyBag);
                            break;
                        case DiametricDimension diamDim:
                            ExtractDiametricDimensionProperties(diamDim, propertyBag);
                            break;
                        case ArcDimension arcDim:
                            ExtractArcDimensionProperties(arcDim, propertyBag);
                            break;
                        // Like the arms above it, this arm is reached only when every earlier
                        // pattern in this inner switch fails for the object.
                        case RadialDimensionLarge largeRadialDim:
                            ExtractRadialDimensionLargeProperties(largeRadialDim, propertyBag);
                            break;
                        case OrdinateDimension ordinateDim:
                            ExtractOrdinateDimensionProperties(ordinateDim, propertyBag);
                            break;
                        case Point3AngularDimension point3AngularDim:
                            ExtractPoint3AngularDimensionProperties(point3AngularDim, propertyBag);
                            break;
                        case LineAngularDimension2 line2AngularDim:
                            ExtractLineAngularDimension2Properties(line2AngularDim, propertyBag);
                            break;
                    }
                    break;
                // Leader, MLeader and Table are tested only after the Dimension case. An object
                // reaching these arms has already failed every earlier pattern.
                case Leader leader:
                    ExtractLeaderProperties(leader, propertyBag);
                    break;
                case MLeader mleader:
                    ExtractMLeaderProperties(mleader, propertyBag);
                    break;
                case Autodesk.AutoCAD.DatabaseServices.Table table:
                    ExtractTableProperties(table, propertyBag);
                    break;
                // Null here tells the caller that this extension does not handle the object at
                // all. That is distinct from a handled object, which always comes back as a list.
                default:
                    return null;
            }
            // Any exception thrown by a property getter inside an extractor leaves this method
            // before this line. No partial list is returned in that case, because the list exists
            // only as a local.
            return propertyBag;
        }

        #region Extraction Methods

        /// <summary>
        /// Produces exactly two entries for a dictionary: its entry count and the list of its keys.
        /// </summary>
        private static void ExtractDBDictionaryProperties(DBDictionary dict, List<PropertyBagEntry> properties)
        {
            properties.Add(new PropertyBagEntry(
                Name: "Count",
                PropertyType: "int",
                GetValue: dict.Count));

            // The keys are collected into a List at extraction time, in the order the dictionary
            // enumerates its entries, so the stored value does not depend on the dictionary being
            // open later. With three entries, for example, Count is 3 and Names holds three
            // strings.
            properties.Add(new PropertyBagEntry(
                Name: "Names",
                PropertyType: "System.Collections.Generic.IReadOnlyList<string>",
                GetValue: dict.Cast<DBDictionaryEntry>().Select(entry => entry.Key).ToList()));
        }

        /// <summary>
        /// Adds a fixed set of 19 entries for every layout. They cover identity, database state,
        /// plot settings and tab state, each read directly from the layout as it is.
        /// </summary>
        private static void ExtractLayoutProperties(Layout layout, List<PropertyBagEntry> properties)
        {
            properties.Add(new PropertyBagEntry(
                Name: "BlockTableRecordId",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.ObjectId",
                GetValue: layout.BlockTableRecordId));

            // Layout.Clone() is called during extraction. The entry therefore holds the object
            // returned by that call, and every extraction makes a new call.
            properties.Add(new PropertyBagEntry(
                Name: "Clone",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.RXObject",
                GetValue: layout.Clone()));

            properties.Add(new PropertyBagEntry(
                Name: "Database",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.Database",
                GetValue: layout.Database));

            properties.Add(new PropertyBagEntry(
                Name: "IsErased",
                PropertyType: "bool",
                GetValue: layout.IsErased));

            properties.Add(new PropertyBagEntry(
                Name: "IsNewObject",
                PropertyType: "bool",
                GetValue: layout.IsNewObject));

            properties.Add(new PropertyBagEntry(
                Name: "IsReadEnabled",
                PropertyType: "bool",
                GetValue: layout.IsReadEnabled));

            properties.Add(new PropertyBagEntry(
                Name: "IsWriteEnabled",
                PropertyType: "bool",
                GetValue: layout.IsWriteEnabled));

            properties.Add(new PropertyBagEntry(
                Name: "LayoutName",
                PropertyType: "string",
                GetValue: layout.LayoutName));

            properties.Add(new PropertyBagEntry(
                Name: "ModelType",
                PropertyType: "bool",
                GetValue: layout.ModelType));

            properties.Add(new PropertyBagEntry(
                Name: "ObjectId",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.ObjectId",
                GetValue: layout.ObjectId));

            // The entry name is the key consumers see. It is written here independently of the API
            // member, which is OwnerId.
            properties.Add(new PropertyBagEntry(
                Name: "Ownerid",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.ObjectId",
                GetValue: layout.OwnerId));

            // The value comes from PlotPaperMargins even though the entry is named PaperMargins.
            properties.Add(new PropertyBagEntry(
                Name: "PaperMargins",
                PropertyType: "Autodesk.AutoCAD.Geometry.Extents2d",
                GetValue: layout.PlotPaperMargins));

            // The stored value is the layout's CanonicalMediaName string. Among the entries built
            // in this document, this is the only one that sets IsSimpleValueDisplay to true.
            properties.Add(new PropertyBagEntry(
                Name: "PaperSize",
                PropertyType: "System.Tuple<string, double, double>",
                GetValue: layout.CanonicalMediaName,
                IsSimpleValueDisplay: true));

            // The entry name differs from the member it reads, which is PlotRotation. Consumers
            // must use the name written here.
            properties.Add(new PropertyBagEntry(
                Name: "PlotPlotRotation",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.PlotRotation",
                GetValue: layout.PlotRotation));

            properties.Add(new PropertyBagEntry(
                Name: "PlotType",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.PlotType",
                GetValue: layout.PlotType));

            properties.Add(new PropertyBagEntry(
                Name: "PlotWindowArea",
                PropertyType: "Autodesk.AutoCAD.Geometry.Extents2d",
                GetValue: layout.PlotWindowArea));

            // The entry name is singular, while the member read is PrintLineweights.
            properties.Add(new PropertyBagEntry(
                Name: "PrintLineweight",
                PropertyType: "bool",
                GetValue: layout.PrintLineweights));

            properties.Add(new PropertyBagEntry(
                Name: "TabOrder",
                PropertyType: "int",
                GetValue: layout.TabOrder));

            properties.Add(new PropertyBagEntry(
                Name: "TabSelected",
                PropertyType: "bool",
                GetValue: layout.TabSelected));
        }

        /// <summary>
        /// Only two string values are taken from the host services object: Product and
        /// RoamableRootFolder.
        /// </summary>
        private static void ExtractHostApplicationServicesProperties(HostApplicationServices svc, List<PropertyBagEntry> properties)
        {
            properties.Add(new PropertyBagEntry(
                Name: "Product",
                PropertyType: "string",
                GetValue: svc.Product));

            properties.Add(new PropertyBagEntry(
                Name: "RoamableRootFolder",
                PropertyType: "string",
                GetValue: svc.RoamableRootFolder));
        }

        /// <summary>
        /// Always adds 31 entries in a fixed order, whatever content type the style uses. The four
        /// per-side text attachment entries are always present, but at most two of them carry a
        /// non-null value for a given attachment direction.
        /// </summary>
        private static void ExtractMLeaderStyleProperties(MLeaderStyle style, List<PropertyBagEntry> properties)
        {
            // Basic Properties
            properties.Add(new PropertyBagEntry(
                Name: "Name",
                PropertyType: "string",
                GetValue: style.Name));

            // Leader Line Properties
            properties.Add(new PropertyBagEntry(
                Name: "LeaderLineType",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.LeaderType",
                GetValue: style.LeaderLineType));

            // The leader line values are read in a fixed group of four: type, color, linetype id
            // and weight.
            properties.Add(new PropertyBagEntry(
                Name: "LeaderLineColor",
                PropertyType: "Autodesk.AutoCAD.Colors.Color",
                GetValue: style.LeaderLineColor));

            properties.Add(new PropertyBagEntry(
                Name: "LeaderLineTypeId",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.ObjectId",
                GetValue: style.LeaderLineTypeId));

            properties.Add(new PropertyBagEntry(
                Name: "LeaderLineWeight",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.LineWeight",
                GetValue: style.LeaderLineWeight));

            // Arrow Properties
            properties.Add(new PropertyBagEntry(
                Name: "ArrowSymbolId",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.ObjectId",
                GetValue: style.ArrowSymbolId));

            // The arrow size is stored as a raw double, with no scaling or conversion.
            properties.Add(new PropertyBagEntry(
                Name: "ArrowSize",
                PropertyType: "double",
                GetValue: style.ArrowSize));

            // Breaking Properties
            properties.Add(new PropertyBagEntry(
                Name: "BreakSize",
                PropertyType: "double",
                GetValue: style.BreakSize));

            // Constraint Properties
            properties.Add(new PropertyBagEntry(
                Name: "MaxLeaderSegmentsPoints",
                PropertyType: "int",
                GetValue: style.MaxLeaderSegmentsPoints));

            // The two segment angle constraints are copied as doubles, exactly as the style
            // reports them.
            properties.Add(new PropertyBagEntry(
                Name: "FirstSegmentAngleConstraint",
                PropertyType: "double",
                GetValue: style.FirstSegmentAngleConstraint));

            properties.Add(new PropertyBagEntry(
                Name: "SecondSegmentAngleConstraint",
                PropertyType: "double",
                GetValue: style.SecondSegmentAngleConstraint));

            // Landing Properties
            properties.Add(new PropertyBagEntry(
                Name: "EnableLanding",
                PropertyType: "bool",
                GetValue: style.EnableLanding));

            // Content Properties
            properties.Add(new PropertyBagEntry(
                Name: "ContentType",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.LeaderContentType",
                GetValue: style.ContentType));

            // The DefaultMText value is copied as a string, and this happens whatever the
            // ContentType value is.
            properties.Add(new PropertyBagEntry(
                Name: "DefaultMText",
                PropertyType: "string",
                GetValue: style.DefaultMText));

            properties.Add(new PropertyBagEntry(
                Name: "TextStyleId",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.ObjectId",
                GetValue: style.TextStyleId));

            properties.Add(new PropertyBagEntry(
                Name: "TextAngleType",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.TextAngleType",
                GetValue: style.TextAngleType));

            properties.Add(new PropertyBagEntry(
                Name: "TextColor",
                PropertyType: "Autodesk.AutoCAD.Colors.Color",
                GetValue: style.TextColor));

            properties.Add(new PropertyBagEntry(
                Name: "TextHeight",
                PropertyType: "double",
                GetValue: style.TextHeight));

            properties.Add(new PropertyBagEntry(
                Name: "TextAlignAlwaysLeft",
                PropertyType: "bool",
                GetValue: style.TextAlignAlwaysLeft));

            properties.Add(new PropertyBagEntry(
                Name: "EnableFrameText",
                PropertyType: "bool",
                GetValue: style.EnableFrameText));

            // The attachment direction is read here and read again by each of the next four
            // entries to decide whether that entry gets a value.
            properties.Add(new PropertyBagEntry(
                Name: "TextAttachmentDirection",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.TextAttachmentDirection",
                GetValue: style.TextAttachmentDirection));

            // GetTextAttachmentType is called for the left side only when the direction is
            // AttachmentHorizontal; otherwise the entry's value is null. With a horizontal style,
            // Left and Right hold attachment types, and Up and Down, below, are null.
            properties.Add(new PropertyBagEntry(
                Name: "TextAttachmentTypeLeft",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.TextAttachmentType",
                GetValue: style.TextAttachmentDirection != TextAttachmentDirection.AttachmentHorizontal
                    ? null
                    : style.GetTextAttachmentType(LeaderDirectionType.LeftLeader)));

            properties.Add(new PropertyBagEntry(
                Name: "TextAttachmentTypeRight",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.TextAttachmentType",
                GetValue: style.TextAttachmentDirection != TextAttachmentDirection.AttachmentHorizontal
                    ? null
                    : style.GetTextAttachmentType(LeaderDirectionType.RightLeader)));

            // The top and bottom sides mirror the left and right rule. They are queried only when
            // the direction is AttachmentVertical, so with a vertical style Up and Down get values
            // while Left and Right are null.
            properties.Add(new PropertyBagEntry(
                Name: "TextAttachmentTypeUp",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.TextAttachmentType",
                GetValue: style.TextAttachmentDirection != TextAttachmentDirection.AttachmentVertical
                    ? null
                    : style.GetTextAttachmentType(LeaderDirectionType.TopLeader)));

            properties.Add(new PropertyBagEntry(
                Name: "TextAttachmentTypeDown",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.TextAttachmentType",
                GetValue: style.TextAttachmentDirection != TextAttachmentDirection.AttachmentVertical
                    ? null
                    : style.GetTextAttachmentType(LeaderDirectionType.BottomLeader)));

            // LandingGap is added after the four attachment entries, and this position is the same
            // for every style.
            properties.Add(new PropertyBagEntry(
                Name: "LandingGap",
                PropertyType: "double",
                GetValue: style.LandingGap));

            properties.Add(new PropertyBagEntry(
                Name: "ExtendLeaderToText",
                PropertyType: "bool",
                GetValue: style.ExtendLeaderToText));

            // Block Properties
            properties.Add(new PropertyBagEntry(
                Name: "BlockId",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.ObjectId",
                GetValue: style.BlockId));

            properties.Add(new PropertyBagEntry(
                Name: "BlockConnectionType",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.BlockConnectionType",
                GetValue: style.BlockConnectionType));

            properties.Add(new PropertyBagEntry(
                Name: "BlockColor",
                PropertyType: "Autodesk.AutoCAD.Colors.Color",
                GetValue: style.BlockColor));

            properties.Add(new PropertyBagEntry(
                Name: "BlockScale",
                PropertyType: "double",
                GetValue: style.BlockScale));
        }

        /// <summary>
        /// Always adds 28 entries. Several of them repeat the style-level names, such as
        /// LeaderLineType and TextHeight, but their values are read from this leader object
        /// instead. Both the MText and the block groups are included whatever ContentType holds.
        /// </summary>
        private static void ExtractMLeaderProperties(MLeader mleader, List<PropertyBagEntry> properties)
        {
            // Content Properties
            properties.Add(new PropertyBagEntry(
                Name: "ContentType",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.LeaderContentType",
                GetValue: mleader.ContentType));

            // MLeaderStyle is recorded as an ObjectId reference to the style. The style's own
            // properties are not expanded here.
            properties.Add(new PropertyBagEntry(
                Name: "MLeaderStyle",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.ObjectId",
                GetValue: mleader.MLeaderStyle));

            // Leader Line Properties
            properties.Add(new PropertyBagEntry(
                Name: "LeaderLineType",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.LeaderType",
                GetValue: mleader.LeaderLineType));

            properties.Add(new PropertyBagEntry(
                Name: "LeaderLineColor",
                PropertyType: "Autodesk.AutoCAD.Colors.Color",
                GetValue: mleader.LeaderLineColor));

            properties.Add(new PropertyBagEntry(
                Name: "LeaderLineTypeId",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.ObjectId",
                GetValue: mleader.LeaderLineTypeId));

            properties.Add(new PropertyBagEntry(
                Name: "LeaderLineWeight",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.LineWeight",
                GetValue: mleader.LeaderLineWeight));

            // Arrow Properties
            properties.Add(new PropertyBagEntry(
                Name: "ArrowSymbolId",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.ObjectId",
                GetValue: mleader.ArrowSymbolId));

            properties.Add(new PropertyBagEntry(
                Name: "ArrowSize",
                PropertyType: "double",
                GetValue: mleader.ArrowSize));

            // Landing Properties
            properties.Add(new PropertyBagEntry(
                Name: "EnableLanding",
                PropertyType: "bool",
                GetValue: mleader.EnableLanding));

            // Text Properties
            properties.Add(new PropertyBagEntry(
                Name: "TextStyleId",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.ObjectId",
                GetValue: mleader.TextStyleId));

            properties.Add(new PropertyBagEntry(
                Name: "TextAngleType",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.TextAngleType",
                GetValue: mleader.TextAngleType));

            properties.Add(new PropertyBagEntry(
                Name: "TextColor",
                PropertyType: "Autodesk.AutoCAD.Colors.Color",
                GetValue: mleader.TextColor));

            properties.Add(new PropertyBagEntry(
                Name: "TextHeight",
                PropertyType: "double",
                GetValue: mleader.TextHeight));

            properties.Add(new PropertyBagEntry(
                Name: "TextAttachmentDirection",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.TextAttachmentDirection",
                GetValue: mleader.TextAttachmentDirection));

            // This follows the same gating as the style extractor. Left and Right are queried only
            // for AttachmentHorizontal, and Up and Down only for AttachmentVertical; the sides not
            // queried store null.
            properties.Add(new PropertyBagEntry(
                Name: "TextAttachmentTypeLeft",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.TextAttachmentType",
                GetValue: mleader.TextAttachmentDirection != TextAttachmentDirection.AttachmentHorizontal
                    ? null
                    : mleader.GetTextAttachmentType(LeaderDirectionType.LeftLeader)));

            properties.Add(new PropertyBagEntry(
                Name: "TextAttachmentTypeRight",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.TextAttachmentType",
                GetValue: mleader.TextAttachmentDirection != TextAttachmentDirection.AttachmentHorizontal
                    ? null
                    : mleader.GetTextAttachmentType(LeaderDirectionType.RightLeader)));

            properties.Add(new PropertyBagEntry(
                Name: "TextAttachmentTypeUp",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.TextAttachmentType",
                GetValue: mleader.TextAttachmentDirection != TextAttachmentDirection.AttachmentVertical
                    ? null
                    : mleader.GetTextAttachmentType(LeaderDirectionType.TopLeader)));

            properties.Add(new PropertyBagEntry(
                Name: "TextAttachmentTypeDown",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.TextAttachmentType",
                GetValue: mleader.TextAttachmentDirection != TextAttachmentDirection.AttachmentVertical
                    ? null
                    : mleader.GetTextAttachmentType(LeaderDirectionType.BottomLeader)));

            properties.Add(new PropertyBagEntry(
                Name: "LandingGap",
                PropertyType: "double",
                GetValue: mleader.LandingGap));

            // MText Properties (if ContentType is MText)
            properties.Add(new PropertyBagEntry(
                Name: "MTextText",
                PropertyType: "string",
                GetValue: mleader.MText?.Text));

            properties.Add(new PropertyBagEntry(
                Name: "MTextContents",
                PropertyType: "string",
                GetValue: mleader.MText?.Contents));

            // Block Properties (if ContentType is Block)
            properties.Add(new PropertyBagEntry(
                Name: "BlockContentId",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.ObjectId",
                GetValue: mleader.BlockContentId));

            properties.Add(new PropertyBagEntry(
                Name: "BlockConnectionType",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.BlockConnectionType",
                GetValue: mleader.BlockConnectionType));

            properties.Add(new PropertyBagEntry(
                Name: "BlockColor",
                PropertyType: "Autodesk.AutoCAD.Colors.Color",
                GetValue: mleader.BlockColor));

            properties.Add(new PropertyBagEntry(
                Name: "BlockScale",
                PropertyType: "double",
                GetValue: mleader.BlockScale));

            properties.Add(new PropertyBagEntry(
                Name: "BlockRotation",
                PropertyType: "double",
                GetValue: mleader.BlockRotation));

            properties.Add(new PropertyBagEntry(
                Name: "BlockPosition",
                PropertyType: "Autodesk.AutoCAD.Geometry.Point3d",
                GetValue: mleader.BlockPosition));

            // Annotative is stored as an AnnotativeStates value, which is the same type name the
            // dimension and leader paths use for their Annotative entries.
            properties.Add(new PropertyBagEntry(
                Name: "Annotative",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.AnnotativeStates",
                GetValue: mleader.Annotative));
        }

        /// <summary>
        /// Starts with five style-wide entries, then adds fifteen entries per cell style name. With
        /// the three names _TITLE, _HEADER and _DATA, for example, that gives 5 + 3 × 15 = 50
        /// entries.
        /// </summary>
        private static void ExtractTableStyleProperties(TableStyle ts, List<PropertyBagEntry> properties)
        {
            properties.Add(new PropertyBagEntry(
                Name: "Name",
                PropertyType: "string",
                GetValue: ts.Name));

            properties.Add(new PropertyBagEntry(
                Name: "Description",
                PropertyType: "string",
                GetValue: ts.Description));

            properties.Add(new PropertyBagEntry(
                Name: "FlowDirection",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.FlowDirection",
                GetValue: ts.FlowDirection));

            properties.Add(new PropertyBagEntry(
                Name: "IsTitleSuppressed",
                PropertyType: "bool",
                GetValue: ts.IsTitleSuppressed));

            properties.Add(new PropertyBagEntry(
                Name: "IsHeaderSuppressed",
                PropertyType: "bool",
                GetValue: ts.IsHeaderSuppressed));

            // Maps only the three exact names _TITLE, _HEADER and _DATA to a row type, and the
            // match is case-sensitive. Any other cell style name, such as a user-defined one, maps
            // to RowType.UnknownRow instead of failing.
            Func<string, RowType> toRowType = name => name switch
            {
                "_TITLE" => RowType.TitleRow,
                "_HEADER" => RowType.HeaderRow,
                "_DATA" => RowType.DataRow,
                _ => RowType.UnknownRow
            };

            (TableStyle ts, string cellStyle)[] cellStyleContexts = ts.CellStyles
                .Cast<string>()
                .Select(s => (ts, s)).ToArray();

            // Each tuple pairs the same table style with one cell style name. The name serves both
            // as the prefix of the entry names and as the argument to every per-cell-style query
            // on that style.
            foreach (var cs in cellStyleContexts)
            {
                // Entry names are the cell style name followed by a suffix, for example
                // _DATA_RowType or _HEADER_TextHeight. Two cell styles with the same name would
                // therefore produce duplicate entry names.
                properties.Add(new PropertyBagEntry(
                    Name: $"{cs.cellStyle}_RowType",
                    PropertyType: "Autodesk.AutoCAD.DatabaseServices.RowType",
                    GetValue: toRowType(cs.cellStyle)));

                properties.Add(new PropertyBagEntry(
                    Name: $"{cs.cellStyle}_TextStyle",
                    PropertyType: "Autodesk.AutoCAD.DatabaseServices.ObjectId",
                    GetValue: cs.ts.TextStyle(cs.cellStyle)));

                properties.Add(new PropertyBagEntry(
                    Name: $"{cs.cellStyle}_TextHeight",
                    PropertyType: "double",
                    GetValue: cs.ts.TextHeight(cs.cellStyle)));

                // Six linetype entries follow, one for each GridLineType value queried: top,
                // inside and bottom horizontal, then left, inside and right vertical. Each holds
                // the linetype ObjectId for that grid line in this cell style.
                properties.Add(new PropertyBagEntry(
                    Name: $"{cs.cellStyle}_Linetype_HorizontalTop",
                    PropertyType: "Autodesk.AutoCAD.DatabaseServices.ObjectId",
                    GetValue: cs.ts.GridLinetype(GridLineType.HorizontalTop, cs.cellStyle)));

                properties.Add(new PropertyBagEntry(
                    Name: $"{cs.cellStyle}_Linetype_HorizontalInside",
                    PropertyType: "Autodesk.AutoCAD.DatabaseServices.ObjectId",
                    GetValue: cs.ts.GridLinetype(GridLineType.HorizontalInside, cs.cellStyle)));

                properties.Add(new PropertyBagEntry(
                    Name: $"{cs.cellStyle}_Linetype_HorizontalBottom",
                    PropertyType: "Autodesk.AutoCAD.DatabaseServices.ObjectId",
                    GetValue: cs.ts.GridLinetype(GridLineType.HorizontalBottom, cs.cellStyle)));

                properties.Add(new PropertyBagEntry(
                    Name: $"{cs.cellStyle}_Linetype_VerticalLeft",
                    PropertyType: "Autodesk.AutoCAD.DatabaseServices.ObjectId",
                    GetValue: cs.ts.GridLinetype(GridLineType.VerticalLeft, cs.cellStyle)));

                properties.Add(new PropertyBagEntry(
                    Name: $"{cs.cellStyle}_Linetype_VerticalInside",
                    PropertyType: "Autodesk.AutoCAD.DatabaseServices.ObjectId",
                    GetValue: cs.ts.GridLinetype(GridLineType.VerticalInside, cs.cellStyle)));

                properties.Add(new PropertyBagEntry(
                    Name: $"{cs.cellStyle}_Linetype_VerticalRight",
                    PropertyType: "Autodesk.AutoCAD.DatabaseServices.ObjectId",
                    GetValue: cs.ts.GridLinetype(GridLineType.VerticalRight, cs.cellStyle)));

                // The same six grid line positions are queried again, this time for their
                // GridLineStyle. This keeps the linetype and line style entries in a matching
                // order.
                properties.Add(new PropertyBagEntry(
                    Name: $"{cs.cellStyle}_LineStyle_HorizontalTop",
                    PropertyType: "Autodesk.AutoCAD.DatabaseServices.GridLineStyle",
                    GetValue: cs.ts.GridLineStyle(GridLineType.HorizontalTop, cs.cellStyle)));

                properties.Add(new PropertyBagEntry(
                    Name: $"{cs.cellStyle}_LineStyle_HorizontalInside",
                    PropertyType: "Autodesk.AutoCAD.DatabaseServices.GridLineStyle",
                    GetValue: cs.ts.GridLineStyle(GridLineType.HorizontalInside, cs.cellStyle)));

                properties.Add(new PropertyBagEntry(
                    Name: $"{cs.cellStyle}_LineStyle_HorizontalBottom",
                    PropertyType: "Autodesk.AutoCAD.DatabaseServices.GridLineStyle",
                    GetValue: cs.ts.GridLineStyle(GridLineType.HorizontalBottom, cs.cellStyle)));

                properties.Add(new PropertyBagEntry(
                    Name: $"{cs.cellStyle}_LineStyle_VerticalLeft",
                    PropertyType: "Autodesk.AutoCAD.DatabaseServices.GridLineStyle",
                    GetValue: cs.ts.GridLineStyle(GridLineType.VerticalLeft, cs.cellStyle)));

                properties.Add(new PropertyBagEntry(
                    Name: $"{cs.cellStyle}_LineStyle_VerticalInside",
                    PropertyType: "Autodesk.AutoCAD.DatabaseServices.GridLineStyle",
                    GetValue: cs.ts.GridLineStyle(GridLineType.VerticalInside, cs.cellStyle)));

                properties.Add(new PropertyBagEntry(
                    Name: $"{cs.cellStyle}_LineStyle_VerticalRight",
                    PropertyType: "Autodesk.AutoCAD.DatabaseServices.GridLineStyle",
                    GetValue: cs.ts.GridLineStyle(GridLineType.VerticalRight, cs.cellStyle)));
            }
        }

        /// <summary>
        /// Adds seven entries. The row and column counts come from the Count of the table's Rows
        /// and Columns collections, not from stored totals.
        /// </summary>
        private static void ExtractTableProperties(Autodesk.AutoCAD.DatabaseServices.Table t, List<PropertyBagEntry> properties)
        {
            properties.Add(new PropertyBagEntry(
                Name: "TableStyle",
                PropertyType: "Autodesk.AutoCAD.DatabaseServices.ObjectId",
                GetValue: t.TableStyle));

            properties.Add(new PropertyBagEntry(
                Name: "Position",
                PropertyType: "Autodesk.AutoCAD.Geometry.Point3d",
                GetValue: t.Position));

            // NumRows is Rows.Count. A table with 4 rows and 3 columns, for example, reports
            // NumRows 4 and NumColumns 3.
            properties.Add(new PropertyBagEntry(
                Name: "NumRows",
                PropertyType: "int",
                GetValue: t.Rows.Count));

            properties.Add(new PropertyBagEntry(
                Name: "NumColumns",
                PropertyType: "int",
                GetValue: t.Columns.Count));

            properties.Add(new PropertyBagEntry(
                Name: "Width",
                PropertyType: "double",
                GetValue: t.Width));

            properties.Add(new PropertyBagEntry(
                Name: "Height",
                PropertyType: "double",
                GetValue: t.Height));

            properties.Add(new PropertyBagEntry(
                Name: "PlotStyleName",
                PropertyType: "string",
                GetValue: t.PlotStyleName));
        }

        #region Dimension Extraction Methods

        /// <summary>
        /// Adds the 25 style variables and then 3 Entity values, so every dimension, whatever its
        /// subtype, starts with these 28 entries in this order.
        /// </summary>
        private static void ExtractDimensionStyleProperties(Autodesk.AutoCAD.DatabaseServices.Dimension dimension, List<PropertyBagEntry> properties)
        {
            // Dimension style variables as exposed on the dimension itself
            ExtractDimVarProperty(dimension, properties, "Dimtmove", d => d.Dimtmove);
            // Each string passed here must match a key in GetDimVarType exactly, including case. A
            // misspelled or new name still adds an entry, but its type string falls back to
            // object?.
            ExtractDimVarProperty(dimension, properties, "Dimtofl", d => d.Dimtofl);
            ExtractDimVarProperty(dimension, properties, "Dimtvp", d => d.Dimtvp);
            ExtractDimVarProperty(dimension, properties, "Dimaunit", d => d.Dimaunit);
            ExtractDimVarProperty(dimension, properties, "Dimdsep", d => d.Dimdsep);
            ExtractDimVarProperty(dimension, properties, "Dimldrblk", d => d.Dimldrblk);
            ExtractDimVarProperty(dimension, properties, "Dimtsz", d => d.Dimtsz);
            ExtractDimVarProperty(dimension, properties, "Dimalt", d => d.Dimalt);
            ExtractDimVarProperty(dimension, properties, "Dimaltd", d => d.Dimaltd);
            ExtractDimVarProperty(dimension, properties, "Dimaltf", d => d.Dimaltf);
            ExtractDimVarProperty(dimension, properties, "Dimaltrnd", d => d.Dimaltrnd);
            ExtractDimVarProperty(dimension, properties, "Dimalttd", d => d.Dimalttd);
            ExtractDimVarProperty(dimension, properties, "Dimalttz", d => d.Dimalttz);
            ExtractDimVarProperty(dimension, properties, "Dimaltu", d => d.Dimaltu);
            ExtractDimVarProperty(dimension, properties, "Dimaltz", d => d.Dimaltz);
            ExtractDimVarProperty(dimension, properties, "Dimtih", d => d.Dimtih);
            ExtractDimVarProperty(dimension, properties, "Dimtoh", d => d.Dimtoh);
            ExtractDimVarProperty(dimension, properties, "Dimupt", d => d.Dimupt);
            ExtractDimVarProperty(dimension, properties, "Dimsd1", d => d.Dimsd1);
            ExtractDimVarProperty(dimension, properties, "Dimsd2", d => d.Dimsd2);
            ExtractDimVarProperty(dimension, properties, "Dimse1", d => d.Dimse1);
            ExtractDimVarProperty(dimension, properties, "Dimse2", d => d.Dimse2);
            ExtractDimVarProperty(dimension, properties, "Dimsoxd", d => d.Dimsoxd);
            ExtractDimVarProperty(dimension, properties, "Dimfxlen", d => d.Dimfxlen);
            ExtractDimVarProperty(dimension, properties, "DimfxlenOn", d => d.DimfxlenOn);

            // Also capture base Entity properties
            ExtractEntityProperty(properties, dimension, "Annotative", d => d.Annotative);
            // These three go through GetPropertyType rather than GetDimVarType. Their names must
            // therefore be keys in that table to get a specific type string.
            ExtractEntityProperty(properties, dimension, "PlotStyleName", d => d.PlotStyleName);
            ExtractEntityProperty(properties, dimension, "LinetypeScale", d => d.LinetypeScale);
        }

        /// <summary>
        /// Adds four entries after the shared dimension entries: the two extension line points, the
        /// dimension line point and the rotation.
        /// </summary>
        private static void ExtractRotatedDimensionProperties(RotatedDimension dimension, List<PropertyBagEntry> properties)
        {
            ExtractRotatedDimProperty(properties, dimension, "XLine1Point", d => d.XLine1Point);
            ExtractRotatedDimProperty(properties, dimension, "XLine2Point", d => d.XLine2Point);
            ExtractRotatedDimProperty(properties, dimension, "DimLinePoint", d => d.DimLinePoint);
            ExtractRotatedDimProperty(properties, dimension, "Rotation", d => d.Rotation);
        }

        /// <summary>
        /// Adds the same three points as the rotated case but no rotation, because the aligned
        /// extractor reads none.
        /// </summary>
        private static void ExtractAlignedDimensionProperties(AlignedDimension dimension, List<PropertyBagEntry> properties)
        {
            ExtractAlignedDimProperty(properties, dimension, "XLine1Point", d => d.XLine1Point);
            ExtractAlignedDimProperty(properties, dimension, "XLine2Point", d => d.XLine2Point);
            ExtractAlignedDimProperty(properties, dimension, "DimLinePoint", d => d.DimLinePoint);
        }

        /// <summary>
        /// Adds two entries, Center and ChordPoint, which both resolve to Point3d in
        /// GetPropertyType.
        /// </summary>
        private static void ExtractRadialDimensionProperties(RadialDimension dimension, List<PropertyBagEntry> properties)
        {
            ExtractRadialDimProperty(properties, dimension, "Center", d => d.Center);
            ExtractRadialDimProperty(properties, dimension, "ChordPoint", d => d.ChordPoint);
        }

        /// <summary>
        /// Adds two entries, the chord point and the far chord point. Both resolve to Point3d in
        /// GetPropertyType.
        /// </summary>
        private static void ExtractDiametricDimensionProperties(DiametricDimension dimension, List<PropertyBagEntry> properties)
        {
            ExtractDiametricDimProperty(properties, dimension, "ChordPoint", d => d.ChordPoint);
            ExtractDiametricDimProperty(properties, dimension, "FarChordPoint", d => d.FarChordPoint);
        }

        /// <summary>
        /// Adds seven entries. Points resolve to Point3d, the start and end parameters to double,
        /// and ArcSymbolType to int, all through the name table in GetPropertyType.
        /// </summary>
        private static void ExtractArcDimensionProperties(ArcDimension dimension, List<PropertyBagEntry> properties)
        {
            ExtractArcDimProperty(properties, dimension, "CenterPoint", d => d.CenterPoint);
            ExtractArcDimProperty(properties, dimension, "XLine1Point", d => d.XLine1Point);
            ExtractArcDimProperty(properties, dimension, "XLine2Point", d => d.XLine2Point);
            ExtractArcDimProperty(properties, dimension, "ArcPoint", d => d.ArcPoint);
            ExtractArcDimProperty(properties, dimension, "ArcStartParam", d => d.ArcStartParam);
            ExtractArcDimProperty(properties, dimension, "ArcEndParam", d => d.ArcEndParam);
            ExtractArcDimProperty(properties, dimension, "ArcSymbolType", d => d.ArcSymbolType);
        }

        /// <summary>
        /// Uses the generic helper instead of a subtype-specific one. The output is the same shape:
        /// one entry per name, typed by GetPropertyType.
        /// </summary>
        private static void ExtractRadialDimensionLargeProperties(RadialDimensionLarge dimension, List<PropertyBagEntry> properties)
        {
            ExtractDimProperty(properties, dimension, "Center", d => d.Center);
            ExtractDimProperty(properties, dimension, "ChordPoint", d => d.ChordPoint);
            ExtractDimProperty(properties, dimension, "JogPoint", d => d.JogPoint);
            ExtractDimProperty(properties, dimension, "JogAngle", d => d.JogAngle);
        }

        /// <summary>
        /// UsingXAxis and UsingYAxis are both recorded as separate bool entries.
        /// </summary>
        private static void ExtractOrdinateDimensionProperties(OrdinateDimension dimension, List<PropertyBagEntry> properties)
        {
            ExtractDimProperty(properties, dimension, "Origin", d => d.Origin);
            ExtractDimProperty(properties, dimension, "DefiningPoint", d => d.DefiningPoint);
            ExtractDimProperty(properties, dimension, "LeaderEndPoint", d => d.LeaderEndPoint);
            ExtractDimProperty(properties, dimension, "UsingXAxis", d => d.UsingXAxis);
            ExtractDimProperty(properties, dimension, "UsingYAxis", d => d.UsingYAxis);
        }

        /// <summary>
        /// Reuses the generic dimension helper for a Leader, which is not handled by the Dimension
        /// branch. These nine entries are the only ones a leader gets, and every name used here has
        /// its own key in GetPropertyType.
        /// </summary>
        private static void ExtractLeaderProperties(Leader leader, List<PropertyBagEntry> properties)
        {
            ExtractDimProperty(properties, leader, "NumVertices", d => d.NumVertices);
            ExtractDimProperty(properties, leader, "HasArrowHead", d => d.HasArrowHead);
            ExtractDimProperty(properties, leader, "HasHookLine", d => d.HasHookLine);
            ExtractDimProperty(properties, leader, "Annotative", d => d.Annotative);
            ExtractDimProperty(properties, leader, "DimensionStyle", d => d.DimensionStyle);
            ExtractDimProperty(properties, leader, "EdgeStyleId", d => d.EdgeStyleId);
            ExtractDimProperty(properties, leader, "FaceStyleId", d => d.FaceStyleId);
            ExtractDimProperty(properties, leader, "VisualStyleId", d => d.VisualStyleId);
            ExtractDimProperty(properties, leader, "TextStyleId", d => d.TextStyleId);
        }

        /// <summary>
        /// Adds four point entries, the arc point, center point and two extension line points, all
        /// typed Point3d.
        /// </summary>
        private static void ExtractPoint3AngularDimensionProperties(Point3AngularDimension dimension, List<PropertyBagEntry> properties)
        {
            ExtractDimProperty(properties, dimension, "ArcPoint", d => d.ArcPoint);
            ExtractDimProperty(properties, dimension, "CenterPoint", d => d.CenterPoint);
            ExtractDimProperty(properties, dimension, "XLine1Point", d => d.XLine1Point);
            ExtractDimProperty(properties, dimension, "XLine2Point", d => d.XLine2Point);
        }

        /// <summary>
        /// Adds five point entries: the arc point plus the start and end of each of the two
        /// defining lines.
        /// </summary>
        private static void ExtractLineAngularDimension2Properties(LineAngularDimension2 dimension, List<PropertyBagEntry> properties)
        {
            ExtractDimProperty(properties, dimension, "ArcPoint", d => d.ArcPoint);
            ExtractDimProperty(properties, dimension, "XLine1Start", d => d.XLine1Start);
            ExtractDimProperty(properties, dimension, "XLine1End", d => d.XLine1End);
            ExtractDimProperty(properties, dimension, "XLine2Start", d => d.XLine2Start);
            ExtractDimProperty(properties, dimension, "XLine2End", d => d.XLine2End);
        }

        /// <summary>
        /// Helper to extract a single DimVar property value from the dimension.
        /// </summary>
        private static void ExtractDimVarProperty(Autodesk.AutoCAD.DatabaseServices.Dimension dimension,
            List<PropertyBagEntry> properties, string dimVarName, Func<Autodesk.AutoCAD.DatabaseServices.Dimension, object?> extractValue)
        {
            // The type string depends only on the name. The getter runs right away, so the entry
            // holds a snapshot, and any exception the getter throws propagates out of
            // TryExtractFor.
            properties.Add(new PropertyBagEntry(
                Name: dimVarName,
                PropertyType: GetDimVarType(dimVarName),
                GetValue: extractValue(dimension)));
        }

        /// <summary>
        /// Identical to the generic helper below but fixed to RotatedDimension. The aligned,
        /// radial, diametric and arc helpers that follow differ from it only in the parameter type.
        /// </summary>
        private static void ExtractRotatedDimProperty(List<PropertyBagEntry> properties,
            RotatedDimension dimension, string name, Func<RotatedDimension, object?> getFunc)
        {
            properties.Add(new PropertyBagEntry(
                Name: name,
                PropertyType: GetPropertyType(name),
                GetValue: getFunc(dimension)));
        }

        private static void ExtractAlignedDimProperty(List<PropertyBagEntry> properties,
            AlignedDimension dimension, string name, Func<AlignedDimension, object?> getFunc)
        {
            properties.Add(new PropertyBagEntry(
                Name: name,
                PropertyType: GetPropertyType(name),
                GetValue: getFunc(dimension)));
        }

        private static void ExtractRadialDimProperty(List<PropertyBagEntry> properties,
            RadialDimension dimension, string name, Func<RadialDimension, object?> getFunc)
        {
            properties.Add(new PropertyBagEntry(
                Name: name,
                PropertyType: GetPropertyType(name),
                GetValue: getFunc(dimension)));
        }

        private static void ExtractDiametricDimProperty(List<PropertyBagEntry> properties,
            DiametricDimension dimension, string name, Func<DiametricDimension, object?> getFunc)
        {
            properties.Add(new PropertyBagEntry(
                Name: name,
                PropertyType: GetPropertyType(name),
                GetValue: getFunc(dimension)));
        }

        private static void ExtractArcDimProperty(List<PropertyBagEntry> properties,
            ArcDimension dimension, string name, Func<ArcDimension, object?> getFunc)
        {
            properties.Add(new PropertyBagEntry(
                Name: name,
                PropertyType: GetPropertyType(name),
                GetValue: getFunc(dimension)));
        }

        /// <summary>
        /// Works for any source type, because the name alone decides the type string and the
        /// delegate alone decides the value. Used by the radial-large, ordinate, angular and leader
        /// extractors.
        /// </summary>
        private static void ExtractDimProperty<T>(List<PropertyBagEntry> properties,
            T source, string name, Func<T, object?> getFunc)
        {
            properties.Add(new PropertyBagEntry(
                Name: name,
                PropertyType: GetPropertyType(name),
                GetValue: getFunc(source)));
        }

        /// <summary>
        /// Helper method to extract base Entity properties (inherited by all dimension types).
        /// </summary>
        private static void ExtractEntityProperty(List<PropertyBagEntry> properties,
            Autodesk.AutoCAD.DatabaseServices.Dimension dimension, string name, Func<Autodesk.AutoCAD.DatabaseServices.Dimension, object?> getFunc)
        {
            // Unlike ExtractDimVarProperty, this helper resolves the type through GetPropertyType.
            // Annotative becomes AnnotativeStates, PlotStyleName becomes string, LinetypeScale
            // becomes double, and any name missing from that table becomes object?.
            properties.Add(new PropertyBagEntry(
                Name: name,
                PropertyType: GetPropertyType(name),
                GetValue: getFunc(dimension)));
        }

        #region DimVar Extraction Methods

        /// <summary>
        /// Gets the type string for a DimVar property.
        /// </summary>
        private static string GetDimVarType(string name) => name switch
        {
            "Dimtmove" => "int",
            "Dimtofl" => "bool",
            "Dimtvp" => "double",
            "Dimaunit" => "int",
            "Dimdsep" => "char",
            "Dimldrblk" => "Autodesk.AutoCAD.DatabaseServices.ObjectId",
            "Dimtsz" => "double",
            "Dimalt" => "bool",
            "Dimaltd" => "int",
            "Dimaltf" => "double",
            "Dimaltrnd" => "double",
            "Dimalttd" => "int",
            "Dimalttz" => "int",
            "Dimaltu" => "int",
            "Dimaltz" => "int",
            "Dimtih" => "bool",
            "Dimtoh" => "bool",
            "Dimupt" => "bool",
            "Dimsd1" => "bool",
            "Dimsd2" => "bool",
            "Dimse1" => "bool",
            "Dimse2" => "bool",
            "Dimsoxd" => "bool",
            "Dimfxlen" => "double",
            "DimfxlenOn" => "bool",
            _ => "object?"
        };

        /// <summary>
        /// Determines the type string for an AcDb property based on its name.
        /// </summary>
        private static string GetPropertyType(string name) =>
            name switch
            {
                "Center" => "Autodesk.AutoCAD.Geometry.Point3d",
                "XLine1Point" => "Autodesk.AutoCAD.Geometry.Point3d",
                "XLine2Point" => "Autodesk.AutoCAD.Geometry.Point3d",
                "ArcPoint" => "Autodesk.AutoCAD.Geometry.Point3d",
                "ArcStartParam" => "double",
                "ArcEndParam" => "double",
                "ArcSymbolType" => "int",
                "Rotation" => "double",
                "DimLinePoint" => "Autodesk.AutoCAD.Geometry.Point3d",
                "ChordPoint" => "Autodesk.AutoCAD.Geometry.Point3d",
                "FarChordPoint" => "Autodesk.AutoCAD.Geometry.Point3d",
                "CenterPoint" => "Autodesk.AutoCAD.Geometry.Point3d",
                "XLine1Start" => "Autodesk.AutoCAD.Geometry.Point3d",
                "XLine1End" => "Autodesk.AutoCAD.Geometry.Point3d",
                "XLine2Start" => "Autodesk.AutoCAD.Geometry.Point3d",
                "XLine2End" => "Autodesk.AutoCAD.Geometry.Point3d",
                "NumVertices" => "int",
                "HasArrowHead" => "bool",
                "HasHookLine" => "bool",
                "Origin" => "Autodesk.AutoCAD.Geometry.Point3d",
                "DefiningPoint" => "Autodesk.AutoCAD.Geometry.Point3d",
                "LeaderEndPoint" => "Autodesk.AutoCAD.Geometry.Point3d",
                "UsingXAxis" => "bool",
                "UsingYAxis" => "bool",
                "JogPoint" => "Autodesk.AutoCAD.Geometry.Point3d",
                "JogAngle" => "double",
                "Annotative" => "Autodesk.AutoCAD.DatabaseServices.AnnotativeStates",
                "PlotStyleName" => "string",
                "LinetypeScale" => "double",
                "DimensionStyle" => "Autodesk.AutoCAD.DatabaseServices.ObjectId",
                "EdgeStyleId" => "Autodesk.AutoCAD.DatabaseServices.ObjectId",
                "FaceStyleId" => "Autodesk.AutoCAD.DatabaseServices.ObjectId",
                "VisualStyleId" => "Autodesk.AutoCAD.DatabaseServices.ObjectId",
                "TextStyleId" => "Autodesk.AutoCAD.DatabaseServices.ObjectId",
                _ => "object?"
            };

        #endregion

        #endregion

        #endregion
    }
}
