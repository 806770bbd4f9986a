namespace Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;

/// <summary>
/// Data objects that the drawing types hand out instead of database objects. FormatValue walks
/// their public properties into a dictionary, so every value to report is a public property.
/// </summary>
public class CoordinateSystemData
{
    public double[]? UcsOrigin { get; set; }
    public double[]? UcsXAxis { get; set; }
    public double[]? UcsYAxis { get; set; }
    public double[]? UcsZAxis { get; set; }
    public int? UcsOrthographic { get; set; }
    public bool IsWorldUcs { get; set; }
    public string? UcsName { get; set; }
    public string? Error { get; set; }
    public Civil3DZoneData? Civil3DZone { get; set; }
}

public class Civil3DZoneData
{
    public string? Code { get; set; }
    public string? Category { get; set; }
    public string? Description { get; set; }
    public string? Projection { get; set; }
    public string? Datum { get; set; }
    public string? Unit { get; set; }
    public bool ApplyTransformSettings { get; set; }
    public double[]? LocalReferencePoint { get; set; }
    public double[]? GridReferencePoint { get; set; }
    public double RotationToGridNorth { get; set; }
    public double GridScaleFactor { get; set; }
    public double SpheroidRadius { get; set; }
    public string? Error { get; set; }
}

public class Civil3DAmbientUnits
{
    public string? SpeedUnit { get; set; }
    public string? TimeUnit { get; set; }
    public string? AreaUnit { get; set; }
    public string? VolumeUnit { get; set; }
    public string? AccelerationUnit { get; set; }
    public string? PressureUnit { get; set; }
    public string? DistanceUnit { get; set; }
    public string? ElevationUnit { get; set; }
    public string? CoordinateUnit { get; set; }
    public string? GridCoordinateUnit { get; set; }
    public string? StationUnit { get; set; }
    public string? AngleUnit { get; set; }
    public string? DirectionUnit { get; set; }
    public string? DimensionUnit { get; set; }
    public string? LatLongUnit { get; set; }
}

public class DrawingUnitsData
{
    public string? UnitSystem { get; set; }
    public string? Measurement { get; set; }
    public string? LengthUnit { get; set; }
    public int LengthPrecision { get; set; }
    public string? AngleUnit { get; set; }
    public int AnglePrecision { get; set; }
    public string? AngleDirection { get; set; }
    public double AngleBaseDeg { get; set; }
    public string? InsertionScale { get; set; }
    public string? Lighting { get; set; }
    public string? DimensionLengthUnit { get; set; }
    public int DimensionPrecision { get; set; }
    public string? DrawingUnits { get; set; }
    public string? AngularUnits { get; set; }
    public string? ImperialToMetricConversion { get; set; }
    public Civil3DAmbientUnits? AmbientSettings { get; set; }
}

/// <summary>One named property of an object, as the extractors hand it out.</summary>
public sealed record PropertyBagEntry(string Name, string PropertyType, object? GetValue, bool IsSimpleValueDisplay = false);

/// <summary>
/// A linetype as the linetype type reports it: its pattern and how long the pattern is drawn in
/// the drawing once the global linetype scale is applied.
/// </summary>
public class LinetypeData
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public double PatternLength { get; set; }
    public double[]? PatternSegments { get; set; }
    public double Scaling { get; set; }
    public double? ScaleInDrawingLength { get; set; }
    public string? DrawingLengthUnit { get; set; }
}
