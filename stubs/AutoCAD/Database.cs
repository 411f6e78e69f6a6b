// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): not the real product.
// The drawing database in memory: objects with ids and handles found again, transactions that
// commit or roll back, xdata stored and read back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

    public partial struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    /// <summary>Identifies one object of one database; equal ids point at the same object.</summary>
    public partial struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(DBObject obj) { Obj = obj; }
        internal DBObject Obj { get; }

        public static ObjectId Null => default(ObjectId);
        public bool IsNull => Obj == null;
        /// <summary>Valid while the object belongs to a database (an erased object stays valid).</summary>
        public bool IsValid => Obj != null && Obj.Database != null;
        public bool IsErased => Obj != null && Obj.IsErased;
        public Handle Handle => Obj?.Handle ?? new Handle(0);
        public Database Database => Obj?.Database;

        public bool Equals(ObjectId other) => ReferenceEquals(Obj, other.Obj);
        public override bool Equals(object obj) => obj is ObjectId id && Equals(id);
        public override int GetHashCode() => Obj == null ? 0 : Obj.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + Handle + ")";
    }

    public partial class ObjectIdCollection : IEnumerable
    {
        private readonly List<ObjectId> _items = new List<ObjectId>();
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) { _items.AddRange(ids); }
        public int Count => _items.Count;
        public ObjectId this[int index] => _items[index];
        public int Add(ObjectId id) { _items.Add(id); return _items.Count - 1; }
        public bool Contains(ObjectId id) => _items.Contains(id);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class DBObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<DBObject> _items = new List<DBObject>();
        public int Count => _items.Count;
        public DBObject this[int index] => _items[index];
        public int Add(DBObject obj) { _items.Add(obj); return _items.Count - 1; }
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
        public void Dispose() { }
    }

    public partial struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
        public override string ToString() => $"({TypeCode},{Value})";
    }

    public partial class ResultBuffer : IEnumerable, IDisposable
    {
        private readonly List<TypedValue> _items = new List<TypedValue>();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { _items.AddRange(values); }
        public void Add(TypedValue value) => _items.Add(value);
        public TypedValue[] AsArray() => _items.ToArray();
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
        public void Dispose() { }
    }

    /// <summary>Any object a database holds. GetObject hands out the object itself; writes are
    /// recorded so that a transaction disposed without Commit puts them back.</summary>
    public abstract partial class DBObject : IDisposable
    {
        private long _handle;
        private bool _erased;
        // Extended data: application name -> its values (without the leading 1001 pair).
        private Dictionary<string, List<TypedValue>> _xdata = new Dictionary<string, List<TypedValue>>(StringComparer.OrdinalIgnoreCase);

        public Database Database { get; internal set; }
        public ObjectId ObjectId => Database == null ? ObjectId.Null : new ObjectId(this);
        public Handle Handle => new Handle(_handle);
        public ObjectId OwnerId { get; internal set; }
        public bool IsErased => _erased;
        /// <summary>
        /// Always true in this stub, whereas AutoCAD reports true only while the object is open for
        /// write.
        /// </summary>
        public bool IsWriteEnabled => true;

        public void Erase() => Erase(true);
        /// <summary>
        /// Unlike AutoCAD, this stub does not require the object to be open for write before
        /// erasing; it records a snapshot in the top transaction, if there is one, so an abort puts
        /// the flag back.
        /// </summary>
        public void Erase(bool erasing)
        {
            Database?.TransactionManager.Touch(this);
            _erased = erasing;
        }

        public void UpgradeOpen() => Database?.TransactionManager.Touch(this);
        /// <summary>
        /// Does nothing here, whereas AutoCAD turns a write-open object back to read-only.
        /// </summary>
        public void DowngradeOpen() { }

        /// <summary>Setting replaces the data of each application named in the buffer (1001 codes).</summary>
        public ResultBuffer XData
        {
            get
            {
                if (_xdata.Count == 0) return null;
                var rb = new ResultBuffer();
                foreach (var app in _xdata)
                {
                    rb.Add(new TypedValue(1001, app.Key));
                    foreach (var v in app.Value) rb.Add(v);
                }
                return rb;
            }
            // Unlike AutoCAD, which throws when an application name is not in the registered
            // application table or the object is not open for write, this stub stores any name
            // without either check.
            set
            {
                if (value == null) return;
                List<TypedValue> current = null;
                foreach (TypedValue tv in value)
                {
                    if (tv.TypeCode == 1001)
                    {
                        current = new List<TypedValue>();
                        _xdata[tv.Value?.ToString() ?? ""] = current;
                    }
                    else if (current == null) throw new Runtime.Exception(ErrorStatus.InvalidInput, "XData must start with a 1001 application name.");
                    else current.Add(tv);
                }
            }
        }

        public ResultBuffer GetXDataForApplication(string applicationName)
        {
            if (!_xdata.TryGetValue(applicationName ?? "", out var values)) return null;
            var rb = new ResultBuffer(new TypedValue(1001, applicationName));
            foreach (var v in values) rb.Add(v);
            return rb;
        }

        /// <summary>A copy that belongs to no database.</summary>
        public virtual object Clone()
        {
            var copy = Snapshot();
            copy.Database = null;
            copy._handle = 0;
            copy._erased = false;
            copy.OwnerId = ObjectId.Null;
            return copy;
        }

        public void Dispose() { }

        internal void SetIdentity(Database db, long handle) { Database = db; _handle = handle; }

        /// <summary>Field-by-field copy; lists are copied so later edits don't reach the copy.</summary>
        internal DBObject Snapshot()
        {
            var copy = (DBObject)MemberwiseClone();
            foreach (var f in Fields(GetType()))
            {
                var v = f.GetValue(copy);
                if (v is IList list && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
                    f.SetValue(copy, Activator.CreateInstance(v.GetType(), list));
            }
            copy._xdata = _xdata.ToDictionary(p => p.Key, p => new List<TypedValue>(p.Value), StringComparer.OrdinalIgnoreCase);
            return copy;
        }

        internal void RestoreFrom(DBObject snapshot)
        {
            foreach (var f in Fields(GetType())) f.SetValue(this, f.GetValue(snapshot));
        }

        private static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return f;
        }
    }

    public partial class Transaction : IDisposable
    {
        private readonly TransactionManager _manager;
        private readonly List<Action> _undo = new List<Action>();
        private readonly HashSet<DBObject> _touched = new HashSet<DBObject>();
        private bool _done;

        internal Transaction(TransactionManager manager) { _manager = manager; }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

        /// <summary>
        /// ForRead hands out the same object and records nothing, so edits made through it are not
        /// undone on abort, and the eNotOpenForWrite error that AutoCAD raises for such edits never
        /// comes here.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            if (id.IsNull) throw new Runtime.Exception(ErrorStatus.NullObjectId);
            var obj = id.Obj;
            if (obj.Database == null) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The object is not in a database.");
            if (obj.IsErased && !openErased) throw new Runtime.Exception(ErrorStatus.WasErased);
            if (mode == OpenMode.ForWrite)
            {
                if (obj is Entity e && e.Database.IsLayerLocked(e.Layer)) throw new Runtime.Exception(ErrorStatus.OnLockedLayer);
                Touch(obj);
            }
            return obj;
        }

        /// <summary>Nothing to do: AppendEntity and SymbolTable.Add already put the object in the database.</summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }

        public void Commit()
        {
            if (_done) return;
            _done = true;
            _manager.End(this, committed: true);
        }

        public void Abort()
        {
            if (_done) return;
            _done = true;
            for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
            _manager.End(this, committed: false);
        }

        public void Dispose() => Abort();

        internal void Touch(DBObject obj)
        {
            if (!_touched.Add(obj)) return;
            var snapshot = obj.Snapshot();
            _undo.Add(() => obj.RestoreFrom(snapshot));
        }

        internal void OnUndo(Action undo) => _undo.Add(undo);
        internal void TakeOver(Transaction inner) { _undo.AddRange(inner._undo); foreach (var o in inner._touched) _touched.Add(o); }
    }

    public partial class TransactionManager
    {
        private readonly List<Transaction> _stack = new List<Transaction>();
        internal TransactionManager(Database db) { Database = db; }
        internal Database Database { get; }

        public Transaction StartTransaction()
        {
            var tr = new Transaction(this);
            lock (_stack) _stack.Add(tr);
            return tr;
        }

        public Transaction TopTransaction { get { lock (_stack) return _stack.Count == 0 ? null : _stack[_stack.Count - 1]; } }
        public int NumberOfActiveTransactions { get { lock (_stack) return _stack.Count; } }

        internal void End(Transaction tr, bool committed)
        {
            lock (_stack)
            {
                int i = _stack.LastIndexOf(tr);
                if (i < 0) return;
                _stack.RemoveAt(i);
                // A nested transaction's work stays undoable by the transaction around it.
                if (committed && i > 0) _stack[i - 1].TakeOver(tr);
            }
        }

        internal void Touch(DBObject obj) => TopTransaction?.Touch(obj);
        internal void OnUndo(Action undo) => TopTransaction?.OnUndo(undo);
    }
}
