// Stand-in for AutoCAD's managed API (DatabaseServices, Geometry, GraphicsInterface): an in-memory
// drawing, not AutoCAD. It holds only what the project's code, its examples and tests call.
// Changes take effect at once: a transaction neither rolls back nor checks open modes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point3d
    {
        readonly double x, y, z;

        public Point3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

        public double DistanceTo(Point3d p) => Math.Sqrt((x - p.x) * (x - p.x) + (y - p.y) * (y - p.y) + (z - p.z) * (z - p.z));
    }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public enum VisualStyleType { Flat, Realistic, Custom }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }

    public struct ObjectId
    {
        internal readonly DBObject Object;

        internal ObjectId(DBObject obj) { Object = obj; }

        public bool IsValid => Object != null;
        public bool IsErased => Object != null && Object.IsErased;
    }

    public class ObjectIdCollection : List<ObjectId> { }

    public static class HostApplicationServices
    {
        public static Database WorkingDatabase { get; set; }
    }

    public class Database
    {
        internal readonly List<DBObject> Objects = new List<DBObject>();
        // What the drawing itself needs (its tables and dictionaries, layer "0", *Model_Space).
        readonly HashSet<DBObject> needed;

        public Database()
        {
            var nod = new DBDictionary();
            NamedObjectsDictionaryId = Add(nod, null);
            BlockTableId = Add(new BlockTable(), null);
            LayerTableId = Add(new LayerTable(), null);
            TextStyleTableId = Add(new TextStyleTable(), null);
            DimStyleTableId = Add(new SymbolTable(), null);
            LinetypeTableId = Add(new SymbolTable(), null);
            RegAppTableId = Add(new SymbolTable(), null);
            GroupDictionaryId = nod.SetAt("ACAD_GROUP", new DBDictionary());
            MLStyleDictionaryId = nod.SetAt("ACAD_MLINESTYLE", new DBDictionary());
            TableStyleDictionaryId = nod.SetAt("ACAD_TABLESTYLE", new DBDictionary());
            PlotStyleNameDictionaryId = nod.SetAt("ACAD_PLOTSTYLENAME", new DBDictionary());
            MaterialDictionaryId = nod.SetAt("ACAD_MATERIAL", new DBDictionary());
            VisualStyleDictionaryId = nod.SetAt("ACAD_VISUALSTYLE", new DBDictionary());
            ((SymbolTable)LayerTableId.Object).Add(new LayerTableRecord { Name = "0" });
            ((SymbolTable)BlockTableId.Object).Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            needed = new HashSet<DBObject>(Objects);
        }

        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId DimStyleTableId { get; }
        public ObjectId LinetypeTableId { get; }
        public ObjectId RegAppTableId { get; }
        public ObjectId NamedObjectsDictionaryId { get; }
        public ObjectId GroupDictionaryId { get; }
        public ObjectId MLStyleDictionaryId { get; }
        public ObjectId TableStyleDictionaryId { get; }
        public ObjectId PlotStyleNameDictionaryId { get; }
        public ObjectId MaterialDictionaryId { get; }
        public ObjectId VisualStyleDictionaryId { get; }
        public TransactionManager TransactionManager { get; } = new TransactionManager();

        internal ObjectId Add(DBObject obj, DBObject owner)
        {
            obj.Db = this;
            obj.Owner = owner;
            Objects.Add(obj);
            return obj.ObjectId;
        }

        // Each object that a live object points at, once for each pointer.
        IEnumerable<DBObject> Referenced => Objects.Where(o => o.IsLive).SelectMany(o => o.References);

        // Takes out of ids every id still in use.
        public void Purge(ObjectIdCollection ids)
        {
            var used = new HashSet<DBObject>(Referenced.Concat(needed));
            ids.RemoveAll(id => used.Contains(id.Object));
        }

        public void CountHardReferences(ObjectIdCollection ids, int[] counts)
        {
            var referenced = Referenced.ToList();
            for (int i = 0; i < ids.Count; i++)
                counts[i] = referenced.Count(o => o == ids[i].Object);
        }

        public void DetachXref(ObjectId xrefId) => xrefId.Object.Erase();
    }

    public class TransactionManager
    {
        public Transaction StartTransaction() => new Transaction();
    }

    public class Transaction : IDisposable
    {
        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            // Opening an erased object throws InvalidOperationException here, whereas AutoCAD
            // throws its own Autodesk.AutoCAD.Runtime.Exception with the eWasErased status.
            if (id.IsErased && !openErased)
                throw new InvalidOperationException("eWasErased");
            if (mode == OpenMode.ForWrite)
                id.Object.UpgradeOpen();
            return id.Object;
        }

        public void Commit() { }

        public void Dispose() { }
    }

    public class DBObject : IDisposable
    {
        internal Database Db;
        internal DBObject Owner;

        public ObjectId ObjectId => new ObjectId(this);
        public bool IsErased { get; private set; }
        /// <summary>
        /// This is always false in the stub; in AutoCAD it is true for proxy objects, whose
        /// defining application is not loaded.
        /// </summary>
        public bool IsAProxy => false;

        // Live: neither the object nor its owner, a block or a dictionary say, is erased.
        internal bool IsLive => !IsErased && (Owner == null || Owner.IsLive);
        // The objects this one points at, which are in use while it is live.
        internal virtual IEnumerable<DBObject> References => Enumerable.Empty<DBObject>();
        // The live objects this one owns, as a copy: erasing one doesn't disturb a walk.
        internal IEnumerable<ObjectId> Owned => Db.Objects.Where(o => o.Owner == this && o.IsLive).Select(o => o.ObjectId).ToList();

        public virtual void UpgradeOpen() { }

        public void Erase() => IsErased = true;

        public void Dispose() { }
    }

    public class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        /// <summary>
        /// A missing name makes First throw InvalidOperationException here, where AutoCAD throws
        /// its Runtime.Exception with the eKeyNotFound status.
        /// </summary>
        public ObjectId this[string name] => Owned.First(id => string.Equals(((SymbolTableRecord)id.Object).Name, name, StringComparison.OrdinalIgnoreCase));

        public ObjectId Add(SymbolTableRecord record) => Db.Add(record, this);

        public IEnumerator<ObjectId> GetEnumerator() => Owned.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockTable : SymbolTable { }

    public class LayerTable : SymbolTable { }

    public class TextStyleTable : SymbolTable { }

    public class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public class LayerTableRecord : SymbolTableRecord
    {
        public bool IsLocked { get; set; }
    }

    public class TextStyleTableRecord : SymbolTableRecord
    {
        public bool IsShapeFile { get; set; }
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";

        public bool IsLayout => Regex.IsMatch(Name, @"^\*(Model|Paper)_Space", RegexOptions.IgnoreCase);
        public string PathName { get; set; }
        public bool IsFromExternalReference => !string.IsNullOrEmpty(PathName);

        public ObjectId AppendEntity(Entity entity) => Db.Add(entity, this);

        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            var ids = new ObjectIdCollection();
            // Both arguments are ignored, so only direct references are returned, as AutoCAD does
            // when directOnly is true; references nested in other blocks never appear.
            ids.AddRange(Db.Objects.OfType<BlockReference>().Where(r => r.IsLive && r.BlockTableRecord.Object == this).Select(r => r.ObjectId));
            return ids;
        }

        public IEnumerator<ObjectId> GetEnumerator() => Owned.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        readonly Dictionary<string, DBObject> entries = new Dictionary<string, DBObject>(StringComparer.OrdinalIgnoreCase);

        public ObjectId SetAt(string key, DBObject value)
        {
            entries[key] = value;
            return Db.Add(value, this);
        }

        public bool Contains(string key) => entries.ContainsKey(key) && entries[key].IsLive;

        public ObjectId GetAt(string key) => entries[key].ObjectId;

        public IEnumerator<DBDictionaryEntry> GetEnumerator() =>
            entries.Where(e => e.Value.IsLive).Select(e => new DBDictionaryEntry(e.Key, e.Value.ObjectId)).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }

        public string Key { get; }
        public ObjectId Value { get; }
    }

    public class Group : DBObject
    {
        readonly List<ObjectId> entities = new List<ObjectId>();

        public int NumEntities => entities.Count;

        public void Append(ObjectId id) => entities.Add(id);
    }

    public class DBVisualStyle : DBObject
    {
        public VisualStyleType Type { get; set; }
    }

    public class RasterImageDef : DBObject
    {
        public int GetEntityCount(ref bool locked) => Db.Objects.OfType<RasterImage>().Count(i => i.IsLive && i.ImageDefId.Object == this);
    }

    public class Entity : DBObject
    {
        public string Layer { get; set; } = "0";

        LayerTableRecord LayerRecord => (LayerTableRecord)((SymbolTable)Db.LayerTableId.Object)[Layer].Object;

        internal override IEnumerable<DBObject> References => new DBObject[] { LayerRecord };

        // As in AutoCAD, an entity on a locked layer can't be opened for write.
        public override void UpgradeOpen()
        {
            // The stub throws InvalidOperationException, while AutoCAD reports eOnLockedLayer
            // through its Runtime.Exception.
            if (LayerRecord.IsLocked)
                throw new InvalidOperationException("eOnLockedLayer");
        }
    }

    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord) { BlockTableRecord = blockTableRecord; }

        public ObjectId BlockTableRecord { get; }

        internal override IEnumerable<DBObject> References => base.References.Concat(new[] { BlockTableRecord.Object });
    }

    public class RasterImage : Entity
    {
        public ObjectId ImageDefId { get; set; }

        internal override IEnumerable<DBObject> References => base.References.Concat(new[] { ImageDefId.Object });
    }

    public class PdfReference : Entity
    {
        public ObjectId DefinitionId { get; set; }

        internal override IEnumerable<DBObject> References => base.References.Concat(new[] { DefinitionId.Object });
    }

    public abstract class Curve : Entity
    {
        public abstract double EndParam { get; }

        // A parameter is the distance along the curve from its start, as on a Line.
        public double GetDistanceAtParameter(double param) => param;
    }

    public class Line : Curve
    {
        readonly Point3d start, end;

        public Line(Point3d start, Point3d end) { this.start = start; this.end = end; }

        public override double EndParam => start.DistanceTo(end);
    }

    public class DBText : Entity
    {
        public string TextString { get; set; } = "";
    }

    public class MText : Entity
    {
        public string Contents { get; set; } = "";

        // Calls back once for each run of text, format codes taken out, until told to stop.
        // \\ \{ \} stand for the characters themselves; the other codes and braces end a run.
        public void ExplodeFragments(MTextFragmentCallback callback)
        {
            var text = Regex.Replace(Contents, @"\\([\\{}])|\\[LlOoKkP]|\\[ACcFfHpQTW][^;]*;|[{}]", m => m.Groups[1].Success ? m.Groups[1].Value : "\0");
            foreach (var run in text.Split('\0'))
                if (run != "" && callback(new MTextFragment(run), null) != MTextFragmentCallbackStatus.Continue)
                    return;
        }
    }

    public class MTextFragment
    {
        internal MTextFragment(string text) { Text = text; }

        public string Text { get; }
    }

    public enum MTextFragmentCallbackStatus { Continue, Terminate }

    public delegate MTextFragmentCallbackStatus MTextFragmentCallback(MTextFragment fragment, object userData);
}
