// Stand-in for the civil add-on's object base classes (Autodesk.Civil.DatabaseServices): civil
// objects are the CAD host's drawing objects (civil DBObject : host DBObject, civil Entity : host
// Entity), kept in the host stand-in's database and drawing file like any other object.
using Autodesk.AutoCAD.DatabaseServices;
using AcDb = Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices
{
    /// <summary>Reads a drawing's objects the way the add-on does from inside the host.</summary>
    internal static class CivilDb
    {
        public static IEnumerable<T> All<T>(AcDb.Database db) where T : AcDb.DBObject =>
            db == null ? [] : db.Objects.Values.OfType<T>().Where(o => !o.IsErased);

        public static ObjectIdCollection Ids<T>(AcDb.Database db, Func<T, bool>? where = null) where T : AcDb.DBObject =>
            new(All<T>(db).Where(o => where == null || where(o)).Select(o => o.ObjectId));

        public static T? Get<T>(ObjectId id) where T : AcDb.DBObject =>
            id.IsValid ? id.Database.Objects[id.Handle.Value] as T : null;

        public static string NameOf(ObjectId id) => Get<AcDb.DBObject>(id) switch
        {
            DBObject o => o.Name,
            Entity e => e.Name,
            SymbolTableRecord r => r.Name,
            _ => "",
        };
    }

    public abstract class DBObject : AcDb.DBObject
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
    }

    public class ReferenceInfo
    {
        public string Name { get; set; } = "";
        public string SourceDrawing { get; set; } = "";
        public string Type { get; set; } = "DataShortcut";
    }

    public abstract class Entity : AcDb.Entity
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public ObjectId StyleId { get; set; }
        public string StyleName { get => CivilDb.NameOf(StyleId); set => StyleId = CivilDb.All<Styles.StyleBase>(Database).FirstOrDefault(s => s.Name == value)?.ObjectId ?? throw new ArgumentException($"No style named {value}"); }
        /// <summary>The drawing this object is a data reference to; empty when it is not a reference.</summary>
        public string ReferenceSourceName { get; set; } = "";
        public bool IsReferenceObject => ReferenceSourceName != "";
        public bool IsReferenceValid => IsReferenceObject;
        public bool IsReferencedSourceExisting => IsReferenceObject && File.Exists(ReferenceSourceName);
        public bool IsReferenceStale => IsReferenceObject && !IsReferencedSourceExisting;
        public ReferenceInfo GetReferenceInfo() => new() { Name = Name, SourceDrawing = ReferenceSourceName };
    }
}
