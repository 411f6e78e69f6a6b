/*
 * Gives Civil 3D command handlers shared helpers for five jobs: converting hex handle text to
 * ObjectIds and back, reading object properties by reflection, reading and converting property set
 * values, storing string pairs in an Xrecord sub-dictionary of an object's extension dictionary,
 * and wrapping results as JSON. To read property sets, ReadPropertySets resolves each set's
 * definition through FindDefinitionId and then lists its values through ReadPropertyValues. For
 * writes, GetPropertyDataType finds a property's declared type and ConvertToDataType coerces an
 * input to it. Most readers swallow exceptions and return null, empty or partial results, while
 * ParseHandle and WriteExtensionData let errors propagate. All database access goes through a
 * Transaction the caller supplies.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using DataType = Autodesk.Aec.PropertyData.DataType;

namespace JalraRel.C3D.Automation.Commands.Params
{
    internal static partial class ParamsHelper
    {
        private const string DataDictionaryName = "JalraRel_Data";

        /// <summary>
        /// Parses the text as base 16, so "1A3" becomes handle 419. Non-hex text throws
        /// FormatException from Convert, and a well-formed handle that is absent from this database
        /// throws ArgumentException, so callers get an exception rather than ObjectId.Null.
        /// </summary>
        public static ObjectId ParseHandle(Database database, string handleText)
        {
            Handle handle = new Handle(Convert.ToInt64(handleText, 16));
            ObjectId objectId;
            if (!database.TryGetObjectId(handle, out objectId))
            {
                throw new ArgumentException("Handle not found: " + handleText);
            }
            return objectId;
        }

        /// <summary>
        /// Formats the handle as uppercase hex without leading zeros, so 419 becomes "1A3", the
        /// same form ParseHandle accepts.
        /// </summary>
        public static string HandleStr(ObjectId objectId)
        {
            return objectId.Handle.Value.ToString("X");
        }

        /// <summary>
        /// Reads any public Name property by reflection, so it works on every DBObject subtype
        /// without a cast. Returns null when the type has no such property, when the value is null,
        /// or when the lookup or getter throws.
        /// </summary>
        public static string GetObjectName(DBObject dbObject)
        {
            try
            {
                return dbObject.GetType().GetProperty("Name")?.GetValue(dbObject)?.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the same reflective lookup as GetObjectName for any property name, matched
        /// case-sensitively.
        /// </summary>
        public static string GetNamedPropertyValue(DBObject dbObject, string propertyName)
        {
            try
            {
                return dbObject.GetType().GetProperty(propertyName)?.GetValue(dbObject)?.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Decides whether GetPropertyRecords prints a value or only its type name. IsPrimitive
        /// covers bool, char and the built-in numeric types except decimal, so decimal, string,
        /// DateTime and enums are added explicitly.
        /// </summary>
        public static bool IsSimpleType(Type type)
        {
            return type.IsPrimitive || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type.IsEnum;
        }

        /// <summary>
        /// Returns null in cases callers cannot tell apart: a null target or missing property, a
        /// value that is not a bool, or a getter that throws.
        /// </summary>
        public static bool? GetBoolProperty(object target, string propertyName)
        {
            try
            {
                PropertyInfo property = target?.GetType().GetProperty(propertyName);
                if (property == null)
                {
                    return null;
                }
                object value = property.GetValue(target);
                return value is bool ? (bool?)((bool)value) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Each flag is read independently, so an object that exposes only some of these properties
        /// yields a mix of true/false and null.
        /// </summary>
        public static NetworkStateFlags GetReferenceFlags(object target)
        {
            return new NetworkStateFlags
            {
                IsReferenceObject = GetBoolProperty(target, "IsReferenceObject"),
                IsReadOnlyReferenceObject = GetBoolProperty(target, "IsReadOnlyReferenceObject"),
                IsReferenceStale = GetBoolProperty(target, "IsReferenceStale"),
                IsReferencedSourceExisting = GetBoolProperty(target, "IsReferencedSourceExisting")
            };
        }

        /// <summary>
        /// Lists public, readable, non-indexed instance properties whose names contain the filter
        /// case-insensitively, sorted by name; a null filter keeps all of them. target must not be
        /// null because GetType is called on it directly.
        /// </summary>
        public static List<object> GetPropertyRecords(object target, string filter)
        {
            IOrderedEnumerable<PropertyInfo> properties = from property in target.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy).Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                                                          where filter == null || property.Name.ToLowerInvariant().Contains(filter.ToLowerInvariant())
                                                          orderby property.Name
                                                          select property;
            List<object> records = new List<object>();
            foreach (PropertyInfo property in properties)
            {
                // A getter that throws drops only that property from the list.
                try
                {
                    object value = property.GetValue(target);
                    // ObjectId values and ObjectId sequences are left out entirely rather than
                    // rendered.
                    if (value is ObjectId || value is IEnumerable<ObjectId>)
                    {
                        continue;
                    }
                    // Simple types are rendered with ToString, and anything else only by its type
                    // name, so a property of struct type Foo shows "Foo". Nested objects therefore
                    // never appear in the output.
                    string text = value == null ? null : IsSimpleType(property.PropertyType) ? value.ToString() : property.PropertyType.Name;
                    records.Add(new { name = property.Name, value = text, type = property.PropertyType.Name, readOnly = !property.CanWrite });
                }
                catch
                {
                }
            }
            return records;
        }

        /// <summary>
        /// Returns one entry per attached property set, holding its definition name and its values.
        /// The filter matches the definition name case-insensitively, so a set whose definition
        /// cannot be resolved is named "(unknown)" and is kept only when the filter is null or a
        /// substring of that text.
        /// </summary>
        public static List<object> ReadPropertySets(Transaction transaction, Entity entity, string filter)
        {
            List<object> results = new List<object>();
            try
            {
                foreach (ObjectId propertySetId in PropertyDataServices.GetPropertySets(entity))
                {
                    try
                    {
                        PropertySet propertySet = (PropertySet)transaction.GetObject(propertySetId, OpenMode.ForRead);
                        // A Null id here leaves the set named "(unknown)" with an empty property
                        // list.
                        ObjectId definitionId = FindDefinitionId(transaction, propertySet);
                        string definitionName = "(unknown)";
                        PropertySetDefinition definition = null;
                        if (!definitionId.IsNull)
                        {
                            definition = (PropertySetDefinition)transaction.GetObject(definitionId, OpenMode.ForRead);
                            definitionName = definition.Name;
                        }
                        if (filter != null && !definitionName.ToLowerInvariant().Contains(filter.ToLowerInvariant()))
                        {
                            continue;
                        }
                        List<object> properties = (definition != null) ? ReadPropertyValues(transaction, propertySet, definition) : new List<object>();
                        results.Add(new { name = definitionName, properties = properties });
                    }
                    catch (Exception ex)
                    {
                        // A failing set becomes an entry named "error:" plus the message, so one
                        // bad set does not hide the others. If enumerating the sets fails at all,
                        // whatever was collected so far is returned.
                        results.Add(new { name = "error:" + ex.Message, properties = new List<object>() });
                    }
                }
            }
            catch
            {
            }
            return results;
        }

        /// <summary>
        /// Tries three property names in order and returns the first one typed ObjectId without
        /// opening it, so that result may be Null or may not refer to a definition.
        /// </summary>
        private static ObjectId FindDefinitionId(Transaction transaction, PropertySet propertySet)
        {
            Type type = propertySet.GetType();
            foreach (string propertyName in new string[3]
            {
                "PropertySetDefinition",
                "PropertySetDefinitionId",
                "DefinitionId"
            })
            {
                PropertyInfo property = type.GetProperty(propertyName);
                if (property != null && property.PropertyType == typeof(ObjectId))
                {
                    return (ObjectId)property.GetValue(propertySet);
                }
            }
            // Runs only when none of the named properties exist. Opens each non-null public
            // ObjectId property and returns the first that is a PropertySetDefinition, skipping
            // any that throw; ObjectId.Null means nothing matched.
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!(property.PropertyType != typeof(ObjectId)))
                {
                    try
                    {
                        ObjectId candidate = (ObjectId)property.GetValue(propertySet);
                        if (candidate.IsNull)
                        {
                            continue;
                        }
                        if (transaction.GetObject(candidate, OpenMode.ForRead) is PropertySetDefinition)
                        {
                            return candidate;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Finds the definition's list of property definitions through the first of four candidate
        /// property names that returns an IEnumerable; when none does, the result is empty.
        /// </summary>
        private static List<object> ReadPropertyValues(Transaction transaction, PropertySet propertySet, PropertySetDefinition definition)
        {
            List<object> results = new List<object>();
            try
            {
                Type definitionType = definition.GetType();
                System.Collections.IEnumerable definitions = null;
                foreach (string propertyName in new string[4]
                {
                    "PropertyDefinitions",
                    "PropertyDefs",
                    "Definitions",
                    "Items"
                })
                {
                    System.Collections.IEnumerable candidate = definitionType.GetProperty(propertyName)?.GetValue(definition) as System.Collections.IEnumerable;
                    if (candidate != null)
                    {
                        definitions = candidate;
                        break;
                    }
                }
                if (definitions == null)
                {
                    return results;
                }
                // Items that are not PropertyDefinition are skipped. A value read that throws
                // gives a null value and an unreadable Automatic flag gives false, while a failing
                // name-to-id lookup drops the whole entry.
                foreach (object item in definitions)
                {
                    PropertyDefinition propertyDefinition = item as PropertyDefinition;
                    if (propertyDefinition != null)
                    {
                        try
                        {
                            int propertyId = propertySet.PropertyNameToId(propertyDefinition.Name);
                            object value = null;
                            try
                            {
                                value = propertySet.GetAt(propertyId);
                            }
                            catch
                            {
                            }
                            bool automatic = false;
                            try
                            {
                                automatic = propertyDefinition.Automatic;
                            }
                            catch
                            {
                            }
                            // Values are turned into strings for JSON, and dataType is the enum
                            // member name, such as Real or Text.
                            results.Add(new { name = propertyDefinition.Name, value = (value != null) ? value.ToString() : null, dataType = propertyDefinition.DataType.ToString(), automatic = automatic });
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
            return results;
        }

        /// <summary>
        /// Exposes FindDefinitionId to other callers, with the same probing order and the same
        /// ObjectId.Null result when nothing is found.
        /// </summary>
        public static ObjectId ResolveDefinitionIdPublic(Transaction transaction, PropertySet propertySet)
        {
            return FindDefinitionId(transaction, propertySet);
        }

        /// <summary>
        /// Searches the definition's properties one by one for the matching numeric id. Every
        /// failure falls back to Text: a null id, an object that is not a PropertySetDefinition, no
        /// matching id, or an exception. ConvertToDataType then treats the value as a string.
        /// </summary>
        public static DataType GetPropertyDataType(Transaction transaction, ObjectId definitionId, int propertyId)
        {
            try
            {
                if (definitionId.IsNull)
                {
                    return DataType.Text;
                }
                PropertySetDefinition definition = transaction.GetObject(definitionId, OpenMode.ForRead) as PropertySetDefinition;
                if (definition == null)
                {
                    return DataType.Text;
                }
                for (int index = 0; index < definition.Definitions.Count; index++)
                {
                    PropertyDefinition propertyDefinition = definition.Definitions[index];
                    if (propertyDefinition.Id == propertyId)
                    {
                        return propertyDefinition.DataType;
                    }
                }
            }
            catch
            {
            }
            return DataType.Text;
        }

        /// <summary>
        /// Coerces an incoming value to the type a property stores, reading numbers with the
        /// invariant culture so "2.5" parses the same on every locale. Null maps to 0.0, 0, false
        /// or "" depending on the type. Any conversion exception returns that same default, so
        /// "abc" for a Real becomes 0.0.
        /// </summary>
        public static object ConvertToDataType(object value, DataType dataType)
        {
            try
            {
                switch (dataType)
                {
                    case DataType.Real:
                        if (value == null)
                        {
                            return 0.0;
                        }
                        return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    case DataType.Integer:
                        if (value == null)
                        {
                            return 0;
                        }
                        // Rounds through double with Math.Round's default round-to-even rule:
                        // "2.5" gives 2, "3.5" gives 4 and 2.6 gives 3. A value outside the int
                        // range throws OverflowException and ends in the catch as 0.
                        return Convert.ToInt32(Math.Round(Convert.ToDouble(value, CultureInfo.InvariantCulture)));
                    case DataType.TrueFalse:
                        if (value == null)
                        {
                            return false;
                        }
                        bool boolValue;
                        if (value is bool)
                        {
                            boolValue = (bool)value;
                            return boolValue;
                        }
                        // bool.TryParse accepts "true" and "false" in any case. Beyond those, only
                        // "1" and "yes" (any case) count as true, so "0", "no" and "2" all give
                        // false.
                        string text = value.ToString().Trim();
                        bool parsed;
                        if (bool.TryParse(text, out parsed))
                        {
                            return parsed;
                        }
                        return text == "1" || string.Equals(text, "yes", StringComparison.OrdinalIgnoreCase);
                    // Text and every other data type store the value's string form, with null
                    // becoming an empty string.
                    default:
                        string result = ((value != null) ? value.ToString() : null);
                        if (result == null)
                        {
                            result = "";
                        }
                        return result;
                }
            }
            catch
            {
                // Mirrors the defaults used for null input, so to callers a failed conversion
                // looks the same as a missing value.
                object fallback;
                switch (dataType)
                {
                    case DataType.Real:
                        fallback = 0.0;
                        break;
                    case DataType.Integer:
                        fallback = 0;
                        break;
                    case DataType.TrueFalse:
                        fallback = false;
                        break;
                    default:
                        string text = ((value != null) ? value.ToString() : null);
                        if (text == null)
                        {
                            text = "";
                        }
                        fallback = text;
                        break;
                }
                return fallback;
            }
        }

        /// <summary>
        /// Returns the first value of each Xrecord stored under the "JalraRel_Data" entry of the
        /// extension dictionary. Null keys returns every entry. A missing dictionary returns empty,
        /// non-Xrecord or empty entries are skipped, and any error returns the entries read so far.
        /// </summary>
        public static Dictionary<string, string> ReadExtensionData(Transaction transaction, DBObject dbObject, string[] keys)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            try
            {
                DBDictionary extensionDictionary;
                ObjectId extensionDictionaryId = dbObject.ExtensionDictionary;
                if (extensionDictionaryId.IsNull)
                {
                    return result;
                }
                extensionDictionary = (DBDictionary)transaction.GetObject(dbObject.ExtensionDictionary, OpenMode.ForRead);
                if (!extensionDictionary.Contains("JalraRel_Data"))
                {
                    return result;
                }
                foreach (DBDictionaryEntry entry in (DBDictionary)transaction.GetObject(extensionDictionary.GetAt("JalraRel_Data"), OpenMode.ForRead))
                {
                    // Keys are matched exactly and case-sensitively against the keys array.
                    if (keys == null || ((ICollection<string>)keys).Contains(entry.Key))
                    {
                        Xrecord record = transaction.GetObject(entry.Value, OpenMode.ForRead) as Xrecord;
                        if (record != null)
                        {
                            TypedValue[] values = record.Data?.AsArray();
                            if (values != null && values.Length != 0)
                            {
                                // A first value whose Value is null is still recorded, as a null
                                // string.
                                result[entry.Key] = values[0].Value?.ToString();
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Creates the extension dictionary and the "JalraRel_Data" sub-dictionary on demand, then
        /// writes each pair as a one-value Xrecord under its key. The object must already be open
        /// in this transaction so UpgradeOpen can raise it to write. Existing keys that are not in
        /// data keep their entries.
        /// </summary>
        public static void WriteExtensionData(Transaction transaction, DBObject dbObject, Dictionary<string, string> data)
        {
            dbObject.UpgradeOpen();
            // CreateExtensionDictionary does nothing when one already exists, so repeated writes
            // reuse it.
            dbObject.CreateExtensionDictionary();
            DBDictionary extensionDictionary = (DBDictionary)transaction.GetObject(dbObject.ExtensionDictionary, OpenMode.ForWrite);
            DBDictionary dataDictionary;
            if (extensionDictionary.Contains("JalraRel_Data"))
            {
                dataDictionary = (DBDictionary)transaction.GetObject(extensionDictionary.GetAt("JalraRel_Data"), OpenMode.ForWrite);
            }
            else
            {
                dataDictionary = new DBDictionary();
                extensionDictionary.SetAt("JalraRel_Data", dataDictionary);
                // The new dictionary is added to its owner with SetAt and then registered with the
                // transaction, which commits or discards it along with the rest of the changes.
                transaction.AddNewlyCreatedDBObject(dataDictionary, add: true);
            }
            foreach (KeyValuePair<string, string> pair in data)
            {
                // Each value gets a fresh Xrecord holding a single TypedValue with type code 1,
                // which is the first value ReadExtensionData returns. SetAt on an existing key
                // replaces that key's entry.
                Xrecord record = new Xrecord
                {
                    Data = new ResultBuffer(new TypedValue[1]
                    {
                        new TypedValue(1, pair.Value)
                    })
                };
                dataDictionary.SetAt(pair.Key, record);
                transaction.AddNewlyCreatedDBObject(record, add: true);
            }
        }

        /// <summary>
        /// Serializes the value as it is, so success payloads carry whatever shape the caller
        /// builds.
        /// </summary>
        public static string Ok(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        /// <summary>
        /// Produces {"success":false,"errors":[message]} with a single-item error list.
        /// </summary>
        public static string Fail(string message)
        {
            return JsonConvert.SerializeObject(new
            {
                success = false,
                errors = new string[1] { message }
            });
        }

        public sealed partial class NetworkStateFlags
        {
            /// <summary>
            /// Null means the property was absent, was not a bool, or threw when read; only true
            /// and false come from the object itself.
            /// </summary>
            public bool? IsReferenceObject;
            public bool? IsReadOnlyReferenceObject;
            public bool? IsReferenceStale;
            public bool? IsReferencedSourceExisting;
        }
    }
}
