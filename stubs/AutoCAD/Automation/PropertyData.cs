// Stand-in for the AEC property data .NET API (Autodesk.Aec.PropertyData(.DatabaseServices)): not the
// real product. Property set definitions live in a dictionary of the drawing (by name); a property
// set attached to an object holds one value per property of its definition, starting at the
// property's default; values are stored and read back by property id.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using AcRuntimeException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.Aec.PropertyData
{
    public enum DataType { Integer = 0, Real = 1, Text = 2, TrueFalse = 3 }
}

namespace Autodesk.Aec.PropertyData.DatabaseServices
{
    /// <summary>The drawing's property set definitions (kept under AEC_PROPERTY_SET_DEFS in the named objects dictionary).</summary>
    public sealed partial class DictionaryPropertySetDefinitions
    {
        private readonly Database _db;
        public DictionaryPropertySetDefinitions(Database database) { _db = database; }

        private DBDictionary Dict()
        {
            var nod = (DBDictionary)_db.NamedObjectsDictionaryId.Obj;
            return (DBDictionary)(nod.Contains("AEC_PROPERTY_SET_DEFS") ? nod.GetAt("AEC_PROPERTY_SET_DEFS") : nod.SetAt("AEC_PROPERTY_SET_DEFS", new DBDictionary())).Obj;
        }

        public bool Has(string name, Transaction tr) => Dict().Contains(name);
        public ObjectId GetAt(string name) => Dict().GetAt(name);
        public void AddNewRecord(string name, DBObject record)
        {
            if (Dict().Contains(name)) throw new AcRuntimeException(ErrorStatus.DuplicateRecordName, "eDuplicateRecordName: " + name);
            if (record is PropertySetDefinition d) d.Name = name;
            Dict().SetAt(name, record);
        }
    }

    public sealed partial class PropertySetDefinition : DBObject
    {
        private int _nextId = 1;
        public string Name { get; internal set; } = "";
        public string Description { get; set; } = "";
        public PropertyDefinitionCollection Definitions { get; }
        public System.Collections.Specialized.StringCollection AppliesToFilter { get; private set; } = new System.Collections.Specialized.StringCollection();

        public PropertySetDefinition() { Definitions = new PropertyDefinitionCollection(this); }
        /// <summary>
        /// SetToStandard has an empty body in this stub and leaves the definition as it was, while
        /// in the AEC API it gives the definition its standard default settings.
        /// </summary>
        public void SetToStandard(Database db) { }
        /// <summary>
        /// The appliesToStyles argument is ignored here and only the filter's class names are kept,
        /// whereas the AEC API also records whether the definition applies to styles.
        /// </summary>
        public void SetAppliesToFilter(System.Collections.Specialized.StringCollection filter, bool appliesToStyles)
        {
            Database?.TransactionManager.Touch(this);
            AppliesToFilter = new System.Collections.Specialized.StringCollection();
            foreach (string s in filter) AppliesToFilter.Add(s);
        }
        internal int NextId() => _nextId++;
    }

    public sealed partial class PropertyDefinitionCollection : IEnumerable<PropertyDefinition>
    {
        private readonly PropertySetDefinition _owner;
        private List<PropertyDefinition> _items = new List<PropertyDefinition>();
        internal PropertyDefinitionCollection(PropertySetDefinition owner) { _owner = owner; }
        public int Count => _items.Count;
        public PropertyDefinition this[int index] => _items[index];
        public int Add(PropertyDefinition definition)
        {
            _owner.Database?.TransactionManager.Touch(_owner);
            if (definition.Id == 0) definition.Id = _owner.NextId();
            _items.Add(definition);
            return _items.Count - 1;
        }
        public void RemoveAt(int index) { _owner.Database?.TransactionManager.Touch(_owner); _items.RemoveAt(index); }
        public IEnumerator<PropertyDefinition> GetEnumerator() => _items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed partial class PropertyDefinition
    {
        public int Id { get; internal set; }
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public DataType DataType { get; set; } = DataType.Text;
        public object DefaultData { get; set; }
        public bool Automatic { get; set; }
        /// <summary>
        /// This SetToStandard is empty as well; in the AEC API it fills the property definition
        /// with the standard defaults.
        /// </summary>
        public void SetToStandard(Database db) { }
    }

    /// <summary>The values of one definition's properties on one object.</summary>
    public sealed partial class PropertySet : DBObject
    {
        private Dictionary<int, object> _values = new Dictionary<int, object>();
        public ObjectId PropertySetDefinition { get; internal set; }
        private PropertySetDefinition Def => PropertySetDefinition.Obj as PropertySetDefinition ?? throw new AcRuntimeException(ErrorStatus.NullObjectId, "The definition is gone.");

        public int PropertyNameToId(string name) =>
            Def.Definitions.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))?.Id ?? throw new AcRuntimeException(ErrorStatus.KeyNotFound, "No property '" + name + "'.");

        public object GetAt(int propertyId)
        {
            var d = Def.Definitions.FirstOrDefault(p => p.Id == propertyId) ?? throw new AcRuntimeException(ErrorStatus.KeyNotFound, "No property " + propertyId + ".");
            return _values.TryGetValue(propertyId, out var v) ? v : d.DefaultData;
        }

        /// <summary>Stores the value converted to the property's data type.</summary>
        public void SetAt(int propertyId, object value)
        {
            var d = Def.Definitions.FirstOrDefault(p => p.Id == propertyId) ?? throw new AcRuntimeException(ErrorStatus.KeyNotFound, "No property " + propertyId + ".");
            if (d.Automatic) throw new AcRuntimeException(ErrorStatus.NotApplicable, "Property '" + d.Name + "' is automatic.");
            Database?.TransactionManager.Touch(this);
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            switch (d.DataType)
            {
                case DataType.Integer: _values[propertyId] = Convert.ToInt32(value, inv); break;
                case DataType.Real: _values[propertyId] = Convert.ToDouble(value, inv); break;
                case DataType.TrueFalse: _values[propertyId] = Convert.ToBoolean(value, inv); break;
                default: _values[propertyId] = Convert.ToString(value, inv); break;
            }
        }
    }

    /// <summary>Attaches, lists and removes the property sets of objects (kept in each object's extension dictionary).</summary>
    public static partial class PropertyDataServices
    {
        private const string Key = "AEC_PROPERTY_SETS";

        private static DBDictionary Sets(DBObject obj, bool create)
        {
            if (obj.ExtensionDictionary.IsNull || obj.ExtensionDictionary.IsErased)
            {
                if (!create) return null;
                obj.CreateExtensionDictionary();
            }
            var ext = (DBDictionary)obj.ExtensionDictionary.Obj;
            if (ext.Contains(Key)) return (DBDictionary)ext.GetAt(Key).Obj;
            return create ? (DBDictionary)ext.SetAt(Key, new DBDictionary()).Obj : null;
        }

        public static ObjectIdCollection GetPropertySets(DBObject dbObj) =>
            new ObjectIdCollection((Sets(dbObj, false)?.Select(e => e.Value) ?? Enumerable.Empty<ObjectId>()).ToArray());

        public static void AddPropertySet(DBObject dbObj, ObjectId propertySetDefinitionId)
        {
            if (!(propertySetDefinitionId.Obj is PropertySetDefinition def)) throw new AcRuntimeException(ErrorStatus.InvalidInput, "Not a property set definition.");
            var sets = Sets(dbObj, true);
            if (sets.Contains(def.Name)) throw new AcRuntimeException(ErrorStatus.DuplicateRecordName, "The object already has property set '" + def.Name + "'.");
            sets.SetAt(def.Name, new PropertySet { PropertySetDefinition = propertySetDefinitionId });
        }

        public static void RemovePropertySet(DBObject dbObj, ObjectId propertySetDefinitionId)
        {
            var sets = Sets(dbObj, false);
            var entry = sets?.FirstOrDefault(e => ((PropertySet)e.Value.Obj).PropertySetDefinition == propertySetDefinitionId);
            if (sets == null || entry == null || entry.Value.Key == null) throw new AcRuntimeException(ErrorStatus.KeyNotFound, "The object has no such property set.");
            entry.Value.Value.Obj.Erase();
            sets.Remove(entry.Value.Key);
        }
    }
}
