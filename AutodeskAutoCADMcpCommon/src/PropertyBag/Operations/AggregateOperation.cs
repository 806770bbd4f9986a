namespace Autodesk.AutoCAD.Mcp.Common.PropertyBag.Operations;

/// <summary>
/// Scalable aggregation spec:
/// {
///   "type": "Wall",
///   "rollupBy": {"Layers":["Core","StructuralFraming"]},
///   "aggregations": [
///     {"type":"count"},
///     {"type":"sum","field":"Length"},
///     {"type":"groupingKeys","field":"Layer"},
///     {"type":"uniqueValues","field":"Layer"},
///     {"type":"topN","field":"Handle","orderBy":"Length","ascending":false}
///   ]
/// }
/// </summary>
public class AggregateOperation
{
    /// <summary>
    /// Names the object type the aggregation runs over; nothing here checks it against the type
    /// registry.
    /// </summary>
    public required string Type { get; set; }
    public string? Filter { get; set; } // type-level filter on raw props or rollups
    public string? Level { get; set; } // single level path like "Geometry" - for counting children
    public Dictionary<string, string[]>? RollupBy { get; set; } // computed-decomposition variables
    public AggregationSpec[]? Aggregations { get; set; }
}

/// <summary>
/// One aggregation in the list. Which of Field, GroupBy, OrderBy and Ascending apply depends on
/// Type; this class enforces no combination.
/// </summary>
public class AggregationSpec
{
    public required string Type { get; set; } // count | sum | average | min | max | groupingKeys | uniqueValues | topN
    public string? Field { get; set; } // right hand field
    public string? GroupBy { get; set; } // left hand group by
    public string? OrderBy { get; set; } // for topN ranking
    public bool? Ascending { get; set; } // topN ranking
}
