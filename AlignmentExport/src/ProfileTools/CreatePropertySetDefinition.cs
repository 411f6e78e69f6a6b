/*
 * Creates or updates a property set definition by name, adds fields to it from the request, and
 * can attach it to entities, all in the caller's transaction. Options are read from req.Data:
 * mergeBehavior, description, applicability and a fields array read by ReadFields. ParseDataType
 * and ParseDefaultValue turn each field's type text and default text into values for a
 * PropertyDefinition. Listed handles have the set removed and added again, so they pick up the
 * definition as it now stands. A JSON summary reports what was created, written and attached.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json.Linq;
using Autodesk.Aec.Runtime;
using Autodesk.Aec.PropertyData;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.Aec.ApplicationServices;
using Autodesk.Aec.Geometry;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using System.Collections.Specialized;
using AlignmentExport;

namespace ProfileTools
{
    internal static class CreatePropertySetDefinition
    {
        public static string CreateDefinition(Transaction tr, Database db, PipeRequest req)
        {
            if (string.IsNullOrWhiteSpace(req.SetName))
                return HandleConverter.Error("'setName' is required.");

            var setName = req.SetName;
            var mergeBehavior = req.Data?["mergeBehavior"]?.Value<string>() ?? "Merge";
            var setDescription = req.Data?["description"]?.Value<string>() ?? $"Property Set for {req.SetName}";
            var applicability = req.Data?["applicability"]?.Value<string>() ?? "All";
            // Only "Replace", in any letter case, clears fields; any other value, including
            // unknown ones, merges.
            bool replace = string.Equals(mergeBehavior, "Replace", StringComparison.OrdinalIgnoreCase);

            var setDefsDict = new DictionaryPropertySetDefinitions(db);
            
            bool existed = setDefsDict.Has(req.SetName, tr);
            PropertySetDefinition setDef;
            if (existed)
            {
                // An existing definition keeps its description. In Replace mode its fields are
                // removed from index 0 until none remain.
                setDef = tr.GetObject(setDefsDict.GetAt(req.SetName), OpenMode.ForWrite) as PropertySetDefinition;
                if (replace && setDef != null)
                    while (setDef.Definitions.Count > 0)
                    {
                        setDef.Definitions.RemoveAt(0);
                    }
            }
            else
            {
                // A new definition is set to standard values and added to the dictionary under the
                // requested name. It is then registered with the transaction, so it commits or
                // aborts together with it.
                setDef = new PropertySetDefinition();
                setDef.SetToStandard(db);
                setDef.Description = setDescription;
                
                setDefsDict.AddNewRecord(req.SetName, setDef);
                tr.AddNewlyCreatedDBObject(setDef, true);
            }

            try
            {
                var appNames = new System.Collections.Specialized.StringCollection();
                // The comparison with "All" is exact, so "all" would be passed on as a class name
                // as written.
                if (string.IsNullOrWhiteSpace(applicability) || applicability == "All")
                    appNames.Add("AcDbEntity"); // AcDbEntity is the broadest
                else
                    appNames.Add(applicability);

                setDef.SetAppliesToFilter(appNames, false);
            }
            catch {}

            // No fields array, or only nameless entries, means nothing is written; a new
            // definition is still created.
            var fields = ReadFields(req.Data);
            int written = 0;

            foreach (var field in fields)
            {
                try
                {
                    // The name check is case-sensitive and runs only when merging into an existing
                    // definition. When merging, a name repeated in the request is skipped the
                    // second time; for a new definition or in Replace mode, repeats are all added.
                    if (!replace && existed)
                    {
                        bool already = false;
                        foreach (PropertyDefinition existing in setDef.Definitions)
                        {
                            if (existing.Name == field.FieldName) { already = true; break; }
                        }
                        if (already) continue;
                    }

                    var propDef = new PropertyDefinition();
                    propDef.SetToStandard(db);
                    propDef.Name = field.FieldName;
                    propDef.Description = field.FieldName;
                    propDef.DataType = ParseDataType(field.DataTypeName);
                    // The data type is set first because the parsed default depends on it.
                    propDef.DefaultData = ParseDefaultValue(field.DefaultValue, propDef.DataType);

                    // written counts only the fields actually added. A field whose construction
                    // throws is skipped without being reported.
                    setDef.Definitions.Add(propDef);
                    written++;
                }
                catch
                {
                }
            }

            // Attach set to handles if provided
            var attached = new System.Collections.Generic.List<string>();
            var attachErr = new System.Collections.Generic.List<string>();
            // Handles are optional; without them both attach lists stay empty.
            if (req.Handles != null)
            {
                var setDefId = setDef.ObjectId;
                foreach (var handle in req.Handles)
                {
                    try
                    {
                        var id  = HandleConverter.GetObjectId(db, handle);
                        var obj = tr.GetObject(id, OpenMode.ForWrite) as Entity
                                  ?? throw new System.Exception("not an entity");
                        // If the entity already carries this set it is removed before being added
                        // again. The code does not copy the old values across.
                        foreach (ObjectId psId in PropertyDataServices.GetPropertySets(obj))
                        {
                            try
                            {
                                var ps = (Autodesk.Aec.PropertyData.DatabaseServices.PropertySet)tr.GetObject(psId, OpenMode.ForRead);
                                if (ps.PropertySetDefinition == setDefId)
                                {
                                    PropertyDataServices.RemovePropertySet(obj, setDefId);
                                    break;
                                }
                            }
                            catch { }
                        }
                        PropertyDataServices.AddPropertySet(obj, setDefId);
                        attached.Add(handle);
                    }
                    catch (System.Exception ex)
                    {
                        attachErr.Add($"{handle}:{ex.Message}");
                    }
                }
            }
            
            // replacedExisting reports the requested mode, so a new definition created with
            // "Replace" shows createdNew true and replacedExisting true. totalFields is the field
            // count after all changes.
            return HandleConverter.Ok(new 
            { 
                success = true, 
                action = "create_property_set_definition",
                setName = setName, 
                createdNew = !existed,
                replacedExisting = replace,
                fieldsWritten = written,
                totalFields = setDef.Definitions.Count,
                attachedTo = attached,
                attachErrors = attachErr
            });
        }

        /// <summary>
        /// Matching ignores case. Null or unknown names fall to Text, so "Double" gives Real and
        /// "date" gives Text.
        /// </summary>
        private static DataType ParseDataType(string dataType)
        {
            switch (dataType?.ToLowerInvariant())
            {
                case "integer":
                case "int":
                    return DataType.Integer;
                case "real":
                case "double":
                case "float":
                    return DataType.Real;
                case "boolean":
                case "bool":
                case "truefalse":
                    return DataType.TrueFalse;
                case "string":
                case "text":
                default:
                    return DataType.Text;
            }
        }

        /// <summary>
        /// A blank value gives the type's zero value. Text that does not parse also falls back to
        /// zero: for a Real field "2.5" gives 2.5 in any culture because invariant culture is used,
        /// while "2,5" gives 0.0. bool.TryParse takes "true" or "False" but not "1", which gives
        /// false.
        /// </summary>
        private static object ParseDefaultValue(string value, DataType dataType)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                switch (dataType)
                {
                    case DataType.Integer: return 0;
                    case DataType.Real: return 0.0;
                    case DataType.TrueFalse: return false;
                    case DataType.Text:
                    default: return "";
                }
            }

            try
            {
                switch (dataType)
                {
                    case DataType.Integer:
                        int iv;
                        return int.TryParse(value, out iv) ? (object)iv : 0;
                    case DataType.Real:
                        double rv;
                        return double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out rv) ? (object)rv : 0.0;
                    case DataType.TrueFalse:
                        bool bv;
                        return bool.TryParse(value, out bv) ? (object)bv : false;
                    case DataType.Text:
                    default:
                        return value;
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Entries with a blank name are dropped. A missing dataType becomes "Text" and a missing
        /// defaultValue becomes "".
        /// </summary>
        private static List<FieldSpec> ReadFields(JObject raw)
        {
            var list = new List<FieldSpec>();
            if (raw == null) return list;
            if (raw["fields"] is JArray arr)
            {
                foreach (var f in arr)
                {
                    var nm = (string)f["name"];
                    if (string.IsNullOrWhiteSpace(nm)) continue;
                    list.Add(new FieldSpec
                    {
                        FieldName = nm,
                        DataTypeName = (string)f["dataType"] ?? "Text",
                        DefaultValue = (string)f["defaultValue"] ?? ""
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// One requested field, kept as raw text until ParseDataType and ParseDefaultValue convert
        /// it.
        /// </summary>
        private class FieldSpec
        {
            public string FieldName;
            public string DataTypeName;
            public string DefaultValue;
        }
    }
}
