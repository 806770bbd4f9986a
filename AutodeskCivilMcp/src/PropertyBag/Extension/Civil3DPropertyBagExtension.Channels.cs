/*
 * Publishes Civil 3D channels as the "civil3d_channel" property-bag schema with four levels:
 * model, longitudinalSegments, section and analysis. Each level's custom resolver turns a Channel
 * into an array of string-keyed dictionaries. That is one row per level, except
 * longitudinalSegments, which gets one row per slope segment. Each field then reads its value back
 * out of that row through the GetRow helpers, which yield null for a missing key or an
 * unconvertible value. Object references pass through ToNullableObjectId, so an unset id reaches
 * the row as null instead of ObjectId.Null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using CivilApplication = Autodesk.Civil.ApplicationServices.CivilApplication;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension;

public partial class Civil3DPropertyBagExtension : AutoCADPropertyBagExtension
{
    /// <summary>
    /// Builds the whole schema fluently and registers it in one call. Levels and fields become
    /// available only after this runs. Each field's key string must match a key written by the row
    /// builder below, or that field always reads null.
    /// </summary>
    private void RegisterChannelSchema()
    {
        // Registration takes the built schema, the type key, a per-database enumerator that
        // collects every Channel through GetEntitiesOfType with a null second argument, and an
        // empty string array.
        JsonSchemaRegistrationExtensions.Register(
            JsonSchemaBuilder.Create<Channel>()
                .WithDescription("Civil3D channel entity")
                .WithCategory("Civil3D_Entities")
                .InheritsFrom("civil3d_entity")
                .AddLevel<object>("model", level => level
                    .WithDescription("Baseline references, station limits along the baseline, channel length, elevations, and overall longitudinal slope.")
                    .WithCustomResolver(obj =>
                    {
                        // A non-Channel object yields an empty row array, so this level simply has
                        // no rows for it rather than throwing.
                        if (obj is not Channel channel) return Array.Empty<object>();
                        return BuildChannelModelRows(channel);
                    })
                    .AddField<object>("baselineType", "string", row => GetRowString(row, "baselineType"))
                    .AddField<object>("baselineId", "object{name?:string, handle:string}", row => GetRowValue(row, "baselineId"))
                    .AddField<object>("profileId", "object{name?:string, handle:string}", row => GetRowValue(row, "profileId"))
                    .AddField<object>("isStationRangeDefined", "boolean", row => GetRowBool(row, "isStationRangeDefined"))
                    .AddField<object>("startStation", "number", row => GetRowDouble(row, "startStation"))
                    .AddField<object>("endStation", "number", row => GetRowDouble(row, "endStation"))
                    .AddField<object>("startElevation", "number", row => GetRowDouble(row, "startElevation"))
                    .AddField<object>("endElevation", "number", row => GetRowDouble(row, "endElevation"))
                    .AddField<object>("length", "number", row => GetRowDouble(row, "length"))
                    .AddField<object>("longitudinalSlope", "number", row => GetRowDouble(row, "longitudinalSlope"))
                    .AddField<object>("isLongitudinalSlopesValid", "boolean", row => GetRowBool(row, "isLongitudinalSlopesValid")))
                .AddLevel<object>("longitudinalSegments", level => level
                    .WithDescription("Piecewise longitudinal slope definition: station intervals, grades, elevations, and segment lengths.")
                    .WithCustomResolver(obj =>
                    {
                        // As with the model level, a non-Channel input gives zero segment rows.
                        if (obj is not Channel channel) return Array.Empty<object>();
                        return ExtractChannelSegments(channel);
                    })
                    .AddField<object>("name", "string", segment => GetRowString(segment, "name"))
                    .AddField<object>("startStation", "number", segment => GetRowDouble(segment, "startStation"))
                    .AddField<object>("endStation", "number", segment => GetRowDouble(segment, "endStation"))
                    .AddField<object>("segmentSlope", "number", segment => GetRowDouble(segment, "segmentSlope"))
                    .AddField<object>("startElevation", "number", segment => GetRowDouble(segment, "startElevation"))
                    .AddField<object>("endElevation", "number", segment => GetRowDouble(segment, "endElevation"))
                    .AddField<object>("length", "number", segment => GetRowDouble(segment, "length")))
                .AddLevel<object>("section", level => level
                    .WithDescription("Cross-section shape, size parameters, side slopes, and offset of the section relative to the baseline.")
                    .WithCustomResolver(obj =>
                    {
                        // A non-Channel input gives no section row at all. A Channel always gets
                        // exactly one, even when it has no cross-section data.
                        if (obj is not Channel channel) return Array.Empty<object>();
                        return BuildChannelSectionRows(channel);
                    })
                    .AddField<object>("sectionType", "string", row => GetRowString(row, "sectionType"))
                    .AddField<object>("baseOffsetX", "number", row => GetRowDouble(row, "baseOffsetX"))
                    .AddField<object>("baseOffsetZ", "number", row => GetRowDouble(row, "baseOffsetZ"))
                    .AddField<object>("bottomWidth", "number", row => GetRowDouble(row, "bottomWidth"))
                    .AddField<object>("sideSlope", "number", row => GetRowDouble(row, "sideSlope"))
                    .AddField<object>("sideSlopeLeft", "number", row => GetRowDouble(row, "sideSlopeLeft"))
                    .AddField<object>("sideSlopeRight", "number", row => GetRowDouble(row, "sideSlopeRight"))
                    .AddField<object>("depth", "number", row => GetRowDouble(row, "depth"))
                    .AddField<object>("height", "number", row => GetRowDouble(row, "height"))
                    .AddField<object>("width", "number", row => GetRowDouble(row, "width"))
                    .AddField<object>("diameter", "number", row => GetRowDouble(row, "diameter"))
                    .AddField<object>("side", "string", row => GetRowString(row, "side")))
                .AddLevel<object>("analysis", level => level
                    .WithDescription("Hydraulic roughness, energy loss coefficients, and inlet/outlet structure or pond connections.")
                    .WithCustomResolver(obj =>
                    {
                        // A non-Channel input gives no analysis row.
                        if (obj is not Channel channel) return Array.Empty<object>();
                        return BuildChannelAnalysisRows(channel);
                    })
                    .AddField<object>("inletConnection", "object{name?:string, handle:string}", row => GetRowValue(row, "inletConnection"))
                    .AddField<object>("outletConnection", "object{name?:string, handle:string}", row => GetRowValue(row, "outletConnection"))
                    .AddField<object>("manningCoefficient", "number", row => GetRowDouble(row, "manningCoefficient"))
                    .AddField<object>("entryLossCoefficient", "number", row => GetRowDouble(row, "entryLossCoefficient"))
                    .AddField<object>("exitLossCoefficient", "number", row => GetRowDouble(row, "exitLossCoefficient"))
                    .AddField<object>("averageLossCoefficient", "number", row => GetRowDouble(row, "averageLossCoefficient"))
                ).Build(),
            "civil3d_channel",
            db => GetEntitiesOfType<Channel>(db, null),
            Array.Empty<string>());
    }

    /// <summary>
    /// Always returns a one-element array holding the channel-wide model values. BaselineType is
    /// stored as its enum name, so GetRowString returns it unchanged.
    /// </summary>
    private static object[] BuildChannelModelRows(Channel channel)
    {
        // Stays null for feature-line baselines, so profileId reads null there by design as well
        // as on failure.
        ObjectId? profileId = null;
        if (channel.BaselineType != ChannelBaselineType.Feature)
        {
            // ProfileId is not read for feature-line baselines; if the property throws for a
            // channel, the row still builds and carries a null profile reference instead of
            // failing the whole level.
            try { profileId = ToNullableObjectId(channel.ProfileId); } catch { profileId = null; }
        }

        return new object[]
        {
            new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                // The "length" key is filled from Length2D, while the station and elevation values
                // come straight from the channel's properties.
                ["baselineType"] = channel.BaselineType.ToString(),
                ["baselineId"] = ToNullableObjectId(channel.BaselineId),
                ["profileId"] = profileId,
                ["isStationRangeDefined"] = channel.IsStationRangeDefined,
                ["startStation"] = channel.StartStation,
                ["endStation"] = channel.EndStation,
                ["startElevation"] = channel.StartElevation,
                ["endElevation"] = channel.EndElevation,
                ["length"] = channel.Length2D,
                ["longitudinalSlope"] = channel.LongitudinalSlope,
                ["isLongitudinalSlopesValid"] = channel.IsLongitudinalSlopesValid,
            }
        };
    }

    /// <summary>
    /// Yields one row per entry of LongitudinalSlopes, in the array's order. Each slope's Slope
    /// value is stored under "segmentSlope". A null or empty slope array produces zero rows, not a
    /// row of nulls.
    /// </summary>
    private static object[] ExtractChannelSegments(Channel channel)
    {
        var slopes = channel.LongitudinalSlopes;
        if (slopes == null || slopes.Length == 0) return Array.Empty<object>();

        // Presized to the slope count, since exactly one dictionary is added per slope.
        var items = new List<object>(slopes.Length);
        foreach (var s in slopes)
        {
            items.Add(new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["name"] = s.Name,
                ["startStation"] = s.StartStation,
                ["endStation"] = s.EndStation,
                ["segmentSlope"] = s.Slope,
                ["startElevation"] = s.StartElevation,
                ["endElevation"] = s.EndElevation,
                ["length"] = s.Length,
            });
        }

        return items.ToArray();
    }

    /// <summary>
    /// Always returns exactly one row. The base offset is a 2D point: its X goes to "baseOffsetX"
    /// and its Y to "baseOffsetZ".
    /// </summary>
    private static object[] BuildChannelSectionRows(Channel channel)
    {
        var sectionData = channel.CrossSectionData;
        var baseOffset = channel.CrossSectionBaseOffset;
        // Without cross-section data, the row carries only the two offset keys. "sectionType" and
        // every shape field then read back as null through GetRowValue.
        if (sectionData == null)
        {
            return new object[]
            {
                new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["baseOffsetX"] = baseOffset.X,
                    ["baseOffsetZ"] = baseOffset.Y,
                }
            };
        }

        // The common keys are written first. The switch below adds only the keys that fit the
        // concrete section type.
        var row = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["sectionType"] = sectionData.CrossSectionType.ToString(),
            ["baseOffsetX"] = baseOffset.X,
            ["baseOffsetZ"] = baseOffset.Y,
        };

        // Only trapezoidal, triangular and rectangular sections add shape keys. Any other type
        // keeps just sectionType and the offsets. For example, a trapezoidal row holds
        // bottomWidth, sideSlope and depth, so its height and width fields read null.
        switch (sectionData)
        {
            case ChannelDesignCrossSectionTrapezoidal trap:
                row["bottomWidth"] = trap.BottomWidth;
                row["sideSlope"] = trap.SideSlope;
                row["depth"] = trap.Depth;
                break;
            // Triangular sections share the "sideSlope" key with trapezoidal ones and also record
            // which side as the enum name.
            case ChannelDesignCrossSectionTriangular tri:
                row["height"] = tri.Height;
                row["sideSlope"] = tri.SideSlope;
                row["side"] = tri.Side.ToString();
                break;
            // Rectangular rows reuse the "height" key also written by triangular sections, so one
            // field serves both shapes.
            case ChannelDesignCrossSectionRectangular rect:
                row["width"] = rect.Width;
                row["height"] = rect.Height;
                break;
        }

        return new object[] { row };
    }

    /// <summary>
    /// Always returns one row. An end with no connection has ObjectId.Null, which is converted to
    /// null so the field reads as absent.
    /// </summary>
    private static object[] BuildChannelAnalysisRows(Channel channel)
    {
        return new object[]
        {
            new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["inletConnection"] = ToNullableObjectId(channel.StartConnectionId),
                ["outletConnection"] = ToNullableObjectId(channel.EndConnectionId),
                ["manningCoefficient"] = channel.ManningCoefficient,
                ["entryLossCoefficient"] = channel.EntryLossCoefficient,
                ["exitLossCoefficient"] = channel.ExitLossCoefficient,
                ["averageLossCoefficient"] = channel.AverageLossCoefficient,
            }
        };
    }

    /// <summary>
    /// Returns null both when the row is not a string-to-object dictionary and when the key is
    /// missing. A stored null therefore cannot be told apart from an absent key.
    /// </summary>
    private static object? GetRowValue(object row, string key)
    {
        if (row is IDictionary<string, object?> dict && dict.TryGetValue(key, out var value)) return value;
        return null;
    }

    /// <summary>
    /// Calls ToString on whatever was stored. Enum names written by the builders come back as-is,
    /// and null stays null.
    /// </summary>
    private static string? GetRowString(object row, string key) => GetRowValue(row, key)?.ToString();

    private static double? GetRowDouble(object row, string key)
    {
        var value = GetRowValue(row, key);
        if (value == null) return null;
        try { return Convert.ToDouble(value); } catch { return null; }
    }

    /// <summary>
    /// Convert.ToBoolean maps nonzero numbers to true and parses "True" or "False" strings. Values
    /// that cannot convert, such as "yes", give null instead of an exception.
    /// </summary>
    private static bool? GetRowBool(object row, string key)
    {
        var value = GetRowValue(row, key);
        if (value == null) return null;
        try { return Convert.ToBoolean(value); } catch { return null; }
    }

    /// <summary>
    /// Maps ObjectId.Null to null and returns any other id unchanged in the nullable wrapper, so
    /// the builders can store "no reference" as a plain null.
    /// </summary>
    private static ObjectId? ToNullableObjectId(ObjectId id) => id == ObjectId.Null ? null : id;
}
