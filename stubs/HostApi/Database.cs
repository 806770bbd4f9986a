// Stand-in for the CAD host's Database class (Autodesk.AutoCAD.DatabaseServices): holds every
// object of a drawing by handle, with the default tables and dictionaries a new drawing has, and
// the header variables the plug-in reads.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Database : IDisposable
    {
        internal readonly SortedDictionary<long, DBObject> Objects = new();
        private long _nextHandle = 1;

        /// <summary>
        /// The noDocument argument is ignored here, while in AutoCAD it decides whether the new
        /// database is tied to a document.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager();
            var blocks = AddInternal(new BlockTable(), ObjectId.Null);
            BlockTableId = blocks;
            LayerTableId = AddInternal(new LayerTable(), ObjectId.Null);
            LinetypeTableId = AddInternal(new LinetypeTable(), ObjectId.Null);
            TextStyleTableId = AddInternal(new TextStyleTable(), ObjectId.Null);
            DimStyleTableId = AddInternal(new DimStyleTable(), ObjectId.Null);
            NamedObjectsDictionaryId = AddInternal(new DBDictionary(), ObjectId.Null);
            LayoutDictionaryId = AddNamedDictionary("ACAD_LAYOUT");
            PlotSettingsDictionaryId = AddNamedDictionary("ACAD_PLOTSETTINGS");
            AddNamedDictionary("ACAD_MLEADERSTYLE");
            AddNamedDictionary("ACAD_TABLESTYLE");
            if (!buildDefaultDrawing) return;

            AddRecord(LinetypeTableId, new LinetypeTableRecord { Name = "ByBlock" });
            AddRecord(LinetypeTableId, new LinetypeTableRecord { Name = "ByLayer" });
            var continuous = AddRecord(LinetypeTableId, new LinetypeTableRecord { Name = "Continuous", AsciiDescription = "Solid line" });
            AddRecord(LayerTableId, new LayerTableRecord { Name = "0", LinetypeObjectId = continuous });
            AddRecord(TextStyleTableId, new TextStyleTableRecord { Name = "Standard" });
            AddRecord(DimStyleTableId, new DimStyleTableRecord { Name = "Standard" });
            var model = AddRecord(BlockTableId, new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            var paper = AddRecord(BlockTableId, new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
            AddLayout("Model", 0, model);
            AddLayout("Layout1", 1, paper);
        }

        private ObjectId AddNamedDictionary(string key)
        {
            var id = AddInternal(new DBDictionary(), NamedObjectsDictionaryId);
            ((DBDictionary)Objects[NamedObjectsDictionaryId.Handle.Value]).Entries[key] = id;
            return id;
        }

        private ObjectId AddRecord(ObjectId tableId, SymbolTableRecord record) =>
            ((SymbolTable)Objects[tableId.Handle.Value]).Add(record);

        private void AddLayout(string name, int tabOrder, ObjectId blockId)
        {
            var layout = new Layout { LayoutName = name, TabOrder = tabOrder, BlockTableRecordId = blockId };
            var id = AddInternal(layout, LayoutDictionaryId);
            ((DBDictionary)Objects[LayoutDictionaryId.Handle.Value]).Entries[name] = id;
            ((BlockTableRecord)Objects[blockId.Handle.Value]).LayoutId = id;
        }

        /// <summary>Gives the object a handle in this database (or the given one, when a drawing file names it).</summary>
        internal ObjectId AddInternal(DBObject obj, ObjectId ownerId, long handle = 0)
        {
            if (handle == 0) handle = _nextHandle;
            _nextHandle = Math.Max(_nextHandle, handle + 1);
            var id = new ObjectId(this, handle);
            obj.ObjectId = id;
            obj.OwnerId = ownerId;
            Objects[handle] = obj;
            return id;
        }

        /// <summary>Adds a new object the way a table or dictionary does: new until its transaction commits.</summary>
        internal ObjectId AddNew(DBObject obj, ObjectId ownerId)
        {
            var id = AddInternal(obj, ownerId);
            obj.IsNewObject = TransactionManager.TopTransaction != null;
            TransactionManager.TopTransaction?.Track(obj);
            return id;
        }

        internal void Remove(DBObject obj) => Objects.Remove(obj.Handle.Value);

        internal ObjectId Lookup(string tableOrDictionary, string name)
        {
            if (string.IsNullOrEmpty(name)) return ObjectId.Null;
            ObjectId owner = tableOrDictionary switch
            {
                "layer" => LayerTableId,
                "linetype" => LinetypeTableId,
                "textstyle" => TextStyleTableId,
                "dimstyle" => DimStyleTableId,
                "block" => BlockTableId,
                _ => ObjectId.Null,
            };
            return owner.IsNull ? ObjectId.Null : ((SymbolTable)Objects[owner.Handle.Value]).GetId(name);
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId LinetypeTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId DimStyleTableId { get; }
        public ObjectId NamedObjectsDictionaryId { get; }
        public ObjectId LayoutDictionaryId { get; }
        public ObjectId PlotSettingsDictionaryId { get; }
        public string Filename { get; internal set; } = "";

        // Header variables the plug-in reads and sets.
        public bool TileMode { get; set; } = true;
        public int Lunits { get; set; } = 2;
        public int Luprec { get; set; } = 4;
        public int Aunits { get; set; } = 0;
        public int Auprec { get; set; } = 0;
        public UnitsValue Insunits { get; set; } = UnitsValue.Millimeters;
        public double Angbase { get; set; }
        public bool Angdir { get; set; }
        public MeasurementValue Measurement { get; set; } = MeasurementValue.Metric;
        public Point3d Ucsorg { get; set; } = Point3d.Origin;
        public Vector3d Ucsxdir { get; set; } = Vector3d.XAxis;
        public Vector3d Ucsydir { get; set; } = Vector3d.YAxis;
        public Point3d Pucsorg { get; set; } = Point3d.Origin;
        public Vector3d Pucsxdir { get; set; } = Vector3d.XAxis;
        public Vector3d Pucsydir { get; set; } = Vector3d.YAxis;
        public int UcsOrthographic { get; set; }
        public int PucsOrthographic { get; set; }
        public string Ucsname { get; set; } = "";
        internal string CurrentPaperLayout { get; set; } = "Layout1";
        public double Ltscale { get; set; } = 1;

        /// <summary>
        /// With TileMode off this always gives the paper space block, even while a viewport is
        /// active, where AutoCAD gives model space.
        /// </summary>
        public ObjectId CurrentSpaceId => BlockTableId.IsNull ? ObjectId.Null :
            ((SymbolTable)Objects[BlockTableId.Handle.Value]).GetId(TileMode ? BlockTableRecord.ModelSpace : BlockTableRecord.PaperSpace);

        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier) =>
            Objects.ContainsKey(objHandle.Value) ? new ObjectId(this, objHandle.Value) : ObjectId.Null;

        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            DrawingFile.Read(this, fileName);
            Filename = Path.GetFullPath(fileName);
        }

        /// <summary>External references are not loaded by the stand-in; there is nothing to resolve.</summary>
        public void ResolveXrefs(bool useThreadEngine, bool doNewOnly) { }

        /// <summary>
        /// Does nothing here, so the database and its objects stay usable afterwards; disposing a
        /// database in AutoCAD frees it.
        /// </summary>
        public void Dispose() { }
    }
}
