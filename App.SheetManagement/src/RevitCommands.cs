/*
 * Answers JSON-style commands against the Revit model and returns each result as a JSON string.
 * Dispatch lower-cases the command name and routes it to one handler. Most handlers get their
 * document from DocumentResolver.FindTargetDocument, read arguments from the request object by
 * keys held in StringTable, and report bad input as a failure result rather than by throwing.
 * Several handlers share the same helpers: ParseCategory for category names, GetElementInfo for
 * element summaries, and the instance-then-type parameter lookups. Handlers that write (update,
 * add, remove) do so inside their own Revit transaction.
 */
using App.Localization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace App.SheetManagement
{
    internal sealed partial class RevitCommands
    {
        /// <summary>
        /// Routes a command to its handler by comparing the lower-cased command with StringTable
        /// entries in order, so the first entry that matches wins. An unknown command returns a
        /// failure result that echoes the original, un-lowered command text.
        /// </summary>
        public string Dispatch(JObject data, string command, UIApplication uiapp)
        {
            return command.ToLowerInvariant() switch
            {
                var c when c == StringTable.ddx() => HandleGetProjectInfo(uiapp),
                var c when c == StringTable.ddy() => HandleGetElements(data, uiapp),
                var c when c == StringTable.ddz() => HandleGetElementProperties(data, uiapp),
                var c when c == StringTable.dea() => HandleUpdateElementProperty(data, uiapp),
                var c when c == StringTable.dec() => HandleSelectElements(uiapp),
                var c when c == StringTable.deb() => HandleListCategories(data, uiapp),
                var c when c == StringTable.dee() => HandleListSharedParameters(uiapp),
                var c when c == StringTable.ded() => HandleAddSharedParameter(data, uiapp),
                var c when c == StringTable.def() => HandleRemoveSharedParameter(data, uiapp),
                var c when c == StringTable.deg() => HandleListPhases(uiapp),
                var c when c == StringTable.deh() => HandleGetPhaseElementsByPhase(data, uiapp),
                _ => JsonHelper.SerializeResult(StringTable.dei() + command + StringTable.GetString286())
            };
        }

        /// <summary>
        /// Reports the resolved project document together with the titles of every open non-family
        /// document. When no document resolves, projectName and projectPath are null and
        /// isWorkshared falls back to false, but the call still reports success.
        /// </summary>
        private static string HandleGetProjectInfo(UIApplication uiapp)
        {
            Document doc = GetActiveProjectDocument(uiapp);
            List<string> openDocuments = uiapp.Application.Documents.Cast<Document>()
                .Where(d => !d.IsFamilyDocument)
                .Select(d => d.Title)
                .ToList();

            return JsonHelper.SerializeObject(new
            {
                success = true,
                message = StringTable.dej(),
                projectName = doc?.Title,
                projectPath = doc?.PathName,
                isWorkshared = doc?.IsWorkshared ?? false,
                revitVersion = uiapp.Application.VersionNumber,
                openDocuments
            });
        }

        /// <summary>
        /// Single point through which most handlers obtain their document; HandleSelectElements and
        /// HandleAddSharedParameter read ActiveUIDocument instead.
        /// </summary>
        private static Document GetActiveProjectDocument(UIApplication uiapp)
        {
            return DocumentResolver.FindTargetDocument(uiapp);
        }

        /// <summary>
        /// Returns summaries of non-type elements, narrowed by optional category, family, type and
        /// level filters that are applied one after another. The filters stay lazy until
        /// Take(limit), so only as many elements are evaluated as are needed to fill the limit.
        /// </summary>
        private static string HandleGetElements(JObject node, UIApplication uiapp)
        {
            Document doc = GetActiveProjectDocument(uiapp);
            if (doc == null) return JsonHelper.SerializeResult(StringTable.GetString287());

            string categoryName = node[StringTable.dek()]?.ToString();
            string familyName = node[StringTable.cyk()]?.ToString();
            string typeName = node[StringTable.cyl()]?.ToString();
            string levelName = node[StringTable.del()]?.ToString();
            // A missing limit key gives 100; a value that cannot be converted to int throws here.
            int limit = node[StringTable.dem()]?.ToObject<int>() ?? 100;

            IEnumerable<Element> elements = new FilteredElementCollector(doc).WhereElementIsNotElementType();
            if (!string.IsNullOrWhiteSpace(categoryName))
            {
                BuiltInCategory? bic = ParseCategory(categoryName);
                // A recognised category replaces the base collector with a category-filtered one.
                // Otherwise elements are kept whose category name contains the text,
                // case-insensitively. For example, "door" would keep a category named "Doors".
                elements = bic != null
                    ? new FilteredElementCollector(doc).OfCategory(bic.Value).WhereElementIsNotElementType()
                    : elements.Where(el => el.Category?.Name != null && el.Category.Name.IndexOf(categoryName, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            // OfType<FamilyInstance> drops every element that is not a family instance, such as
            // walls, as soon as a family filter is given.
            if (!string.IsNullOrWhiteSpace(familyName))
                elements = elements.OfType<FamilyInstance>().Where(el =>
                    el.Symbol != null && el.Symbol.FamilyName?.IndexOf(familyName, StringComparison.OrdinalIgnoreCase) >= 0);
            // Matches against the name of the element's type element, so elements without a type
            // never pass this filter.
            if (!string.IsNullOrWhiteSpace(typeName))
                elements = elements.Where(el =>
                {
                    ElementId typeId = el.GetTypeId();
                    Element el2 = typeId != ElementId.InvalidElementId ? doc.GetElement(typeId) : null;
                    return el2 != null && el2.Name?.IndexOf(typeName, StringComparison.OrdinalIgnoreCase) >= 0;
                });
            if (!string.IsNullOrWhiteSpace(levelName))
            {
                elements = elements.Where(el =>
                {
                    // Three built-in parameters are tried in that order. The first one the element
                    // has decides the outcome; it must hold an ElementId that resolves to a Level
                    // whose name contains the filter text.
                    Parameter p = el.get_Parameter((BuiltInParameter)(-1001352))
                        ?? el.get_Parameter((BuiltInParameter)(-1001952))
                        ?? el.get_Parameter((BuiltInParameter)(-1007200));
                    if (p == null || p.StorageType != StorageType.ElementId) return false;
                    Level lvl = doc.GetElement(p.AsElementId()) as Level;
                    return lvl != null && lvl.Name?.IndexOf(levelName, StringComparison.OrdinalIgnoreCase) >= 0;
                });
            }

            List<object> results = elements.Take(limit).Select(el => GetElementInfo(doc, el)).ToList();
            return JsonHelper.SerializeObject(new { success = true, count = results.Count, elements = results });
        }

        /// <summary>
        /// Lists the merged instance and type parameters of one element, optionally filtered by
        /// group-name and parameter-name substrings, and sorted by group and then by name.
        /// </summary>
        private static string HandleGetElementProperties(JObject node, UIApplication uiapp)
        {
            Document doc = GetActiveProjectDocument(uiapp);
            if (doc == null) return JsonHelper.SerializeResult(StringTable.GetString287());

            // The id arrives as any token and is parsed from its string form, so both 123 and
            // "123" are accepted.
            if (!long.TryParse(node[StringTable.ctd()]?.ToString(), out long elementIdLong))
                return JsonHelper.SerializeResult(StringTable.den());

            Element element = doc.GetElement(new ElementId(elementIdLong));
            if (element == null)
                return JsonHelper.SerializeResult(StringTable.cuu() + elementIdLong + StringTable.cuv());

            string nameFilter = node[StringTable.dep()]?.ToString();
            string groupFilter = node[StringTable.deo()]?.ToString();

            List<object> parameters = GetElementParameters(doc, element)
                .Where(p => (string.IsNullOrEmpty(groupFilter) || GetGroupName(p).IndexOf(groupFilter, StringComparison.OrdinalIgnoreCase) >= 0) &&
                            (string.IsNullOrEmpty(nameFilter) || p.Definition.Name.IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderBy(p => GetGroupName(p))
                .ThenBy(p => p.Definition.Name)
                .Select(p => GetParameterInfo(p, p.Element?.Id != element.Id))
                .ToList();

            return JsonHelper.SerializeObject(new { success = true, elementId = elementIdLong, name = element.Name, category = element.Category?.Name, parameters });
        }

        /// <summary>
        /// Maps every placed room's id to its area. HandleUpdateElementProperty takes this snapshot
        /// before and after an edit to detect rooms that lose their area.
        /// </summary>
        private static Dictionary<long, double> GetRoomAreas(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType()
                .Cast<Room>()
                .ToDictionary(r => r.Id.Value, r => r.Area);
        }

        /// <summary>
        /// Returns the ids currently selected in the active UI document. This needs a UI document,
        /// not a resolved project document.
        /// </summary>
        private static string HandleSelectElements(UIApplication uiapp)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;
            if (uidoc is null) return JsonHelper.SerializeResult(StringTable.dfl());

            List<long> ids = uidoc.Selection.GetElementIds().Select(id => id.Value).ToList();
            return JsonHelper.SerializeObject(new { success = true, count = ids.Count, elementIds = ids });
        }

        /// <summary>
        /// Builds the summary object shared by the element-listing handlers. The level comes from
        /// the first of two built-in parameters present that holds an ElementId resolving to a
        /// Level; otherwise level is null.
        /// </summary>
        private static object GetElementInfo(Document doc, Element el)
        {
            ElementId typeId = el.GetTypeId();
            Element et = typeId != ElementId.InvalidElementId ? doc.GetElement(typeId) : null;

            string levelName = null;
            Parameter lp = el.get_Parameter((BuiltInParameter)(-1001352))
                ?? el.get_Parameter((BuiltInParameter)(-1001952));
            if (lp != null && lp.StorageType == StorageType.ElementId)
                levelName = (doc.GetElement(lp.AsElementId()) as Level)?.Name;

            string familyName = el is FamilyInstance fi ? fi.Symbol?.FamilyName : null;

            return new
            {
                elementId = el.Id.Value,
                name = el.Name,
                category = el.Category?.Name,
                family = familyName,
                type = et?.Name,
                level = levelName
            };
        }

        /// <summary>
        /// Yields the instance parameters first and then the type parameters. Names are
        /// de-duplicated case-insensitively, so an instance parameter hides a type parameter of the
        /// same name.
        /// </summary>
        private static IEnumerable<Parameter> GetElementParameters(Document doc, Element el)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Parameter p in el.Parameters)
            {
                if (seen.Add(p.Definition.Name)) yield return p;
            }
            ElementId typeId = el.GetTypeId();
            if (typeId != ElementId.InvalidElementId)
            {
                Element et = doc.GetElement(typeId);
                if (et != null)
                    foreach (Parameter p in et.Parameters)
                    {
                        if (seen.Add(p.Definition.Name)) yield return p;
                    }
            }
        }

        /// <summary>
        /// Projects one parameter into the JSON shape used by HandleGetElementProperties.
        /// </summary>
        private static object GetParameterInfo(Parameter p, bool isTypeParameter = false) => new
        {
            name = p.Definition.Name,
            group = GetGroupName(p),
            dataType = p.StorageType.ToString(),
            value = GetParameterValue(p),
            isReadOnly = p.IsReadOnly,
            hasValue = p.HasValue,
            isTypeParameter
        };

        /// <summary>
        /// Any failure in resolving the group label, including a null group id, yields the same
        /// fallback label, so sorting and filtering never throw here.
        /// </summary>
        private static string GetGroupName(Parameter p)
        {
            try
            {
                ForgeTypeId groupId = p.Definition.GetGroupTypeId();
                return groupId != null ? LabelUtils.GetLabelForGroup(groupId) : StringTable.dfm();
            }
            catch { return StringTable.dfm(); }
        }

        /// <summary>
        /// Returns the raw stored value. Doubles come back in Revit's internal units, not as
        /// display strings, and ElementId values come back as their long value.
        /// </summary>
        private static object GetParameterValue(Parameter p)
        {
            if (!p.HasValue) return null;
            return p.StorageType switch
            {
                StorageType.String => p.AsString(),
                StorageType.Integer => p.AsInteger(),
                StorageType.Double => p.AsDouble(),
                StorageType.ElementId => p.AsElementId()?.Value,
                _ => p.AsValueString()
            };
        }

        /// <summary>
        /// Converts the JSON token to the parameter's storage type. Conversion errors, such as text
        /// for an Integer parameter, throw into the caller's catch, which rolls the transaction
        /// back.
        /// </summary>
        private static bool SetParameterValue(Parameter p, JToken token)
        {
            return p.StorageType switch
            {
                StorageType.String => p.Set(token.ToString()),
                StorageType.Integer => p.Set(token.ToObject<int>()),
                StorageType.Double => p.Set(token.ToObject<double>()),
                StorageType.ElementId => p.Set(new ElementId(token.ToObject<long>())),
                _ => throw new InvalidOperationException(StringTable.dfn() + p.StorageType + StringTable.GetString301())
            };
        }

        /// <summary>
        /// Lists every entry in the document's parameter binding map, with its binding kind and
        /// bound category names. The data type is reported only for external definitions; anything
        /// else gets a fallback text.
        /// </summary>
        private static string HandleListSharedParameters(UIApplication uiapp)
        {
            Document doc = GetActiveProjectDocument(uiapp);
            if (doc == null) return JsonHelper.SerializeResult(StringTable.GetString287());

            List<object> result = new List<object>();
            DefinitionBindingMapIterator iter = doc.ParameterBindings.ForwardIterator();
            while (iter.MoveNext())
            {
                object b = iter.Current;
                List<string> categories = new List<string>();
                if (b is InstanceBinding instanceBinding)
                    foreach (Category c in instanceBinding.Categories) categories.Add(c.Name);
                else if (b is TypeBinding typeBinding)
                    foreach (Category c in typeBinding.Categories) categories.Add(c.Name);

                // Anything that is not an InstanceBinding is reported with the second binding
                // label.
                bool instance = b is InstanceBinding;
                result.Add(new
                {
                    name = iter.Key?.Name,
                    bindingType = instance ? StringTable.dfp() : StringTable.dfo(),
                    categories = categories,
                    parameterType = (iter.Key as ExternalDefinition)?.GetDataType()?.TypeId ?? StringTable.dfq()
                });
            }

            return JsonHelper.SerializeObject(new { success = true, count = result.Count, sharedParameters = result });
        }

        /// <summary>
        /// Sets one instance parameter on one element and warns if any room lost its area as a side
        /// effect. Input is validated in order: id, then parameter name, then value presence, then
        /// element existence, then parameter existence, then writability. Each step returns its own
        /// failure message.
        /// </summary>
        private static string HandleUpdateElementProperty(JObject node, UIApplication uiapp)
        {
            Document doc = GetActiveProjectDocument(uiapp);
            if (doc == null) return JsonHelper.SerializeResult(StringTable.GetString287());

            if (!long.TryParse(node[StringTable.ctd()]?.ToString(), out long elementIdLong))
                return JsonHelper.SerializeResult(StringTable.den());

            string paramName = node[StringTable.dep()]?.ToString();
            if (string.IsNullOrWhiteSpace(paramName))
                return JsonHelper.SerializeResult(StringTable.deq());

            JToken newValue = node[StringTable.der()];
            if (newValue is null)
                return JsonHelper.SerializeResult(StringTable.des());

            Element element = doc.GetElement(new ElementId(elementIdLong));
            if (element == null)
                return JsonHelper.SerializeResult(StringTable.cuu() + elementIdLong + StringTable.cuv());

            // LookupParameter searches only the element itself, so type parameters cannot be set
            // through this command.
            Parameter p = element.LookupParameter(paramName);
            if (p == null)
                return JsonHelper.SerializeResult(StringTable.det() + paramName + StringTable.deu() + elementIdLong + StringTable.GetString301());
            if (p.IsReadOnly)
                return JsonHelper.SerializeResult(StringTable.det() + paramName + StringTable.dev());

            // In a workshared model an element held by another user is refused. An element not yet
            // owned by the current user gets a checkout attempt; if that fails, the code still
            // goes on to set the value.
            if (doc.IsWorkshared)
            {
                CheckoutStatus status = WorksharingUtils.GetCheckoutStatus(doc, new ElementId(elementIdLong));
                if (status == CheckoutStatus.OwnedByOtherUser)
                    return JsonHelper.SerializeResult(StringTable.cuu() + elementIdLong + StringTable.dew());
                if (status != CheckoutStatus.OwnedByCurrentUser)
                {
                    try { WorksharingUtils.CheckoutElements(doc, new HashSet<ElementId> { new ElementId(elementIdLong) }); }
                    catch { /* will try set value regardless */ }
                }
            }

            // Snapshot taken before the transaction so it can be compared with the state after
            // commit.
            Dictionary<long, double> areasBefore = GetRoomAreas(doc);

            using Transaction t = new Transaction(doc, StringTable.dex() + paramName);
            t.Start();
            try
            {
                bool ok = SetParameterValue(p, newValue);
                // Set returning false is treated as a failure, and the transaction is rolled back
                // so nothing is committed.
                if (!ok)
                {
                    t.RollBack();
                    return JsonHelper.SerializeResult(StringTable.dey() + paramName + StringTable.dez() + elementIdLong + StringTable.dfa() + StringTable.dfb());
                }
                t.Commit();
            }
            catch (Exception ex)
            {
                t.RollBack();
                return JsonHelper.SerializeResult(StringTable.dfc() + paramName + StringTable.dfd() + ex.Message);
            }

            string paramChange = null;
            // A room counts as changed when it had a positive area before and now is missing or
            // has zero or negative area. For example, {5001: 12.4} before and {5001: 0} after puts
            // 5001 in the list. Rooms gaining area are ignored.
            if (areasBefore.Count > 0)
            {
                Dictionary<long, double> areasAfter = GetRoomAreas(doc);
                List<long> changedEltIds = areasBefore
                    .Where(kvp => kvp.Value > 0 && (!areasAfter.TryGetValue(kvp.Key, out double after) || after <= 0))
                    .Select(kvp => kvp.Key)
                    .ToList();

                if (changedEltIds.Count > 0)
                {
                    // Ids that no longer resolve to a Room are still listed, using the plain-id
                    // text form.
                    IEnumerable<string> roomText = changedEltIds.Select(id =>
                        doc.GetElement(new ElementId(id)) is Room r
                            ? StringTable.dfh() + r.Name + StringTable.cyq() + id + StringTable.dgk()
                            : StringTable.efa() + id);
                    paramChange = StringTable.dfe() + changedEltIds.Count + StringTable.dff() + string.Join(StringTable.dfg(), roomText) +
                        StringTable.dfa() + StringTable.dfh() + paramName + StringTable.dfi() + StringTable.dfj();
                }
            }

            // The value returned is read back from the parameter after commit, so it reflects what
            // Revit stored rather than the input token.
            return JsonHelper.SerializeObject(new
            {
                success = true,
                elementId = elementIdLong,
                parameter = paramName,
                value = GetParameterValue(p),
                message = StringTable.det() + paramName + StringTable.dfk() + elementIdLong + StringTable.GetString301(),
                warning = paramChange
            });
        }

        /// <summary>
        /// Adds a definition from a shared parameter file to the active family document as an
        /// instance parameter in the Identity Data group. The request is refused when the active
        /// document is not a family.
        /// </summary>
        private static string HandleAddSharedParameter(JObject node, UIApplication uiapp)
        {
            Document doc = uiapp.ActiveUIDocument?.Document;
            if (doc is null || !doc.IsFamilyDocument)
                return JsonHelper.SerializeResult(StringTable.dhw());

            string paramName = node[StringTable.dep()]?.ToString();
            if (string.IsNullOrWhiteSpace(paramName))
                return JsonHelper.SerializeResult(StringTable.deq());

            string sharedFilePath = EnsureSharedParameterFile(uiapp);
            if (sharedFilePath == null)
                return JsonHelper.SerializeResult(StringTable.dhx());

            // The application-wide shared parameter file setting is swapped for this call. The
            // finally block restores it on every return path, and a null previous value is written
            // back as an empty string.
            string previousSharedFile = uiapp.Application.SharedParametersFilename;
            uiapp.Application.SharedParametersFilename = sharedFilePath;
            try
            {
                DefinitionFile defFile = uiapp.Application.OpenSharedParameterFile();
                // Searches every group in the file for a definition whose name matches
                // case-insensitively; the first match is used.
                ExternalDefinition definition = defFile?.Groups
                    .Cast<DefinitionGroup>()
                    .SelectMany(g => g.Definitions.Cast<Definition>())
                    .OfType<ExternalDefinition>()
                    .FirstOrDefault(d => string.Equals(d.Name, paramName, StringComparison.OrdinalIgnoreCase));

                if (definition == null)
                    return JsonHelper.SerializeResult(StringTable.det() + paramName + StringTable.dhy());

                FamilyParameter existing = doc.FamilyManager.Parameters
                    .Cast<FamilyParameter>()
                    .FirstOrDefault(fp => string.Equals(fp.Definition.Name, paramName, StringComparison.OrdinalIgnoreCase));
                // An existing family parameter with the same name counts as success, flagged
                // alreadyExists, and the add transaction is skipped.
                if (existing != null)
                    return JsonHelper.SerializeObject(new { success = true, alreadyExists = true, parameter = paramName, message = StringTable.det() + paramName + StringTable.dhz() });

                using (Transaction t = new Transaction(doc, StringTable.dia() + paramName + StringTable.dib()))
                {
                    t.Start();
                    doc.FamilyManager.AddParameter(definition, GroupTypeId.IdentityData, true);
                    t.Commit();
                }

                return JsonHelper.SerializeObject(new
                {
                    success = true,
                    parameter = paramName,
                    family = doc.Title,
                    message = StringTable.det() + paramName + StringTable.dic() + doc.Title + StringTable.did()
                });
            }
            finally
            {
                uiapp.Application.SharedParametersFilename = previousSharedFile ?? string.Empty;
            }
        }

        /// <summary>
        /// Removes from the resolved document's binding map every definition whose name matches
        /// case-insensitively. Removal happens after iteration finishes, so the map is not changed
        /// while it is being iterated.
        /// </summary>
        private static string HandleRemoveSharedParameter(JObject node, UIApplication uiapp)
        {
            Document doc = DocumentResolver.FindTargetDocument(uiapp);
            if (doc is null) return JsonHelper.SerializeResult(StringTable.GetString287());

            string paramName = node[StringTable.dep()]?.ToString();
            if (string.IsNullOrWhiteSpace(paramName))
                return JsonHelper.SerializeResult(StringTable.deq());

            List<Definition> definitionsToRemove = new List<Definition>();
            DefinitionBindingMapIterator iter = doc.ParameterBindings.ForwardIterator();
            while (iter.MoveNext())
            {
                if (string.Equals(iter.Key?.Name, paramName, StringComparison.OrdinalIgnoreCase))
                    definitionsToRemove.Add(iter.Key);
            }
            if (definitionsToRemove.Count == 0)
                return JsonHelper.SerializeResult(StringTable.det() + paramName + StringTable.die());

            using (Transaction t = new Transaction(doc, StringTable.dif() + paramName + StringTable.dfh()))
            {
                t.Start();
                foreach (Definition def in definitionsToRemove) doc.ParameterBindings.Remove(def);
                t.Commit();
            }

            return JsonHelper.SerializeObject(new { success = true, parameter = paramName, removedCount = definitionsToRemove.Count, message = StringTable.det() + paramName + StringTable.dig() + definitionsToRemove.Count + StringTable.dih() });
        }

        private static void EnsureSharedFileExists(string path)
        {
            if (!File.Exists(path)) { File.WriteAllText(path, StringTable.dgh()); return; }
            string content = File.ReadAllText(path);
            if (!content.Contains(StringTable.dii()) || !content.Contains(StringTable.dij()) || !content.Contains(StringTable.dik()))
                File.WriteAllText(path, StringTable.dgh());
        }

        /// <summary>
        /// Looks for an existing shared parameter file in three places, in order: a fixed folder
        /// under LocalApplicationData, the folder of each saved non-family open document, and the
        /// temp folder. It returns null when none exists; it never creates the file.
        /// </summary>
        private static string EnsureSharedParameterFile(UIApplication uiapp)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.dgf(), StringTable.dgg());
            if (File.Exists(path)) return path;

            foreach (Document d in uiapp.Application.Documents)
            {
                // Documents that have never been saved have an empty PathName and are skipped.
                if (!d.IsFamilyDocument && !string.IsNullOrEmpty(d.PathName))
                {
                    string candidate = Path.Combine(Path.GetDirectoryName(d.PathName), StringTable.dgg());
                    if (File.Exists(candidate)) return candidate;
                }
            }

            string tempPath = Path.Combine(Path.GetTempPath(), StringTable.dgg());
            return File.Exists(tempPath) ? tempPath : null;
        }

        /// <summary>
        /// Lists every Phase element in the document with its id and name.
        /// </summary>
        private static string HandleListPhases(UIApplication uiapp)
        {
            Document doc = GetActiveProjectDocument(uiapp);
            if (doc == null) return JsonHelper.SerializeResult(StringTable.GetString287());

            var phases = new FilteredElementCollector(doc)
                .OfClass(typeof(Phase))
                .Cast<Phase>()
                .Select(p => new { id = p.Id.Value, name = p.Name })
                .ToList();

            return JsonHelper.SerializeObject(new { success = true, count = phases.Count, phases });
        }

        /// <summary>
        /// Returns summaries of elements whose named parameter, on the instance or else on its
        /// type, matches the given value under an operator that has a default. Collection stops
        /// once limit matches have been gathered.
        /// </summary>
        private static string HandleGetPhaseElementsByPhase(JObject node, UIApplication uiapp)
        {
            Document doc = GetActiveProjectDocument(uiapp);
            if (doc == null) return JsonHelper.SerializeResult(StringTable.GetString287());

            string paramName = node[StringTable.dep()]?.ToString();
            string value = node[StringTable.der()]?.ToString();
            if (string.IsNullOrWhiteSpace(paramName) || value is null)
                return JsonHelper.SerializeResult(StringTable.dil());

            string op = (node[StringTable.dim()]?.ToString()?.ToLowerInvariant()) ?? StringTable.din();
            string categoryName = node[StringTable.dek()]?.ToString();
            int limit = node[StringTable.dem()]?.ToObject<int>() ?? 100;

            IEnumerable<Element> elements = new FilteredElementCollector(doc).WhereElementIsNotElementType();
            // Same category narrowing as HandleGetElements: a recognised category uses a category
            // collector, and anything else falls back to a substring match on the category name.
            if (!string.IsNullOrWhiteSpace(categoryName))
            {
                BuiltInCategory? bic = ParseCategory(categoryName);
                elements = bic != null
                    ? new FilteredElementCollector(doc).OfCategory(bic.Value).WhereElementIsNotElementType()
                    : elements.Where(el => el.Category?.Name != null && el.Category.Name.IndexOf(categoryName, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            List<object> matches = new List<object>();
            foreach (Element el in elements)
            {
                if (matches.Count >= limit) break;
                if (MatchesPhaseParam(doc, el, paramName, value, op))
                    matches.Add(GetElementInfo(doc, el));
            }

            return JsonHelper.SerializeObject(new { success = true, count = matches.Count, parameter = paramName, value, op, elements = matches });
        }

        /// <summary>
        /// An element matches if either its own parameter or its type's parameter of that name
        /// matches. The instance is checked first, so a type check happens only when the instance
        /// does not match.
        /// </summary>
        private static bool MatchesPhaseParam(Document doc, Element el, string paramName, string value, string op)
        {
            // Check instance param, then type param
            Parameter p = el.LookupParameter(paramName);
            if (IsPhaseParamMatch(p, value, op)) return true;

            ElementId typeId = el.GetTypeId();
            if (typeId != ElementId.InvalidElementId)
            {
                Element t = doc.GetElement(typeId);
                if (t != null && IsPhaseParamMatch(t.LookupParameter(paramName), value, op)) return true;
            }

            return false;
        }

        /// <summary>
        /// Compares the parameter's text form with the value. The text is AsString, then
        /// AsValueString, then a fallback text. One operator tests containment, two pairs of
        /// aliases give greater-than and less-than, and any other operator gives a case-insensitive
        /// equality test.
        /// </summary>
        private static bool IsPhaseParamMatch(Parameter p, string value, string op)
        {
            // Since && binds tighter than ||, this rejects a null parameter, or one that is both
            // read-only and has no storage.
            if (p == null || p.IsReadOnly && p.StorageType == StorageType.None) return false;
            string pStr = p.AsString() ?? p.AsValueString() ?? StringTable.dio();

            if (op == StringTable.dip())
                return pStr.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
            // Both sides must parse as numbers, otherwise the result is false. The parameter text
            // is parsed with the current culture and the target with the invariant culture. For
            // example, a parameter text of "3" against a value of "2.5" gives 3 > 2.5, which is
            // true.
            if (op == StringTable.diq() || op == StringTable.dir())
                return double.TryParse(pStr, out double pv) &&
                       double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out double target) &&
                       pv > target;
            if (op == StringTable.dis() || op == StringTable.dit())
                return double.TryParse(pStr, out double lpv) &&
                       double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out double ltarget) &&
                       lpv < ltarget;
            return pStr.Equals(value, StringComparison.OrdinalIgnoreCase);
        }

        // ── Helpers ───────────────────────────────────────────────────────────────────

        internal static BuiltInCategory? ParseCategory(string s)
        {
            // First tries the enum name case-insensitively, such as "ost_walls". Enum.TryParse
            // also accepts numeric strings.
            if (Enum.TryParse(s, true, out BuiltInCategory bic)) return bic;

            // Falls back to an alias table. Two aliases map to structural framing, and one entry
            // is a category given only by its numeric value. The table is rebuilt on each call.
            Dictionary<string, BuiltInCategory> map = new Dictionary<string, BuiltInCategory>(StringComparer.OrdinalIgnoreCase)
            {
                { StringTable.dgt(), BuiltInCategory.OST_Walls }, { StringTable.dgu(), BuiltInCategory.OST_Floors }, { StringTable.dgv(), BuiltInCategory.OST_Ceilings }, { StringTable.dgw(), BuiltInCategory.OST_Roofs },
                { StringTable.dgx(), BuiltInCategory.OST_Doors }, { StringTable.dgy(), BuiltInCategory.OST_Windows }, { StringTable.dgz(), BuiltInCategory.OST_Columns }, { StringTable.dha(), BuiltInCategory.OST_StructuralColumns },
                { StringTable.dhb(), BuiltInCategory.OST_StructuralFraming }, { StringTable.dhc(), BuiltInCategory.OST_StructuralFraming },
                { StringTable.dhd(), BuiltInCategory.OST_Rooms }, { StringTable.dhe(), BuiltInCategory.OST_MEPSpaces }, { StringTable.dhf(), BuiltInCategory.OST_Furniture },
                { StringTable.dhg(), BuiltInCategory.OST_PlumbingFixtures }, { StringTable.dhh(), BuiltInCategory.OST_MechanicalEquipment }, { StringTable.dhi(), BuiltInCategory.OST_ElectricalEquipment },
                { StringTable.dhj(), BuiltInCategory.OST_ElectricalFixtures }, { StringTable.dhk(), BuiltInCategory.OST_LightingFixtures }, { StringTable.dhl(), BuiltInCategory.OST_Stairs },
                { StringTable.dhm(), BuiltInCategory.OST_Ramps }, { StringTable.dhn(), (BuiltInCategory)(-2000175) }, { StringTable.dho(), BuiltInCategory.OST_GenericModel },
                { StringTable.dhp(), BuiltInCategory.OST_Casework }, { StringTable.dhq(), BuiltInCategory.OST_Site }, { StringTable.dhr(), BuiltInCategory.OST_Topography },
                { StringTable.dhs(), BuiltInCategory.OST_Grids }, { StringTable.dht(), BuiltInCategory.OST_Levels }, { StringTable.dhu(), BuiltInCategory.OST_Views }, { StringTable.dhv(), BuiltInCategory.OST_Sheets }
            };
            if (map.TryGetValue(s, out BuiltInCategory result)) return result;
            // A null result makes callers fall back to substring matching on category names.
            return null;
        }
    }
}
