namespace Autodesk.AutoCAD.Mcp.Common.PropertyBag.Filtering;

/// <summary>
/// Comparison operators for filtering property bag items.
/// </summary>
public enum FilterOperator
{
    Equal,
    NotEqual,
    GreaterThan,
    LessThan,
    GreaterThanOrEqual,
    LessThanOrEqual,
    /// <summary>
    /// Contains, StartsWith and EndsWith match on text; the other operators compare values.
    /// </summary>
    Contains,
    StartsWith,
    EndsWith
}
