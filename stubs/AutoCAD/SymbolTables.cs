// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): not the real product.
// The database itself with its symbol tables (blocks, layers, linetypes, registered applications,
// dimension styles) and external references.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum FileOpenMode { OpenForReadAndReadShare = 0, OpenForReadAndWriteNoShare = 1, OpenForReadAndAllShare = 3, OpenTryForReadShare = 4 }

    public enum XrefStatus { NotAnXref = 0, Resolved = 1, Unloaded = 2, Unreferenced = 3, FileNotFound = 4, Unresolved = 5 }

    public sealed partial class Database : IDisposable
    {
        private readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        private long _nextHandle = 0x100;

        /// <summary>buildDefaultDrawing: the tables, layer 0, the standard linetypes and the two spaces.</summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            // noDocument is not used here, whereas AutoCAD uses it to keep the new database from
            // being tied to the current document.
            TransactionManager = new TransactionManager(this);
            if (buildDefaultDrawing) BuildDefaults();
        }

        public TransactionManager TransactionManager { get; }
        public string Filename { get; internal set; } = "";
        public ObjectId BlockTableId { get; private set; }
        public ObjectId LayerTableId { get; private set; }
        public ObjectId LinetypeTableId { get; private set; }
        public ObjectId RegAppTableId { get; private set; }
        public ObjectId DimStyleTableId { get; private set; }
        public ObjectId Clayer { get; set; }
        public ObjectId Dimstyle { get; set; }
        public double Ltscale { get; set; } = 1.0;

        /// <summary>
        /// createIfNotFound and reserved are ignored, so an unknown handle always throws
        /// eUnknownHandle; in AutoCAD, createIfNotFound set to true gives back a new id for that
        /// handle instead.
        /// </summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int reserved)
        {
            lock (_objects)
                if (_objects.TryGetValue(objHandle.Value, out var obj)) return obj.ObjectId;
            throw new Runtime.Exception(ErrorStatus.UnknownHandle);
        }

        /// <summary>Loads linetype definitions by name from the named file. The stand-in's file holds the
        /// basic patterns below; a name it does not hold is left out without error.</summary>
        public void LoadLineTypeFile(string linetypeName, string fileName)
        {
            // fileName is never read, unlike AutoCAD, which loads the definition from that
            // linetype file; here only the eight names in StandardLinetypes can be added, as
            // records with no dash pattern.
            string match = StandardLinetypes.FirstOrDefault(n => string.Equals(n, linetypeName, StringComparison.OrdinalIgnoreCase));
            var table = (LinetypeTable)LinetypeTableId.Obj;
            if (match == null || table.Has(match)) return;
            table.Add(new LinetypeTableRecord { Name = match });
        }

        private static readonly string[] StandardLinetypes = { "BORDER", "CENTER", "DASHDOT", "DASHED", "DIVIDE", "DOT", "HIDDEN", "PHANTOM" };

        /// <summary>
        /// Only the block record is added here; the file is neither read nor resolved, which
        /// AutoCAD does on attach.
        /// </summary>
        public ObjectId AttachXref(string fileName, string blockName) => AddXref(fileName, blockName, overlay: false);
        public ObjectId OverlayXref(string fileName, string blockName) => AddXref(fileName, blockName, overlay: true);

        private ObjectId AddXref(string fileName, string blockName, bool overlay)
        {
            var record = new BlockTableRecord { Name = blockName, PathName = fileName, IsFromExternalReference = true, IsFromOverlayReference = overlay };
            return ((BlockTable)BlockTableId.Obj).Add(record);
        }

        /// <summary>Reads a drawing file: the stand-in's drawings are its own plain JSON (see DrawingFile.cs).</summary>
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            if (!File.Exists(fileName)) throw new Runtime.Exception(ErrorStatus.FileNotFound, "File not found: " + fileName);
            lock (_objects) _objects.Clear();
            BuildDefaults();
            StandInDrawingFile.Read(this, File.ReadAllText(fileName));
            Filename = Path.GetFullPath(fileName);
        }

        /// <summary>
        /// Does nothing here; AutoCAD's Dispose frees the native database behind the wrapper.
        /// </summary>
        public void Dispose() { }

        internal bool IsLayerLocked(string layer)
        {
            var table = LayerTableId.Obj as LayerTable;
            return table != null && table.Has(layer) && ((LayerTableRecord)table[layer].Obj).IsLocked;
        }

        internal string CurrentLayerName => (Clayer.Obj as LayerTableRecord)?.Name ?? "0";

        /// <summary>Gives an object its handle; undone if the transaction around it is not committed.</summary>
        internal ObjectId Register(DBObject obj, ObjectId owner)
        {
            if (obj.Database != null) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The object is already in a database.");
            long handle;
            lock (_objects) { handle = _nextHandle++; _objects[handle] = obj; }
            obj.SetIdentity(this, handle);
            obj.OwnerId = owner;
            TransactionManager.OnUndo(() => Unregister(obj));
            return obj.ObjectId;
        }

        internal void Unregister(DBObject obj)
        {
            lock (_objects) _objects.Remove(obj.Handle.Value);
            obj.SetIdentity(null, 0);
        }

        internal IEnumerable<DBObject> AllObjects() { lock (_objects) return _objects.Values.ToList(); }

        private void BuildDefaults()
        {
            var bt = new BlockTable();
            BlockTableId = Register(bt, ObjectId.Null);
            bt.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            bt.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
            var lt = new LayerTable();
            LayerTableId = Register(lt, ObjectId.Null);
            var ltt = new LinetypeTable();
            LinetypeTableId = Register(ltt, ObjectId.Null);
            foreach (var n in new[] { "ByBlock", "ByLayer", "Continuous" }) ltt.Add(new LinetypeTableRecord { Name = n });
            Clayer = lt.Add(new LayerTableRecord { Name = "0", Color = Color.FromColorIndex(ColorMethod.ByAci, 7), LinetypeObjectId = ltt["Continuous"] });
            var ra = new RegAppTable();
            RegAppTableId = Register(ra, ObjectId.Null);
            ra.Add(new RegAppTableRecord { Name = "ACAD" });
            var ds = new DimStyleTable();
            DimStyleTableId = Register(ds, ObjectId.Null);
            Dimstyle = ds.Add(new DimStyleTableRecord { Name = "Standard" });
        }
    }

    /// <summary>Named records in insertion order; names compare without case.</summary>
    public abstract partial class SymbolTable : DBObject, IEnumerable
    {
        private readonly List<SymbolTableRecord> _records = new List<SymbolTableRecord>();

        public bool Has(string name) => Find(name) != null;
        public bool Has(ObjectId id) => !id.IsNull && _records.Contains(id.Obj as SymbolTableRecord) && !id.IsErased;

        public ObjectId this[string name] => Find(name)?.ObjectId ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound, "eKeyNotFound: " + name);

        /// <summary>
        /// There is no open-for-write check here, whereas AutoCAD throws eNotOpenForWrite when the
        /// table was opened only for read.
        /// </summary>
        public ObjectId Add(SymbolTableRecord record)
        {
            if (string.IsNullOrEmpty(record.Name) || Has(record.Name))
                throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, "eDuplicateRecordName: " + record.Name);
            if (Database == null) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The table is not in a database.");
            var id = Database.Register(record, ObjectId);
            _records.Add(record);
            Database.TransactionManager.OnUndo(() => _records.Remove(record));
            return id;
        }

        public IEnumerator GetEnumerator() => _records.Where(r => !r.IsErased).Select(r => r.ObjectId).ToList().GetEnumerator();

        private SymbolTableRecord Find(string name) =>
            _records.FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public abstract partial class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = "";
    }

    public sealed partial class BlockTable : SymbolTable { }
    public sealed partial class LayerTable : SymbolTable { }
    public sealed partial class LinetypeTable : SymbolTable { }
    public sealed partial class RegAppTable : SymbolTable { }
    public sealed partial class DimStyleTable : SymbolTable { }
    public sealed partial class LinetypeTableRecord : SymbolTableRecord { }
    public sealed partial class RegAppTableRecord : SymbolTableRecord { }
    public sealed partial class DimStyleTableRecord : SymbolTableRecord { }

    public sealed partial class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
        public bool IsFrozen { get; set; }
        public bool IsLocked { get; set; }
        public bool IsOff { get; set; }
        public ObjectId LinetypeObjectId { get; set; }
    }

    /// <summary>A block definition: model space, paper space, a block or an external reference.</summary>
    public sealed partial class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        private readonly List<Entity> _entities = new List<Entity>();

        public string PathName { get; set; } = "";
        public bool IsFromExternalReference { get; internal set; }
        public bool IsFromOverlayReference { get; internal set; }
        public bool IsLayout => Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase) || Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Worked out from File.Exists on each read, so only NotAnXref, Resolved or FileNotFound
        /// appear; AutoCAD reports the state from the last resolve and can also give Unloaded,
        /// Unreferenced or Unresolved.
        /// </summary>
        public XrefStatus XrefStatus => !IsFromExternalReference ? XrefStatus.NotAnXref : File.Exists(PathName) ? XrefStatus.Resolved : XrefStatus.FileNotFound;

        /// <summary>
        /// As with SymbolTable.Add, there is no eNotOpenForWrite check here.
        /// </summary>
        public ObjectId AppendEntity(Entity entity)
        {
            if (Database == null) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The block is not in a database.");
            if (string.IsNullOrEmpty(entity.Layer)) entity.Layer = Database.CurrentLayerName;
            var id = Database.Register(entity, ObjectId);
            _entities.Add(entity);
            Database.TransactionManager.OnUndo(() => _entities.Remove(entity));
            return id;
        }

        /// <summary>The block references that insert this block, found in every block of the database.</summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            // directOnly and forceValidity are ignored, so only references that insert this block
            // itself are found; AutoCAD with directOnly false also returns references at outer
            // nesting levels.
            var ids = new ObjectIdCollection();
            foreach (var o in Database.AllObjects())
                if (o is BlockReference r && !r.IsErased && r.BlockTableRecord == ObjectId) ids.Add(r.ObjectId);
            return ids;
        }

        public IEnumerator GetEnumerator() => _entities.Where(e => !e.IsErased && e.Database != null).Select(e => e.ObjectId).ToList().GetEnumerator();
        internal IEnumerable<Entity> Entities => _entities.Where(e => !e.IsErased && e.Database != null);
    }
}
