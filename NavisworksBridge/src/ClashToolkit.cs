/*
 * Handles clash-detection requests against the active Navisworks document. Each public method
 * reads its arguments from a JSON request object, works on the document's clash tests and results,
 * and returns a JSON string with a success flag and either data or an error. Tests are found by
 * guid or display name through FindClashTest, and results by guid through FindClashResult. Both
 * walk nested result groups with ResultsOf. The summary and result-list handlers only enumerate,
 * while runs, status edits, comments and new tests go through TestsData edit calls. Grid and level
 * labels for each listed result come from ResolveGridLocation, which turns every failure into
 * nulls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NavisworksBridge
{
    /// <summary>Clash result enumeration and triage command handlers.</summary>
    internal static class ClashToolkit
    {
        // ---------------------------------------------------------------------
        // Enumeration & triage
        // ---------------------------------------------------------------------

        private static DocumentClash GetClash()
        {
            // Used by handlers that need only the clash part; handlers that also need units,
            // grids, models or selection fetch the Document themselves.
            return DocumentAccess.Active().GetClash();
        }

        /// <summary>
        /// Summarises every clash test in the active document: name, guid, status, tolerance, result
        /// counts by status, and how many results are still New or Active (actionable).
        /// </summary>
        public static string GetClashTestsSummary()
        {
            Document document = DocumentAccess.Active();
            DocumentClash clash = document.GetClash();
            // Both names come from the document's units: the symbol labels each test's tolerance,
            // and the name appears once in the reply.
            var (unitName, unitSymbol) = UnitsHelper.GetUnitNames(document);

            var tests = new List<object>();
            int totalUnassigned = 0;
            foreach (ClashTest test in clash.TestsData.Tests)
            {
                // Counts are keyed by status enum name, ignoring case, and only statuses that
                // occur appear; for example, results New, New, Approved give {New: 2, Approved: 1}
                // and unassigned 2.
                var byStatus = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                int unassigned = 0;
                foreach (SavedItem child in ResultsOf(test))
                {
                    if (child is not ClashResult r) continue;
                    string key = r.Status.ToString();
                    byStatus[key] = byStatus.TryGetValue(key, out int c) ? c + 1 : 1;
                    // Only New and Active count as actionable; other statuses such as Reviewed,
                    // Approved and Resolved do not.
                    if (r.Status == ClashResultStatus.New || r.Status == ClashResultStatus.Active) unassigned++;
                }
                totalUnassigned += unassigned;

                // resultCount walks the results a second time and counts every ClashResult, so it
                // equals the sum of the byStatus values.
                tests.Add(new
                {
                    testGuid = test.Guid.ToString(),
                    name = test.DisplayName,
                    status = test.Status.ToString(),
                    tolerance = test.Tolerance,
                    toleranceUnit = unitSymbol,
                    resultCount = ResultsOf(test).Count(),
                    byStatus,
                    unassigned,
                });
            }

            // totalUnassigned is the sum of the per-test unassigned counts across all tests.
            return JsonConvert.SerializeObject(new
            {
                success = true,
                testCount = tests.Count,
                totalUnassigned,
                units = unitName,
                unitSymbol,
                tests,
            });
        }

        /// <summary>
        /// Returns clash results for a test, with item identifiers, source files and the level/grid
        /// context of the grid intersection nearest to the clash point. Filterable by status and
        /// source application.
        /// </summary>
        public static string GetClashResults(JObject msg)
        {
            Document document = DocumentAccess.Active();
            DocumentClash clash = document.GetClash();
            var (unitName, unitSymbol) = UnitsHelper.GetUnitNames(document);

            // testName and testGuid are both optional here; FindClashTest takes whichever matches
            // first, and a success-false reply is returned when neither finds a test.
            string testName = msg["testName"]?.ToString();
            string testGuid = msg["testGuid"]?.ToString();
            // Defaults to 100 when the key is absent from the request.
            int maxResults = msg["maxResults"]?.Value<int>() ?? 100;
            string statusFilter = msg["status"]?.ToString();
            string sourceFilter = msg["sourceAppFilter"]?.ToString();

            ClashTest test = FindClashTest(clash, testName, testGuid);
            if (test == null)
            {
                return JsonConvert.SerializeObject(new { success = false, error = "Clash test not found." });
            }

            ClashResultStatus parsedStatus = default;
            // An empty or unparseable status leaves filtering off, so results of every status are
            // returned; Enum.TryParse also accepts a numeric value such as "1".
            bool filterByStatus = !string.IsNullOrWhiteSpace(statusFilter)
                && Enum.TryParse(statusFilter, ignoreCase: true, out parsedStatus);

            // Maps an item's instance guid to its source file name for this call only, so an item
            // appearing in many clashes is looked up once.
            var nameCache = new Dictionary<Guid, string>();
            var results = new List<object>();
            foreach (SavedItem child in ResultsOf(test))
            {
                if (child is not ClashResult r) continue;

                if (filterByStatus && r.Status != parsedStatus) continue;

                // Source types are computed before filtering because the source filter compares
                // against them; a missing composite item reports "unknown".
                string sourceApp1 = r.CompositeItem1 != null ? ItemJsonSerializer.GetSourceType(r.CompositeItem1) : "unknown";
                string sourceApp2 = r.CompositeItem2 != null ? ItemJsonSerializer.GetSourceType(r.CompositeItem2) : "unknown";

                // A result passes when either of its two items comes from the requested source
                // type, compared case-insensitively.
                if (!string.IsNullOrWhiteSpace(sourceFilter)
                    && !sourceApp1.Equals(sourceFilter, StringComparison.OrdinalIgnoreCase)
                    && !sourceApp2.Equals(sourceFilter, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Level / grid context comes from the grid intersection nearest to the clash point.
                var (level, grid) = ResolveGridLocation(document, r.Center);

                // Item name, file and id fields are null when that composite item is missing,
                // while the sourceApp fields fall back to "unknown".
                results.Add(new
                {
                    clashGuid = r.Guid.ToString(),
                    name = r.DisplayName,
                    status = r.Status.ToString(),
                    distance = r.Distance,
                    distanceUnit = unitSymbol,
                    center = new { x = r.Center.X, y = r.Center.Y, z = r.Center.Z, unit = unitSymbol },
                    item1 = r.CompositeItem1?.DisplayName,
                    item2 = r.CompositeItem2?.DisplayName,
                    sourceFile1 = SourceFileOf(r.CompositeItem1),
                    sourceFile2 = SourceFileOf(r.CompositeItem2),
                    instanceId1 = r.CompositeItem1?.InstanceGuid.ToString(),
                    instanceId2 = r.CompositeItem2?.InstanceGuid.ToString(),
                    sourceApp1,
                    sourceApp2,
                    level,
                    grid,
                });

                // Checked after adding, so the list stops once it holds maxResults entries;
                // resultCount in the reply is the returned count, not the test's total.
                if (results.Count >= maxResults) break;
            }

            return JsonConvert.SerializeObject(new
            {
                success = true,
                testName = test.DisplayName,
                testGuid = test.Guid.ToString(),
                resultCount = results.Count,
                units = unitName,
                unitSymbol,
                results,
            });

            // Local function sharing document and nameCache with the loop above; it returns null
            // for a missing item and caches whatever GetSourceFileName returns, including null.
            string SourceFileOf(ModelItem item)
            {
                if (item == null) return null;
                Guid key = item.InstanceGuid;
                if (nameCache.TryGetValue(key, out string cached)) return cached;
                string fileName = ModelItemLookup.GetSourceFileName(document, item);
                nameCache[key] = fileName;
                return fileName;
            }
        }

        // ---------------------------------------------------------------------
        // Run
        // ---------------------------------------------------------------------

        public static string RunClashTest(JObject msg)
        {
            // Finds the test by guid or name, runs it through TestsData, and reports the status
            // and result count read after the run call returns.
            DocumentClash clash = GetClash();
            ClashTest test = FindClashTest(clash,
                msg["testName"]?.ToString(),
                msg["testGuid"]?.ToString());
            if (test == null)
            {
                return JsonConvert.SerializeObject(new { success = false, error = "Clash test not found." });
            }

            // The run replaces the test's results, so a clash guid captured beforehand may no
            // longer resolve through FindClashResult.
            clash.TestsData.TestsRunTest(test);

            return JsonConvert.SerializeObject(new
            {
                success = true,
                testName = test.DisplayName,
                testGuid = test.Guid.ToString(),
                status = test.Status.ToString(),
                resultCount = ResultsOf(test).Count(),
            });
        }

        // ---------------------------------------------------------------------
        // Result status update
        // ---------------------------------------------------------------------

        public static string SetClashStatus(JObject msg)
        {
            DocumentClash clash = GetClash();
            string clashGuid = msg["clashGuid"]?.ToString();
            string statusStr = msg["status"]?.ToString();

            // Validation runs in order: both fields are required, then the status must parse into
            // ClashResultStatus, then the result must exist; each failure returns its own error.
            if (string.IsNullOrWhiteSpace(clashGuid) || string.IsNullOrWhiteSpace(statusStr))
            {
                return JsonConvert.SerializeObject(new { success = false, error = "clashGuid and status are required." });
            }
            if (!Enum.TryParse(statusStr, ignoreCase: true, out ClashResultStatus parsed))
            {
                return JsonConvert.SerializeObject(new { success = false, error = $"Invalid status: {statusStr}" });
            }

            ClashResult result = FindClashResult(clash, clashGuid);
            if (result == null)
            {
                return JsonConvert.SerializeObject(new { success = false, error = "Clash result not found." });
            }

            // The change goes through TestsData rather than a property setter, and the reply reads
            // Status back from the result afterwards.
            clash.TestsData.TestsEditResultStatus(result, parsed);

            return JsonConvert.SerializeObject(new
            {
                success = true,
                clashGuid = result.Guid.ToString(),
                status = result.Status.ToString(),
            });
        }

        // ---------------------------------------------------------------------
        // New clash test + comments
        // ---------------------------------------------------------------------

        /// <summary>
        /// Creates a new clash test comparing two selections. Source = clash.TestsData.TestsAddCopy.
        /// </summary>
        public static string CreateClashTest(JObject msg)
        {
            // The document is needed to resolve instance ids, and the clash part receives the new
            // test.
            Document doc = DocumentAccess.Active();
            DocumentClash clash = GetClash();

            string name = msg["name"]?.ToString();
            if (string.IsNullOrWhiteSpace(name))
            {
                return JsonConvert.SerializeObject(new { success = false, error = "name is required." });
            }

            // Both id lists are resolved against the document; an empty collection on either side
            // rejects the request before any test is built.
            ModelItemCollection selectionA = ModelItemLookup.ResolveItemIds(doc, msg["instanceIdsA"]);
            ModelItemCollection selectionB = ModelItemLookup.ResolveItemIds(doc, msg["instanceIdsB"]);
            if (selectionA.Count == 0 || selectionB.Count == 0)
            {
                return JsonConvert.SerializeObject(new
                {
                    success = false,
                    error = "instanceIdsA and instanceIdsB must each resolve to at least one item.",
                });
            }

            // Tolerance defaults to 0.01 when the key is absent.
            double tolerance = msg["tolerance"]?.Value<double>() ?? 0.01;

            var test = new ClashTest
            {
                DisplayName = name,
                Tolerance = tolerance,
            };
            // Selections are copied into the new test's SelectionA and SelectionB before it is
            // added; the reply gives only the name, which later calls pass to FindClashTest.
            test.SelectionA.Selection.CopyFrom(selectionA);
            test.SelectionB.Selection.CopyFrom(selectionB);

            clash.TestsData.TestsAddCopy(test);

            return JsonConvert.SerializeObject(new
            {
                success = true,
                testName = name,
                tolerance,
                selectionACount = selectionA.Count,
                selectionBCount = selectionB.Count,
                message = $"Clash test '{name}' created. Run it with navisworks.clash.run_clash_test.",
            });
        }

        public static string AddClashComment(JObject msg)
        {
            DocumentClash clash = GetClash();
            string clashGuid = msg["clashGuid"]?.ToString();
            string text = msg["text"]?.ToString();
            if (string.IsNullOrWhiteSpace(clashGuid) || string.IsNullOrWhiteSpace(text))
            {
                return JsonConvert.SerializeObject(new { success = false, error = "clashGuid and text are required." });
            }

            ClashResult result = FindClashResult(clash, clashGuid);
            if (result == null)
            {
                return JsonConvert.SerializeObject(new { success = false, error = "Clash result not found." });
            }

            string statusStr = msg["status"]?.ToString();
            CommentStatus status = CommentStatus.New;
            // An absent status keeps New; a status that is present but does not parse rejects the
            // request instead of falling back.
            if (!string.IsNullOrWhiteSpace(statusStr) && !Enum.TryParse(statusStr, ignoreCase: true, out status))
            {
                return JsonConvert.SerializeObject(new { success = false, error = $"Invalid comment status: {statusStr}" });
            }

            // The author falls back to a fixed default string when the request omits one.
            string author = msg["author"]?.ToString() ?? "JalraRel";
            var comment = new Comment(text, status, author);
            // Comments are edited as a whole collection: the current ones are copied, the new one
            // appended, and the full set handed to TestsEditResultComments, so earlier comments
            // stay.
            CommentCollection comments = result.Comments.CreateCopy();
            comments.Add(comment);
            clash.TestsData.TestsEditResultComments(result, comments);

            return JsonConvert.SerializeObject(new
            {
                success = true,
                clashGuid = result.Guid.ToString(),
                commentCount = result.Comments.Count,
                message = "Comment added.",
            });
        }

        /// <summary>
        /// Re-runs a clash test after a model/geometry/location fix, then reports whether the SAME two
        /// items still clash.
        /// <para>
        /// Identify the item pair from either <c>item1InstanceId</c> + <c>item2InstanceId</c> (preferred
        /// -- they come from a prior clash_results read), or <c>clashGuid</c> (captured before the fix,
        /// read while it still existed). <c>testName</c>/<c>testGuid</c> optionally select the test;
        /// otherwise the test the original clash belonged to is used.
        /// </para>
        /// <para>
        /// Each clash re-run mints a brand-new result GUID, so identity is matched by the pair of item
        /// instance GUIDs.
        /// </para>
        /// </summary>
        public static string VerifyClashFix(JObject msg)
        {
            DocumentClash clash = GetClash();

            string item1Id = msg["item1InstanceId"]?.ToString();
            string item2Id = msg["item2InstanceId"]?.ToString();
            string testName = msg["testName"]?.ToString();
            string testGuid = msg["testGuid"]?.ToString();

            // Item ids take priority when both are given; clashGuid is consulted only if either id
            // is missing, and then both ids are overwritten from the looked-up result.
            if ((string.IsNullOrWhiteSpace(item1Id) || string.IsNullOrWhiteSpace(item2Id)))
            {
                string clashGuid = msg["clashGuid"]?.ToString();
                if (string.IsNullOrWhiteSpace(clashGuid))
                {
                    return JsonConvert.SerializeObject(new
                    {
                        success = false,
                        error = "Provide item1InstanceId + item2InstanceId, or clashGuid (captured before the fix).",
                    });
                }
                ClashResult lookup = FindClashResult(clash, clashGuid);
                if (lookup == null)
                {
                    return JsonConvert.SerializeObject(new
                    {
                        success = false,
                        error = "clashGuid not found — it may already be stale. Pass item1InstanceId/item2InstanceId directly instead.",
                    });
                }
                // Either id comes back null if the stored result lacks that composite item, which
                // the check below then reports.
                item1Id = lookup.CompositeItem1?.InstanceGuid.ToString();
                item2Id = lookup.CompositeItem2?.InstanceGuid.ToString();
                ClashTest lookupTest = FindTestOfResult(clash, lookup);
                if (lookupTest != null)
                {
                    // ??= fills only null values, so a test named in the request takes precedence
                    // over the test the result was found in.
                    testName ??= lookupTest.DisplayName;
                    testGuid ??= lookupTest.Guid.ToString();
                }
            }

            if (string.IsNullOrWhiteSpace(item1Id) || string.IsNullOrWhiteSpace(item2Id))
            {
                return JsonConvert.SerializeObject(new
                {
                    success = false,
                    error = "Could not resolve both clashing items.",
                });
            }

            // When ids are passed directly and no test is named, name and guid are both null and
            // the lookup fails here.
            ClashTest test = FindClashTest(clash, testName, testGuid);
            if (test == null)
            {
                return JsonConvert.SerializeObject(new
                {
                    success = false,
                    error = "Clash test not found — provide testName or testGuid.",
                });
            }

            // Re-run the test so the fixed geometry is what gets compared.
            clash.TestsData.TestsRunTest(test);

            // Search the fresh results for ONE whose two items match the pair, in either order.
            ClashResult match = null;
            // Guids are compared as strings ignoring case, so ids must use the hyphenated
            // Guid.ToString form; for example, pair (A, B) also matches a result listing B as item
            // 1 and A as item 2.
            foreach (SavedItem child in ResultsOf(test))
            {
                if (child is not ClashResult r) continue;
                string a = r.CompositeItem1?.InstanceGuid.ToString();
                string b = r.CompositeItem2?.InstanceGuid.ToString();
                bool forward = string.Equals(a, item1Id, StringComparison.OrdinalIgnoreCase)
                               && string.Equals(b, item2Id, StringComparison.OrdinalIgnoreCase);
                bool reversed = string.Equals(a, item2Id, StringComparison.OrdinalIgnoreCase)
                                && string.Equals(b, item1Id, StringComparison.OrdinalIgnoreCase);
                if (forward || reversed)
                {
                    match = r;
                    break;
                }
            }

            // Whether a clash remains and the re-run result it matched are reported together.
            bool stillPresent = match != null;
            // Both follow-up fields are null when no match was found, that is, when the fix holds.
            string followUpClashGuid = match != null ? match.Guid.ToString() : null;
            string followUpStatus = match != null ? match.Status.ToString() : null;
            string message = stillPresent
                ? "These two items still clash after re-running the test — the fix did not resolve it (or the model wasn't re-synced)."
                : "No clash found between these two items after re-running the test — the fix is confirmed against real geometry.";

            return JsonConvert.SerializeObject(new
            {
                success = true,
                testName = test.DisplayName,
                testGuid = test.Guid.ToString(),
                item1InstanceId = item1Id,
                item2InstanceId = item2Id,
                clashStillPresent = stillPresent,
                followUpClashGuid,
                followUpStatus,
                message,
            });
        }

        // ---------------------------------------------------------------------
        // Isolation
        // ---------------------------------------------------------------------

        /// <summary>
        /// Hides everything except the two items of a clash result and selects them.
        /// </summary>
        public static string IsolateClashItems(JObject msg)
        {
            Document document = DocumentAccess.Active();
            DocumentClash clash = GetClash();
            string clashGuid = msg["clashGuid"]?.ToString();
            if (string.IsNullOrWhiteSpace(clashGuid))
            {
                return JsonConvert.SerializeObject(new { success = false, error = "clashGuid is required." });
            }

            ClashResult result = FindClashResult(clash, clashGuid);
            if (result == null)
            {
                return JsonConvert.SerializeObject(new { success = false, error = "Clash result not found." });
            }

            // Collects up to two items; a result missing both leaves the collection empty, and
            // then everything ends up hidden and nothing is selected.
            var items = new ModelItemCollection();
            if (result.CompositeItem1 != null) items.Add(result.CompositeItem1);
            if (result.CompositeItem2 != null) items.Add(result.CompositeItem2);

            // Clearing any earlier hiding first means the blanket hide starts from a known state.
            document.Models.ResetAllHidden();
            document.Models.SetHidden(document.Models.RootItemDescendantsAndSelf, true);
            // Unhiding happens after the blanket hide; reversing these two calls would leave the
            // pair hidden. Ancestors are unhidden too so the pair is actually visible.
            var visible = new ModelItemCollection();
            foreach (ModelItem item in items) visible.AddRange(item.AncestorsAndSelf);
            document.Models.SetHidden(visible, false);
            // Selection is set to the pair itself, not its ancestors, and isolatedCount reports
            // that pair count, from 0 to 2.
            document.CurrentSelection.CopyFrom(items);

            return JsonConvert.SerializeObject(new
            {
                success = true,
                clashGuid = result.Guid.ToString(),
                isolatedCount = items.Count,
            });
        }

        // ---------------------------------------------------------------------
        // Internals
        // ---------------------------------------------------------------------

        internal static IEnumerable<SavedItem> ResultsOf(GroupItem group)
        {
            // Flattens nested group folders under a test recursively, yielding ClashResult
            // children depth-first and skipping any other item kinds.
            foreach (SavedItem child in group.Children)
            {
                if (child is ClashResult) yield return child;
                else if (child is GroupItem sub)
                {
                    foreach (SavedItem nested in ResultsOf(sub)) yield return nested;
                }
            }
        }

        /// <summary>
        /// Full scan of every test's results, comparing Guid values directly; returns null when the
        /// result belongs to no test.
        /// </summary>
        private static ClashTest FindTestOfResult(DocumentClash clash, ClashResult result)
        {
            foreach (ClashTest test in clash.TestsData.Tests)
            {
                foreach (SavedItem child in ResultsOf(test))
                {
                    if (child is ClashResult r && r.Guid == result.Guid)
                    {
                        return test;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the grid intersection nearest to a point (active grid system first, otherwise the
        /// closest across all systems) and returns its level and intersection labels.
        /// </summary>
        private static (string Level, string Grid) ResolveGridLocation(Document document, Point3D point)
        {
            // The outer try turns any failure, including reading document.Grids, into (null,
            // null), so a clash result without grid context still lists.
            try
            {
                var grids = document.Grids;
                if (grids == null) return (null, null);

                GridIntersection intersection = null;
                GridSystem activeSystem = grids.ActiveSystem;
                // The active system's nearest intersection is used as it is, even if another
                // system has a closer one; the scan below runs only when there is no active system
                // or it yields nothing.
                if (activeSystem != null)
                {
                    try { intersection = activeSystem.ClosestIntersection(point); }
                    catch { intersection = null; }
                }

                if (intersection == null)
                {
                    double bestDistance = double.MaxValue;
                    foreach (GridSystem system in grids.Systems)
                    {
                        GridIntersection candidate;
                        try { candidate = system.ClosestIntersection(point); }
                        catch { candidate = null; }
                        if (candidate == null) continue;

                        Point3D position = candidate.Position;
                        double dx = position.X - point.X;
                        double dy = position.Y - point.Y;
                        double dz = position.Z - point.Z;
                        // Squared distance is enough to compare candidates and skips the square
                        // root; for example, an intersection at (3, 4, 0) from a point at the
                        // origin scores 25.
                        double distance = dx * dx + dy * dy + dz * dz;
                        if (distance < bestDistance)
                        {
                            bestDistance = distance;
                            intersection = candidate;
                        }
                    }
                }

                if (intersection == null) return (null, null);

                string level = null;
                string grid = null;
                // Formatted strings are tried first, with 0 as the second argument, and each
                // fallback runs only when its formatted text is empty or whitespace; every call is
                // guarded separately so one failure does not lose the other label.
                try { level = intersection.FormatLevelDisplayString(point, 0d); } catch { }
                try { grid = intersection.FormatIntersectionDisplayString(point, 0d); } catch { }
                if (string.IsNullOrWhiteSpace(level))
                {
                    try { level = intersection.Level?.DisplayName; } catch { }
                }
                if (string.IsNullOrWhiteSpace(grid))
                {
                    try { grid = intersection.DisplayName; } catch { }
                }

                // Whitespace-only labels become null so the JSON carries no value rather than
                // blanks.
                return (string.IsNullOrWhiteSpace(level) ? null : level,
                        string.IsNullOrWhiteSpace(grid) ? null : grid);
            }
            catch
            {
                return (null, null);
            }
        }

        /// <summary>
        /// Each test is checked for a guid match and then a name match, both case-insensitive, and
        /// the first test satisfying either is returned; null or empty arguments are skipped, so
        /// with both empty the result is null.
        /// </summary>
        private static ClashTest FindClashTest(DocumentClash clash, string name, string guid)
        {
            foreach (ClashTest t in clash.TestsData.Tests)
            {
                if (!string.IsNullOrEmpty(guid)
                    && t.Guid.ToString().Equals(guid, StringComparison.OrdinalIgnoreCase))
                {
                    return t;
                }
                if (!string.IsNullOrEmpty(name)
                    && t.DisplayName.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return t;
                }
            }
            return null;
        }

        /// <summary>
        /// Searches the results of every test, comparing the guid against Guid.ToString's
        /// hyphenated form ignoring case, and returns the first match or null.
        /// </summary>
        private static ClashResult FindClashResult(DocumentClash clash, string guid)
        {
            foreach (ClashTest test in clash.TestsData.Tests)
            {
                foreach (SavedItem child in ResultsOf(test))
                {
                    if (child is ClashResult r
                        && r.Guid.ToString().Equals(guid, StringComparison.OrdinalIgnoreCase))
                    {
                        return r;
                    }
                }
            }
            return null;
        }
    }
}
