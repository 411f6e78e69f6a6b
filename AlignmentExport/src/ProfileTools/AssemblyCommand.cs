/*
 * Creates or rebuilds a Civil 3D assembly from a JSON request and returns a JSON result string.
 * CreateAssembly reads the request, forwards a specially encoded name to corridor creation, or
 * otherwise finds an existing assembly by name and either clears it in place or erases and
 * recreates it. BuildPairedChain then splits the components into a right and a left list and
 * imports one stock subassembly per entry, attaching the first of each side to the baseline crown
 * and each later one to a connector on the previous subassembly. Most Civil API members are
 * reached through reflection, with each lookup falling back to another route and appending what
 * happened to one shared log list that is returned in the response. All objects are opened through
 * the caller's transaction, so nothing here commits or aborts it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Assembly = Autodesk.Civil.DatabaseServices.Assembly;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using Exception = System.Exception;

using JalraRel.C3D.Automation.Pipes;
namespace JalraRel.C3D.Automation.Commands.AssemblyCmds
{
    /// <summary>
    /// Stateless helpers: every method receives the transaction plus the lists it writes to, and
    /// nothing is kept between calls.
    /// </summary>
    internal static class AssemblyCommand
    {
        /// <summary>
        /// create_assembly — creates or rebuilds an assembly in Civil 3D.
        ///
        /// Accepts:
        ///   { "assemblyName": "TypicalSection", "components": [ { component objects } ],
        ///     "replaceAssembly": false, "reposition": false, "insertionX": 0, "insertionY": 0 }
        ///   assemblyName and components may also come from the request data.
        ///   An assemblyName of the form __CREATE_CORRIDOR__|corridor|alignment|assembly|profile
        ///   is forwarded to corridor creation.
        ///
        /// Each component object:
        ///   { "subassemblyCode": "BasicLane", "side": "right", "width": 3.5, "cutSlope": 2, "fillSlope": 4 }
        ///
        /// Side values: "right", "left", "both" (default: "both")
        /// </summary>
        public static string CreateAssembly( Transaction a, Database b, PipeRequest c )
        {
            // An empty or missing RawJson leaves d null, so every later d?[...] lookup yields null
            // and falls through to the request's Data or to a default; malformed JSON throws here
            // and leaves the command with no JSON result.
            JObject d = string.IsNullOrEmpty( c.RawJson ) ? null : JObject.Parse ( c.RawJson );
            // Name lookup order is RawJson, then Data, then the request's AlignmentName; it throws
            // only when all three are null, so an empty string in RawJson is accepted as the name
            // and wins.
            string e = d?[ "assemblyName" ]?.Value <string> () ??
                       c.Data?[ "assemblyName" ]?.Value <string> () ??
                       ( c.AlignmentName ?? throw new Exception ( "assemblyName required" ) );
            // Checked before components are required, so a corridor request needs no components
            // array. Example: "__CREATE_CORRIDOR__|C1|AL1|Typical|FG" splits into five parts
            // giving corridor C1, alignment AL1, assembly Typical and profile FG; parts after the
            // fifth are ignored.
            if ( e.StartsWith ( "__CREATE_CORRIDOR__", StringComparison.OrdinalIgnoreCase ) ) {
                string[] sep = e.Split ( '|' );
                // Fewer than five parts returns a failure JSON instead of throwing, so the caller
                // still gets a parseable reply.
                if ( sep.Length < 5 ) {
                    return JsonConvert.SerializeObject ( new { success = false, error = new[] { "CORR_CREATE_HOOK_V1 bad encoding — need __CREATE_CORRIDOR__|corridor|alignment|assembly|profile" } } );
                }
                // The request object is changed in place with the decoded corridor fields and
                // handed to CorridorWizardCommand.Run, whose string is returned unchanged.
                c.CorridorAction = "create_corridor";
                c.CorridorName = sep[ 1 ].Trim ();
                c.AlignmentName = sep[ 2 ].Trim ();
                c.AssemblyNames = new[] { sep[ 3 ].Trim () };
                c.ProfileName = sep[ 4 ].Trim ();
                return CorridorWizardCommand.Run ( a, b, c );
            }
            // "as JArray" means a components value that is not an array counts as missing and
            // falls through to Data, then to the exception.
            JArray f = d?[ "components" ] as JArray ?? ( c.Data?[ "components" ] as JArray ) ??
                       throw new Exception ( "components array required" );
            CivilDocument g = CivilApplication.ActiveDocument ??
                              throw new Exception ( "CivilApplication.ActiveDocument is null — no active drawing." );
            // h collects the human-readable log returned as "log"; k collects one record per
            // component returned as "components".
            var h = new List<string> ();
            var k = new List<object> ();
            // Both flags are read only from RawJson and default to false when absent or when
            // RawJson is empty.
            bool l = d?[ "replaceAssembly" ]?.Value <bool> () ?? false;
            bool p = d?[ "reposition" ]?.Value <bool> () ?? false;
            ObjectId t;
            string v;
            Point3d u;
            // Returns the first non-erased assembly whose name matches case-insensitively, or
            // ObjectId.Null; the null case sends control to the create branch.
            ObjectId r = FindAssemblyByName ( a, g, e );
            // Update-in-place keeps the same object and handle. Without reposition, u is the
            // current base point (X 0, lowest Y of the extents), which is what the response and
            // the label receive.
            if ( !r.IsNull && !l ) {
                t = r; v = "update_in_place";
                u = GetAssemblyBasePoint ( a, t );
                h.Add ( $"Updating assembly '{e}' in place (handle {t.Handle}) — subassemblies rebuilt, object preserved." );
                // Repositioning runs before the subassemblies are cleared, so the extents used for
                // the current base point still include the old subassemblies.
                if ( p ) {
                    // The auto-stack point is computed over all assemblies, this one included.
                    // Example: if this assembly is the lowest with its bottom at Y = -3.2, the
                    // target is Y = -83.2 and the move below shifts it down by 80.
                    u = ResolveInsertionPoint ( d, a, g, 80.0, h );
                    RepositionAssembly ( a, t, u, h );
                }
                // Removes all existing subassemblies and trims groups to two, so BuildPairedChain
                // starts from an empty assembly that keeps its identity.
                ClearAssemblySubassemblies ( a, t, h );
            } else {
                // With replaceAssembly true every assembly carrying this name is erased, not only
                // the first one found.
                if ( !r.IsNull ) {
                    int w = EraseAssembliesByName ( a, g, e, h );
                    h.Add ( $"replaceAssembly=true: erased {w} existing '{e}' before recreate." );
                }
                v = "create";
                // The erased assemblies are skipped by the auto-stack scan because it ignores
                // erased entities, so the new assembly is placed relative to the remaining ones.
                u = ResolveInsertionPoint ( d, a, g, 80.0, h );
                try {
                    if ( g.AssemblyCollection == null ) throw new Exception ( "civDoc.AssemblyCollection is null" );
                    // The new assembly is created at u with the requested name; the numeric value
                    // 1 is cast to AssemblyType as given.
                    t = g.AssemblyCollection.Add ( e, (AssemblyType) 1, u );
                    h.Add ( $"Created new assembly '{e}'." );
                } catch ( Exception z ) {
                    // Only the message is kept in the rethrown exception, and because it escapes
                    // CreateAssembly the caller gets no JSON result for this failure.
                    throw new Exception ( $"AssemblyCollection.Add failed: {z.Message}" );
                }
            }
            // Chain errors are only logged, so the response still reports success = true; the
            // inner exception message is preferred because reflection invocations wrap the real
            // error in a TargetInvocationException.
            try { BuildPairedChain ( a, t, g, f, k, h ); } catch ( Exception x ) { h.Add ( $"BuildPairedChain error: {x.InnerException?.Message ?? x.Message}" ); }
            string label = null;
            // The label is written after the chain is built, with the mode and insertion point
            // chosen above; any failure leaves assemblyLabel null in the response.
            try { label = AssemblyLabelWriter.WriteAssemblyLabel ( a, b, t, e, u, v, h ); } catch ( Exception by ) { h.Add ( $"Assembly label: {by.InnerException?.Message ?? by.Message}" ); }
            // componentsAdded is the count of records in k, which includes components recorded
            // with ok = false, so it counts attempts rather than successful attachments.
            return JsonConvert.SerializeObject ( new {
                success = true,
                operation = "create_assembly",
                mode = v,
                assemblyName = e,
                assemblyHandle = t.Handle.ToString (),
                assemblyLabel = label,
                insertionPoint = new { x = u.X, y = u.Y, z = u.Z },
                componentsAdded = k.Count,
                components = k,
                log = h
            } );
        }

        /// <summary>
        /// Walks the whole AssemblyCollection inside the caller's transaction; any exception during
        /// the walk is swallowed and reported as ObjectId.Null, which the caller treats as "no such
        /// assembly" and creates a new one.
        /// </summary>
        private static ObjectId FindAssemblyByName(Transaction a, CivilDocument b, string c)
        {
            try {
                foreach (ObjectId id in b.AssemblyCollection) {
                    Assembly asm = a.GetObject (id, OpenMode.ForRead) as Assembly;
                    if (asm == null || asm.IsErased) continue;
                    if (string.Equals (asm.Name, c, StringComparison.OrdinalIgnoreCase)) return id;
                }
            } catch { }
            return ObjectId.Null;
        }

        /// <summary>
        /// Works in two passes: matching ids are gathered first and erased afterwards, so the
        /// collection is not changed while it is enumerated. Returns how many were actually erased;
        /// a failed scan still erases whatever was gathered before the failure.
        /// </summary>
        private static int EraseAssembliesByName(Transaction a, CivilDocument b, string c, List<string> d)
        {
            List<ObjectId> e = new List<ObjectId> ();
            try {
                // Enumerate AssemblyCollection directly
                foreach (ObjectId id in b.AssemblyCollection) {
                    Assembly asm = a.GetObject (id, OpenMode.ForRead) as Assembly;
                    if (asm == null || asm.IsErased) continue;
                    if (string.Equals (asm.Name, c, StringComparison.OrdinalIgnoreCase))
                        e.Add (id);
                }
            }
            catch (System.Exception ex) { d.Add ("Erase-scan warning: " + ex.Message); }
            int f = 0;
            foreach (ObjectId id2 in e) {
                try {
                    Assembly asm2 = a.GetObject (id2, OpenMode.ForWrite) as Assembly;
                    // Only objects that open as Assembly and are not already erased are counted,
                    // so the returned number can be lower than the number of ids gathered.
                    if (asm2 != null && !asm2.IsErased) { asm2.Erase (true); f++; }
                }
                catch (System.Exception ex) { d.Add ($"Erase failed for {id2.Handle}: {ex.Message}"); }
            }
            return f;
        }

        /// <summary>
        /// The base point used for in-place updates: X and Z forced to 0, Y the bottom of the
        /// geometric extents. Example: extents with MinPoint (-12.5, -3.2) give (0, -3.2, 0); a
        /// non-entity or an extents failure gives the origin.
        /// </summary>
        private static Point3d GetAssemblyBasePoint(Transaction a, ObjectId b)
        {
            try
            {
                Entity asmEnt = a.GetObject ( b, OpenMode.ForRead ) as Entity;
                if ( asmEnt == null ) return Point3d.Origin;
                Extents3d ext = asmEnt.GeometricExtents;
                return new Point3d ( 0, ext.MinPoint.Y, 0 );
            }
            catch { return Point3d.Origin; }
        }

        /// <summary>
        /// Moves the whole assembly so that its base point lands on the target c; failures are
        /// logged, not thrown, so CreateAssembly carries on with the clear step.
        /// </summary>
        private static void RepositionAssembly(Transaction a, ObjectId b, Point3d c, List<string> d)
        {
            try
            {
                Entity e = a.GetObject ( b, OpenMode.ForWrite ) as Entity;
                if ( e == null ) return;
                // Read from the extents before the move, in the same transaction where the entity
                // is already open for write.
                Point3d f = GetAssemblyBasePoint ( a, b );
                // Example: current base (0, -3.2) and target (0, -83.2) give a displacement of (0,
                // -80, 0).
                Vector3d g = c - f;
                // A displacement shorter than 1e-6 is treated as already in place, so no transform
                // and no log entry are made.
                if ( g.Length < 0.000001 ) return;
                e.TransformBy ( Matrix3d.Displacement ( g ) );
                d.Add ( $"Repositioned assembly to ({c.X:F1}, {c.Y:F1})." );
            }
            catch ( Exception ex ) { d.Add ( $"Reposition failed: {ex.Message}" ); }
        }

        /// <summary>
        /// Empties an existing assembly before rebuild: gathers subassembly ids from every group
        /// plus any unassigned ones, removes each through RemoveSubassembly(ObjectId) when that
        /// member exists, erases it directly otherwise, then trims the groups. A non-Assembly id
        /// returns without logging.
        /// </summary>
        private static void ClearAssemblySubassemblies(Transaction a, ObjectId b, List<string> c)
        {
            Assembly d = a.GetObject ( b, OpenMode.ForWrite ) as Assembly;
            if ( d == null ) return;
            var e = new List<ObjectId> ();
            CollectGroupSubassemblyIds ( a, d, e );
            // Also remove any free subassemblies that didn't get
            // assigned to a group (they won't appear in Groups[].GetSubassemblyIds).
            try {
                // Looked up by reflection with an empty parameter list; when absent or throwing,
                // only group-assigned subassemblies are cleared.
                var unassignedMethod = d.GetType ().GetMethod ( "GetUnassignedSubassemblyIds",
                    BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null );
                System.Collections.IEnumerable unassigned = unassignedMethod?.Invoke ( d, null ) as System.Collections.IEnumerable;
                if ( unassigned != null )
                    foreach ( object u in unassigned )
                        if ( u is ObjectId uid && !uid.IsNull ) e.Add ( uid );
            } catch { }
            // The RemoveSubassembly overload is chosen by signature, a single ObjectId parameter;
            // f stays null when no such overload exists and every id then takes the erase route.
            var f = d.GetType ().GetMethods ( BindingFlags.Public | BindingFlags.Instance )
                      .FirstOrDefault ( m =>
                          m.Name == "RemoveSubassembly" &&
                          m.GetParameters ().Length == 1 &&
                          m.GetParameters ()[ 0 ].ParameterType == typeof ( ObjectId ) );
            int g = 0;
            // Distinct prevents a second removal attempt when an id appears both in a group and in
            // the unassigned list.
            foreach ( ObjectId id in e.Distinct () ) {
                if ( id.IsNull ) continue;
                bool ok = false;
                if ( f != null ) {
                    try { f.Invoke ( d, new object[] { id } ); ok = true; g++; }
                    catch { }
                }
                // Reached when the remove overload is missing or threw for this id; g counts
                // successes from either route.
                if ( !ok ) {
                    try {
                        // Direct entity erase as fallback for unassigned subs
                        DBObject subObj = a.GetObject ( id, OpenMode.ForWrite );
                        if ( subObj != null && !subObj.IsErased ) { subObj.Erase ( true ); g++; }
                    } catch ( Exception ex ) { c.Add ( $"  Clear sub {id.Handle}: {ex.Message}" ); }
                }
            }
            c.Add ( $"Cleared {g} subassembly(ies) from assembly before rebuild." );
            // Called after the subassemblies are gone, so pruning removes empty groups here and
            // only needs to drop the group objects.
            PruneExtraGroups ( d, c );
        }

        // Removes groups beyond the 2 side chains (one Right, one Left).
        // Always removes the last (newest) group until exactly 2 remain.
        private static void PruneExtraGroups(Assembly a, List<string> b)
        {
            try
            {
                // A null Groups collection leaves the assembly as is.
                AssemblyGroupCollection groups = a.Groups;
                if ( groups == null ) return;
                // Same RemoveSubassembly lookup as in ClearAssemblySubassemblies; when missing,
                // subassemblies of a pruned group are left for the group removal alone to handle.
                MethodInfo e = a.GetType ().GetMethods ( BindingFlags.Public | BindingFlags.Instance )
                                .FirstOrDefault ( m =>
                                    m.Name == "RemoveSubassembly" &&
                                    m.GetParameters ().Length == 1 &&
                                    m.GetParameters ()[ 0 ].ParameterType == typeof ( ObjectId ) );
                int f = 0;
                // Loop removing last group until exactly 2 remain
                while ( groups.Count > 2 )
                {
                    // Each pass takes the current last group. Example: with four groups the groups
                    // at index 3 then index 2 are removed, f ends at 2 and two remain; with two or
                    // fewer nothing changes.
                    AssemblyGroup g = groups[ groups.Count - 1 ];
                    foreach ( ObjectId id in g.GetSubassemblyIds () )
                    {
                        if ( id.IsNull ) continue;
                        // Per-subassembly failures are swallowed so one bad id does not stop the
                        // group from being removed.
                        try { if ( e != null ) e.Invoke ( a, new object[] { id } ); } catch { }
                    }
                    groups.Remove ( g );
                    f++;
                }
                // Logged only when something was pruned, so a clean assembly adds no entry.
                if ( f > 0 ) b.Add ( $"Pruned {f} stale assembly group(s); kept {groups.Count} side chain(s)." );
            }
            catch ( Exception ex ) { b.Add ( "Prune groups: " + ex.Message ); }
        }

        /// <summary>
        /// Appends every non-null subassembly id of every group to c; an exception ends the walk
        /// silently and keeps the ids gathered so far.
        /// </summary>
        private static void CollectGroupSubassemblyIds(Transaction a, Assembly b, List<ObjectId> c)
        {
            try
            {
                foreach ( AssemblyGroup g in b.Groups )
                    foreach ( ObjectId id in g.GetSubassemblyIds () )
                        if ( !id.IsNull ) c.Add ( id );
            }
            catch { }
        }

        /// <summary>
        /// Returns the requested point when either insertionX or insertionY is present, otherwise
        /// stacks below all existing assemblies by the spacing d.
        /// </summary>
        private static Point3d ResolveInsertionPoint(JObject a, Transaction b, CivilDocument c, double d, List<string> e)
        {
            double? f = a?[ "insertionX" ]?.Value<double?>();
            double? g = a?[ "insertionY" ]?.Value<double?>();
            // Presence, not value, decides: "insertionX": 0 counts as a request and gives (0, 0,
            // 0). With only insertionY = -50 the point is (0, -50, 0).
            if ( f.HasValue || g.HasValue )
            {
                Point3d pt = new Point3d ( f ?? 0, g ?? 0, 0 );
                e.Add ( $"Insertion point (requested): ({pt.X:F1}, {pt.Y:F1})" );
                return pt;
            }
            // h starts at 0, so the stack point is never higher than Y = -d once any assembly
            // exists, even if all assemblies sit above the X axis.
            double h = 0;
            int k = 0;
            try
            {
                foreach ( ObjectId id in c.AssemblyCollection )
                {
                    try
                    {
                        Entity ent = b.GetObject ( id, OpenMode.ForRead ) as Entity;
                        if ( ent == null || ent.IsErased ) continue;
                        // The count is taken before the extents are read, so an assembly whose
                        // extents throw still counts as existing but does not lower h.
                        k++;
                        Extents3d ext = ent.GeometricExtents;
                        h = Math.Min ( h, ext.MinPoint.Y );
                    }
                    catch { }
                }
            }
            catch { }
            // Example: assemblies with bottoms at -3.2 and -95 give h = -95 and, with d = 80, Y =
            // -175; with no assemblies the point is the origin.
            double l = k == 0 ? 0 : ( h - d );
            Point3d p = new Point3d ( 0, l, 0 );
            e.Add ( $"Insertion point (auto-stack): ({p.X:F1}, {p.Y:F1}) — {k} existing, spacing {d}" );
            return p;
        }

        /// <summary>
        /// Builds both side chains on the assembly b: parses components into right and left lists,
        /// finds the point-taking AddSubassembly overload and the crown points once, adds each
        /// side's entries in order through AddChainedSubassembly, trims the groups and logs what
        /// the assembly holds afterwards.
        /// </summary>
        private static void BuildPairedChain(Transaction a, ObjectId b, CivilDocument c, JArray d, List<object> e, List<string> f)
        {
            // g holds the right-side entries and h the left-side ones, each as code, element name,
            // width, cut slope and fill slope.
            var g = new List<(string code, string elem, double w, double cs, double fs)> ();
            var h = new List<(string code, string elem, double w, double cs, double fs)> ();
            foreach ( JToken t in d )
            {
                // Non-object entries in the array are skipped silently.
                if ( !( t is JObject u ) ) continue;
                // Missing side means both; any other value such as "center" matches neither list,
                // so that component is dropped without a log entry.
                string v = u[ "side" ]?.Value <string> ()?.ToLowerInvariant () ?? "both";
                // The code comes from subassemblyCode, then code; the element name defaults to the
                // code and is what the chaining and daylight checks look at.
                string w = u[ "subassemblyCode" ]?.Value <string> () ?? u[ "code" ]?.Value <string> () ?? "";
                string x = u[ "element" ]?.Value <string> () ?? w;
                // A width that is not numeric makes Value<double> throw, which aborts the whole
                // build; CreateAssembly catches and logs it.
                double y = u[ "width" ] != null ? u[ "width" ].Value <double> () : GetDefaultWidth ( w );
                double z = u[ "cutSlope" ] != null ? u[ "cutSlope" ].Value <double> () : 2.0;
                double fill = u[ "fillSlope" ] != null ? u[ "fillSlope" ].Value <double> () : 4.0;
                // Blank codes are dropped after parsing, so they never reach the lists.
                if ( string.IsNullOrWhiteSpace ( w ) ) continue;
                // A "both" entry is added to both lists, producing two separate subassemblies, one
                // per side.
                if ( v == "right" || v == "both" ) g.Add ( (w, x, y, z, fill) );
                if ( v == "left" || v == "both" ) h.Add ( (w, x, y, z, fill) );
            }
            // Find the AddSubassembly(ObjectId, <Civil point>) overload
            Type assemblyType = ( a.GetObject ( b, OpenMode.ForRead ) as Assembly )?.GetType ();
            // methAddAtPos is the AddSubassembly overload whose second parameter is neither
            // Point3d nor int; its parameter type becomes pointClrType, which later filters
            // connector objects and builds points. Both stay null when the assembly does not open
            // as Assembly or no such overload exists.
            MethodInfo methAddAtPos = null;
            Type pointClrType = null;
            if ( assemblyType != null )
                foreach ( MethodInfo m in assemblyType.GetMethods ( BindingFlags.Public | BindingFlags.Instance )
                             .Where ( mi => mi.Name == "AddSubassembly" ) ) {
                    var pi = m.GetParameters ();
                    if ( pi.Length == 2 && pi[ 0 ].ParameterType == typeof ( ObjectId ) ) {
                        var pt2 = pi[ 1 ].ParameterType;
                        if ( pt2 != typeof ( Point3d ) && pt2 != typeof ( int ) ) {
                            methAddAtPos = m; pointClrType = pt2; break;
                        }
                    }
                }
            // MirrorSubassembly(ObjectId) availability (reported only)
            MethodInfo methMirror = assemblyType?.GetMethods ( BindingFlags.Public | BindingFlags.Instance )
                .FirstOrDefault ( mi =>
                    mi.Name == "MirrorSubassembly" &&
                    mi.GetParameters ().Length == 1 &&
                    mi.GetParameters ()[ 0 ].ParameterType == typeof ( ObjectId ) );
            // The mirror method is only reported in the log; nothing below calls it.
            f.Add ( $"API: AddSubassembly(ObjectId,Point)={methAddAtPos != null}  MirrorSubassembly={methMirror != null}" );
            // Extract the Crown connectors BEFORE adding any subassemblies
            object crownRightPt = null, crownLeftPt = null;
            // Crown points are read while the assembly is still empty, so connectors created by
            // later adds cannot be picked up as the crown.
            if ( methAddAtPos != null && pointClrType != null ) {
                crownRightPt = GetBaselineCrownPoint ( a, b, true, pointClrType, f );
                crownLeftPt = GetBaselineCrownPoint ( a, b, false, pointClrType, f );
                f.Add ( $"Crown hooks: Right={crownRightPt != null} Left={crownLeftPt != null}" );
            }
            // Supplies a constructor and X/Y fields for pointClrType; all three are null when
            // pointClrType is null.
            var (ctor, fCivX, fCivY) = ResolvePointFactory ( pointClrType );
            // Chain each side's subassemblies, each one attached to the previous one.
            int i = 0;
            ObjectId lastAdded = ObjectId.Null;
            // i is the 1-based sequence used in names and logs. The previous element passed is the
            // list entry before this one, for example g[1].elem when i = 3, whether or not that
            // entry attached.
            foreach ( var (code, elem, w, cs, fs) in g ) {
                i++;
                ObjectId nextRight = AddChainedSubassembly ( a, b, c, code, elem, w, "right", i, lastAdded,
                    ObjectId.Null, crownRightPt, methAddAtPos, pointClrType, ctor, fCivX, fCivY, e, f, cs, fs, i > 1 ? g[ i - 2 ].elem : null );
                // A null result (no mapping, failed import, assembly not opened) keeps the earlier
                // subassembly as the anchor for the next entry.
                if ( !nextRight.IsNull ) lastAdded = nextRight;
            }
            // The left chain keeps its own counter and anchor, so its first entry starts from the
            // left crown point just as the right one does.
            int j = 0;
            ObjectId lastAddedLeft = ObjectId.Null;
            foreach ( var (code, elem, w, cs, fs) in h ) {
                j++;
                ObjectId nextLeft = AddChainedSubassembly ( a, b, c, code, elem, w, "left", j, lastAddedLeft,
                    ObjectId.Null, crownLeftPt, methAddAtPos, pointClrType, ctor, fCivX, fCivY, e, f, cs, fs, j > 1 ? h[ j - 2 ].elem : null );
                if ( !nextLeft.IsNull ) lastAddedLeft = nextLeft;
            }
            // Keep only the two side chains
            Assembly asmPrune = a.GetObject ( b, OpenMode.ForWrite ) as Assembly;
            if ( asmPrune != null ) PruneExtraGroups ( asmPrune, f );
            // Diagnostic: what did AddSubassembly actually put in each group?
            try {
                DBObject dbgObj = a.GetObject ( b, OpenMode.ForRead );
                Type dbgType = dbgObj.GetType ();
                var dbgGroups = dbgType.GetProperty ( "Groups", BindingFlags.Public | BindingFlags.Instance )?.GetValue ( dbgObj ) as System.Collections.IEnumerable;
                var unassignedMeth = dbgType.GetMethod ( "GetUnassignedSubassemblyIds",
                    BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null );
                if ( unassignedMeth != null ) {
                    var unassigned = unassignedMeth.Invoke ( dbgObj, null ) as System.Collections.IEnumerable;
                    var unList = unassigned?.Cast<object>().ToList ();
                    f.Add ( $"  Unassigned subs: {unList?.Count ?? 0}" );
                }
                if ( dbgGroups != null ) {
                    int gi = 0;
                    foreach ( object grp in dbgGroups ) {
                        if ( grp == null ) continue;
                        gi++;
                        var gt = grp.GetType ();
                        string gName = gt.GetProperty ( "Name" )?.GetValue ( grp )?.ToString () ?? $"G{gi}";
                        string gSide = ( gt.GetProperty ( "Side" ) ?? gt.GetProperty ( "GroupSide" ) )?.GetValue ( grp )?.ToString () ?? "?";
                        var subIds = gt.GetMethod ( "GetSubassemblyIds", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null );
                        if ( subIds != null ) {
                            var ids = ( subIds.Invoke ( grp, null ) as System.Collections.IEnumerable )?.Cast<object>().Select ( x => x?.ToString () ?? "?" ).ToList () ?? new List<string> ();
                            f.Add ( $"  Group[{gi}] '{gName}' Side={gSide}: {ids.Count} subs" );
                        }
                    }
                    f.Add ( $"  TotalGroups: {gi}" );
                }
            } catch ( Exception ex ) { f.Add ( "  FinalDiag: " + ex.Message ); }
        }

        /// <summary>
        /// Imports one stock subassembly and attaches it by the first route that works: the
        /// explicit crown point for a side's first entry, a connector of the previous subassembly
        /// for later entries, then a crown connector index or a point just off the baseline, then
        /// plain AddSubassembly. Afterwards it sets Side, Width or the daylight slopes, records the
        /// outcome in parent and returns the imported id.
        /// </summary>
        private static ObjectId AddChainedSubassembly(
            Transaction a, ObjectId b, CivilDocument c,
            string code, string elem, double w, string side,
            int seq, ObjectId prevAdded, ObjectId afterSub,
            object crownPoint, MethodInfo methAddAtPos, Type pointClrType,
            ConstructorInfo ctor, FieldInfo fCivX, FieldInfo fCivY,
            List<object> parent, List<string> diag,
            double cutSlope = 2.0, double fillSlope = 4.0,
            string prevElemCode = null)
        {
            // Plain lanes are imported as the superelevation (AOR) lane.
            bool isPlainLane = code.Equals ( "Lane", StringComparison.OrdinalIgnoreCase ) ||
                               code.Equals ( "BasicLane", StringComparison.OrdinalIgnoreCase );
            // Plain lanes are redirected to the superelevation lane key; any other code uses its
            // own mapping.
            var map = GetSubassemblyMapping ( isPlainLane ? "lanesuperelevationaor" : code ) ?? GetSubassemblyMapping ( code );
            // An unmapped code is recorded with ok = false and returns ObjectId.Null, so the
            // caller keeps its previous anchor.
            if ( map == null )
            {
                diag.Add ( $"No mapping for '{code}' ({elem})." );
                parent.Add ( new { code, elem, id = "null", side, width = w, ok = false } );
                return ObjectId.Null;
            }
            // Temporary name: token, sequence, side initial, then four hex digits of
            // DateTime.Ticks mod 10000, which is at most 270F. Example: LaneAOR, seq 1, right,
            // ticks ending in 4660 give "LaneAOR_1_R_1234".
            string tempName = $"{map.Value.civToken}_{seq}_{side[ 0 ].ToString ().ToUpper ()}_{DateTime.Now.Ticks % 10000:X4}";
            // Names longer than 31 characters are cut to 31, which can drop part of the tick
            // suffix.
            if ( tempName.Length > 31 ) tempName = tempName.Substring ( 0, 31 );
            ObjectId subId;
            try
            {
                // Imported at the origin; the attach calls below decide where it ends up.
                subId = c.SubassemblyCollection.ImportStockSubassembly ( tempName, map.Value.stockKey, Point3d.Origin );
            }
            catch ( Exception ex )
            {
                diag.Add ( $"Import '{code}' failed: {ex.Message}" );
                parent.Add ( new { code, elem, id = "null", side, width = w, ok = false } );
                return ObjectId.Null;
            }

            // Preset Side before adding
            bool isRight = side == "right";
            // Side is written before the add as well as after it, so the subassembly already
            // carries its side while being attached.
            TryPresetSubassemblySideBeforeAdd ( a, subId, isRight, diag );

            // Reopened for write on every call; within one transaction this returns the already
            // opened assembly.
            Assembly asmBte = a.GetObject ( b, OpenMode.ForWrite ) as Assembly;
            if ( asmBte == null ) { diag.Add ( "Cannot open assembly." ); return ObjectId.Null; }

            bool added = false;

            // First subassembly of a side: attach at the Crown point
            if ( !added && prevAdded == ObjectId.Null && crownPoint != null && methAddAtPos != null ) {
                int gb = 0; try { var gs = asmBte.Groups; gb = gs == null ? 0 : gs.Cast<object> ().Count (); } catch { }
                try {
                    methAddAtPos.Invoke ( asmBte, new object[] { subId, crownPoint } );
                    int ga = 0; try { var gs = asmBte.Groups; ga = gs == null ? 0 : gs.Cast<object> ().Count (); } catch { }
                    diag.Add ( $"  {code} {side} seq=1 → Crown{( isRight ? "Right" : "Left" )} explicit (groups {gb}→{ga})" );
                    added = true;
                } catch ( Exception ex ) {
                    diag.Add ( $"  Crown{( isRight ? "Right" : "Left" )} explicit failed: {ex.InnerException?.Message ?? ex.Message}" );
                }
            }

            // Later subassemblies: chain to a connector of the previous one
            if ( !added && prevAdded != ObjectId.Null && methAddAtPos != null && pointClrType != null ) {
                // Try the connector code matching the previous element first, then the outermost connector
                string connCode = !string.IsNullOrWhiteSpace ( prevElemCode ) ? GetChainConnectorCode ( prevElemCode ) : null;
                // The code chosen from the previous element is tried first. Example: a previous
                // element "BasicCurbAndGutter" looks for "Back_Curb"; with no element name or no
                // hit, the outermost connector is used.
                object pt = !string.IsNullOrWhiteSpace ( connCode )
                    ? GetConnectorByCode ( a, prevAdded, connCode, pointClrType, diag )
                    : null;
                if ( pt == null )
                    pt = GetOutermostConnectorPoint ( a, prevAdded, isRight, pointClrType, diag );
                // When no connector is found, added stays false and this later entry falls through
                // to the last-resort add below.
                if ( pt != null ) {
                    try {
                        methAddAtPos.Invoke ( asmBte, new object[] { subId, pt } );
                        diag.Add ( $"  {code} {side} seq={seq} → chained to prev connector OK" );
                        added = true;
                    } catch ( Exception ex ) {
                        diag.Add ( $"  chain to prev failed: {ex.InnerException?.Message ?? ex.Message}" );
                    }
                }
            }

            // First subassembly without a Crown point: connector index, then a position just off the baseline
            if ( !added && prevAdded == ObjectId.Null && methAddAtPos != null && pointClrType != null ) {
                // A crown connector index is tried first; a failure or a -1 index moves on to a
                // point 0.01 to the right or left of the baseline.
                int connIdx = GetBaselineCrownConnectorIndex ( asmBte, isRight, diag );
                if ( connIdx >= 0 && TryAddAtConnector ( asmBte, subId, connIdx, diag ) ) {
                    diag.Add ( $"  {code} {side} seq=1 → Crown connector index {connIdx}" );
                    added = true;
                } else {
                    double xFallback = isRight ? 0.01 : -0.01;
                    // Returns null when neither the constructor nor the X/Y fields can build a
                    // point, which skips the position route.
                    object pt = MakeCivilPoint ( xFallback, 0.0, ctor, pointClrType, fCivX, fCivY, diag );
                    if ( pt != null ) {
                        try {
                            methAddAtPos.Invoke ( asmBte, new object[] { subId, pt } );
                            diag.Add ( $"  {code} {side} seq=1 → position route X={xFallback:F2}" );
                            added = true;
                        } catch ( Exception ex ) {
                            diag.Add ( $"  position route failed: {ex.InnerException?.Message ?? ex.Message}" );
                        }
                    }
                }
            }

            // First entry of a side with every explicit route failed: plain AddSubassembly lets
            // the assembly choose where to attach.
            if ( !added && prevAdded == ObjectId.Null ) {
                int gb2 = 0; try { var gs2 = asmBte.Groups; gb2 = gs2 == null ? 0 : gs2.Cast<object> ().Count (); } catch { }
                try {
                    asmBte.AddSubassembly ( subId );
                    int ga = 0; try { var gs2 = asmBte.Groups; ga = gs2 == null ? 0 : gs2.Cast<object> ().Count (); } catch { }
                    diag.Add ( $"  {code} {side} seq=1 → Crown default/fallback (groups {gb2}→{ga})" );
                    added = true;
                } catch ( Exception ex2 ) {
                    diag.Add ( $"  Crown default failed: {ex2.Message}" );
                }
            }
            // Last resort for any entry, including later ones whose chaining failed; a failure
            // here leaves added false.
            if ( !added ) {
                try {
                    asmBte.AddSubassembly ( subId );
                    diag.Add ( $"  {code} {side} seq={seq} → Crown fallback [chain failed]" );
                    added = true;
                } catch ( Exception ex2 ) {
                    diag.Add ( $"  Crown fallback failed: {ex2.Message}" );
                }
            }

            // Post-add: set Side + Params (Width or CutSlope/FillSlope)
            if ( added && subId != ObjectId.Null ) {
                // Side is written as 0 for right and 1 for left, matching how ParseSide and
                // GetGroupSideName read those values.
                long sv = isRight ? 0L : 1L;
                SetParamValue ( a, subId, "ParamsLong", "Side", sv, diag );
                // Daylight is detected by "daylight" anywhere in the element name or code.
                // Daylight entries get no Width; all others get Width even when it came from the
                // default.
                bool isDaylight = elem.IndexOf ( "daylight", StringComparison.OrdinalIgnoreCase ) >= 0 ||
                                  code.IndexOf ( "daylight", StringComparison.OrdinalIgnoreCase ) >= 0;
                if ( !isDaylight )
                    SetParamValue ( a, subId, "ParamsDouble", "Width", w, diag );
                // Write the Side property on the subassembly entity
                try {
                    // Writes the entity's Side property too, parsing "Right"/"Left" into the
                    // property's enum type when it is an enum.
                    DBObject dbj = a.GetObject ( subId, OpenMode.ForWrite );
                    string nSide = isRight ? "Right" : "Left";
                    PropertyInfo pSide = dbj?.GetType().GetProperty ( "Side", BindingFlags.Public | BindingFlags.Instance );
                    if ( pSide != null && pSide.CanWrite ) {
                        object val = pSide.PropertyType.IsEnum
                            ? Enum.Parse ( pSide.PropertyType, nSide, true ) : (object)nSide;
                        pSide.SetValue ( dbj, val );
                        diag.Add ( $"  Side property set to '{nSide}'" );
                    }
                } catch ( Exception exS ) { diag.Add ( $"  Side prop set: {exS.Message}" ); }
                // Slopes are written under two name spellings; a name the subassembly lacks is
                // only logged by SetParamValue. Example: defaults give cut 2:1 and fill 4:1.
                if ( isDaylight ) {
                    SetParamValue ( a, subId, "ParamsDouble", "CutSlope", cutSlope, diag );
                    SetParamValue ( a, subId, "ParamsDouble", "FillSlope", fillSlope, diag );
                    // Also try alternate param name variants
                    SetParamValue ( a, subId, "ParamsDouble", "Cut_Slope", cutSlope, diag );
                    SetParamValue ( a, subId, "ParamsDouble", "Fill_Slope", fillSlope, diag );
                    diag.Add ( $"  Daylight slopes: cut={cutSlope}:1, fill={fillSlope}:1" );
                }
            }

            // Records ok = added and the handle of the imported subassembly even when attaching
            // failed.
            parent.Add ( new { code, elem, id = subId == ObjectId.Null ? "null" : subId.Handle.ToString (), side, width = w, ok = added } );
            return subId;
        }

        // Get connector point by code string (not outermost)
        // Used to chain subassemblies: e.g. Lane.ETW → next subassembly
        private static object GetConnectorByCode(Transaction a, ObjectId subId, string code, Type pointClrType, List<string> diag)
        {
            // Matching is case-insensitive in the comparison below, so the code is used as passed.
            var codeUp = code; // match case-insensitively
            // A null id or unknown point type returns null, which makes the caller try the
            // outermost connector instead.
            if (subId == ObjectId.Null || pointClrType == null) return null;
            try {
                DBObject dbj = a.GetObject(subId, OpenMode.ForRead);
                // The subassembly's Points property supplies the connector objects; without an
                // enumerable there is no match.
                var asmProp = dbj?.GetType().GetProperty("Points", BindingFlags.Public | BindingFlags.Instance);
                var allPts = asmProp?.GetValue(dbj);
                if (allPts is not System.Collections.IEnumerable asmPts) {
                    diag.Add($"  GetConnectorByCode: no Points property on sub {subId.Handle}"); return null;
                }
                // Collect all point entries of matching type
                var typed = new List<object>();
                // Only objects of exactly pointClrType are considered, the same type the
                // point-taking AddSubassembly overload accepts.
                foreach (var pt in asmPts) {
                    if (pt == null) continue;
                    if (pointClrType == null || pt.GetType() == pointClrType)
                        typed.Add(pt);
                }
                // Builds a log line listing each connector's codes and offset, read from Offset or
                // else X.
                var diagCodes = new List<string>();
                foreach (var t3 in typed) {
                    var tt = t3.GetType();
                    object off = (tt.GetProperty("Offset") ?? tt.GetProperty("X"))?.GetValue(t3);
                    diagCodes.Add($"[{String.Join(",", GetPointCodes(t3, tt))}]@{off:F2}");
                }
                if (diagCodes.Count > 0) diag.Add($"  Sub {subId.Handle} connectors: {String.Join(" ", diagCodes)}");
                // Find by Code (case-insensitive contains), preferring the largest |Offset|
                object found = null;
                double foundOffset = 0;
                bool hasDirect = false;
                // A point matches when any of its codes contains the searched code, so "ETW" also
                // matches longer codes containing it; among matches the largest absolute offset
                // wins. Example: ETW points at 0, 3.5 and -3.6 give -3.6.
                foreach (object pt in typed) {
                    Type ptType = pt.GetType();
                    if (GetPointCodes(pt, ptType).Any(x => x.IndexOf(codeUp, StringComparison.OrdinalIgnoreCase) >= 0)) {
                        double ptOffset = 0;
                        var offProp = ptType.GetProperty("Offset") ?? ptType.GetProperty("X");
                        if (offProp != null) { try { ptOffset = Convert.ToDouble(offProp.GetValue(pt)); } catch { } }
                        // The first match is always taken because hasDirect is still false; later
                        // matches replace it only with a strictly larger absolute offset.
                        if (!hasDirect || Math.Abs(ptOffset) > Math.Abs(foundOffset)) {
                            found = pt; foundOffset = ptOffset; hasDirect = true;
                        }
                    }
                }
                if (hasDirect) {
                    diag.Add($"  GetConnectorByCode: '{codeUp}' → Offset={foundOffset:F3}");
                    return found;
                }
                diag.Add($"  GetConnectorByCode: '{codeUp}' not found on sub {subId.Handle}");
                return null;
            } catch (Exception ex) { diag.Add($"  GetConnectorByCode: {ex.Message}"); return null; }
        }

        /// <summary>
        /// Codes come from a public Codes property, or from the non-public m_pCodes field when the
        /// property is absent or yields nothing; null entries are skipped and an empty list means
        /// no codes were found.
        /// </summary>
        private static List<string> GetPointCodes(object pt, Type ptType)
        {
            var codes = new List<string>();
            var cp = ptType.GetProperty("Codes", BindingFlags.Public | BindingFlags.Instance);
            if (cp != null) {
                if (cp.GetValue(pt) is System.Collections.IEnumerable ce)
                    foreach (var c in ce) if (c != null) codes.Add(c.ToString());
            }
            if (codes.Count == 0) {
                var fi = ptType.GetField("m_pCodes", BindingFlags.NonPublic | BindingFlags.Instance);
                if (fi != null && fi.GetValue(pt) is System.Collections.IEnumerable fl)
                    foreach (var c in fl) if (c != null) codes.Add(c.ToString());
            }
            return codes;
        }

        /// <summary>
        /// Offset comes from the first double among X, Station and Offset on the m_pProxy object,
        /// else from Position.X; 0 is returned both for a real offset of 0 and when nothing could
        /// be read.
        /// </summary>
        private static double GetPointOffset(object pt, Type ptType)
        {
            if (pt == null || ptType == null) return 0;
            try {
                var fiProxy = ptType.GetField("m_pProxy", BindingFlags.NonPublic | BindingFlags.Instance);
                if (fiProxy != null) {
                    var proxy = fiProxy.GetValue(pt);
                    if (proxy != null) {
                        foreach (string nm in new[] { "X", "Station", "Offset" }) {
                            var p = proxy.GetType().GetProperty(nm);
                            if (p != null) { var v = p.GetValue(proxy); if (v is double dv) return dv; }
                        }
                    }
                }
                var pi = ptType.GetProperty("Position", BindingFlags.Public | BindingFlags.Instance);
                if (pi?.GetValue(pt) is Point3d p3) return p3.X;
            } catch { }
            return 0;
        }

        // Reads "Right"/"Left" (or "0"/"1") from a side text.
        private static void ParseSide(string text, out bool isRight, out bool isLeft)
        {
            // Both flags can be true when the text contains both words; a null text throws, which
            // is why callers pass "" for null.
            isRight = text.IndexOf("Right", StringComparison.OrdinalIgnoreCase) >= 0;
            isLeft = text.IndexOf("Left", StringComparison.OrdinalIgnoreCase) >= 0;
            // Numeric text is read only when neither word appears: "0" means right and "1" means
            // left; anything else leaves both false.
            if (!isRight && !isLeft) {
                if (text == "0") { isRight = true; return; }
                if (text == "1") isLeft = true;
            }
        }

        /// <summary>
        /// Returns the group's side as text from Side, GroupSide or AssemblySide: enum values by
        /// name, 0 and 1 (int or long) as Right and Left, other values via ToString, and "" when
        /// nothing is available.
        /// </summary>
        private static string GetGroupSideName(object grp)
        {
            if (grp == null) return "";
            Type gt = grp.GetType();
            PropertyInfo sp = gt.GetProperty("Side") ?? gt.GetProperty("GroupSide") ?? gt.GetProperty("AssemblySide");
            if (sp == null) return "";
            object val = sp.GetValue(grp);
            if (val == null) return "";
            if (val.GetType().IsEnum) return Enum.GetName(val.GetType(), val) ?? val.ToString();
            if (val is int iv) {
                if (iv == 1) return "Left";
                if (iv == 0) return "Right";
                return iv.ToString();
            }
            if (val is long lv) {
                if (lv == 0L) return "Right";
                if (lv == 1L) return "Left";
                return lv.ToString();
            }
            return val.ToString();
        }

        /// <summary>
        /// Finds a way to build a pointClrType instance: the first constructor, public or not, with
        /// two parameters of the same type, and the X/Y fields m_dX/m_dY or m_X/m_Y. A null type
        /// returns all nulls.
        /// </summary>
        private static (ConstructorInfo ctor, FieldInfo x, FieldInfo y) ResolvePointFactory(Type pt)
        {
            ConstructorInfo ctor = null;
            FieldInfo x = null, y = null;
            if ( pt == null ) return (null, null, null);
            foreach ( var c in pt.GetConstructors ( BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance ) )
            {
                var pars = c.GetParameters ();
                if ( pars.Length == 2 && pars[ 0 ].ParameterType == pars[ 1 ].ParameterType )
                {
                    ctor = c;
                    break;
                }
            }
            // Fields m_dX/m_dY, fallback m_X/m_Y.
            x = pt.GetField ( "m_dX", BindingFlags.NonPublic | BindingFlags.Instance ) ??
                pt.GetField ( "m_X", BindingFlags.NonPublic | BindingFlags.Instance );
            y = pt.GetField ( "m_dY", BindingFlags.NonPublic | BindingFlags.Instance ) ??
                pt.GetField ( "m_Y", BindingFlags.NonPublic | BindingFlags.Instance );
            return (ctor, x, y);
        }

        /// <summary>
        /// Writes Side as the parameter (0 right, 1 left) and, when writable, as the entity
        /// property, before the subassembly is attached; failures are logged only.
        /// </summary>
        private static void TryPresetSubassemblySideBeforeAdd(Transaction a, ObjectId b, bool c, List<string> d)
        {
            try
            {
                long e = c ? 0L : 1L;
                SetParamValue ( a, b, "ParamsLong", "Side", e, d );
                DBObject f = a.GetObject ( b, OpenMode.ForWrite );
                string g = c ? "Right" : "Left";
                PropertyInfo h = f?.GetType().GetProperty ( "Side", BindingFlags.Public | BindingFlags.Instance );
                if ( h != null && h.CanWrite ) {
                    object k = h.PropertyType.IsEnum ? Enum.Parse ( h.PropertyType, g, true ) : g;
                    h.SetValue ( f, k ); d.Add ( $"  pre-add Side = '{g}'" );
                }
            }
            catch ( Exception ex ) { d.Add ( $"  TryPresetSubassemblySideBeforeAdd: {ex.Message}" ); }
        }

        // Sets <propName>[<paramName>].Value on the subassembly (e.g. ParamsDouble["Width"]).
        private static void SetParamValue(Transaction a, ObjectId b, string propName, string paramName, object value, List<string> diag)
        {
            try {
                // Opened for write because the parameter value is set on an object reached from
                // it.
                DBObject editor = a.GetObject(b, OpenMode.ForWrite);
                if (editor == null) return;
                Type editorType = editor.GetType();
                // propName names a collection property such as ParamsLong or ParamsDouble; a
                // missing or null collection ends the call with a log line.
                PropertyInfo paramsProp = editorType.GetProperty(propName, BindingFlags.Public | BindingFlags.Instance);
                if (paramsProp == null) {
                    diag.Add("    " + propName + " prop not found on " + editorType.Name);
                    return;
                }
                object paramsObj = paramsProp.GetValue(editor);
                if (paramsObj == null) {
                    diag.Add("    " + propName + " is null");
                    return;
                }
                // Requires a string indexer; when missing, the available indexer signatures are
                // logged so the right form can be seen in the output.
                MethodInfo getItem = paramsObj.GetType().GetMethod("get_Item", BindingFlags.Public | BindingFlags.Instance,
                    null, new[] { typeof(string) }, null);
                if (getItem == null) {
                    var indexers = paramsObj.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .Where(m => m.Name == "get_Item")
                        .Select(m => "get_Item(" + string.Join(",", m.GetParameters().Select(pp => pp.ParameterType.Name)) + ")")
                        .ToList();
                    diag.Add($"    {propName} indexers: [{string.Join("|", indexers)}]");
                    return;
                }
                object param;
                try {
                    // An unknown parameter name usually surfaces as an exception from the indexer,
                    // which is logged and ends the call.
                    param = getItem.Invoke(paramsObj, new object[] { paramName });
                } catch (Exception exItem) {
                    diag.Add($"    {propName}[{paramName}] not found: {exItem.InnerException?.Message ?? exItem.Message}");
                    return;
                }
                if (param == null) {
                    diag.Add($"    {propName}[{paramName}] = null");
                    return;
                }
                PropertyInfo valueProp = param.GetType().GetProperty("Value", BindingFlags.Public | BindingFlags.Instance);
                if (valueProp == null || !valueProp.CanWrite) {
                    diag.Add($"    {propName}[{paramName}].Value not writable");
                    return;
                }
                // The value is converted to the parameter's own type. Example: 3.5 to a double
                // stays 3.5, and 0L to a long stays 0; an impossible conversion throws and is
                // logged by the outer catch.
                object converted = Convert.ChangeType(value, valueProp.PropertyType);
                valueProp.SetValue(param, converted);
                diag.Add($"    {propName}[{paramName}] = {converted} ✓");
            } catch (Exception ex) { diag.Add($"    SetParam {propName}[{paramName}]: {ex.InnerException?.Message ?? ex.Message}"); }
        }

        // Connector code on the previous element that the next subassembly attaches to.
        private static string GetChainConnectorCode(string elemCode)
        {
            // Checks are ordered, so the first word found wins. Example: "CurbSidewalk" gives
            // Back_Curb; "CycleTrack" gives Sidewalk_Out; null, empty or any other name gives ETW.
            string s = (elemCode ?? "").ToLowerInvariant();
            if (s.Contains("curb")) return "Back_Curb";
            if (s.Contains("sidewalk")) return "Sidewalk_Out";
            if (s.Contains("cycle")) return "Sidewalk_Out";
            if (s.Contains("daylight")) return "Daylight";
            return "ETW";
        }

        /// <summary>
        /// Logs the assembly's public methods, its first 30 properties and every group's name and
        /// side, then returns the first object of pointClrType found in a group matching the
        /// requested side, or null.
        /// </summary>
        private static object GetAssemblyGroupCrownPoint(Assembly asm, bool isRight, Type pointClrType, List<string> diag)
        {
            try {
                Type asmType = asm.GetType();
                PropertyInfo groupsProp = asmType.GetProperty("Groups", BindingFlags.Public | BindingFlags.Instance);
                if (groupsProp == null) { diag.Add("  Assembly.Groups not found"); return null; }
                if (!(groupsProp.GetValue(asm) is System.Collections.IEnumerable groups)) { diag.Add("  Assembly.Groups is null"); return null; }
                var groupInfo = new List<string>();
                foreach (object grp in groups) {
                    Type gt = grp.GetType();
                    PropertyInfo nameProp = gt.GetProperty("Name") ?? gt.GetProperty("GroupName");
                    PropertyInfo sideProp = gt.GetProperty("Side") ?? gt.GetProperty("GroupSide");
                    groupInfo.Add($"{nameProp?.GetValue(grp)}/{sideProp?.GetValue(grp)}");
                }
                var methods = asmType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(m => !m.IsSpecialName)
                    .Select(m => m.Name + "(" + string.Join(",", m.GetParameters().Select(pp => pp.ParameterType.Name)) + ")")
                    .Distinct()
                    .OrderBy(s => s)
                    .ToList();
                diag.Add("  Asm methods: [" + string.Join("|", methods) + "]");
                var props = asmType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Select(pp => pp.PropertyType.Name + " " + pp.Name)
                    .ToList();
                diag.Add("  Asm props: [" + string.Join("|", props.Take(30)) + "]");
                diag.Add("  Groups: [" + string.Join("|", groupInfo) + "]");
                foreach (object grp in groups) {
                    Type gt = grp.GetType();
                    PropertyInfo sideProp = gt.GetProperty("Side") ?? gt.GetProperty("GroupSide");
                    if (sideProp != null) {
                        ParseSide(sideProp.GetValue(grp)?.ToString() ?? "", out bool sideRight, out bool sideLeft);
                        // "&&" binds tighter than "||": a group is skipped when its side text
                        // lacks the wanted side. A group with no side property is searched for
                        // both sides.
                        if (isRight && !sideRight || !isRight && !sideLeft) continue;
                    }
                    // Each name is tried as a property, then as a parameterless method; the first
                    // object of pointClrType in any collection is returned.
                    foreach (string nm in new[] { "Points", "Connectors", "PointCollection", "GetPoints", "GetConnectors" }) {
                        System.Collections.IEnumerable items = null;
                        PropertyInfo pp = gt.GetProperty(nm, BindingFlags.Public | BindingFlags.Instance);
                        if (pp != null) items = pp.GetValue(grp) as System.Collections.IEnumerable;
                        if (items == null) {
                            MethodInfo mi = gt.GetMethod(nm, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                            if (mi != null) items = mi.Invoke(grp, null) as System.Collections.IEnumerable;
                        }
                        if (items == null) continue;
                        foreach (object item in items) {
                            if (item != null && item.GetType() == pointClrType) {
                                diag.Add($"  {(isRight ? "R" : "L")} Group Crown Point found via '{nm}'");
                                return item;
                            }
                        }
                    }
                    // Logged when a matching group yields no point, listing up to 15 of its
                    // properties.
                    diag.Add($"  {(isRight ? "R" : "L")} Group found but no Point collection — props: [{string.Join("|", gt.GetProperties().Select(pp => pp.PropertyType.Name + " " + pp.Name).Take(15))}]");
                }
                return null;
            } catch (Exception ex) {
                diag.Add("  GetAssemblyGroupCrownPoint: " + ex.Message);
                return null;
            }
        }

        // Picks the connector of a subassembly that the next one chains to:
        // preferred edge codes first, then the last free non-crown connector, then the last free one.
        private static object GetOutermostConnectorPoint(Transaction a, ObjectId subId, bool isRight, Type pointClrType, List<string> diag)
        {
            try {
                DBObject dbj = a.GetObject(subId, OpenMode.ForRead);
                Type subType = dbj?.GetType();
                if (subType == null) return null;
                System.Collections.IEnumerable points = null;
                // Each name is tried as a property, then as a parameterless method, and the first
                // non-null enumerable ends the search.
                foreach (string nm in new[] { "Points", "PointCollection", "Connectors", "GetPoints", "GetConnectors" }) {
                    PropertyInfo pp = subType.GetProperty(nm, BindingFlags.Public | BindingFlags.Instance);
                    if (pp != null) {
                        points = pp.GetValue(dbj) as System.Collections.IEnumerable;
                        if (points != null) { diag.Add("  Points from prop '" + nm + "'"); break; }
                    }
                    MethodInfo mi = subType.GetMethod(nm, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                    if (mi != null) {
                        points = mi.Invoke(dbj, null) as System.Collections.IEnumerable;
                        if (points != null) { diag.Add("  Points from method '" + nm + "'"); break; }
                    }
                }
                // With no connector collection the subassembly's first 20 property names are
                // logged and null is returned.
                if (points == null) {
                    var subProps = subType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                        .Select(pp => pp.PropertyType.Name + " " + pp.Name)
                        .ToList();
                    diag.Add("  Subassembly props: [" + string.Join("|", subProps.Take(20)) + "]");
                    return null;
                }
                // Codes in priority order: an earlier entry wins even when a later code sits
                // further out; the side's own crown code is the last choice.
                string[] preferred = { "ETW", "EOP", "EP", "Edge", "Back_Curb", "BackCurb", "Sidewalk_Out", "Back_Sidewalk",
                                       "Gutter", "Toe", "Hinge_Cut", "Hinge_Fill", isRight ? "Crown_Right" : "Crown_Left" };
                // Codes that mark the inner end of a subassembly, including the opposite side's
                // crown; these are avoided in the fallback step.
                string[] crownCodes = { "Crown", "Baseline", "Centerline", isRight ? "Crown_Left" : "Crown_Right" };
                var conns = new List<(object pt, string[] codes, double offset, bool connected)>();
                bool proxyLogged = false;
                foreach (object pt in points) {
                    if (pt == null) continue;
                    Type ptType = pt.GetType();
                    bool connected = false;
                    PropertyInfo connProp = ptType.GetProperty("IsConnected") ?? ptType.GetProperty("Connected");
                    if (connProp != null) { try { connected = (bool)connProp.GetValue(pt); } catch { } }
                    string[] codes = new string[0];
                    // Codes come from m_pCodes first, then from a Codes or CodeNames property.
                    FieldInfo codesField = ptType.GetField("m_pCodes", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (codesField != null && codesField.GetValue(pt) is System.Collections.IEnumerable fieldCodes)
                        codes = fieldCodes.Cast<object>().Select(x => x?.ToString() ?? "").ToArray();
                    if (codes.Length == 0) {
                        PropertyInfo codesProp = ptType.GetProperty("Codes") ?? ptType.GetProperty("CodeNames");
                        if (codesProp != null) {
                            try {
                                codes = (codesProp.GetValue(pt) as System.Collections.IEnumerable)?.Cast<object>().Select(x => x?.ToString() ?? "").ToArray() ?? new string[0];
                            } catch { }
                        }
                    }
                    double offset = 0;
                    // The offset is the first double among X, Station and Offset on the proxy;
                    // proxy property names are logged once per call.
                    FieldInfo proxyField = ptType.GetField("m_pProxy", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (proxyField != null) {
                        object proxy = proxyField.GetValue(pt);
                        if (proxy != null) {
                            foreach (string nm in new[] { "X", "Station", "Offset" }) {
                                PropertyInfo pp = proxy.GetType().GetProperty(nm);
                                if (pp == null) continue;
                                if (pp.GetValue(proxy) is double dv) { offset = dv; break; }
                            }
                            if (!proxyLogged) {
                                var proxyProps = proxy.GetType().GetProperties().Select(pp => pp.PropertyType.Name + " " + pp.Name).ToList();
                                diag.Add("  Proxy props: [" + string.Join("|", proxyProps.Take(10)) + "]");
                                proxyLogged = true;
                            }
                        }
                    }
                    FieldInfo indexField = ptType.GetField("m_nIndex", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (indexField != null) _ = Convert.ToInt32(indexField.GetValue(pt));
                    conns.Add((pt, codes, offset, connected));
                }
                diag.Add($"  Connectors found: {conns.Count} [{string.Join("|", conns.Select(q => $"{(q.connected ? "C" : "F")}[{string.Join(",", q.codes)}]X={q.offset:F2}"))}]");
                // When every connector is connected, all of them become candidates so a selection
                // can still be made.
                var free = conns.Where(q => !q.connected).ToList();
                if (free.Count == 0) free = conns.ToList();
                object selected = null;
                foreach (string want in preferred) {
                    // FirstOrDefault on the tuple list yields a default tuple with a null pt when
                    // nothing matches. Example: free connectors [Crown] X=0 and [ETW] X=3.5 select
                    // the ETW one.
                    var hit = free.FirstOrDefault(q => q.codes.Any(s => s.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0));
                    if (hit.pt != null) {
                        selected = hit.pt;
                        diag.Add("  → selected by code '" + want + "'");
                        break;
                    }
                }
                if (selected == null) {
                    var notInner = free.Where(q => !q.codes.Any(s => crownCodes.Any(cc => s.IndexOf(cc, StringComparison.OrdinalIgnoreCase) >= 0))).ToList();
                    if (notInner.Count > 0) {
                        // "Last" follows the enumeration order of the points collection, not the
                        // offset.
                        selected = notInner.Last().pt;
                        diag.Add("  → selected (not inner, last)");
                    }
                }
                if (selected == null && free.Count > 0) {
                    selected = free.Last().pt;
                    diag.Add("  → selected (last free)");
                }
                // A selection of another type is logged as a mismatch and null is returned.
                if (selected != null && selected.GetType() == pointClrType) return selected;
                if (selected != null) diag.Add("  Type mismatch: " + selected.GetType().Name + " vs " + pointClrType.Name);
                else diag.Add("  No connector selected");
                return null;
            } catch (Exception ex) {
                diag.Add("  GetOutermostConnectorPoint: " + ex.Message);
                return null;
            }
        }

        // Finds the Crown point of the assembly baseline for one side: via the groups,
        // then by Crown code / position among group points, then via Assembly.GetConnectors.
        private static object GetBaselineCrownPoint(Transaction a, ObjectId asmId, bool isRight, Type pointClrType, List<string> diag)
        {
            try {
                DBObject asmObj = a.GetObject(asmId, OpenMode.ForRead);
                PropertyInfo groupsProp = asmObj.GetType().GetProperty("Groups", BindingFlags.Public | BindingFlags.Instance);
                if (groupsProp == null) { diag.Add("Assembly.Groups not found"); return null; }
                object groupsObj = groupsProp.GetValue(asmObj);
                if (!(groupsObj is System.Collections.IEnumerable groups)) {
                    diag.Add("Assembly.Groups null/not enumerable (" + groupsObj?.GetType().Name + ")");
                    return null;
                }
                int gi = 0;
                foreach (object grp in groups) {
                    if (grp == null) continue;
                    Type gt = grp.GetType();
                    gi++;
                    // The group's side name and the codes read below both decide whether a found
                    // point fits the requested side.
                    string sideName = GetGroupSideName(grp);
                    ParseSide(sideName, out bool sideRight, out bool sideLeft);
                    PropertyInfo nameProp = gt.GetProperty("Name") ?? gt.GetProperty("GroupName");
                    string gName = nameProp?.GetValue(grp)?.ToString() ?? $"Group{gi}";
                    // Property lists are logged only for the first two groups to keep the log
                    // short.
                    if (gi <= 2) {
                        var gProps = gt.GetProperties(BindingFlags.Public | BindingFlags.Instance).Select(pp => pp.PropertyType.Name + " " + pp.Name).Take(25).ToList();
                        diag.Add($"  Group[{gi}] '{gName}' side={sideName}: [{string.Join("|", gProps)}]");
                    }
                    object found = null;
                    // The first property that is itself a point of pointClrType, or a collection
                    // holding one, supplies the group's point.
                    foreach (string nm in new[] { "CrownPoint", "Points", "CrownConnector", "Connectors", "BaseConnector", "PointCollection" }) {
                        PropertyInfo pp = gt.GetProperty(nm, BindingFlags.Public | BindingFlags.Instance);
                        if (pp == null) continue;
                        object val = pp.GetValue(grp);
                        if (val != null && val.GetType() == pointClrType) { found = val; break; }
                        if (val is System.Collections.IEnumerable items) {
                            foreach (object item in items)
                                if (item != null && item.GetType() == pointClrType) { found = item; break; }
                            if (found != null) break;
                        }
                    }
                    if (found == null) {
                        // When the group object yields nothing, its ObjectId is opened and the
                        // same property names are searched on that database object.
                        PropertyInfo idProp = gt.GetProperty("ObjectId", BindingFlags.Public | BindingFlags.Instance) ?? gt.GetProperty("Id", BindingFlags.Public | BindingFlags.Instance);
                        if (idProp != null && idProp.GetValue(grp) is ObjectId gid && !gid.IsNull) {
                            try {
                                DBObject gObj = a.GetObject(gid, OpenMode.ForRead);
                                Type gObjType = gObj.GetType();
                                var objProps = gObjType.GetProperties(BindingFlags.Public | BindingFlags.Instance).Select(pp => pp.PropertyType.Name + " " + pp.Name).Take(20).ToList();
                                if (gi <= 2) diag.Add($"  Group[{gi}] DB obj '{gObjType.Name}': [{string.Join("|", objProps)}]");
                                foreach (string nm in new[] { "CrownPoint", "Points", "Connectors", "PointCollection" }) {
                                    PropertyInfo pp = gObjType.GetProperty(nm, BindingFlags.Public | BindingFlags.Instance);
                                    if (pp == null) continue;
                                    object val = pp.GetValue(gObj);
                                    if (val != null && val.GetType() == pointClrType) { found = val; break; }
                                    if (val is System.Collections.IEnumerable items) {
                                        foreach (object item in items)
                                            if (item != null && item.GetType() == pointClrType) { found = item; break; }
                                        if (found != null) break;
                                    }
                                }
                            } catch { }
                        }
                    }
                    if (found != null) {
                        string[] codes = Array.Empty<string>();
                        FieldInfo codesField = pointClrType.GetField("m_pCodes", BindingFlags.NonPublic | BindingFlags.Instance);
                        if (codesField != null && codesField.GetValue(found) is System.Collections.IEnumerable fieldCodes)
                            codes = fieldCodes.Cast<object>().Select(x => x?.ToString() ?? "").ToArray();
                        // Example: an empty side name with codes ["Crown_Right"] sets ptRight;
                        // codes ["Crown"] alone set neither flag, so that group is passed over and
                        // the search continues.
                        bool ptRight = sideRight ||
                                       codes.Any(s => s.Equals("Crown_Right", StringComparison.OrdinalIgnoreCase)) ||
                                       (codes.Any(s => s.IndexOf("Right", StringComparison.OrdinalIgnoreCase) >= 0) &&
                                        !codes.Any(s => s.IndexOf("Left", StringComparison.OrdinalIgnoreCase) >= 0));
                        bool ptLeft = sideLeft ||
                                      codes.Any(s => s.Equals("Crown_Left", StringComparison.OrdinalIgnoreCase)) ||
                                      codes.Any(s => s.IndexOf("Left", StringComparison.OrdinalIgnoreCase) >= 0);
                        diag.Add($"  Group[{gi}] Crown codes=[{string.Join(",", codes)}] ptRight={ptRight} ptLeft={ptLeft}");
                        if (isRight && ptRight) return found;
                        if (!isRight && ptLeft) return found;
                    }
                }
                // Second pass gathers every point of pointClrType from all groups, without side
                // filtering, together with its offset and codes.
                var cands = new List<(object pt, double x, List<string> codes)>();
                foreach (object grp in groups) {
                    if (grp == null) continue;
                    Type gt = grp.GetType();
                    foreach (string nm in new[] { "CrownPoint", "Points", "CrownConnector", "Connectors", "PointCollection" }) {
                        PropertyInfo pp = gt.GetProperty(nm, BindingFlags.Public | BindingFlags.Instance);
                        if (pp == null) continue;
                        object val = pp.GetValue(grp);
                        if (val != null && val.GetType() == pointClrType)
                            cands.Add((val, GetPointOffset(val, pointClrType), GetPointCodes(val, pointClrType)));
                        if (val is System.Collections.IEnumerable items) {
                            foreach (object item in items)
                                if (item != null && item.GetType() == pointClrType)
                                    cands.Add((item, GetPointOffset(item, pointClrType), GetPointCodes(item, pointClrType)));
                        }
                    }
                }
                if (cands.Count > 0) {
                    // An exact Crown_Right or Crown_Left code wins over position.
                    var pick = isRight
                        ? cands.FirstOrDefault(q => q.codes.Any(s => s.Equals("Crown_Right", StringComparison.OrdinalIgnoreCase)))
                        : cands.FirstOrDefault(q => q.codes.Any(s => s.Equals("Crown_Left", StringComparison.OrdinalIgnoreCase)));
                    if (pick.pt != null) return pick.pt;
                    diag.Add($"  Crown positional fallback from {cands.Count} candidates");
                    // Positional choice: right takes the largest offset and left the smallest.
                    // Example: offsets -3.5, 0 and 3.5 give 3.5 for right and -3.5 for left;
                    // points whose offset could not be read count as 0.
                    return isRight ? cands.OrderByDescending(q => q.x).First().pt : cands.OrderBy(q => q.x).First().pt;
                }
                diag.Add("  No Crown connector candidates found on assembly baseline");
                // No group points at all moves the search to the assembly's connectors.
                return GetCrownPointFromAssemblyConnectors(a, asmId, isRight, pointClrType, diag);
            } catch (Exception ex) {
                diag.Add("GetBaselineCrownPoint: " + ex.Message);
            }
            return GetCrownPointFromAssemblyConnectors(a, asmId, isRight, pointClrType, diag);
        }

        /// <summary>
        /// Searches the assembly's free connectors for a point of pointClrType whose code is
        /// Crown_Right/CrownRight (or the left pair); without a code match it returns the point
        /// with the largest offset for right or smallest for left, or null.
        /// </summary>
        private static object GetCrownPointFromAssemblyConnectors(Transaction a, ObjectId asmId, bool isRight, Type pointClrType, List<string> diag)
        {
            if (pointClrType == null) return null;
            try {
                Assembly asm = a.GetObject(asmId, OpenMode.ForRead) as Assembly;
                if (asm == null) return null;
                MethodInfo getConnectors = asm.GetType().GetMethod("GetConnectors", BindingFlags.Public | BindingFlags.Instance);
                if (getConnectors == null) return null;
                if (!(getConnectors.Invoke(asm, null) is System.Collections.IEnumerable connectors)) return null;
                string codeA = isRight ? "Crown_Right" : "Crown_Left";
                string codeB = isRight ? "CrownRight" : "CrownLeft";
                object matched = null;
                object best = null;
                // The starting value makes the first readable point win; ">=" and "<=" let a later
                // point with an equal offset replace it. Example: right offsets 0, 2.0 and 2.0
                // pick the last of the two 2.0 points.
                double bestX = isRight ? double.MinValue : double.MaxValue;
                foreach (object conn in connectors) {
                    if (conn == null) continue;
                    Type ct = conn.GetType();
                    PropertyInfo isConnected = ct.GetProperty("IsConnected");
                    // Connected connectors are skipped, so a crown that already has a subassembly
                    // is not reused.
                    if (isConnected != null && (bool)isConnected.GetValue(conn)) continue;
                    object pt = null;
                    foreach (string nm in new[] { "Point", "ConnectorPoint", "Location" }) {
                        PropertyInfo pp = ct.GetProperty(nm, BindingFlags.Public | BindingFlags.Instance);
                        if (pp == null) continue;
                        object val = pp.GetValue(conn);
                        if (val != null && val.GetType() == pointClrType) { pt = val; break; }
                    }
                    if (pt == null) continue;
                    if (GetPointCodes(pt, pointClrType).Any(s => s.Equals(codeA, StringComparison.OrdinalIgnoreCase) || s.Equals(codeB, StringComparison.OrdinalIgnoreCase))) {
                        matched = pt;
                        break;
                    }
                    double x = GetPointOffset(pt, pointClrType);
                    if (isRight && x >= bestX) { bestX = x; best = pt; }
                    else if (!isRight && x <= bestX) { bestX = x; best = pt; }
                }
                if (matched != null) {
                    diag.Add("  Crown from Assembly.GetConnectors code match (" + codeA + ")");
                    return matched;
                }
                if (best != null) {
                    diag.Add($"  Crown from Assembly.GetConnectors positional X={bestX:F3} ({(isRight ? "R" : "L")})");
                    return best;
                }
            } catch (Exception ex) {
                diag.Add("  GetCrownPointFromAssemblyConnectors: " + ex.Message);
            }
            return null;
        }

        // Index of the baseline Crown connector: by Crown name/code, else outermost free by X.
        private static int GetBaselineCrownConnectorIndex(Assembly asm, bool isRight, List<string> diag)
        {
            try {
                MethodInfo getConnectors = asm.GetType().GetMethod("GetConnectors", BindingFlags.Public | BindingFlags.Instance);
                if (getConnectors == null) return -1;
                if (!(getConnectors.Invoke(asm, null) is System.Collections.IEnumerable connectors)) return -1;
                string crownCode = isRight ? "Crown_Right" : "Crown_Left";
                int bestIdx = -1;
                double bestX = isRight ? double.MinValue : double.MaxValue;
                foreach (object conn in connectors) {
                    if (conn == null) continue;
                    Type ct = conn.GetType();
                    PropertyInfo isConnected = ct.GetProperty("IsConnected");
                    if (isConnected != null && (bool)isConnected.GetValue(conn)) continue;
                    PropertyInfo idxProp = ct.GetProperty("Index") ?? ct.GetProperty("ConnectorID") ?? ct.GetProperty("Id");
                    if (idxProp == null) continue;
                    int idx = Convert.ToInt32(idxProp.GetValue(conn));
                    PropertyInfo nameProp = ct.GetProperty("Name") ?? ct.GetProperty("Code");
                    string name = nameProp?.GetValue(conn)?.ToString() ?? "";
                    // A name match returns at once, even when a positional candidate was already
                    // recorded.
                    if (name.IndexOf(crownCode, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf(isRight ? "CrownRight" : "CrownLeft", StringComparison.OrdinalIgnoreCase) >= 0)
                        return idx;
                    // Strict comparisons keep the first connector among equal X values; connectors
                    // without a Point3d Position are not considered for position.
                    if (ct.GetProperty("Position")?.GetValue(conn) is Point3d p) {
                        if (isRight && p.X > bestX) { bestX = p.X; bestIdx = idx; }
                        else if (!isRight && p.X < bestX) { bestX = p.X; bestIdx = idx; }
                    }
                }
                return bestIdx;
            } catch (Exception ex) {
                diag.Add("GetBaselineCrownConnectorIndex: " + ex.Message);
                return -1;
            }
        }

        // Builds a Civil point instance: via its 2-arg constructor, else via uninitialized object + X/Y fields.
        private static object MakeCivilPoint(double x, double y, ConstructorInfo ctor, Type pointClrType, FieldInfo fieldX, FieldInfo fieldY, List<string> diag)
        {
            // The constructor receives x and y converted to its parameter types; a failing call is
            // logged and the field route is tried.
            if (ctor != null) {
                try {
                    ParameterInfo[] pars = ctor.GetParameters();
                    return ctor.Invoke(new object[] { Convert.ChangeType(x, pars[0].ParameterType), Convert.ChangeType(y, pars[1].ParameterType) });
                } catch (Exception ex) {
                    diag.Add("MakeCivilPoint ctor failed: " + ex.Message);
                }
            }
            if (pointClrType != null && fieldX != null && fieldY != null) {
                try {
                    // An uninitialized instance skips every constructor, so only the two X/Y
                    // fields are set and all other fields keep their default values.
                    object pt = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(pointClrType);
                    fieldX.SetValue(pt, Convert.ChangeType(x, fieldX.FieldType));
                    fieldY.SetValue(pt, Convert.ChangeType(y, fieldY.FieldType));
                    return pt;
                } catch (Exception ex) {
                    diag.Add("MakeCivilPoint uninit failed: " + ex.Message);
                }
            }
            return null;
        }

        // Adds a subassembly at an X offset: S1 point overload, S2 import at position, S3 connector index/default.
        private static void AddSubassemblyAtOffset(Transaction a, ObjectId asmId, CivilDocument c, string code, string elem, double w, double xOffset,
            string side, int seq, MethodInfo methAddAtPos, ConstructorInfo ctor, Type pointClrType, FieldInfo fCivX, FieldInfo fCivY,
            List<object> parent, List<string> diag)
        {
            // Unmapped codes are logged and return without adding a record to parent.
            var map = GetSubassemblyMapping ( code );
            if ( map == null ) {
                diag.Add ( $"No mapping for '{code}' ({elem}) — add from Tool Palette manually." );
                return;
            }
            // The base name is cut to 27 characters before "_" and four hex digits are appended.
            // Example: "Lane_2_L" becomes "Lane_2_L_0F3A".
            string tempName = $"{map.Value.civToken}_{seq}_{side[ 0 ].ToString ().ToUpper ()}";
            if ( tempName.Length > 27 ) tempName = tempName.Substring ( 0, 27 );
            tempName = tempName + "_" + ( DateTime.Now.Ticks % 10000L ).ToString ( "X4" );
            bool added = false;
            ObjectId subId = ObjectId.Null;
            Assembly asm = a.GetObject ( asmId, OpenMode.ForWrite ) as Assembly;
            if ( asm == null ) { diag.Add ( "Assembly open failed." ); return; }
            try {
                subId = c.SubassemblyCollection.ImportStockSubassembly ( tempName, map.Value.stockKey, Point3d.Origin );
            } catch ( Exception ex ) {
                diag.Add ( $"Import '{code}' seq={seq} failed: {ex.Message}" );
                return;
            }
            // S1: builds a Civil point at (xOffset, 0) and calls the point overload; on failure
            // the imported subassembly is erased and subId cleared before S2.
            if ( !added && methAddAtPos != null ) {
                object pt = MakeCivilPoint ( xOffset, 0.0, ctor, pointClrType, fCivX, fCivY, diag );
                if ( pt != null ) {
                    try {
                        methAddAtPos.Invoke ( asm, new object[] { subId, pt } );
                        diag.Add ( $"  {code} {side} X={xOffset:F2} → S1(Point) OK" );
                        added = true;
                    } catch ( Exception ex ) {
                        diag.Add ( "  S1(Point) invoke failed: " + ( ex.InnerException?.Message ?? ex.Message ) );
                        try { a.GetObject ( subId, OpenMode.ForWrite ).Erase (); } catch { }
                        subId = ObjectId.Null;
                    }
                }
            }
            // S2: imports a second copy, suffixed "_2", positioned at (xOffset, 0, 0), then calls
            // plain AddSubassembly; a failure erases that copy.
            if ( !added ) {
                try {
                    string name2 = tempName.Length > 29 ? tempName.Substring ( 0, 29 ) + "_2" : tempName + "_2";
                    subId = c.SubassemblyCollection.ImportStockSubassembly ( name2, map.Value.stockKey, new Point3d ( xOffset, 0, 0 ) );
                    asm.AddSubassembly ( subId );
                    diag.Add ( $"  {code} {side} X={xOffset:F2} → S2(import@pos) OK" );
                    added = true;
                } catch ( Exception ex ) {
                    diag.Add ( "  S2(import@pos) failed: " + ( ex.InnerException?.Message ?? ex.Message ) );
                    if ( subId != ObjectId.Null ) {
                        try { a.GetObject ( subId, OpenMode.ForWrite ).Erase (); } catch { }
                        subId = ObjectId.Null;
                    }
                }
            }
            // S3: imports a third copy, suffixed "_3", and attaches it at the outermost free
            // connector index when the (ObjectId, int) overload exists, else by default chaining.
            if ( !added ) {
                try {
                    string name3 = tempName.Length > 29 ? tempName.Substring ( 0, 29 ) + "_3" : tempName + "_3";
                    subId = c.SubassemblyCollection.ImportStockSubassembly ( name3, map.Value.stockKey, Point3d.Origin );
                    bool isRight = side == "right";
                    int connIdx = GetOutermostFreeConnector ( asm, isRight, diag );
                    MethodInfo addAtConn = asm.GetType ().GetMethod ( "AddSubassembly", BindingFlags.Public | BindingFlags.Instance,
                        null, new[] { typeof ( ObjectId ), typeof ( int ) }, null );
                    if ( connIdx >= 0 && addAtConn != null ) {
                        addAtConn.Invoke ( asm, new object[] { subId, connIdx } );
                        diag.Add ( $"  {code} {side} conn={connIdx} → S3(connIdx) OK" );
                    } else {
                        asm.AddSubassembly ( subId );
                        diag.Add ( $"  {code} {side} → S3(default) OK — chain may be wrong" );
                    }
                    added = true;
                } catch ( Exception ex ) {
                    diag.Add ( "  S3 failed: " + ( ex.InnerException?.Message ?? ex.Message ) );
                }
            }
            // Width is passed as text with three decimals. Example: 3.5 becomes "3.500".
            if ( added && subId != ObjectId.Null )
                SetParamInput ( a, subId, "Width", w.ToString ( "F3" ), diag );
            parent.Add ( new { code, elem, id = subId == ObjectId.Null ? "null" : subId.Handle.ToString (), side, width = w, ok = added } );
        }

        /// <summary>
        /// Default widths apply only to the full Basic* codes; aliases such as "lane" and all
        /// unknown codes fall to 3.0. Example: "BasicSidewalk" gives 2.0.
        /// </summary>
        private static double GetDefaultWidth(string code)
        {
            switch ( code.ToLowerInvariant () ) {
                case "basiclane": return 3.0;
                case "basiccurbandgutter": return 0.6;
                case "basicsidewalk": return 2.0;
                case "basicsideditch": return 3.0;
                default: return 3.0;
            }
        }

        // Maps AI/alias code → civToken + stockKey. Keys are case-insensitive.
        // Entries missing from this map get a diagnostic note and are skipped.
        internal static (string civToken, string stockKey)? MapStockPublic(string a) => GetSubassemblyMapping(a);

        /// <summary>
        /// Lower-cases the code and maps it to a token (used as the start of temporary names) and a
        /// stock key (passed to ImportStockSubassembly); unknown codes give null and a null code
        /// throws. Several aliases share one stock key, for example "cycletrack" imports
        /// BasicSidewalk.
        /// </summary>
        private static (string civToken, string stockKey)? GetSubassemblyMapping(string a) => a.ToLowerInvariant () switch
        {
            "basiclane" or "lane" => ( "Lane", "Subassembly.BasicLane" ),
            "basiccurbandgutter" or "curbandgutter" or "curb" => ( "CurbGutter", "Subassembly.BasicCurbAndGutter" ),
            "basicsidewalk" or "sidewalk" => ( "Sidewalk", "Subassembly.BasicSidewalk" ),
            "basicsideditch" or "sideditch" => ( "SideDitch", "Subassembly.BasicSideDitch" ),
            "cycletrack" or "cyclepath" => ( "CycleTrack", "Subassembly.BasicSidewalk" ),
            // ── LANE — Superelevation AOR ─────────────────────────────
            "lanesuperelevationaor" => ( "LaneAOR", "Subassembly.LaneSuperelevationAOR" ),
            // ── DAYLIGHT variants ─────────────────────────────────────
            "daylightstandard" or "daylight" => ( "Daylight", "Subassembly.DaylightStandard" ),
            "daylightgeneral" => ( "Daylight", "Subassembly.DaylightGeneral" ),
            "daylightbench" => ( "DaylightBench", "Subassembly.DaylightBench" ),
            "daylightbasin" => ( "DaylightBasin", "Subassembly.DaylightBasin" ),
            "daylightmaxwidth" => ( "DaylightMaxW", "Subassembly.DaylightMaxWidth" ),
            "daylightminwidth" => ( "DaylightMinW", "Subassembly.DaylightMinWidth" ),
            "daylightinsidesuperelev" => ( "DaylightSuperE", "Subassembly.DaylightInsideSuperelev" ),
            "basicsidesslopecutditch" or "basicsidesslopeditch" or "basicslopecutditch" =>
                ( "SideSlopeDitch", "Subassembly.BasicSideSlopeCutDitch" ),
            // ── LANE — Outside Superelevation / Parabolic ─────────────
            "laneoutsidesuperelevation" or "laneoutsidesuperelevation2" or "laneoutsidesuper" =>
                ( "LaneOutsideSuper", "Subassembly.LaneOutsideSuper" ),
            "laneparabolicsuperelevation" or "laneparabolicsuper" =>
                ( "LaneParabolicSuper", "Subassembly.LaneParabolicSuper" ),
            // ── URBAN BASICS — Curb, Sidewalk, Median ─────────────────
            "urbancurbguttergeneral" => ( "UrbanCurbGutter", "Subassembly.UrbanCurbGutterGeneral" ),
            "urbancurb" => ( "UrbanCurbGutter", "Subassembly.UrbanCurbGutterGeneral" ),
            "urbansidewalk" => ( "UrbanSidewalk", "Subassembly.UrbanSidewalk" ),
            "basicshouldershoulderextendsubbase" or "basicshoulderextendsubbase" =>
                ( "ShoulderExtSub", "Subassembly.BasicShoulderExtendSubbase" ),
            "basicshoulderoverlay" or "shoulderoverlay" =>
                ( "ShoulderOverlay", "Subassembly.BasicShoulderOverlay" ),
            "basicshoulderextend" or "shoulderextend" =>
                ( "ShoulderExtend", "Subassembly.BasicShoulderExtend" ),
            "shoulder" => ( "Shoulder", "Subassembly.BasicShoulderExtend" ),
            "medianchannelwithcurb" or "medianchannel" =>
                ( "MedianChannelCurb", "Subassembly.MedianChannelWithCurb" ),
            "urbanmediandepressed" or "mediandepressed" =>
                ( "MedianDepressed", "Subassembly.UrbanMedianDepressed" ),
            "urbanmedianvalley" or "medianvalley" =>
                ( "MedianValley", "Subassembly.UrbanMedianValley" ),
            "median" => ( "MedianDepressed", "Subassembly.UrbanMedianDepressed" ),
            // ── LINKING SUBASSEMBLIES ─────────────────────────────────
            "linkslopetosurface" or "linkslope" =>
                ( "LinkSlopeSurf", "Subassembly.LinkSlopeToSurface" ),
            "linkoffsetandslope" or "linkoffset" =>
                ( "LinkOffsetSlope", "Subassembly.LinkOffsetAndSlope" ),
            "linkwidthandslope" or "linkwidth" =>
                ( "LinkWidthSlope", "Subassembly.LinkWidthAndSlope" ),
            "linkslopesbetweenpoints" or "linkslopesbetween" =>
                ( "LinkSlopesBtwPts", "Subassembly.LinkSlopesBetweenPoints" ),
            // ── RETAINING / WALLS / PATCHES ───────────────────────────
            "retainagegeneral" or "retainage" =>
                ( "RetainageGeneral", "Subassembly.RetainageGeneral" ),
            "wallconstruction" or "wall" =>
                ( "WallConstruction", "Subassembly.WallConstruction" ),
            "treatmentaddsubbase" or "subbase" =>
                ( "TreatSubbase", "Subassembly.TreatmentAddSubbase" ),
            "treatmentaddpavelayer" or "pavelayer" or "pavement" =>
                ( "TreatPaveLayer", "Subassembly.TreatmentAddPaveLayer" ),
            "basicguardrail" or "guardrail" =>
                ( "Guardrail", "Subassembly.BasicGuardrail" ),
            _ => null
        };

        // Builds one side's chain from (component, seq) pairs, attaching each at the
        // outermost free connector index, with position and default-chaining fallbacks.
        private static void BuildSideChain(Transaction a, ObjectId b, CivilDocument c, List<(JObject comp, int seq)> components, bool isRight, List<object> parent, List<string> diag)
        {
            // 1) Diagnostic — log available AddSubassembly overloads
            if ( !isRight )
            {
                // The overload list is logged once per build, during the left call only.
                var asmMethods = a.GetObject ( b, OpenMode.ForRead ).GetType ().GetMethods (
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance )
                    .Where ( m => m.Name == "AddSubassembly" )
                    .Select ( m => "AddSubassembly(" + String.Join ( ", ", m.GetParameters ().Select ( p => p.ParameterType.Name ) ) + ")" )
                    .ToList ();
                diag.Add ( $"Assembly.AddSubassembly overloads: [{String.Join ( " | ", asmMethods )}]" );
            }
            // 2) Left side: start at the outermost free connector of the assembly.
            double rightCumWidth = 0.0;
            // The start index is looked up only for the left side; the right side starts at -1 and
            // relies on the default add for its first entry.
            int baselineRightIdx = -1;
            if ( !isRight )
            {
                var asmR = a.GetObject ( b, OpenMode.ForRead ) as Assembly;
                if ( asmR != null )
                {
                    baselineRightIdx = GetOutermostFreeConnector ( asmR, isRight: false, diag );
                }
                diag.Add ( $"Left chain start: connector={baselineRightIdx}" );
            }
            // 3) Add components
            foreach ( var cs in components )
            {
                var stub = cs.comp;
                int seq = cs.seq;
                // Only subassemblyCode is read here, and a missing width stays null rather than
                // taking a default.
                string code = stub[ "subassemblyCode" ]?.Value<string> ();
                double? widthIn = stub[ "width" ]?.Value<double?> ();
                string elementName = stub[ "element" ]?.Value<string> () ?? code ?? "Sub";

                if ( string.IsNullOrWhiteSpace ( code ) ) continue;

                var map = GetSubassemblyMapping ( code );
                if ( map == null )
                {
                    diag.Add ( $"No mapping for '{code}' ({elementName}) — add from Tool Palette manually." );
                    continue;
                }

                // No tick suffix is added, so the name repeats for the same token, sequence and
                // side.
                string tempName = $"{map.Value.civToken}_{seq}_{( isRight ? 'R' : 'L' )}";
                if ( tempName.Length > 31 ) tempName = tempName.Substring ( 0, 31 );

                ObjectId subId;
                try
                {
                    subId = c.SubassemblyCollection.ImportStockSubassembly ( tempName, map.Value.stockKey, Point3d.Origin );
                }
                catch ( Exception ex )
                {
                    diag.Add ( $"Import '{code}' {( isRight ? 'R' : 'L' )} failed: {ex.Message}" );
                    continue;
                }

                // Work on Assembly directly via a separate ForWrite open
                var asm = a.GetObject ( b, OpenMode.ForWrite ) as Assembly;
                // A failed open returns from the whole method, leaving the remaining components
                // unprocessed.
                if ( asm == null ) { diag.Add ( "Could not open assembly for write." ); return; }

                bool added = false;

                // Attach at the tracked connector index.
                if ( !added && baselineRightIdx >= 0 )
                {
                    // Uses the connector index captured after the previous add, or the start index
                    // for the first one.
                    added = TryAddAtConnector ( asm, subId, baselineRightIdx, diag );
                }

                // Fallback 1 (left side): AddSubassembly(id, Point3d) at the cumulative width
                if ( !added && !isRight )
                {
                    // Used only when the connector attach fails, and the running total grows only
                    // on those fallbacks. Example: widths 3.5 then 0.6 give X = -3.5 and X = -4.1;
                    // a missing width counts as 3.0.
                    rightCumWidth += ( widthIn ?? 3.0 );
                    var insertPos = new Point3d ( -rightCumWidth, 0, 0 );
                    added = TryAddAtPoint ( asm, subId, insertPos, diag );
                }

                // Fallback 2: default chain
                if ( !added )
                {
                    // This default add sits outside any try, so a failure here leaves the loop
                    // through an exception.
                    asm.AddSubassembly ( subId );
                }

                // Set width param
                if ( widthIn.HasValue )
                    SetParamInput ( a, subId, "Width", widthIn.Value.ToString ( "F3" ), diag );

                // ok records only the connector and point routes; an entry attached by the default
                // add is recorded as ok = false.
                parent.Add ( new {
                    code, elementName, id = subId.Handle.ToString (),
                    side = isRight ? "right" : "left",
                    width = widthIn, ok = added,
                    connectorIndex = baselineRightIdx
                } );

                // Capture the outermost free connector index for the next link.
                var asmAfter = a.GetObject ( b, OpenMode.ForRead ) as Assembly;
                // Recomputed after every add so the next component attaches to whatever connector
                // is outermost now.
                int next = asmAfter != null ? GetOutermostFreeConnector ( asmAfter, isRight, diag ) : -1;
                baselineRightIdx = next;
            }
        }

        /// <summary>
        /// Requires the exact (ObjectId, Point3d) overload; a missing overload or a failed call
        /// returns false with a log line.
        /// </summary>
        private static bool TryAddAtPoint(Assembly asm, ObjectId subId, Point3d pt, List<string> diag)
        {
            try
            {
                var addWithPoint = asm.GetType ().GetMethod (
                    "AddSubassembly",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                    null, new[] { typeof ( ObjectId ), typeof ( Point3d ) }, null );
                if ( addWithPoint != null )
                {
                    addWithPoint.Invoke ( asm, new object[] { subId, pt } );
                    diag.Add ( $"  AddSubassembly(id, Point3d({pt.X:F2},{pt.Y:F2})) succeeded." );
                    return true;
                }
                else
                {
                    diag.Add ( $"  AddSubassembly(ObjectId, Point3d) overload not found." );
                    return false;
                }
            }
            catch ( Exception ex2 )
            {
                diag.Add ( $"  AddSubassembly(id, pt): {ex2.InnerException?.Message ?? ex2.Message}" );
                return false;
            }
        }

        // Picks the OUTERMOST free connector index.
        // For Right chain: highest X. For Left chain: lowest X.
        private static int GetOutermostFreeConnector(Assembly asm, bool isRight, List<string> diag)
        {
            try
            {
                var getConnectors = asm.GetType ().GetMethod ( "GetConnectors",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance );
                if ( getConnectors == null )
                {
                    diag.Add ( "Assembly.GetConnectors() not found — using default chaining." );
                    return -1;
                }
                var connectors = getConnectors.Invoke ( asm, null ) as System.Collections.IEnumerable;
                if ( connectors == null ) return -1;
                int bestIdx = -1;
                double bestX = isRight ? double.MinValue : double.MaxValue;
                foreach ( object conn in connectors )
                {
                    Type ct = conn.GetType ();
                    var isConnected = ct.GetProperty ( "IsConnected" );
                    // Connectors already in use are skipped so the next subassembly does not
                    // attach on top of another.
                    if ( isConnected != null && (bool)isConnected.GetValue ( conn ) ) continue;
                    var posProp = ct.GetProperty ( "Position" );
                    var idxProp = ct.GetProperty ( "Index" ) ?? ct.GetProperty ( "ConnectorID" ) ?? ct.GetProperty ( "Id" );
                    if ( posProp == null || idxProp == null ) continue;
                    // The unboxing cast throws when Position is not a Point3d; the catch turns
                    // that into -1.
                    var p = (Point3d)posProp.GetValue ( conn );
                    int idx = Convert.ToInt32 ( idxProp.GetValue ( conn ) );
                    // Strict comparisons keep the first connector among equal X values.
                    if ( ( isRight && p.X > bestX ) || ( !isRight && p.X < bestX ) ) { bestX = p.X; bestIdx = idx; }
                }
                if ( bestIdx >= 0 ) diag.Add ( $"  Next connector: index={bestIdx}  X={bestX:F3}  side={( isRight ? "R" : "L" )}" );
                return bestIdx;
            }
            catch ( Exception ex ) { diag.Add ( $"GetOutermostFreeConnector: {ex.Message}" ); return -1; }
        }

        // AddSubassembly(id, connectorIndex) with fallback to default chaining
        private static bool TryAddAtConnector(Assembly asm, ObjectId subId, int connectorIndex, List<string> diag)
        {
            try
            {
                var addAtConn = asm.GetType ().GetMethod ( "AddSubassembly",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                    null, new[] { typeof ( ObjectId ), typeof ( int ) }, null );
                // The (ObjectId, int) overload is tried first and, when present, decides the
                // result alone.
                if ( addAtConn != null ) { addAtConn.Invoke ( asm, new object[] { subId, connectorIndex } ); return true; }

                // Fallback: find the connector object by index and pass the object
                var getAll = asm.GetType ().GetMethod ( "GetConnectors" );
                if ( getAll != null )
                {
                    var connectors = getAll.Invoke ( asm, null ) as System.Collections.IEnumerable;
                    if ( connectors != null )
                    {
                        // Otherwise the connector whose Index or ConnectorID equals connectorIndex
                        // is passed to an overload taking that connector's own type; the search
                        // stops at the first index match either way.
                        foreach ( var conn in connectors )
                        {
                            var idxProp = conn.GetType ().GetProperty ( "Index" ) ?? conn.GetType ().GetProperty ( "ConnectorID" );
                            if ( idxProp == null ) continue;
                            if ( Convert.ToInt32 ( idxProp.GetValue ( conn ) ) != connectorIndex ) continue;
                            var addObj = asm.GetType ().GetMethod ( "AddSubassembly",
                                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                                null, new[] { typeof ( ObjectId ), conn.GetType () }, null );
                            if ( addObj != null ) { addObj.Invoke ( asm, new object[] { subId, conn } ); return true; }
                            break;
                        }
                    }
                }
                diag.Add ( $"AddSubassembly(id, connector={connectorIndex}) overload not found — using default." );
                return false;
            }
            catch ( Exception ex )
            {
                diag.Add ( $"TryAddAtConnector({connectorIndex}): {ex.Message} — falling back to default." );
                return false;
            }
        }

        /// <summary>
        /// Sets an input value by text: through a SetParamInput(string, string) method when the
        /// object has one, else through a string-indexed InputValues property; when neither exists
        /// nothing is changed or logged.
        /// </summary>
        private static void SetParamInput(Transaction a, ObjectId b, string param, string val, List<string> diag)
        {
            try
            {
                var ae = a.GetObject ( b, OpenMode.ForWrite );
                var miD = ae.GetType ().GetMethod ( "SetParamInput",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                    null, new[] { typeof ( string ), typeof ( string ) }, null );
                if ( miD != null ) { miD.Invoke ( ae, new object[] { param, val } ); return; }
                // Fallback: InputValues[param] indexer
                var inputValues = ae.GetType ().GetProperty ( "InputValues" )?.GetValue ( ae );
                if ( inputValues != null )
                {
                    var keys = inputValues.GetType ().GetProperty ( "Item",
                        new[] { typeof ( string ) } );
                    // The indexer setter is called with the value and the parameter name as its
                    // index; a failure lands in the catch and is logged.
                    keys?.SetValue ( inputValues, val, new object[] { param } );
                }
            }
            catch ( Exception ex ) { diag.Add ( $"SetParam {param}={val}: {ex.Message}" ); }
        }
    }
}
