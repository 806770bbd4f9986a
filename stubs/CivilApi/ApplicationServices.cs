// Stand-in for the civil add-on's application and document (Autodesk.Civil.ApplicationServices)
// and its drawing settings (Autodesk.Civil.Settings). The civil document of a drawing hands out
// the ids of the civil objects the drawing holds; the settings are one object stored in the
// drawing (CivilDrawingSettings), or its defaults when the drawing has none.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.Civil.Settings;
using AcDb = Autodesk.AutoCAD.DatabaseServices;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.Civil.ApplicationServices
{
    public static class CivilApplication
    {
        public static CivilDocument ActiveDocument => CivilDocument.GetCivilDocument(AcApp.DocumentManager.MdiActiveDocument.Database);
    }

    public sealed class CivilDocument
    {
        private readonly AcDb.Database _db;
        private CivilDocument(AcDb.Database db) { _db = db; }

        public static CivilDocument GetCivilDocument(AcDb.Database db) =>
            db == null ? throw new ArgumentNullException(nameof(db)) : new CivilDocument(db);

        internal AcDb.Database Database => _db;

        public SettingsRoot Settings => new(CivilDrawingSettings.Of(_db));
        public StylesRoot Styles => new(_db);

        public ObjectIdCollection GetAlignmentIds() => CivilDb.Ids<Alignment>(_db);
        public ObjectIdCollection GetSitelessAlignmentIds() => CivilDb.Ids<Alignment>(_db, a => a.SiteId.IsNull);
        public ObjectIdCollection GetSitelessFeatureLineIds() => CivilDb.Ids<FeatureLine>(_db, f => f.SiteId.IsNull);
        public ObjectIdCollection GetSiteIds() => CivilDb.Ids<Site>(_db);
        public ObjectIdCollection GetSurfaceIds() => CivilDb.Ids<Surface>(_db);
        public ObjectIdCollection GetPipeNetworkIds() => CivilDb.Ids<Network>(_db);
        public ObjectIdCollection GetBridgeIds() => CivilDb.Ids<Bridge>(_db);
        public ObjectIdCollection GetIntersectionIds() => CivilDb.Ids<Intersection>(_db);
        public ObjectIdCollection PointGroups => CivilDb.Ids<PointGroup>(_db);
        public ObjectIdCollection GetPressurePipeNetworkIds() => CivilDb.Ids<PressurePipeNetwork>(_db);
        public ObjectIdCollection GetCatchmentGroups() => CivilDb.Ids<CatchmentGroup>(_db);
        public ObjectIdCollection CogoPoints => CivilDb.Ids<CogoPoint>(_db);
        public ObjectIdCollection CorridorCollection => CivilDb.Ids<Corridor>(_db);
        public ObjectIdCollection AssemblyCollection => CivilDb.Ids<Assembly>(_db);
        public ObjectIdCollection SubassemblyCollection => CivilDb.Ids<Subassembly>(_db);
    }

    public static class CivilDocumentPressurePipesExtension
    {
        /// <summary>
        /// The document is a plain parameter here, so this is called as a static method. In the
        /// add-on this is an extension method on CivilDocument.
        /// </summary>
        public static ObjectIdCollection GetPressurePipeNetworkIds(CivilDocument doc) => CivilDb.Ids<PressurePipeNetwork>(doc.Database);
    }

    public static class CivilDocumentStormWaterControlExtension
    {
        public static ObjectIdCollection GetStormWaterControlIds(CivilDocument doc) => CivilDb.Ids<StormWaterControl>(doc.Database);
        public static ObjectIdCollection GetPondIds(CivilDocument doc) => CivilDb.Ids<Pond>(doc.Database);
        public static ObjectIdCollection GetUndergroundStorageIds(CivilDocument doc) => CivilDb.Ids<UndergroundStorage>(doc.Database);
    }
}

namespace Autodesk.Civil.Settings
{
    public enum DrawingUnitType { Feet = 30, Meters = 31 }

    /// <summary>A unit the ambient settings name, by kind of value; the precision is the number of decimals shown.</summary>
    public sealed class AmbientUnit
    {
        public string Unit { get; set; } = "";
        public int Precision { get; set; } = 3;
    }

    /// <summary>The civil settings a drawing stores (one object in the drawing file).</summary>
    public class CivilDrawingSettings : AcDb.DBObject
    {
        public DrawingUnitType DrawingUnits { get; set; } = DrawingUnitType.Meters;
        public string CoordinateSystemCode { get; set; } = "";
        public bool ApplyTransformSettings { get; set; }
        public Point2d LocalReferencePoint { get; set; }
        public Point2d GridReferencePoint { get; set; }
        public double RotationToGridNorth { get; set; }
        public double GridScaleFactor { get; set; } = 1;
        public double SpheroidRadius { get; set; } = 6378137;
        /// <summary>Unit and precision by kind of value (Distance, Elevation, Station, Area, Volume, Angle, ...); kinds left out use the defaults of the drawing units.</summary>
        public Dictionary<string, AmbientUnit> Ambient { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        internal static CivilDrawingSettings Of(AcDb.Database db) => CivilDb.All<CivilDrawingSettings>(db).FirstOrDefault() ?? new();

        internal AmbientUnit Unit(string kind)
        {
            if (Ambient.TryGetValue(kind, out var u)) return u;
            bool metric = DrawingUnits == DrawingUnitType.Meters;
            return kind switch
            {
                "Distance" or "Elevation" or "Coordinate" or "GridCoordinate" or "Station" or "Dimension" => new() { Unit = metric ? "Meter" : "Foot" },
                "Area" => new() { Unit = metric ? "SquareMeter" : "SquareFoot", Precision = 2 },
                "Volume" => new() { Unit = metric ? "CubicMeter" : "CubicYard", Precision = 2 },
                "Speed" => new() { Unit = metric ? "KilometersPerHour" : "MilesPerHour", Precision = 0 },
                "Acceleration" => new() { Unit = metric ? "MetersPerSecondSquared" : "FeetPerSecondSquared" },
                "Pressure" => new() { Unit = metric ? "Kilopascal" : "PoundsPerSquareInch" },
                "Time" => new() { Unit = "Minute", Precision = 2 },
                "Angle" or "Direction" or "LatLong" => new() { Unit = "Degree", Precision = 4 },
                "Grade" => new() { Unit = "Percent", Precision = 2 },
                "FlowRate" => new() { Unit = metric ? "CubicMetersPerSecond" : "CubicFeetPerSecond" },
                _ => new() { Unit = "", Precision = 3 },
            };
        }
    }

    public sealed class Property<T>
    {
        internal Property(T value) { Value = value; }
        /// <summary>
        /// Value is read-only in this stub. In the add-on a setting's Value can also be set, which
        /// changes the drawing's setting.
        /// </summary>
        public T Value { get; }
    }

    public sealed class AmbientUnitSetting
    {
        internal AmbientUnitSetting(AmbientUnit u) { Unit = new(u.Unit); Precision = new(u.Precision); }
        /// <summary>
        /// The unit is a name string here, such as "Meter". In the add-on each kind of ambient
        /// setting gives its unit as an enum value typed to that kind.
        /// </summary>
        public Property<string> Unit { get; }
        public Property<int> Precision { get; }
    }

    public sealed class SettingsAmbient
    {
        private readonly CivilDrawingSettings _s;
        internal SettingsAmbient(CivilDrawingSettings s) { _s = s; }
        private AmbientUnitSetting Of(string kind) => new(_s.Unit(kind));
        public AmbientUnitSetting Speed => Of("Speed");
        public AmbientUnitSetting Time => Of("Time");
        public AmbientUnitSetting Area => Of("Area");
        public AmbientUnitSetting Volume => Of("Volume");
        public AmbientUnitSetting Acceleration => Of("Acceleration");
        public AmbientUnitSetting Pressure => Of("Pressure");
        public AmbientUnitSetting Distance => Of("Distance");
        public AmbientUnitSetting Elevation => Of("Elevation");
        public AmbientUnitSetting Coordinate => Of("Coordinate");
        public AmbientUnitSetting GridCoordinate => Of("GridCoordinate");
        public AmbientUnitSetting Station => Of("Station");
        public AmbientUnitSetting Angle => Of("Angle");
        public AmbientUnitSetting Direction => Of("Direction");
        public AmbientUnitSetting Dimension => Of("Dimension");
        public AmbientUnitSetting LatLong => Of("LatLong");
    }

    public sealed class SettingsUnitZone
    {
        private readonly CivilDrawingSettings _s;
        internal SettingsUnitZone(CivilDrawingSettings s) { _s = s; }
        public DrawingUnitType DrawingUnits => _s.DrawingUnits;
        public string CoordinateSystemCode => _s.CoordinateSystemCode;

        /// <summary>The coordinate systems the stand-in knows, by code; any other code is not found.</summary>
        public static CoordinateSystemInfo GetCoordinateSystemByCode(string code) =>
            CoordinateSystemInfo.Known.FirstOrDefault(c => c.Code.Equals(code, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"Unknown coordinate system code {code}");
    }

    public sealed class CoordinateSystemInfo
    {
        public string Code { get; init; } = "";
        public string Category { get; init; } = "";
        public string Description { get; init; } = "";
        public string Projection { get; init; } = "";
        public string Datum { get; init; } = "";
        public string Unit { get; init; } = "";

        /// <summary>
        /// This stub knows only these two codes, so GetCoordinateSystemByCode throws
        /// ArgumentException for any other. In the add-on, codes are looked up in its full
        /// coordinate system library.
        /// </summary>
        internal static readonly CoordinateSystemInfo[] Known =
        [
            new() { Code = "UTM84-32N", Category = "UTM, WGS84 Datum", Description = "UTM-WGS 1984 datum, Zone 32 North, Meter; Cent. Meridian 9d E", Projection = "Universal Transverse Mercator System", Datum = "WGS84", Unit = "Meter" },
            new() { Code = "LL84", Category = "Lat Longs", Description = "WGS84 datum, Latitude-Longitude; Degrees", Projection = "Non-georeferenced (aka Lat/Long)", Datum = "WGS84", Unit = "Degree" },
        ];
    }

    public sealed class SettingsTransformation
    {
        private readonly CivilDrawingSettings _s;
        internal SettingsTransformation(CivilDrawingSettings s) { _s = s; }
        public Point2d LocalReferencePoint => _s.LocalReferencePoint;
        public Point2d GridReferencePoint => _s.GridReferencePoint;
        public double RotationToGridNorth => _s.RotationToGridNorth;
        public double GridScaleFactor => _s.GridScaleFactor;
        public double SpheroidRadius => _s.SpheroidRadius;
    }

    public sealed class SettingsDrawing
    {
        private readonly CivilDrawingSettings _s;
        internal SettingsDrawing(CivilDrawingSettings s) { _s = s; }
        public SettingsUnitZone UnitZoneSettings => new(_s);
        public SettingsAmbient AmbientSettings => new(_s);
        public SettingsTransformation TransformationSettings => new(_s);
        public bool ApplyTransformSettings => _s.ApplyTransformSettings;
    }

    public sealed class SettingsRoot
    {
        private readonly CivilDrawingSettings _s;
        internal SettingsRoot(CivilDrawingSettings s) { _s = s; }
        public SettingsDrawing DrawingSettings => new(_s);
    }
}
