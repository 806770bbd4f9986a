// Stand-in for the civil add-on's internal unit formatting (Autodesk.Civil.Internal): formats a
// value of a kind (distance, area, angle, station, ...) with the unit and precision the drawing's
// civil ambient settings give for that kind, as the add-on shows values in its own dialogs.
using System.Globalization;
using Autodesk.Civil.Settings;
using AcDb = Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.Internal
{
    /// <summary>
    /// Formats a value by mapping its UnitType to a kind and reading that kind's unit and precision
    /// from the drawing's settings. It then applies a rule per kind: stations as hundreds plus the
    /// rest, angles, directions and latitudes from radians to degrees, grades as percent, slope
    /// ratios as the reciprocal of the value's size over one. Other kinds are converted from
    /// drawing units by fixed meter and foot factors and given a unit suffix. Undefined and
    /// Unit_Number give an empty result. The drainage formatter ignores its unit type and shows
    /// every rate in millimeters or inches per hour, chosen by the drawing units.
    /// </summary>
    public enum UnitType
    {
        Undefined = 0, Unit_Length, Unit_SmallLength, Unit_Position, Unit_Elevation, Unit_Station, Unit_Grid,
        Unit_Area, Unit_Volume, Unit_Angle, Unit_Direction, Unit_Azimuth, Unit_RotationAngle, Unit_GridConvergenceAngle,
        Unit_Latitude, Unit_Longitude, Unit_Grade, Unit_Slope, Unit_SlopeRatio, Unit_Percent, Unit_Speed, Unit_Time,
        Unit_Acceleration, Unit_LimitableAnyAcceleration, Unit_Pressure, Unit_FlowRate, Unit_Number,
    }

    public enum DrainageDesignUnitType { DrainageDesign_Unit_SideInfiltrationRate = 1, DrainageDesign_Unit_BottomInfiltrationRate = 2 }

    public static class UnitValueFormatter
    {
        private static readonly Dictionary<string, string> Suffix = new()
        {
            ["Meter"] = " m", ["Foot"] = "'", ["SquareMeter"] = " m²", ["SquareFoot"] = " ft²", ["Hectare"] = " ha", ["Acre"] = " ac",
            ["CubicMeter"] = " m³", ["CubicYard"] = " yd³", ["Degree"] = "°", ["Percent"] = "%", ["KilometersPerHour"] = " km/h",
            ["MilesPerHour"] = " mph", ["Minute"] = " min", ["Kilopascal"] = " kPa", ["PoundsPerSquareInch"] = " psi",
            ["MetersPerSecondSquared"] = " m/s²", ["FeetPerSecondSquared"] = " ft/s²", ["CubicMetersPerSecond"] = " m³/s", ["CubicFeetPerSecond"] = " ft³/s",
        };

        /// <summary>Formats a value stored in drawing units (lengths) or radians (angles) for the drawing the object is in.</summary>
        public static string Format(UnitType unitType, AcDb.DBObject dbObject, double value)
        {
            var settings = CivilDrawingSettings.Of(dbObject.Database);
            string kind = unitType switch
            {
                UnitType.Unit_Length or UnitType.Unit_SmallLength => "Distance",
                UnitType.Unit_Position or UnitType.Unit_Grid => "Coordinate",
                UnitType.Unit_Elevation => "Elevation",
                UnitType.Unit_Station => "Station",
                UnitType.Unit_Area => "Area",
                UnitType.Unit_Volume => "Volume",
                UnitType.Unit_Angle or UnitType.Unit_RotationAngle or UnitType.Unit_GridConvergenceAngle => "Angle",
                UnitType.Unit_Direction or UnitType.Unit_Azimuth => "Direction",
                UnitType.Unit_Latitude or UnitType.Unit_Longitude => "LatLong",
                UnitType.Unit_Grade or UnitType.Unit_Slope or UnitType.Unit_Percent => "Grade",
                UnitType.Unit_Speed => "Speed",
                UnitType.Unit_Time => "Time",
                UnitType.Unit_Acceleration or UnitType.Unit_LimitableAnyAcceleration => "Acceleration",
                UnitType.Unit_Pressure => "Pressure",
                UnitType.Unit_FlowRate => "FlowRate",
                UnitType.Unit_SlopeRatio => "SlopeRatio",
                _ => "",
            };
            if (kind == "") return "";
            var unit = settings.Unit(kind);
            string F(double v) => v.ToString("F" + unit.Precision, CultureInfo.InvariantCulture);
            switch (kind)
            {
                case "Station":
                {
                    // Stations read as hundreds plus the rest, e.g. 1234.5 -> 12+34.50.
                    double abs = Math.Abs(value);
                    long hundreds = (long)Math.Floor(abs / 100);
                    return (value < 0 ? "-" : "") + hundreds + "+" + (abs - hundreds * 100).ToString("00." + new string('0', unit.Precision), CultureInfo.InvariantCulture);
                }
                case "Angle" or "Direction" or "LatLong":
                    return F(value * 180 / Math.PI) + Suffix.GetValueOrDefault(unit.Unit, "");
                case "Grade":
                    return F(value * 100) + "%";
                case "SlopeRatio":
                    return value == 0 ? "0:1" : F(1 / Math.Abs(value)) + ":1";
                default:
                    return F(ToUnit(value, unit.Unit, settings.DrawingUnits)) + Suffix.GetValueOrDefault(unit.Unit, " " + unit.Unit);
            }
        }

        /// <summary>Converts a length, area or volume from drawing units to the display unit.</summary>
        private static double ToUnit(double value, string unit, DrawingUnitType drawingUnits)
        {
            double m = drawingUnits == DrawingUnitType.Meters ? 1 : 0.3048; // meters per drawing unit
            return unit switch
            {
                "Meter" => value * m,
                "Foot" => value * m / 0.3048,
                "SquareMeter" => value * m * m,
                "SquareFoot" => value * m * m / (0.3048 * 0.3048),
                "Hectare" => value * m * m / 10000,
                "Acre" => value * m * m / 4046.8564224,
                "CubicMeter" => value * m * m * m,
                "CubicYard" => value * m * m * m / Math.Pow(0.9144, 3),
                _ => value,
            };
        }
    }

    public static class DrainageUnitValueFormatter
    {
        /// <summary>Infiltration rates, stored in drawing units per hour, shown as millimeters or inches per hour.</summary>
        public static string Format(DrainageDesignUnitType unitType, AcDb.DBObject dbObject, double value)
        {
            bool metric = CivilDrawingSettings.Of(dbObject.Database).DrawingUnits == DrawingUnitType.Meters;
            return metric
                ? (value * 1000).ToString("F2", CultureInfo.InvariantCulture) + " mm/hr"
                : (value * 12).ToString("F2", CultureInfo.InvariantCulture) + " in/hr";
        }
    }
}
