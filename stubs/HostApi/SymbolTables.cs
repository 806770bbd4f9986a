// Stand-in for the CAD host's symbol tables, dictionaries and layouts
// (Autodesk.AutoCAD.DatabaseServices): named records kept by a table, entries kept by a
// dictionary, both as plain maps of names to object ids.
using System.Collections;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        internal IEnumerable<SymbolTableRecord> Records =>
            Database.Objects.Values.OfType<SymbolTableRecord>().Where(r => r.OwnerId == ObjectId && !r.IsErased);

        internal ObjectId GetId(string name) =>
            Records.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))?.ObjectId ?? ObjectId.Null;

        public bool Has(string key) => !GetId(key).IsNull;

        public ObjectId this[string key] => GetId(key) is var id && !id.IsNull ? id : throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound);

        public ObjectId Add(SymbolTableRecord value)
        {
            // A record whose name is already taken gives InvalidKey in this stub; the host's
            // SymbolTable.Add throws DuplicateRecordName instead.
            if (Has(value.Name)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidKey, $"Duplicate record name: {value.Name}");
            return Database.AddNew(value, ObjectId);
        }

        public IEnumerator<ObjectId> GetEnumerator() => Records.Select(r => r.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = "";
        public virtual bool IsResolved => true;
    }

    public sealed class BlockTable : SymbolTable { }

    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";

        private IEnumerable<Entity> Entities =>
            Database.Objects.Values.OfType<Entity>().Where(e => e.OwnerId == ObjectId && !e.IsErased);

        public string Comments { get; set; } = "";
        public Point3d Origin { get; set; }
        public UnitsValue Units { get; set; }
        public string PathName { get; set; } = "";
        [Persist] public ObjectId LayoutId { get; internal set; }
        public bool IsLayout => !LayoutId.IsNull;
        public bool IsAnonymous => Name.StartsWith('*') && !IsLayout;
        public bool IsFromExternalReference => !string.IsNullOrEmpty(PathName);
        public bool IsFromOverlayReference { get; set; }
        public bool IsUnloaded { get; set; }
        public bool IsDynamicBlock { get; set; }
        public AnnotativeStates Annotative { get; set; } = AnnotativeStates.False;
        public XrefStatus XrefStatus => IsFromExternalReference ? (File.Exists(PathName) ? XrefStatus.Resolved : XrefStatus.FileNotFound) : XrefStatus.NotAnXref;
        public override bool IsResolved => XrefStatus is XrefStatus.NotAnXref or XrefStatus.Resolved;

        /// <summary>
        /// Both flags are ignored here: only references that point straight at this record are
        /// returned, whereas the host, with directOnly false, also returns references nested inside
        /// other blocks.
        /// </summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity) =>
            new(Database.Objects.Values.OfType<BlockReference>().Where(r => r.BlockTableRecord == ObjectId && !r.IsErased).Select(r => r.ObjectId));

        /// <summary>The stand-in keeps no external drawing loaded; the path is opened on request.</summary>
        public Database? GetXrefDatabase(bool includeUnresolved)
        {
            if (!IsFromExternalReference || !File.Exists(PathName)) return null;
            var db = new Database(false, true);
            db.ReadDwgFile(PathName, FileOpenMode.OpenForReadAndAllShare, false, "");
            return db;
        }

        public IEnumerator<ObjectId> GetEnumerator() => Entities.Select(e => e.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// The host's XrefStatus also has Unloaded, Unreferenced and Unresolved; this stub has only
    /// these three, so an xref marked IsUnloaded whose file exists still reports Resolved.
    /// </summary>
    public enum XrefStatus { NotAnXref = 0, Resolved = 1, FileNotFound = 4 }

    public sealed class LayerTable : SymbolTable
    {
        /// <summary>Marks each layer used or not by whether any entity refers to it.</summary>
        public void GenerateUsageData()
        {
            var used = Database.Objects.Values.OfType<Entity>().Where(e => !e.IsErased).Select(e => e.LayerId).ToHashSet();
            foreach (var layer in Records.OfType<LayerTableRecord>())
                layer.IsUsed = used.Contains(layer.ObjectId) || layer.Name == "0";
        }
    }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
        public bool IsLocked { get; set; }
        public bool IsPlottable { get; set; } = true;
        public string Description { get; set; } = "";
        public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
        public Transparency Transparency { get; set; }
        public ObjectId LinetypeObjectId { get; set; }
        public bool IsUsed { get; internal set; }
    }

    public sealed class LinetypeTable : SymbolTable { }

    public sealed class LinetypeTableRecord : SymbolTableRecord
    {
        public string AsciiDescription { get; set; } = "";
        public double PatternLength { get; set; }
        public int NumDashes => Dashes.Length;
        public double[] Dashes { get; set; } = [];
        public double DashLengthAt(int index) => Dashes[index];
    }

    public sealed class TextStyleTable : SymbolTable { }

    public sealed class TextStyleTableRecord : SymbolTableRecord { }

    public sealed class DimStyleTable : SymbolTable { }

    public sealed class DimStyleTableRecord : SymbolTableRecord { }

    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        [Persist] internal Dictionary<string, ObjectId> Entries { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        public int Count => Entries.Count;
        public bool Contains(string key) => Entries.ContainsKey(key);
        public ObjectId GetAt(string key) => Entries.TryGetValue(key, out var id) ? id : throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound);

        public IEnumerator<DBDictionaryEntry> GetEnumerator() =>
            Entries.Select(e => new DBDictionaryEntry(e.Key)).ToList().GetEnumerator();

        /// <summary>Untyped enumeration (e.g. Cast&lt;DictionaryEntry&gt;()) yields key-value entries, as the host's does.</summary>
        IEnumerator IEnumerable.GetEnumerator() => Entries.Select(e => new DictionaryEntry(e.Key, e.Value)).ToList().GetEnumerator();
    }

    /// <summary>
    /// Entries here carry only Key; the host's DBDictionaryEntry also has a Value holding the
    /// entry's object id, which this stub gives only through untyped enumeration.
    /// </summary>
    public readonly struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key) { Key = key; }
        public string Key { get; }
    }

    public class PlotSettings : DBObject
    {
        public string PlotSettingsName { get; set; } = "";
        public string PlotConfigurationName { get; set; } = "None";
        public string CanonicalMediaName { get; set; } = "";
        public string CurrentStyleSheet { get; set; } = "";
        public bool ModelType { get; set; }
        public bool PlotPlotStyles { get; set; } = true;
        public PlotRotation PlotRotation { get; set; }
        public PlotType PlotType { get; set; }
        public bool PrintLineweights { get; set; } = true;
        [Persist] internal Point2d PlotWindowMin { get; set; }
        [Persist] internal Point2d PlotWindowMax { get; set; }
        public Extents2d PlotWindowArea => new(PlotWindowMin, PlotWindowMax);
        /// <summary>The unprintable margins of the paper: left and bottom in MinPoint, right and top in MaxPoint.</summary>
        [Persist] internal Point2d PaperMarginsLowerLeft { get; set; }
        [Persist] internal Point2d PaperMarginsUpperRight { get; set; }
        public Extents2d PlotPaperMargins => new(PaperMarginsLowerLeft, PaperMarginsUpperRight);
    }

    public enum PlotRotation { Degrees000 = 0, Degrees090 = 1, Degrees180 = 2, Degrees270 = 3 }
    public enum PlotType { Display = 0, Extents = 1, Limits = 2, View = 3, Window = 4, Layout = 5 }

    public sealed class Layout : PlotSettings
    {
        public string LayoutName { get => PlotSettingsName; set => PlotSettingsName = value; }
        public int TabOrder { get; set; }
        public bool TabSelected { get; set; }
        [Persist] public ObjectId BlockTableRecordId { get; internal set; }
    }

    /// <summary>Switches the current layout of the working drawing (the CTAB system variable).</summary>
    public sealed class LayoutManager
    {
        public static LayoutManager Current { get; } = new();

        public event EventHandler<LayoutEventArgs>? LayoutSwitched;

        private static Database Db => HostApplicationServices.WorkingDatabase;

        private static DBDictionary Layouts => (DBDictionary)Db.LayoutDictionaryId.GetObject(OpenMode.ForRead);

        public string CurrentLayout
        {
            get => Db.TileMode ? "Model" : Db.CurrentPaperLayout;
            set
            {
                if (!Layouts.Contains(value)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, $"No layout named {value}");
                string name = Layouts.Entries.Keys.First(k => k.Equals(value, StringComparison.OrdinalIgnoreCase));
                if (name == CurrentLayout) return;
                Db.TileMode = name == "Model";
                if (name != "Model") Db.CurrentPaperLayout = name;
                LayoutSwitched?.Invoke(this, new LayoutEventArgs(name));
            }
        }
    }

    public class LayoutEventArgs : EventArgs
    {
        public LayoutEventArgs(string name) { Name = name; }
        public string Name { get; }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed class ViewTableRecord : SymbolTableRecord
    {
        public Geometry.Point2d CenterPoint { get; set; }
        public double Height { get; set; }
        public double Width { get; set; }
    }
}
