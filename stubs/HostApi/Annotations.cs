// Stand-in for the CAD host's block references (with their scale factors), attributes and
// viewports (Autodesk.AutoCAD.DatabaseServices), as plain stored data with the members the
// plug-in reads.
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class BlockReference : Entity
    {
        [Persist] public ObjectId BlockTableRecord { get; set; }
        public string Name { get => NameOf(BlockTableRecord); set => BlockTableRecord = Lookup("block", value); }
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new(1, 1, 1);
        public bool IsDynamicBlock => BlockTableRecord.IsValid && ((BlockTableRecord)BlockTableRecord.GetObject(OpenMode.ForRead)).IsDynamicBlock;
        /// <summary>
        /// In this stub this is always the same id as BlockTableRecord. In AutoCAD, a dynamic block
        /// reference that is drawn through an anonymous block gives the dynamic block's own
        /// definition here.
        /// </summary>
        public ObjectId DynamicBlockTableRecord => BlockTableRecord;

        /// <summary>The scale from the block's units to the drawing's insertion units; 1 when either is unset.</summary>
        public double UnitFactor =>
            BlockTableRecord.IsValid && ((BlockTableRecord)BlockTableRecord.GetObject(OpenMode.ForRead)).Units is var from
            && Meters(from) is double a && Meters(Database.Insunits) is double b ? a / b : 1;

        private static double? Meters(UnitsValue units) => units switch
        {
            UnitsValue.Inches => 0.0254, UnitsValue.Feet => 0.3048, UnitsValue.Miles => 1609.344, UnitsValue.Millimeters => 0.001,
            UnitsValue.Centimeters => 0.01, UnitsValue.Meters => 1, UnitsValue.Kilometers => 1000, _ => null,
        };
        /// <summary>
        /// The list is rebuilt from the database on each read, so adding an id to it attaches
        /// nothing to the reference. AutoCAD's AttributeCollection has AppendAttribute for that.
        /// </summary>
        public AttributeCollection AttributeCollection => new(Database.Objects.Values.OfType<AttributeReference>().Where(a => a.OwnerId == ObjectId && !a.IsErased).Select(a => a.ObjectId));

        /// <summary>The block's own entities' extents, placed by the reference's position and scale.</summary>
        internal override IEnumerable<Point3d> ExtentPoints =>
            !BlockTableRecord.IsValid ? [Position] :
            ((BlockTableRecord)BlockTableRecord.GetObject(OpenMode.ForRead)).Cast<ObjectId>()
                .Select(id => id.GetObject(OpenMode.ForRead)).OfType<Entity>().Where(e => e.Bounds != null)
                .SelectMany(e => new[] { e.GeometricExtents.MinPoint, e.GeometricExtents.MaxPoint })
                .Select(p => Position + new Vector3d(p.X * ScaleFactors.X, p.Y * ScaleFactors.Y, p.Z * ScaleFactors.Z))
                .DefaultIfEmpty(Position);
    }

    public readonly struct Scale3d
    {
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public sealed class AttributeCollection : List<ObjectId>
    {
        internal AttributeCollection(IEnumerable<ObjectId> ids) : base(ids) { }
    }

    public class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
        public bool IsMTextAttribute { get; set; }
        /// <summary>A copy of the multiline text of a multiline attribute; null otherwise.</summary>
        public MText? MTextAttribute => IsMTextAttribute ? new MText { Contents = TextString, Location = Position, TextHeight = Height, Rotation = Rotation, TextStyleId = TextStyleId } : null;
    }

    public class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";
        public string Prompt { get; set; } = "";
        public bool Invisible { get; set; }
        public bool Constant { get; set; }
        public bool Verifiable { get; set; }
        public bool Preset { get; set; }
        public bool IsMTextAttributeDefinition { get; set; }
        /// <summary>A copy of the multiline text of a multiline attribute definition; null otherwise.</summary>
        public MText? MTextAttributeDefinition => IsMTextAttributeDefinition ? new MText { Contents = TextString, Location = Position, TextHeight = Height, Rotation = Rotation, TextStyleId = TextStyleId } : null;
    }

    public class Viewport : Entity
    {
        public int Number { get; set; }
        public Point3d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Point2d ViewCenter { get; set; }
        public Point3d ViewTarget { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double ViewHeight { get; set; }
        public double TwistAngle { get; set; }
        public double CustomScale { get; set; } = 1;
        public bool Locked { get; set; }
        public bool FrontClipOn { get; set; }
        public bool BackClipOn { get; set; }
        public double FrontClipDistance { get; set; }
        public double BackClipDistance { get; set; }
        [Persist] internal List<ObjectId> FrozenLayers { get; set; } = new();
        public bool IsLayerFrozenInViewport(ObjectId layerId) => FrozenLayers.Contains(layerId);
        internal override IEnumerable<Point3d> ExtentPoints =>
            [CenterPoint - new Vector3d(Width / 2, Height / 2, 0), CenterPoint + new Vector3d(Width / 2, Height / 2, 0)];
    }
}
