/*
 * Helpers for reading a Civil 3D drawing: counting model-space entities, finding Civil objects by
 * point number or by type and name, turning a colour string into an AutoCAD Color, and pulling the
 * shown text and its 3D bounds out of Civil labels. The lookups open objects read-only and return
 * ObjectIds, and they need a transaction that the caller has already started. Label text goes from
 * ExtractLabelTextBlocks into ExtractTextRecursive, which explodes the label and passes each piece
 * to ExtractDrawableText. All three steps add to one shared list. Colour parsing tries hex, then
 * an RGB triple, then an index, then a name, and the first form that matches wins.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.Mcp.C3DUtil;

public static class Civil3DUtils
{
    /// <summary>
    /// Get the total count of entities in the model space of the database.
    /// </summary>
    /// <param name="db">The AutoCAD database to count entities in.</param>
    /// <returns>The total number of entities in the model space.</returns>
    public static int GetEntityCount(Database db, Transaction tr)
    {
        // Counts by walking the model-space record. Each ObjectId the record yields adds one, and
        // no object is opened.
        int entityCount = 0;

        var blockTable = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
        // A failed cast gives 0 instead of throwing, so callers can't tell a failed lookup from an
        // empty model space.
        if (blockTable == null)
        {
            return 0;
        }
        var blockTableRecord = tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

        if (blockTableRecord == null)
        {
            return 0;
        }

        foreach (ObjectId id in blockTableRecord)
        {
            entityCount++;
        }
        return entityCount;
    }
    /// <summary>
    /// Find CogoPoints by point number in the current drawing.
    /// </summary>
    /// <param name="civilDoc">The Civil document to search in.</param>
    /// <param name="number">The point number to search for.</param>
    /// <returns>List of ObjectIds of matching CogoPoints.</returns>
    public static List<ObjectId> FindCogoPointsByNumber(Autodesk.Civil.ApplicationServices.CivilDocument civilDoc, int number)
    {
        List<ObjectId> cogoPointIds = new List<ObjectId>();

        // The ObjectId.GetObject calls below open objects through the database's top transaction,
        // so one must already be open. Every point is opened and checked, so the cost grows with
        // the number of points.
        foreach (ObjectId cogoPointId in civilDoc.CogoPoints)
        {
            var cogoPoint = (Autodesk.Civil.DatabaseServices.CogoPoint)cogoPointId.GetObject(OpenMode.ForRead);

            // Point numbers are meant to be unique, but the list still collects every match. A
            // number that matches nothing gives an empty list.
            if (cogoPoint != null && cogoPoint.PointNumber == number)
            {
                cogoPointIds.Add(cogoPointId);
            }
        }

        return cogoPointIds;
    }

    /// <summary>
    /// Finds objects of the given type whose name matches the given name. Case is ignored in the
    /// match, and every matching id is returned. An unknown type matches no case, so the result is
    /// an empty list.
    /// </summary>
    public static List<ObjectId> FindObjectsByNameAndType(Autodesk.Civil.ApplicationServices.CivilDocument civilDoc, string objectType, string name)
    {
        List<ObjectId> objectIds = new List<ObjectId>();

        // Lowercasing and removing spaces lets "Pipe Network", "pipenetwork" and "PipeNetwork" all
        // reach the same case.
        string normalizedType = objectType.ToLower().Replace(" ", "");

        switch (normalizedType)
        {
            // Top-Level collections
            case "alignment":
                // Alignments are searched in two passes, first the ids from GetAlignmentIds and
                // then the siteless ones, so a name can match in both lists. The ToLower
                // comparisons here and in the next few cases throw if name is null, while the
                // Equals cases further down just return false.
                foreach (ObjectId alignmentId in civilDoc.GetAlignmentIds())
                {
                    var alignment = (Autodesk.Civil.DatabaseServices.Alignment)alignmentId.GetObject(OpenMode.ForRead);
                    if (alignment.Name.ToLower() == name.ToLower())
                    {
                        objectIds.Add(alignmentId);
                    }
                }
                foreach (ObjectId alignmentId in civilDoc.GetSitelessAlignmentIds())
                {
                    var alignment = (Autodesk.Civil.DatabaseServices.Alignment)alignmentId.GetObject(OpenMode.ForRead);
                    if (alignment.Name.ToLower() == name.ToLower())
                    {
                        objectIds.Add(alignmentId);
                    }
                }
                break;

            case "corridor":
                foreach (ObjectId id in civilDoc.CorridorCollection)
                {
                    var obj = (Autodesk.Civil.DatabaseServices.Corridor)id.GetObject(OpenMode.ForRead);
                    if (obj.Name.ToLower() == name.ToLower())
                    {
                        objectIds.Add(id);
                    }
                }
                break;

            case "surface":
                foreach (ObjectId id in civilDoc.GetSurfaceIds())
                {
                    var obj = (Autodesk.Civil.DatabaseServices.Surface)id.GetObject(OpenMode.ForRead);
                    if (obj.Name.ToLower() == name.ToLower())
                    {
                        objectIds.Add(id);
                    }
                }
                break;

            case "assembly":
                foreach (ObjectId id in civilDoc.AssemblyCollection)
                {
                    var obj = (Autodesk.Civil.DatabaseServices.Assembly)id.GetObject(OpenMode.ForRead);
                    if (obj.Name.ToLower() == name.ToLower())
                    {
                        objectIds.Add(id);
                    }
                }
                break;

            case "subassembly":
                foreach (ObjectId id in civilDoc.SubassemblyCollection)
                {
                    var obj = (Autodesk.Civil.DatabaseServices.Subassembly)id.GetObject(OpenMode.ForRead);
                    if (obj.Name.ToLower() == name.ToLower())
                    {
                        objectIds.Add(id);
                    }
                }
                break;

            case "pipenetwork":
                foreach (ObjectId id in civilDoc.GetPipeNetworkIds())
                {
                    var obj = (Autodesk.Civil.DatabaseServices.Network)id.GetObject(OpenMode.ForRead);
                    if (obj.Name.ToLower() == name.ToLower())
                    {
                        objectIds.Add(id);
                    }
                }
                break;

            case "site":
                foreach (ObjectId id in civilDoc.GetSiteIds())
                {
                    var obj = (Autodesk.Civil.DatabaseServices.Site)id.GetObject(OpenMode.ForRead);
                    if (obj.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                        objectIds.Add(id);
                }
                break;

            case "parcel":
                // Parcels are found only through their sites, so every site is opened and then
                // each parcel in it.
                foreach (ObjectId siteId in civilDoc.GetSiteIds())
                {
                    var site = (Autodesk.Civil.DatabaseServices.Site)siteId.GetObject(OpenMode.ForRead);
                    foreach (ObjectId parcelId in site.GetParcelIds())
                    {
                        var parcel = (Autodesk.Civil.DatabaseServices.Parcel)parcelId.GetObject(OpenMode.ForRead);
                        if (parcel.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                            objectIds.Add(parcelId);
                    }
                }
                break;

            case "profile":
                // Profiles are looked up only under the alignments returned by GetAlignmentIds,
                // one alignment at a time.
                foreach (ObjectId id in civilDoc.GetAlignmentIds())
                {
                    var alignment = (Autodesk.Civil.DatabaseServices.Alignment)id.GetObject(OpenMode.ForRead);

                    foreach (ObjectId profileId in alignment.GetProfileIds())
                    {
                        var profile = (Autodesk.Civil.DatabaseServices.Profile)profileId.GetObject(OpenMode.ForRead);
                        if (profile.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                            objectIds.Add(profileId);
                    }
                }
                break;

            case "pipe":
                // Pipes and structures live inside networks, so every network is opened and then
                // its pipes or structures are checked.
                foreach (ObjectId pipeNetworkId in civilDoc.GetPipeNetworkIds())
                {
                    var pipeNetwork = (Autodesk.Civil.DatabaseServices.Network)pipeNetworkId.GetObject(OpenMode.ForRead);
                    foreach (ObjectId pipeId in pipeNetwork.GetPipeIds())
                    {
                        var pipe = (Autodesk.Civil.DatabaseServices.Pipe)pipeId.GetObject(OpenMode.ForRead);
                        if (pipe.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                            objectIds.Add(pipeId);
                    }
                }
                break;

            case "structure":
                foreach (ObjectId pipeNetworkId in civilDoc.GetPipeNetworkIds())
                {
                    var pipeNetwork = (Autodesk.Civil.DatabaseServices.Network)pipeNetworkId.GetObject(OpenMode.ForRead);
                    foreach (ObjectId structureId in pipeNetwork.GetStructureIds())
                    {
                        var structure = (Autodesk.Civil.DatabaseServices.Structure)structureId.GetObject(OpenMode.ForRead);
                        if (structure.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                            objectIds.Add(structureId);
                    }
                }
                break;

            case "featureline":
                // Feature lines are searched in two passes: first those under each site, then the
                // siteless ones.
                foreach (ObjectId siteId in civilDoc.GetSiteIds())
                {
                    var site = (Autodesk.Civil.DatabaseServices.Site)siteId.GetObject(OpenMode.ForRead);
                    foreach (ObjectId featureLineId in site.GetFeatureLineIds())
                    {
                        var featureLine = (Autodesk.Civil.DatabaseServices.FeatureLine)featureLineId.GetObject(OpenMode.ForRead);
                        if (featureLine.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                            objectIds.Add(featureLineId);
                    }
                }
                foreach (ObjectId featureLineId in civilDoc.GetSitelessFeatureLineIds())
                {
                    var featureLine = (Autodesk.Civil.DatabaseServices.FeatureLine)featureLineId.GetObject(OpenMode.ForRead);
                    if (featureLine.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                        objectIds.Add(featureLineId);
                }
                break;
        }

        return objectIds;
    }

    /// <summary>
    /// Returns the text of a label as LabelTextBlock entries. A LabelGroup keeps one entry per
    /// fragment. Any other label is merged into a single entry. If an exception occurs, the method
    /// returns whatever was collected before it.
    /// </summary>
    public static List<LabelTextBlock> ExtractLabelTextBlocks(Autodesk.Civil.DatabaseServices.LabelBase ent)
    {
        var results = new List<LabelTextBlock>();
        try
        {
            ExtractTextRecursive(ent, results);
            // Merging happens only when at least one fragment was found, because the first
            // fragment seeds the box. An empty result is returned as is.
            if (ent is not Autodesk.Civil.DatabaseServices.LabelGroup && results.Count > 0)
            {
                var combinedText = new StringBuilder();
                // The box starts at the first fragment's bounds and grows with AddExtents. For
                // example, bounds of (0,0,0)-(2,1,0) and (3,-1,0)-(5,0,0) merge into
                // (0,-1,0)-(5,1,0).
                var combinedExtents = new Extents3d(
                    new Point3d(results[0].MinX, results[0].MinY, results[0].MinZ),
                    new Point3d(results[0].MaxX, results[0].MaxY, results[0].MaxZ));

                foreach (var block in results)
                {
                    // Fragments are joined with no separator, so "STA" and "1+00" become
                    // "STA1+00". Only the joined string's ends are trimmed.
                    combinedText.Append(block.LabelText);
                    combinedExtents.AddExtents(new Extents3d(
                        new Point3d(block.MinX, block.MinY, block.MinZ),
                        new Point3d(block.MaxX, block.MaxY, block.MaxZ)));
                }

                // The single merged block replaces all the fragments in the list.
                results.Clear();
                results.Add(new LabelTextBlock
                {
                    LabelText = combinedText.ToString().Trim(),
                    MinX = combinedExtents.MinPoint.X,
                    MinY = combinedExtents.MinPoint.Y,
                    MinZ = combinedExtents.MinPoint.Z,
                    MaxX = combinedExtents.MaxPoint.X,
                    MaxY = combinedExtents.MaxPoint.Y,
                    MaxZ = combinedExtents.MaxPoint.Z
                });
            }
        }
        catch (Exception)
        {
        }
        return results;
    }

    /// <summary>
    /// Returns an AutoCAD Color typed as object. Any input that can't be parsed ends as an
    /// ArgumentException.
    /// </summary>
    public static object ConvertStringToAutoCADColor(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Color value cannot be null or empty");
        }

        value = value.Trim();

        try
        {
            // Handle hex colors (e.g., "#FF0000", "FF0000")
            if (value.StartsWith("#") || (value.Length == 6 && IsHexString(value)))
            {
                string hex = value.TrimStart('#');
                // A string that starts with "#" but has the wrong length or a non-hex digit ends
                // up here, so "#12" throws instead of falling through to the later forms.
                if (hex.Length == 6 && IsHexString(hex))
                {
                    // Each pair of digits is parsed in base 16. For example, "#FF8000" gives
                    // r=255, g=128, b=0.
                    byte r = Convert.ToByte(hex.Substring(0, 2), 16);
                    byte g = Convert.ToByte(hex.Substring(2, 2), 16);
                    byte b = Convert.ToByte(hex.Substring(4, 2), 16);

                    return CreateColorFromRgb(r, g, b);
                }
                else
                {
                    throw new ArgumentException($"Invalid hex format: '{value}'. Expected format: #RRGGBB where RR, GG, BB are hex values (00-FF)");
                }
            }

            // Handle RGB format (e.g., "(255,0,0)", "255,0,0")
            if (value.Contains(","))
            {
                // Only parentheses and spaces at the ends are removed, so "(255, 0, 128)" becomes
                // "255, 0, 128". Each part is then trimmed before parsing.
                string cleanValue = value.Trim('(', ')', ' ');
                string[] rgbParts = cleanValue.Split(',');
                if (rgbParts.Length == 3)
                {
                    // byte.TryParse turns down values above 255 and negative ones, so "256,0,0" or
                    // a list with four parts falls through to the throw below.
                    if (byte.TryParse(rgbParts[0].Trim(), out byte r) &&
                        byte.TryParse(rgbParts[1].Trim(), out byte g) &&
                        byte.TryParse(rgbParts[2].Trim(), out byte b))
                    {
                        return CreateColorFromRgb(r, g, b);
                    }
                }
                throw new ArgumentException($"Invalid RGB format: '{value}'. Expected format: (r,g,b) or r,g,b where r,g,b are 0-255");
            }

            // Handle color index (e.g., "1", "256", etc.)
            if (short.TryParse(value, out short colorIndex))
            {
                // AutoCAD color indices range from 0-255, plus special values
                if (colorIndex >= 0 && colorIndex <= 257)
                {
                    return CreateColorFromIndex(colorIndex);
                }
                else
                {
                    throw new ArgumentException($"Color index '{colorIndex}' is out of valid range (0-257)");
                }
            }

            // Handle color names (e.g., "red", "blue", "bylayer")
            // Black has no plain ACI index (0 is ByBlock), so it is given as true RGB black.
            if (value.Equals("black", StringComparison.OrdinalIgnoreCase))
            {
                return CreateColorFromRgb(0, 0, 0);
            }
            // Names are lowercased first, so "Red" and "RED" both map to 1. Spaces are kept, so
            // "light gray" doesn't match.
            var namedColorIndex = GetAutoCADColorIndexFromName(value.ToLowerInvariant());
            if (namedColorIndex != -1)
            {
                return CreateColorFromIndex(namedColorIndex);
            }

            throw new ArgumentException($"Cannot convert '{value}' to AutoCAD Color. Supported formats:\n" +
                                      "- Color names: red, blue, green, cyan, magenta, yellow, white, black, gray, etc.\n" +
                                      "- RGB format: (255,0,0) or 255,0,0\n" +
                                      "- Hex format: #FF0000 or FF0000\n" +
                                      "- Color index: 1-255, or special values like 256 (ByLayer)");
        }
        catch (ArgumentException)
        {
            throw; // Re-throw ArgumentException as-is
        }
        catch (Exception ex)
        {
            // Other failures, such as the InvalidOperationException from the Create helpers,
            // become an ArgumentException with the original as its inner exception.
            throw new ArgumentException($"Failed to convert '{value}' to AutoCAD Color: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Creates an AutoCAD Color from RGB values.
    /// </summary>
    private static object CreateColorFromRgb(byte r, byte g, byte b)
    {
        var color = Autodesk.AutoCAD.Colors.Color.FromRgb(r, g, b);

        // The null check turns a failed creation into InvalidOperationException, which the caller
        // then wraps.
        if (color == null)
        {
            throw new InvalidOperationException($"Unable to create AutoCAD Color from RGB values");
        }

        return color;
    }


    /// <summary>
    /// Creates an AutoCAD Color from a color index.
    /// </summary>
    private static object CreateColorFromIndex(short colorIndex)
    {
        var autoCADColor = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex);

        if (autoCADColor == null)
        {
            throw new InvalidOperationException($"Unable to create AutoCAD Color from color index");
        }

        return autoCADColor;
    }

    /// <summary>
    /// Checks if a string contains only hex characters (0-9, A-F, a-f).
    /// </summary>
    private static bool IsHexString(string str)
    {
        // For an empty string, All returns true, so callers check the length as well.
        return str.All(c => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f'));
    }

    /// <summary>
    /// Gets AutoCAD color index from common color names.
    /// </summary>
    private static short GetAutoCADColorIndexFromName(string colorName)
    {
        // Returns -1 as a "not found" value, which the caller checks before building a colour.
        // Callers pass names already lowercased.
        return colorName switch
        {
            "red" => 1,        // Red
            "yellow" => 2,     // Yellow  
            "green" => 3,      // Green
            "cyan" => 4,       // Cyan
            "blue" => 5,       // Blue
            "magenta" => 6,    // Magenta
            "white" => 7,      // White
            "gray" or "grey" => 8,  // Gray
            "lightgray" or "lightgrey" => 9,  // Light Gray
            "bylayer" => 256,  // ByLayer
            "byblock" => 0,    // ByBlock (context dependent)
            // Additional common colors
            "orange" => 30,
            "brown" => 32,
            "pink" => 201,
            "purple" => 140,
            "darkblue" => 160,
            "darkgreen" => 90,
            "darkred" => 10,
            "darkyellow" => 51,
            "lightblue" => 150,
            "lightgreen" => 120,
            "lightred" => 20,
            "lightyellow" => 52,
            "darkgray" or "darkgrey" => 250,
            _ => -1 // Color name not found
        };
    }

    /// <summary>
    /// One piece of label text together with the minimum and maximum corners of its 3D box, copied
    /// from GeometricExtents.
    /// </summary>
    public class LabelTextBlock
    {
        public string LabelText { get; set; } = string.Empty;
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MinZ { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        public double MaxZ { get; set; }
    }

    /// <summary>
    /// Only MText and DBText produce entries, and any other object is ignored. If reading the
    /// extents or the text throws, that one piece is skipped without stopping the walk.
    /// </summary>
    private static void ExtractDrawableText(DBObject obj, List<LabelTextBlock> textFragments)
    {
        try
        {
            if (obj is Autodesk.AutoCAD.DatabaseServices.MText mText)
            {
                var ext = mText.GeometricExtents;
                textFragments.Add(new LabelTextBlock
                {
                    LabelText = mText.Contents,
                    MinX = ext.MinPoint.X,
                    MinY = ext.MinPoint.Y,
                    MinZ = ext.MinPoint.Z,
                    MaxX = ext.MaxPoint.X,
                    MaxY = ext.MaxPoint.Y,
                    MaxZ = ext.MaxPoint.Z
                });
                // Returning here stops a matched MText from also being tested as DBText.
                return;
            }
            if (obj is Autodesk.AutoCAD.DatabaseServices.DBText dbText)
            {
                var ext = dbText.GeometricExtents;
                textFragments.Add(new LabelTextBlock
                {
                    LabelText = dbText.TextString,
                    MinX = ext.MinPoint.X,
                    MinY = ext.MinPoint.Y,
                    MinZ = ext.MinPoint.Z,
                    MaxX = ext.MaxPoint.X,
                    MaxY = ext.MaxPoint.Y,
                    MaxZ = ext.MaxPoint.Z
                });
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Explodes the entity into new objects that are not in the database. Nested block references
    /// are sent back into this method, and all other pieces go to ExtractDrawableText. The depth
    /// check and the null check stop the walk.
    /// </summary>
    private static void ExtractTextRecursive(Entity? entity, List<LabelTextBlock> textFragments, int maxDepth = 10, int currentDepth = 0)
    {
        if (entity == null || currentDepth >= maxDepth)
            return;
        try
        {
            var children = new DBObjectCollection();
            // If Explode throws, the catch below ends this level quietly, and fragments already
            // added are kept.
            entity.Explode(children);
            foreach (DBObject child in children)
            {
                if (child is BlockReference blockRef)
                {
                    // A block reference has no text of its own to read, so it is exploded again to
                    // reach the text inside it.
                    ExtractTextRecursive(blockRef, textFragments, 10, 0);
                    continue;
                }
                ExtractDrawableText(child, textFragments);
            }
        }
        catch (Exception)
        {
        }
    }
}
