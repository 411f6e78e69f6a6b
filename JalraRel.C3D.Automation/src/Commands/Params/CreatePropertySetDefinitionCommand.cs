/*
 * Creates a property set definition, or updates one of the same name, adds field definitions to it
 * and can attach it to entities. An existing definition is opened for write; otherwise a new one
 * is built and registered in the drawing's definition dictionary and the transaction. Next the
 * applies-to filter is set, fields from Data.fields are added, and each requested handle is given
 * a fresh instance of the set. Errors while setting the filter or adding fields are swallowed,
 * while attach errors are reported per handle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Aec.PropertyData;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json.Linq;
using JalraRel.C3D.Automation.Pipes;

namespace JalraRel.C3D.Automation.Commands.Params
{
    internal static class CreatePropertySetDefinitionCommand
    {
        public static string Run(Transaction tr, Database db, PipeRequest req)
        {
            if (string.IsNullOrWhiteSpace(req.SetName))
                return ParamsHelper.Fail("'setName' is required.");

            var fields = ParseFields(req.Data);
            // Only "Replace", in any letter case, turns on replacement. A missing or different
            // mergeBehavior keeps the existing fields and adds only names not already present.
            bool replaceFields = string.Equals(req.Data?["mergeBehavior"]?.Value<string>(), "Replace", StringComparison.OrdinalIgnoreCase);
            var descParam = req.Data?["description"]?.Value<string>() ?? $"Property Set for {req.SetName}";
            // Applicability is a single type name. A missing value or "All" later becomes the
            // AcDbEntity filter.
            var targetType = req.Data?["applicability"]?.Value<string>() ?? "All";

            var defDict = new DictionaryPropertySetDefinitions(db);
            bool alreadyExists = defDict.Has(req.SetName, tr);

            PropertySetDefinition def;
            int added = 0;

            if (alreadyExists)
            {
                def = tr.GetObject(defDict.GetAt(req.SetName), OpenMode.ForWrite) as PropertySetDefinition;
                if (replaceFields && def != null)
                {
                    // Removing at index 0 until the list is empty avoids the index shifts that a
                    // loop over positions would run into.
                    while (def.Definitions.Count > 0)
                        def.Definitions.RemoveAt(0);
                }
            }
            else
            {
                // The description is applied only to a new definition, so an existing one keeps
                // its own. The record is added to the dictionary before it is registered with the
                // transaction.
                def = new PropertySetDefinition();
                def.SetToStandard(db);
                def.Description = descParam;
                defDict.AddNewRecord(req.SetName, def);
                tr.AddNewlyCreatedDBObject(def, true);
            }

            // Set applies-to filter
            try
            {
                var filter = new System.Collections.Specialized.StringCollection();
                if (string.IsNullOrWhiteSpace(targetType) || targetType == "All")
                    filter.Add("AcDbEntity");
                else
                    filter.Add(targetType);
                // This runs for existing definitions too, so a repeated call applies the new
                // applicability again. Any exception here is ignored and the filter stays as it
                // was.
                def.SetAppliesToFilter(filter, false);
            }
            catch { }

            foreach (var f in fields)
            {
                try
                {
                    if (!replaceFields && def.Definitions != null)
                    {
                        // skip if already exists
                        bool exists = false;
                        for (int i = 0; i < def.Definitions.Count; i++)
                        {
                            // This name comparison is exact and case-sensitive, so "Depth" and
                            // "depth" become two separate fields.
                            if (def.Definitions[i].Name == f.Name) { exists = true; break; }
                        }
                        if (exists) continue;
                    }

                    var pd = new PropertyDefinition();
                    pd.SetToStandard(db);
                    pd.Name = f.Name;
                    pd.Description = f.Name;
                    // Unrecognised data type names fall back to Text, and the default value is
                    // converted to fit the chosen type.
                    pd.DataType = ParseDataType(f.DataType);
                    pd.DefaultData = GetDefaultData(f.DefaultValue, pd.DataType);
                    def.Definitions.Add(pd);
                    // A field whose creation throws is dropped without notice and is not counted
                    // in fieldsAdded.
                    added++;
                }
                catch { }
            }

            // Attach to specified handles
            var attached = new List<string>();
            var attachErrors = new List<string>();
            if (req.Handles != null)
            {
                foreach (var h in req.Handles)
                {
                    try
                    {
                        var objId = ParamsHelper.ParseHandle(db, h);
                        var entity = tr.GetObject(objId, OpenMode.ForWrite) as Entity
                            ?? throw new Exception("not an entity");

                        // Remove first to allow overwrite
                        var existingIds = PropertyDataServices.GetPropertySets(entity);
                        foreach (ObjectId psId in existingIds)
                        {
                            try
                            {
                                var ps = (PropertySet)tr.GetObject(psId, OpenMode.ForWrite);
                                if (ps.PropertySetDefinition == def.ObjectId)
                                {
                                    // Removing and then re-adding gives the entity a new instance
                                    // based on the current field list, instead of keeping the old
                                    // instance.
                                    PropertyDataServices.RemovePropertySet(entity, def.ObjectId);
                                    break;
                                }
                            }
                            catch { }
                        }

                        PropertyDataServices.AddPropertySet(entity, def.ObjectId);
                        attached.Add(h);
                    }
                    catch (Exception ex)
                    {
                        attachErrors.Add($"{h}:{ex.Message}");
                    }
                }
            }

            return ParamsHelper.Ok(new
            {
                success = true,
                action = "create_property_set_definition",
                setName = req.SetName,
                alreadyExisted = alreadyExists,
                replacedFields = replaceFields && alreadyExists,
                fieldsAdded = added,
                totalFieldsNow = def.Definitions?.Count ?? 0,
                attached = attached,
                attachErrors = attachErrors
            });
        }

        /// <summary>
        /// Maps a type word, ignoring case, to a DataType. For example "Double" gives Real and
        /// "bool" gives TrueFalse, while null, "Text" or any unknown word gives Text.
        /// </summary>
        private static DataType ParseDataType(string s)
        {
            switch (s?.ToLowerInvariant())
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
                default:
                    return DataType.Text;
            }
        }

        /// <summary>
        /// Empty input gives the type's zero value: 0, 0.0, false or "". Otherwise the text is
        /// parsed, and reals use invariant culture: "2.5" gives 2.5, while "2,5" fails and becomes
        /// 0.0. An integer field given "3.0" fails int.TryParse and becomes 0.
        /// </summary>
        private static object GetDefaultData(string raw, DataType dt)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                switch (dt)
                {
                    case DataType.Integer: return 0;
                    case DataType.Real: return 0.0;
                    case DataType.TrueFalse: return false;
                    default: return "";
                }
            }
            try
            {
                switch (dt)
                {
                    case DataType.Integer: return int.TryParse(raw, out int d) ? d : 0;
                    case DataType.Real: return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double dbl) ? dbl : 0.0;
                    case DataType.TrueFalse: return bool.TryParse(raw, out bool b) ? b : false;
                    default: return raw;
                }
            }
            catch { return ""; }
        }

        private class FieldSpec
        {
            public string Name;
            public string DataType;
            public string DefaultValue;
        }

        /// <summary>
        /// Reads Data.fields. Entries with a blank or missing name are skipped, dataType defaults
        /// to "Text" and defaultValue to empty. A missing or non-array value gives an empty list,
        /// and the definition can still be created and attached.
        /// </summary>
        private static List<FieldSpec> ParseFields(JObject data)
        {
            var list = new List<FieldSpec>();
            if (data == null) return list;

            var fieldsArr = data["fields"] as JArray;
            if (fieldsArr != null)
            {
                foreach (var item in fieldsArr)
                {
                    var name = (string)item["name"];
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    list.Add(new FieldSpec
                    {
                        Name = name,
                        DataType = (string)item["dataType"] ?? "Text",
                        DefaultValue = (string)item["defaultValue"] ?? ""
                    });
                }
            }
            return list;
        }
    }
}
