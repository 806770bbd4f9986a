/*
 * Collects catchment objects from a Civil 3D drawing and flattens their geometry, references,
 * labels, runoff settings and time-of-concentration data into string-keyed dictionaries and
 * arrays. Catchments are found by walking every catchment group the civil document reports,
 * optionally filtered by the site a group exposes through reflection. The row builders read
 * catchment properties through SafeGet or GetRunoffValue, so a property that throws or does not
 * exist yields null instead of an exception. GetRunoffValue resolves dotted paths by reflection
 * through GetPathValue and TryGetPathValue, trying a flat name and nested runoff-data paths in an
 * order set by PreferObjectRunoffApi. Each row fills only the keys that fit the selected method
 * and leaves the rest null.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension;

public partial class Civil3DPropertyBagExtension : AutoCADPropertyBagExtension
{
    #region Catchment

    /// <summary>
    /// Returns the IDs of catchments in every catchment group, in group order, without removing
    /// duplicates; a missing civil document gives an empty sequence.
    /// </summary>
    private static IEnumerable<ObjectId> GetAllCatchmentIds(Database db)
    {
        CivilDocument civilDoc = CivilDocument.GetCivilDocument(db);
        if (civilDoc == null) return [];
        var result = new List<ObjectId>();
        foreach (ObjectId groupId in civilDoc.GetCatchmentGroups())
        {
            // The try wraps each group separately, so a group that cannot be opened is skipped
            // while the others are still read; IDs already added from a group that fails part way
            // stay in the result.
            try
            {
                // GetObject opens through the database's top transaction, so a caller must have
                // one running; anything that is not a CatchmentGroup is skipped.
                var group = groupId.GetObject(OpenMode.ForRead) as CatchmentGroup;
                if (group == null) continue;
                foreach (ObjectId id in group.GetAllCatchmentIds())
                {
                    result.Add(id);
                }
            }
            catch
            {
                // Ignore invalid or erased objects.
            }
        }

        return result;
    }

    /// <summary>
    /// Returns group IDs rather than their catchments, and the null-conditional chain turns both a
    /// missing civil document and a null group collection into an empty sequence.
    /// </summary>
    private static IEnumerable<ObjectId> GetAllCatchmentGroupIds(Database db)
    {
        try
        {
            return CivilDocument.GetCivilDocument(db)?.GetCatchmentGroups()?.Cast<ObjectId>()
                   ?? Enumerable.Empty<ObjectId>();
        }
        catch
        {
            return Enumerable.Empty<ObjectId>();
        }
    }

    /// <summary>
    /// Gathers catchments whose group belongs to the given site. A group whose site cannot be read,
    /// so that TryGetCatchmentGroupSiteId returns ObjectId.Null, counts as matching every site, and
    /// its catchments appear for each site queried.
    /// </summary>
    private static ObjectIdCollection GetCatchmentIdsForSiteFromGroups(Site site)
    {
        var ids = new ObjectIdCollection();
        // A null site, or one not in a database, yields an empty collection rather than an
        // exception.
        if (site == null || site.Database == null)
        {
            return ids;
        }

        try
        {
            CivilDocument civilDoc = CivilDocument.GetCivilDocument(site.Database);
            if (civilDoc == null)
            {
                return ids;
            }

            foreach (ObjectId groupId in civilDoc.GetCatchmentGroups())
            {
                // The per-group try keeps one unreadable group from stopping the others; the outer
                // try covers failures in fetching the civil document or the group list and returns
                // whatever was collected so far.
                try
                {
                    var group = groupId.GetObject(OpenMode.ForRead) as CatchmentGroup;
                    if (group == null)
                    {
                        continue;
                    }

                    ObjectId groupSiteId = TryGetCatchmentGroupSiteId(group);
                    // Example: a group reporting site A is skipped when collecting for site B but
                    // kept for A; a group reporting Null is kept for both.
                    if (!groupSiteId.IsNull && groupSiteId != site.ObjectId)
                    {
                        continue;
                    }

                    foreach (ObjectId id in group.GetAllCatchmentIds())
                    {
                        ids.Add(id);
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        return ids;
    }

    /// <summary>
    /// Reads a site ID by reflection, trying SiteId and then ParentSiteId. The first property that
    /// exists and returns an ObjectId wins even when that ID is Null, so ParentSiteId is consulted
    /// only when SiteId is missing, throws or returns something else.
    /// </summary>
    private static ObjectId TryGetCatchmentGroupSiteId(CatchmentGroup group)
    {
        foreach (string propertyName in new[] { "SiteId", "ParentSiteId" })
        {
            try
            {
                var prop = group.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                object? value = prop?.GetValue(group);
                if (value is ObjectId id)
                {
                    return id;
                }
            }
            catch
            {
            }
        }

        return ObjectId.Null;
    }

    /// <summary>
    /// A null object, a missing property, a null value or a throwing getter all give an empty
    /// string; otherwise the value's ToString result is returned.
    /// </summary>
    private static string TryGetStringProperty(object? obj, string propertyName)
    {
        try
        {
            var prop = obj?.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            return prop?.GetValue(obj)?.ToString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns the group's catchments as a Catchment array typed as object. ToArray runs the whole
    /// query inside the try, so if opening any single ID throws, the whole result becomes empty,
    /// while IDs that open as other object types are dropped by OfType.
    /// </summary>
    private static object ExtractCatchmentsFromGroup(object? obj)
    {
        if (obj is not CatchmentGroup group)
        {
            return Array.Empty<Catchment>();
        }

        try
        {
            return group.GetAllCatchmentIds()
                .Cast<ObjectId>()
                .Select(id => id.GetObject(OpenMode.ForRead))
                .OfType<Catchment>()
                .ToArray();
        }
        catch
        {
            return Array.Empty<Catchment>();
        }
    }
    #endregion

    #region Catchment details
    /// <summary>
    /// Boundary vertices become number arrays: each Point2d turns into [X, Y] and each Point3d into
    /// [X, Y, Z], e.g. Point2d(10, 20) gives [10.0, 20.0]. A throwing getter yields null, the
    /// as-cast turns that or any non-enumerable value into null, and the converters then return an
    /// empty array.
    /// </summary>
    private static object BuildCatchmentGeometry(Catchment catchment) => new Dictionary<string, object?>
    {
        ["boundaryPolyline2d"] = ConvertPoint2dEnumerable(SafeGet(() => catchment.BoundaryPolyline2d) as System.Collections.IEnumerable) ?? Array.Empty<object>(),
        ["boundaryPolyline3d"] = ConvertPoint3dEnumerable(SafeGet(() => catchment.BoundaryPolyline3d) as System.Collections.IEnumerable) ?? Array.Empty<object>()
    };

    /// <summary>
    /// Each reference is a boxed ObjectId, or null when its getter throws.
    /// </summary>
    private static object BuildReferencesRow(Catchment catchment) => new Dictionary<string, object?>
    {
        ["containingGroup"] = SafeGet(() => catchment.ContainingGroupId),
        ["referenceSurface"] = SafeGet(() => catchment.ReferenceSurfaceId),
        ["referenceDischargeObject"] = SafeGet(() => catchment.ReferenceDischargeObjectId),
        ["referencePipeNetwork"] = SafeGet(() => catchment.ReferencePipeNetworkId)
    };

    /// <summary>
    /// Label ID collections are copied into ObjectId arrays; a null collection or a throwing call
    /// gives an empty array.
    /// </summary>
    private static object BuildLabelsRow(Catchment catchment) => new Dictionary<string, object?>
    {
        ["catchmentLabels"] = SafeGetObjectIdArray(() => catchment.GetAvailableCatchmentLabelIds()),
        ["flowSegmentLabels"] = SafeGetObjectIdArray(() => catchment.GetAvailableFlowSegmentLabelIds())
    };

    /// <summary>
    /// Returns the flow path's segments as an object array; a non-FlowPath argument, a null segment
    /// collection or a failure gives an empty array.
    /// </summary>
    private static object ExtractFlowSegments(object? obj)
    {
        if (obj is not FlowPath flowPath)
        {
            return Array.Empty<object>();
        }

        try
        {
            return flowPath.GetFlowSegments()?.Cast<object>().ToArray() ?? Array.Empty<object>();
        }
        catch
        {
            return Array.Empty<object>();
        }
    }

    /// <summary>
    /// RunoffMethod is compared by its enum name, ignoring case; if reading it throws, the method
    /// becomes an empty string and matches nothing. The infiltration method is looked up only for
    /// SWMM and stays null for every other method.
    /// </summary>
    private static object BuildRunoffCommonRow(Catchment catchment)
    {
        string method = SafeGet(() => catchment.RunoffMethod.ToString())?.ToString() ?? string.Empty;
        object? infiltrationMethod = string.Equals(method, "SWMM", StringComparison.OrdinalIgnoreCase)
            ? GetRunoffValue(catchment, "InfiltrationMethod", "SWMMRunoffData.InfiltrationMethod")?.ToString()
            : null;

        return new Dictionary<string, object?>
        {
            ["runoffMethod"] = method,
            ["runoffCoefficient"] = SafeGet(() => catchment.RunoffCoefficient),
            ["infiltrationMethod"] = infiltrationMethod
        };
    }

    /// <summary>
    /// Produces one row for the SCS and Santa Barbara Urban Hydrograph methods and an empty array
    /// otherwise, so only the builder for the active method contributes a row.
    /// </summary>
    private static object[] BuildRunoffScsRows(Catchment catchment)
    {
        string method = SafeGet(() => catchment.RunoffMethod.ToString())?.ToString() ?? string.Empty;
        if (!string.Equals(method, "SoilConservationService", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(method, "SantaBarbaraUrbanHydrograph", StringComparison.OrdinalIgnoreCase))
        {
            return Array.Empty<object>();
        }

        // Every key exists from the start so the row keeps the same shape whatever gets filled;
        // the curve number is tried under both the SCS and SBUH runoff-data paths because either
        // method can reach this point.
        var row = new Dictionary<string, object?>
        {
            ["runoffMethod"] = method,
            ["compositeCurveNumber"] = GetRunoffValue(catchment, "CompositeCurveNumber", "SCSRunoffData.CompositeCurveNumber", "SBUHRunoffData.CompositeCurveNumber"),
            ["shapeType"] = null,
            ["shapeFactor"] = null,
            ["initialAbstractionType"] = null,
            ["initialAbstractionDepth"] = null,
            ["initialAbstractionFraction"] = null
        };

        // Shape and initial abstraction data are read only for SCS; an SBUH row keeps them null.
        if (string.Equals(method, "SoilConservationService", StringComparison.OrdinalIgnoreCase))
        {
            row["shapeType"] = GetRunoffValue(catchment, "ShapeType", "SCSRunoffData.ShapeType")?.ToString();
            row["shapeFactor"] = GetRunoffValue(catchment, "ShapeFactor", "SCSRunoffData.ShapeFactor");
            row["initialAbstractionType"] = GetRunoffValue(catchment, "InitialAbstractionType", "SCSRunoffData.InitialAbstractionType")?.ToString();

            // The abstraction type decides which value is filled: Depth sets only
            // initialAbstractionDepth, Fraction sets only initialAbstractionFraction, and any
            // other or missing type leaves both null.
            string? abstractionType = row["initialAbstractionType"]?.ToString();
            if (string.Equals(abstractionType, "Depth", StringComparison.OrdinalIgnoreCase))
            {
                row["initialAbstractionDepth"] = GetRunoffValue(catchment, "InitialAbstractionDepth", "SCSRunoffData.InitialAbstractionDepth");
            }
            else if (string.Equals(abstractionType, "Fraction", StringComparison.OrdinalIgnoreCase))
            {
                row["initialAbstractionFraction"] = GetRunoffValue(catchment, "InitialAbstractionFraction", "SCSRunoffData.InitialAbstractionFraction");
            }
        }

        return new[] { row };
    }

    /// <summary>
    /// Yields one row only for SWMM. Shared SWMM values are read first, then the infiltration
    /// method decides which block of method-specific keys gets values; keys from the other blocks
    /// stay null.
    /// </summary>
    private static object[] BuildRunoffSwmmRows(Catchment catchment)
    {
        string method = SafeGet(() => catchment.RunoffMethod.ToString())?.ToString() ?? string.Empty;
        if (!string.Equals(method, "SWMM", StringComparison.OrdinalIgnoreCase))
        {
            return Array.Empty<object>();
        }

        var baseRow = new Dictionary<string, object?>
        {
            ["runoffMethod"] = method,
            ["infiltrationMethod"] = GetRunoffValue(catchment, "InfiltrationMethod", "SWMMRunoffData.InfiltrationMethod")?.ToString(),
            ["imperviousArea"] = GetRunoffValue(catchment, "ImperviousArea", "SWMMRunoffData.ImperviousArea"),
            ["averageSlope"] = GetRunoffValue(catchment, "AverageSlope", "SWMMRunoffData.AverageSlope"),
            ["equivalentWidth"] = GetRunoffValue(catchment, "EquivalentWidth", "SWMMRunoffData.EquivalentWidth"),
            ["internalRouting"] = GetRunoffValue(catchment, "InternalRouting", "SWMMRunoffData.InternalRouting")?.ToString(),
            ["routingPercentage"] = GetRunoffValue(catchment, "RoutingPercentage", "SWMMRunoffData.RoutingPercentage"),
            ["imperviousDepressionStorageDepth"] = GetRunoffValue(catchment, "ImperviousDepressionStorageDepth", "SWMMRunoffData.ImperviousDepressionStorageDepth"),
            ["imperviousManningsN"] = GetRunoffValue(catchment, "ImperviousManningsN", "SWMMRunoffData.ImperviousManningsN"),
            ["imperviousNoDepression"] = GetRunoffValue(catchment, "ImperviousNoDepression", "SWMMRunoffData.ImperviousNoDepression"),
            ["perviousDepressionStorageDepth"] = GetRunoffValue(catchment, "PerviousDepressionStorageDepth", "SWMMRunoffData.PerviousDepressionStorageDepth"),
            ["perviousManningsN"] = GetRunoffValue(catchment, "PerviousManningsN", "SWMMRunoffData.PerviousManningsN"),
            ["maxInfiltrationRate"] = null,
            ["minInfiltrationRate"] = null,
            ["decayConstant"] = null,
            ["hortonDryingTime"] = null,
            ["maxInfiltrationVolume"] = null,
            ["suctionHead"] = null,
            ["conductivity"] = null,
            ["initialDeficit"] = null,
            ["compositeCurveNumber"] = null,
            ["curveNumberDryingTime"] = null
        };

        // Example: with infiltration method GreenAmpt, suctionHead, conductivity and
        // initialDeficit are read from SWMMRunoffData.GreenAmptData or the flat names, while the
        // Horton and curve number keys stay null. An unrecognised or null method fills none of the
        // blocks.
        string? infiltrationMethod = baseRow["infiltrationMethod"]?.ToString();
        if (string.Equals(infiltrationMethod, "Horton", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(infiltrationMethod, "ModifiedHorton", StringComparison.OrdinalIgnoreCase))
        {
            baseRow["maxInfiltrationRate"] = GetRunoffValue(catchment, "MaxInfiltrationRate", "SWMMRunoffData.HortonData.MaxInfiltrationRate");
            baseRow["minInfiltrationRate"] = GetRunoffValue(catchment, "MinInfiltrationRate", "SWMMRunoffData.HortonData.MinInfiltrationRate");
            baseRow["decayConstant"] = GetRunoffValue(catchment, "DecayConstant", "SWMMRunoffData.HortonData.DecayConstant");
            baseRow["hortonDryingTime"] = GetRunoffValue(catchment, "HortonDryingTime", "SWMMRunoffData.HortonData.DryingTime");
            baseRow["maxInfiltrationVolume"] = GetRunoffValue(catchment, "MaxInfiltrationVolume", "SWMMRunoffData.HortonData.MaxInfiltrationVolume");
        }
        else if (string.Equals(infiltrationMethod, "GreenAmpt", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(infiltrationMethod, "ModifiedGreenAmpt", StringComparison.OrdinalIgnoreCase))
        {
            baseRow["suctionHead"] = GetRunoffValue(catchment, "SuctionHead", "SWMMRunoffData.GreenAmptData.SuctionHead");
            baseRow["conductivity"] = GetRunoffValue(catchment, "Conductivity", "SWMMRunoffData.GreenAmptData.Conductivity");
            baseRow["initialDeficit"] = GetRunoffValue(catchment, "InitialDeficit", "SWMMRunoffData.GreenAmptData.InitialDeficit");
        }
        else if (string.Equals(infiltrationMethod, "SCSCurveNumber", StringComparison.OrdinalIgnoreCase))
        {
            baseRow["compositeCurveNumber"] = GetRunoffValue(catchment, "CompositeCurveNumber", "SWMMRunoffData.CurveNumberData.CompositeCurveNumber");
            baseRow["curveNumberDryingTime"] = GetRunoffValue(catchment, "CurveNumberDryingTime", "SWMMRunoffData.CurveNumberData.DryingTime");
        }

        return new[] { baseRow };
    }

    /// <summary>
    /// Rational and ModifiedRational each give one row; any other method gives none.
    /// </summary>
    private static object[] BuildRunoffRationalRows(Catchment catchment)
    {
        string method = SafeGet(() => catchment.RunoffMethod.ToString())?.ToString() ?? string.Empty;
        if (!string.Equals(method, "Rational", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(method, "ModifiedRational", StringComparison.OrdinalIgnoreCase))
        {
            return Array.Empty<object>();
        }

        // The duration of peak stays null unless the method is ModifiedRational.
        object? recessionMultiplier;
        object? durationOfPeak = null;
        // The recession multiplier sits under a different runoff-data path for each method, so the
        // path is chosen together with the method.
        if (string.Equals(method, "ModifiedRational", StringComparison.OrdinalIgnoreCase))
        {
            recessionMultiplier = GetRunoffValue(catchment, "RecessionMultiplier", "ModifiedRationalRunoffData.RecessionMultiplier");
            durationOfPeak = GetRunoffValue(catchment, "DurationOfPeak", "ModifiedRationalRunoffData.DurationOfPeak");
        }
        else
        {
            recessionMultiplier = GetRunoffValue(catchment, "RecessionMultiplier", "RationalRunoffData.RecessionMultiplier");
        }

        return new object[]
        {
            new Dictionary<string, object?>
            {
                ["runoffMethod"] = method,
                ["recessionMultiplier"] = recessionMultiplier,
                ["durationOfPeak"] = durationOfPeak
            }
        };
    }

    /// <summary>
    /// The time of concentration and its calculation method are always attempted; the six segment
    /// and travel-time values are read only when the method name is CalculationMethodTR55 or TR55,
    /// and stay null otherwise.
    /// </summary>
    private static object BuildTocRow(Catchment catchment)
    {
        var row = new Dictionary<string, object?>
        {
            ["timeOfConcentration"] = SafeGet(() => catchment.TimeOfConcentration),
            ["timeOfConcentrationCalculationMethod"] = SafeGet(() => catchment.TimeOfConcentrationCalculationMethod.ToString()),
            ["sheetFlowSegments"] = null,
            ["sheetFlowTravelTime"] = null,
            ["shallowFlowSegments"] = null,
            ["shallowFlowTravelTime"] = null,
            ["channelFlowSegments"] = null,
            ["channelFlowTravelTime"] = null
        };

        // The method was stored as its enum name, so the TR55 check compares strings; a throwing
        // getter leaves it null and the segment reads are skipped.
        string? method = row["timeOfConcentrationCalculationMethod"]?.ToString();
        if (string.Equals(method, "CalculationMethodTR55", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(method, "TR55", StringComparison.OrdinalIgnoreCase))
        {
            row["sheetFlowSegments"] = SafeGet(() => catchment.SheetFlowSegments);
            row["sheetFlowTravelTime"] = SafeGet(() => catchment.SheetFlowTravelTime);
            row["shallowFlowSegments"] = SafeGet(() => catchment.ShallowFlowSegments);
            row["shallowFlowTravelTime"] = SafeGet(() => catchment.ShallowFlowTravelTime);
            row["channelFlowSegments"] = SafeGet(() => catchment.ChannelFlowSegments);
            row["channelFlowTravelTime"] = SafeGet(() => catchment.ChannelFlowTravelTime);
        }

        return row;
    }

    #endregion

    #region Safe getter
    /// <summary>
    /// Runs a getter and turns any exception into null. A getter that really returns null looks the
    /// same, so callers cannot tell a failure from an absent value.
    /// </summary>
    private static object? SafeGet(Func<object?> getter)
    {
        try
        {
            return getter();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Both a null collection and a throwing getter are reported as a count of 0.
    /// </summary>
    private static int SafeGetObjectIdCollectionCount(Func<ObjectIdCollection?> getter)
    {
        try
        {
            return getter()?.Count ?? 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// The cast expects every item to be an ObjectId; a null collection or any exception, including
    /// a failed cast, yields an empty array.
    /// </summary>
    private static ObjectId[] SafeGetObjectIdArray(Func<ObjectIdCollection?> getter)
    {
        try
        {
            return getter()?.Cast<ObjectId>().ToArray() ?? Array.Empty<ObjectId>();
        }
        catch
        {
            return Array.Empty<ObjectId>();
        }
    }

    /// <summary>
    /// Converts the flow path's points to [X, Y, Z] arrays, returning an empty array if reading the
    /// path fails.
    /// </summary>
    private static object[] SafeGetFlowPathCoordinates(FlowPath flowPath)
    {
        try
        {
            return ConvertPoint3dEnumerable(flowPath.GetPath());
        }
        catch
        {
            return Array.Empty<object>();
        }
    }

    /// <summary>
    /// Items that are not Point2d are skipped, so the output can be shorter than the input.
    /// </summary>
    private static object[] ConvertPoint2dEnumerable(System.Collections.IEnumerable? points)
    {
        if (points == null)
        {
            return Array.Empty<object>();
        }

        var list = new List<object>();
        foreach (var point in points)
        {
            if (point is Autodesk.AutoCAD.Geometry.Point2d p)
            {
                list.Add(new double[] { p.X, p.Y });
            }
        }

        return list.ToArray();
    }

    /// <summary>
    /// Works like the 2D converter but for Point3d, keeping Z as the third element.
    /// </summary>
    private static object[] ConvertPoint3dEnumerable(System.Collections.IEnumerable? points)
    {
        if (points == null)
        {
            return Array.Empty<object>();
        }

        var list = new List<object>();
        foreach (var point in points)
        {
            if (point is Autodesk.AutoCAD.Geometry.Point3d p)
            {
                list.Add(new double[] { p.X, p.Y, p.Z });
            }
        }

        return list.ToArray();
    }

    /// <summary>
    /// Builds the ordered list of paths to try for one runoff value. When
    /// PreferObjectRunoffApi.Value is true the nested runoff-data paths come first and the flat
    /// name last; otherwise the flat name is tried first. Example: for CompositeCurveNumber with
    /// SCS and SBUH paths, the true order is SCSRunoffData.CompositeCurveNumber,
    /// SBUHRunoffData.CompositeCurveNumber, CompositeCurveNumber.
    /// </summary>
    private static object? GetRunoffValue(Catchment catchment, string flatPath, params string[] objectPaths)
    {
        if (catchment == null)
        {
            return null;
        }

        string[] candidates = PreferObjectRunoffApi.Value
            ? objectPaths.Concat([flatPath]).ToArray()
            : [flatPath, .. objectPaths];

        return GetPathValue(catchment, candidates);
    }

    /// <summary>
    /// Checks for a public instance property or parameterless method of that name. Reflection
    /// lookups can throw, for example on an ambiguous match, and any such exception is reported as
    /// false.
    /// </summary>
    private static bool HasPublicInstanceMember(Type type, string name)
    {
        try
        {
            return type.GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public) != null ||
                   type.GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, Type.EmptyTypes, null) != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the first non-null result across the candidates; a path that resolves to a real null
    /// is treated like a missing one, and the next candidate is tried.
    /// </summary>
    private static object? GetPathValue(object source, params string[] pathCandidates)
    {
        foreach (string path in pathCandidates)
        {
            object? value = TryGetPathValue(source, path);
            if (value != null)
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Walks a dotted path one segment at a time; e.g. SWMMRunoffData.HortonData.DryingTime reads
    /// SWMMRunoffData on the catchment, then HortonData on that value, then DryingTime.
    /// </summary>
    private static object? TryGetPathValue(object? source, string path)
    {
        if (source == null || string.IsNullOrEmpty(path))
        {
            return null;
        }

        object? current = source;
        foreach (string segment in path.Split('.'))
        {
            if (current == null)
            {
                return null;
            }

            Type type = current.GetType();
            // A public instance property is preferred at each step; failing that, a public
            // parameterless method of the same name is invoked. A segment matching neither ends
            // the walk with null.
            System.Reflection.PropertyInfo? property = type.GetProperty(segment, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            if (property != null)
            {
                // A throwing getter becomes null through SafeGet, and any following segment then
                // returns null at the top of the loop.
                current = SafeGet(() => property.GetValue(current));
                continue;
            }

            System.Reflection.MethodInfo? method = type.GetMethod(segment, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, Type.EmptyTypes, null);
            if (method != null)
            {
                current = SafeGet(() => method.Invoke(current, null));
                continue;
            }

            return null;
        }

        return current;
    }

    #endregion
}
