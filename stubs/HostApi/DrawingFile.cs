// Stand-in for the DWG file format: the stand-in database reads its own plain JSON, one record
// per object with its stand-in class name, its handle and its stored properties.
// References to other objects are given as handles; a hand-written drawing may leave out
// handles and owners (entities then go to model space, table records to their table).
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public static class DrawingFile
    {
        // Reflection is done once per class: every opening for write captures the stored state.
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<Type, PropertyInfo[]> _stored = new();
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string, Type), Type> _types = new();

        private static PropertyInfo[] Stored(Type type) => _stored.GetOrAdd(type, t =>
            t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(p => p.GetIndexParameters().Length == 0 && p.GetSetMethod(true) != null
                    && (p.GetSetMethod() != null && p.GetGetMethod() != null || p.GetCustomAttribute<PersistAttribute>() != null)
                    && p.Name is not ("Layer" or "Linetype" or "StyleName" or "LayoutName"))
                .ToArray());

        /// <summary>The stored state of an object, as values that Restore puts back.</summary>
        internal static Dictionary<string, object?> Capture(DBObject obj) =>
            Stored(obj.GetType()).ToDictionary(p => p.Name, p => Copy(p.GetValue(obj)));

        internal static void Restore(DBObject obj, Dictionary<string, object?> state)
        {
            foreach (var p in Stored(obj.GetType()))
                if (state.TryGetValue(p.Name, out var v)) p.SetValue(obj, Copy(v));
        }

        private static object? Copy(object? v) => v switch
        {
            Dictionary<string, ObjectId> d => new Dictionary<string, ObjectId>(d, StringComparer.OrdinalIgnoreCase),
            List<Point2d> l => new List<Point2d>(l),
            List<Point3d> l => new List<Point3d>(l),
            double[] a => (double[])a.Clone(),
            _ => v,
        };

        public static void Read(Database db, string path)
        {
            var root = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
            var records = root["objects"]?.AsArray() ?? new JsonArray();
            bool hasDefaults = records.Any(r => r?["handle"] != null);
            if (!hasDefaults || !db.Objects.Values.OfType<BlockTableRecord>().Any())
                Seed(db);

            // First pass: create or find every object, so that references in the second pass resolve.
            var pending = new List<(DBObject obj, JsonObject props)>();
            foreach (var node in records)
            {
                var rec = node!.AsObject();
                string typeName = rec["type"]!.GetValue<string>();
                long handle = rec["handle"] is { } h ? Convert.ToInt64(h.GetValue<string>(), 16) : 0;
                DBObject obj;
                if (handle != 0 && db.Objects.TryGetValue(handle, out var existing) && existing.GetType().Name == typeName)
                    obj = existing;
                else
                {
                    obj = (DBObject)Activator.CreateInstance(FindType(typeName))!;
                    db.AddInternal(obj, ObjectId.Null, handle);
                }
                pending.Add((obj, rec["props"]?.AsObject() ?? new JsonObject()));
            }

            foreach (var (obj, props) in pending)
            {
                var type = obj.GetType();
                foreach (var (name, value) in props)
                {
                    var p = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?? throw new InvalidDataException($"{path}: {type.Name} has no property {name}");
                    p.SetValue(obj, FromJson(value, p.PropertyType, db));
                }
                if (obj.OwnerId.IsNull) obj.OwnerId = DefaultOwner(db, obj);
                if (obj is Layout layout && !layout.BlockTableRecordId.IsNull)
                {
                    ((BlockTableRecord)db.Objects[layout.BlockTableRecordId.Handle.Value]).LayoutId = layout.ObjectId;
                    var layouts = (DBDictionary)db.Objects[db.LayoutDictionaryId.Handle.Value];
                    layouts.Entries[layout.LayoutName] = layout.ObjectId;
                }
            }

            if (root["header"] is JsonObject header)
                foreach (var (name, value) in header)
                {
                    var p = typeof(Database).GetProperty(name) ?? throw new InvalidDataException($"{path}: unknown header variable {name}");
                    p.SetValue(db, FromJson(value, p.PropertyType, db));
                }
        }

        /// <summary>A hand-written drawing starts from the objects a new drawing has.</summary>
        private static void Seed(Database db)
        {
            var fresh = new Database(true, true);
            // All copies exist before their references are rebased, so references to later handles resolve.
            var copies = new List<(DBObject obj, DBObject copy)>();
            foreach (var obj in fresh.Objects.Values.ToList())
            {
                // The tables and dictionaries an empty database already has take the new drawing's entries.
                if (db.Objects.TryGetValue(obj.Handle.Value, out var existing))
                {
                    if (existing.GetType() == obj.GetType()) copies.Add((obj, existing));
                    continue;
                }
                var copy = (DBObject)Activator.CreateInstance(obj.GetType())!;
                db.AddInternal(copy, ObjectId.Null, obj.Handle.Value);
                copies.Add((obj, copy));
            }
            foreach (var (obj, copy) in copies)
            {
                var state = Capture(obj);
                foreach (var p in Stored(obj.GetType()))
                    p.SetValue(copy, Rebase(state[p.Name], db));
            }
        }

        private static object? Rebase(object? v, Database db) => v switch
        {
            ObjectId id when !id.IsNull => db.GetObjectId(false, id.Handle, 0),
            Dictionary<string, ObjectId> d => d.ToDictionary(e => e.Key, e => db.GetObjectId(false, e.Value.Handle, 0), StringComparer.OrdinalIgnoreCase),
            _ => Copy(v),
        };

        private static ObjectId DefaultOwner(Database db, DBObject obj)
        {
            ObjectId Table<T>() => db.Objects.Values.OfType<T>().Cast<DBObject>().First().ObjectId;
            return obj switch
            {
                LayerTableRecord => db.LayerTableId,
                LinetypeTableRecord => db.LinetypeTableId,
                TextStyleTableRecord => db.TextStyleTableId,
                DimStyleTableRecord => db.DimStyleTableId,
                BlockTableRecord => db.BlockTableId,
                Layout => db.LayoutDictionaryId,
                Entity => ((BlockTable)db.Objects[db.BlockTableId.Handle.Value]).GetId(BlockTableRecord.ModelSpace),
                _ => db.NamedObjectsDictionaryId,
            };
        }

        private static Type FindType(string name) => FindType(name, typeof(DBObject));

        /// <summary>Found once per name: a name not found yet is looked for again, as assemblies load later.</summary>
        private static Type FindType(string name, Type baseType) =>
            _types.TryGetValue((name, baseType), out var found) ? found : _types[(name, baseType)] =
            AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.OfType<Type>().ToArray(); } })
                .FirstOrDefault(t => t.Name == name && baseType.IsAssignableFrom(t) && !t.IsAbstract)
            ?? throw new InvalidDataException($"Unknown object type {name}");

        /// <summary>A value held inside an object (e.g. a label's text piece): its class and its settable properties.</summary>
        private static bool IsNested(Type t) =>
            t.IsClass && t != typeof(string) && !typeof(System.Collections.IEnumerable).IsAssignableFrom(t)
            && t.Namespace?.StartsWith("Autodesk.", StringComparison.Ordinal) == true;

        private static object NestedFromJson(JsonObject o, Type type, Database db)
        {
            if (o["$type"] is { } t) type = FindType(t.GetValue<string>(), type);
            var v = Activator.CreateInstance(type, nonPublic: true)!;
            foreach (var (name, value) in o)
                if (name != "$type")
                    (type.GetProperty(name) ?? throw new InvalidDataException($"{type.Name} has no property {name}")).SetValue(v, FromJson(value, type.GetProperty(name)!.PropertyType, db));
            return v;
        }

        /// <summary>Reads a stored value; object references may be given as a handle, or by name for layers, linetypes, text styles and blocks.</summary>
        private static object? FromJson(JsonNode? n, Type type, Database db)
        {
            if (n == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(ObjectId))
            {
                string s = n.GetValue<string>();
                if (long.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out long h) && db.Objects.ContainsKey(h))
                    return db.GetObjectId(false, new Handle(h), 0);
                foreach (var table in new[] { "layer", "linetype", "textstyle", "block", "dimstyle" })
                    if (db.Lookup(table, s) is { IsNull: false } byName) return byName;
                throw new InvalidDataException($"No object {s}");
            }
            if (type == typeof(Point3d) || type == typeof(Vector3d))
            {
                var a = n.AsArray().Select(x => x!.GetValue<double>()).ToArray();
                return type == typeof(Point3d) ? new Point3d(a[0], a[1], a.Length > 2 ? a[2] : 0) : new Vector3d(a[0], a[1], a.Length > 2 ? a[2] : 0);
            }
            if (type == typeof(Point2d)) { var a = n.AsArray(); return new Point2d(a[0]!.GetValue<double>(), a[1]!.GetValue<double>()); }
            if (type == typeof(Color)) return ParseColor(n.ToString());
            if (type == typeof(Transparency))
                return n.GetValueKind() == JsonValueKind.Number ? new Transparency((byte)n.GetValue<int>()) : new Transparency(Enum.Parse<TransparencyMethod>(n.GetValue<string>()));
            if (type.IsEnum) return Enum.Parse(type, n.GetValue<string>(), true);
            if (type == typeof(Dictionary<string, ObjectId>))
                return n.AsObject().ToDictionary(e => e.Key, e => (ObjectId)FromJson(e.Value, typeof(ObjectId), db)!, StringComparer.OrdinalIgnoreCase);
            // Lists, and collection classes derived from a list (their items may be of derived classes).
            var listType = type;
            while (listType != null && !(listType.IsGenericType && listType.GetGenericTypeDefinition() == typeof(List<>))) listType = listType.BaseType;
            if (listType != null)
            {
                var list = (System.Collections.IList)Activator.CreateInstance(type)!;
                foreach (var item in n.AsArray()) list.Add(FromJson(item, listType.GetGenericArguments()[0], db));
                return list;
            }
            if (type.IsArray && type.GetElementType() is { } et && et != typeof(double))
            {
                var items = n.AsArray().Select(x => FromJson(x, et, db)).ToArray();
                var arr = Array.CreateInstance(et, items.Length);
                for (int i = 0; i < items.Length; i++) arr.SetValue(items[i], i);
                return arr;
            }
            if (n is JsonObject nested && (IsNested(type) || type == typeof(object)))
                return NestedFromJson(nested, type, db);
            if (type == typeof(object))
                return n.GetValueKind() switch { JsonValueKind.Number => n.GetValue<double>(), JsonValueKind.True or JsonValueKind.False => n.GetValue<bool>(), _ => n.ToString() };
            return n.Deserialize(type);
        }

        /// <summary>BYLAYER, BYBLOCK, an index 1-255, or "r,g,b".</summary>
        internal static Color ParseColor(string s)
        {
            s = s.Trim();
            if (s.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase)) return Color.FromColorIndex(ColorMethod.ByLayer, 256);
            if (s.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase)) return Color.FromColorIndex(ColorMethod.ByBlock, 0);
            var parts = s.Split(',');
            if (parts.Length == 3) return Color.FromRgb(byte.Parse(parts[0]), byte.Parse(parts[1]), byte.Parse(parts[2]));
            return Color.FromColorIndex(ColorMethod.ByAci, short.Parse(s));
        }
    }
}
