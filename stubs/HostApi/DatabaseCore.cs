// Stand-in for the CAD host's drawing database (Autodesk.AutoCAD.DatabaseServices): objects are
// plain CLR objects kept in memory by handle; a transaction hands them out and, when aborted,
// puts back what was opened for write. Drawings are read from the stand-in's own JSON
// (DrawingFile.cs), not from DWG.
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Has no ForNotify member, which AutoCAD's OpenMode has.
    /// </summary>
    public enum OpenMode { ForRead = 0, ForWrite = 1 }

    /// <summary>
    /// Only the one mode is given here; AutoCAD's FileOpenMode has other sharing modes as well.
    /// </summary>
    public enum FileOpenMode { OpenForReadAndAllShare = 3 }

    public enum MeasurementValue { English = 0, Metric = 1 }

    public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7 }

    public enum UnitType { Distance = 1, Angle = 2, Area = 3, Volume = 4, AngleNotTransformed = 7 }

    public readonly struct Handle : IEquatable<Handle>
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public bool Equals(Handle other) => Value == other.Value;
        public override bool Equals(object? obj) => obj is Handle h && h.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString("X");
    }

    /// <summary>Refers to an object of a database by its handle.</summary>
    public readonly struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(Database db, long handle) { Database = db; _handle = handle; }
        private readonly long _handle;

        public static ObjectId Null => default;
        public Database Database { get; }
        public Handle Handle => new(_handle);
        public bool IsNull => Database == null;
        public bool IsValid => Database != null && Database.Objects.ContainsKey(_handle);
        public bool IsErased => IsValid && Database.Objects[_handle].IsErased;
        public RXClass ObjectClass => IsValid ? RXObject.GetClass(Database.Objects[_handle].GetType()) : null;

        public DBObject GetObject(OpenMode mode) => GetObject(mode, false);

        /// <summary>
        /// Without an open transaction this still hands out the object, untracked, so an abort
        /// never restores it; AutoCAD throws when no transaction is active.
        /// </summary>
        public DBObject GetObject(OpenMode mode, bool openErased)
        {
            if (IsNull) throw new Runtime.Exception(ErrorStatus.NullObjectId);
            if (!IsValid) throw new Runtime.Exception(ErrorStatus.KeyNotFound);
            DBObject obj = Database.Objects[_handle];
            if (obj.IsErased && !openErased) throw new Runtime.Exception(ErrorStatus.WasErased);
            if (mode == OpenMode.ForWrite) obj.UpgradeOpen(); else obj.Opened(mode);
            return obj;
        }

        public bool Equals(ObjectId other) => Database == other.Database && _handle == other._handle;
        public override bool Equals(object? obj) => obj is ObjectId o && Equals(o);
        public override int GetHashCode() => _handle.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => IsNull ? "(0)" : $"({_handle})";
    }

    public class ObjectIdCollection : List<ObjectId>
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(IEnumerable<ObjectId> ids) : base(ids) { }
    }

    public class DBObjectCollection : List<DBObject> { }

    public class DBObject : RXObject
    {
        private OpenMode _mode = OpenMode.ForRead;
        private Dictionary<string, object?>? _snapshot;

        public ObjectId ObjectId { get; internal set; }
        public ObjectId Id => ObjectId;
        public Handle Handle => ObjectId.Handle;
        public Database Database => ObjectId.Database;
        [Persist] public ObjectId OwnerId { get; internal set; }
        [Persist] public bool IsErased { get; internal set; }
        public bool IsNewObject { get; internal set; }
        /// <summary>
        /// Always true in this stub, even for an object that is not open, while AutoCAD gives true
        /// only for an open object.
        /// </summary>
        public bool IsReadEnabled => true;
        public bool IsWriteEnabled => _mode == OpenMode.ForWrite;

        internal void Opened(OpenMode mode)
        {
            _mode = mode;
            Database?.TransactionManager.TopTransaction?.Track(this);
        }

        /// <summary>Opens for write; the state before is kept so that an aborted transaction can put it back.</summary>
        public void UpgradeOpen()
        {
            if (_mode != OpenMode.ForWrite && !IsNewObject)
                _snapshot ??= DrawingFile.Capture(this);
            Opened(OpenMode.ForWrite);
        }

        public void DowngradeOpen() { _mode = OpenMode.ForRead; }

        internal void Closed(bool commit)
        {
            if (!commit && _snapshot != null)
                DrawingFile.Restore(this, _snapshot);
            _snapshot = null;
            _mode = OpenMode.ForRead;
        }

        public virtual DBObject Clone()
        {
            var copy = (DBObject)MemberwiseClone();
            copy.ObjectId = ObjectId.Null;
            copy._snapshot = null;
            return copy;
        }

        protected ObjectId Lookup(string tableOrDictionary, string name) => Database?.Lookup(tableOrDictionary, name) ?? ObjectId.Null;
        protected string NameOf(ObjectId id) => id.IsValid && id.Database.Objects[id.Handle.Value] is SymbolTableRecord r ? r.Name : "";
    }

    /// <summary>Marks a non-public property that the drawing file stores.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    internal sealed class PersistAttribute : Attribute { }

    public sealed class Transaction : IDisposable
    {
        private readonly TransactionManager _manager;
        private readonly List<DBObject> _opened = new();
        private bool _done;

        internal Transaction(TransactionManager manager) { _manager = manager; }

        internal void Track(DBObject obj)
        {
            if (!_opened.Contains(obj)) _opened.Add(obj);
        }

        public DBObject GetObject(ObjectId id, OpenMode mode) => id.GetObject(mode);

        public void Commit() => End(true);
        public void Abort() => End(false);

        private void End(bool commit)
        {
            if (_done) return;
            _done = true;
            var outer = _manager.Pop(this);
            foreach (var obj in _opened)
            {
                if (outer != null && commit)
                {
                    outer.Track(obj);
                    continue;
                }
                obj.Closed(commit);
                if (!commit && obj.IsNewObject && !obj.ObjectId.IsNull)
                    obj.Database.Remove(obj);
                else if (commit)
                    obj.IsNewObject = false;
            }
        }

        public void Dispose() => End(false);
    }

    public sealed class TransactionManager
    {
        private readonly Stack<Transaction> _stack = new();
        public Transaction StartTransaction()
        {
            var tr = new Transaction(this);
            _stack.Push(tr);
            return tr;
        }
        public Transaction? TopTransaction => _stack.Count > 0 ? _stack.Peek() : null;

        internal Transaction? Pop(Transaction tr)
        {
            // Transactions end innermost first; a stray end of an outer one ends those inside it too.
            while (_stack.Count > 0)
                if (_stack.Pop() == tr) break;
            return TopTransaction;
        }
    }

    public class HostApplicationServices
    {
        [ThreadStatic] private static Database? _working;
        private static Database? _default;
        public static Database WorkingDatabase
        {
            get => _working ?? _default!;
            set { _working = value; _default ??= value; }
        }
        public static HostApplicationServices Current { get; } = new();

        /// <summary>The product the host reports itself as; the runner sets it.</summary>
        public string Product { get; set; } = "";

        /// <summary>The per-user folder that roams with the user's profile.</summary>
        public string RoamableRootFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CadHost") + Path.DirectorySeparatorChar;
    }
}

