/*
 * Sends each model job as a JSON request through HandlerEntry.Handle and checks the parsed reply.
 * Call adds domain and action to an anonymous object, and CreateBeam is the common setup: a
 * 6000-long HEA300 beam along x tagged with a given rhinoGuid. The constructor runs before each
 * test, making a fresh folder under the temp path and opening a model named TestModel there, so
 * identifiers and counts start from an empty model. Most tests chain calls on the objects they
 * create, so their order matters. ReportTemplates sets a process-wide environment variable and
 * clears it in finally.
 */
using System;
using System.IO;
using JalraRel.Tekla.Handler;
using Newtonsoft.Json.Linq;
using Tekla.Structures;
using Xunit;

namespace Tekla.Tests
{
    /// <summary>Each job once through HandlerEntry.Handle, as the plug-in's HandlerHost calls it, against the stand-in model.</summary>
    public class HandlerTests
    {
        /// <summary>
        /// Unique per test instance, and the model, reports and templates are written inside it.
        /// </summary>
        private readonly string _modelPath = Path.Combine(Path.GetTempPath(), "TeklaTests_" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Opening the model here for each test is what get_model_info and every create job need.
        /// ModelInfoAndMissingModel closes it to reach the error case.
        /// </summary>
        public HandlerTests()
        {
            Directory.CreateDirectory(_modelPath);
            StandInHost.OpenModel("TestModel", _modelPath);
        }

        /// <summary>
        /// Domain and action are set last, so they override same-named properties of args, and the
        /// reply text is parsed as JSON.
        /// </summary>
        internal static JObject Call(string domain, string action, object? args = null)
        {
            var req = args == null ? new JObject() : JObject.FromObject(args);
            req["domain"] = domain;
            req["action"] = action;
            return JObject.Parse(HandlerEntry.Handle(req.ToString()));
        }

        /// <summary>
        /// Makes a beam from (0,0,0) to (x2,0,0) and returns its identifier string. guid is sent as
        /// the rhinoGuid that the sync, find and delete jobs look up.
        /// </summary>
        private static string CreateBeam(string guid, double x2 = 6000, string name = "BEAM")
            => (string)Call("model", "create_beam", new { startPoint = new { x = 0, y = 0, z = 0 }, endPoint = new { x = x2, y = 0, z = 0 }, profile = "HEA300", name, rhinoGuid = guid })["identifier"]!;

        [Fact]
        public void ModelInfoAndMissingModel()
        {
            Assert.Equal("TestModel", (string)Call("model", "get_model_info")["modelName"]!);
            // After CloseModel the reply reports success false with an error, rather than
            // throwing.
            StandInHost.CloseModel();
            var r = Call("model", "get_model_info");
            Assert.False((bool)r["success"]!);
            Assert.Contains("not open", (string)r["error"]!);
        }

        [Fact]
        public void CreateFindReadUpdateDeleteBeam()
        {
            string id = CreateBeam("g-1");
            // The profile filter "hea" matches HEA300 on part of the text and without regard to
            // case.
            var found = Call("model", "find_objects", new { objectType = "beam", profile = "hea" });
            Assert.Equal(id, (string)found["objects"]![0]!["identifier"]!);

            var props = Call("model", "get_object_properties", new { identifier = id });
            Assert.Equal("HEA300", (string)props["profile"]!);
            Assert.Equal(6000.0, (double)props["endPoint"]!["x"]!);

            // update_beam returns the new end point, and get_object_properties then shows the new
            // material.
            var upd = Call("model", "update_beam", new { identifier = id, endPoint = new { x = 3000, y = 0, z = 0 }, material = "S275" });
            Assert.Equal(3000.0, (double)upd["endPoint"]!["x"]!);
            Assert.Equal("S275", (string)Call("model", "get_object_properties", new { identifier = id })["material"]!);

            // Lookup by rhinoGuid ignores case, so "G-1" finds the beam made as "g-1". A second
            // delete reports found false.
            var del = Call("model", "delete_by_rhino_guid", new { rhinoGuid = "G-1" });
            Assert.True((bool)del["deleted"]!);
            Assert.Equal(0, (int)Call("model", "find_objects", new { objectType = "beam" })["count"]!);
            Assert.False((bool)Call("model", "delete_by_rhino_guid", new { rhinoGuid = "g-1" })["found"]!);
        }

        [Fact]
        public void RequiredFieldsAndUnknownActions()
        {
            // A missing startPoint is refused, and the error reply echoes the action and names the
            // field.
            var r = Call("model", "create_beam", new { endPoint = new { x = 1 } });
            Assert.False((bool)r["success"]!);
            Assert.Equal("create_beam", (string)r["action"]!);
            Assert.Contains("startPoint", (string)r["error"]!);
            // A numeric identifier that matches nothing is "not found", while a non-numeric one is
            // "Invalid identifier". Unknown actions and unknown domains are both named in the
            // error.
            Assert.Contains("not found", (string)Call("model", "get_object_properties", new { identifier = "999999" })["error"]!);
            Assert.Contains("Invalid identifier", (string)Call("model", "update_beam", new { identifier = "abc" })["error"]!);
            Assert.Contains("Unknown action 'nope' in domain 'model'", (string)Call("model", "nope")["error"]!);
            Assert.Contains("in domain 'weld'", (string)Call("weld", "list")["error"]!);
        }

        [Fact]
        public void FindObjectsFilters()
        {
            // Beam b gets class 3 and phase 2, and each filter below picks it out. maxResults 5
            // leaves both beams, name "col" matches only COLUMN, and maxResults 1 caps the count
            // at 1.
            CreateBeam("a", name: "COLUMN");
            string b = CreateBeam("b", name: "BEAM_X");
            Call("model", "set_object_property", new { identifier = b, propertyName = "class", value = "3" });
            Call("phase", "set_object_phase", new { identifiers = new[] { b }, phaseNumber = 2 });
            Assert.Equal(2, (int)Call("model", "find_objects", new { maxResults = 5, objectType = "beam" })["count"]!);
            Assert.Equal(1, (int)Call("model", "find_objects", new { objectType = "beam", name = "col" })["count"]!);
            Assert.Equal(b, (string)Call("model", "find_objects", new { objectType = "beam", @class = "3" })["objects"]![0]!["identifier"]!);
            Assert.Equal(b, (string)Call("model", "find_objects", new { phase = 2, objectType = "beam" })["objects"]![0]!["identifier"]!);
            Assert.Equal(1, (int)Call("model", "find_objects", new { objectType = "beam", maxResults = 1 })["count"]!);
        }

        [Fact]
        public void SetUdaAndPartProperty()
        {
            string id = CreateBeam("g-2");
            // Two UDAs are set, one int and one string. udaFilter "fire" keeps FIRE_RATING with
            // its int value and drops COMMENT.
            Call("model", "set_uda", new { identifier = id, udaName = "FIRE_RATING", value = 90 });
            Call("model", "set_uda", new { identifier = id, udaName = "COMMENT", value = "x" });
            var udas = Call("model", "get_object_properties", new { identifier = id, udaFilter = "fire" })["udas"]!;
            Assert.Equal(90, (int)udas["FIRE_RATING"]!);
            Assert.Null(udas["COMMENT"]);

            // Property names ignore case, so "Finish" is read back under "finish". "colour" is not
            // a known property.
            Call("model", "set_object_property", new { identifier = id, propertyName = "Finish", value = "PAINT" });
            Assert.Equal("PAINT", (string)Call("model", "get_object_properties", new { identifier = id })["finish"]!);
            Assert.Contains("Unknown property", (string)Call("model", "set_object_property", new { identifier = id, propertyName = "colour", value = "1" })["error"]!);
        }

        [Fact]
        public void SelectedObjectsAndReportFromSelection()
        {
            string id = CreateBeam("g-3");
            // The out folder does not exist yet, but the report is still written there and lists
            // the beam's profile. The beam reported on is then the first selected object.
            string outFile = Path.Combine(_modelPath, "out", "parts.txt");
            var rep = Call("report", "create_report", new { templateName = "Part_list", outputPath = outFile, identifiers = new[] { id } });
            Assert.True((bool)rep["success"]!);
            Assert.Contains("HEA300", File.ReadAllText(outFile));
            var sel = Call("model", "get_selected_objects");
            Assert.Equal(id, (string)sel["objects"]![0]!["identifier"]!);
        }

        [Fact]
        public void RhinoSyncJobs()
        {
            // The first sync with a new rhinoGuid creates the beam and links it. The second sync
            // with the same key updates it in place and keeps the identifier.
            var created = Call("model", "sync_beam_from_rhino", new { rhinoGuid = "r-1", startPoint = new { x = 0, y = 0, z = 0 }, endPoint = new { x = 0, y = 6000, z = 0 } });
            Assert.True((bool)created["linked"]!);
            var updated = Call("model", "sync_beam_from_rhino", new { rhinoGuid = "r-1", startPoint = new { x = 0, y = 0, z = 0 }, endPoint = new { x = 0, y = 9000, z = 0 }, name = "BEAM_Y" });
            Assert.True((bool)updated["updated"]!);
            Assert.Equal((string)created["identifier"]!, (string)updated["identifier"]!);
            // An update keeps the profile, material and name it is not given.
            string girder = CreateBeam("r-2", name: "GIRDER");
            Call("model", "sync_beam_from_rhino", new { rhinoGuid = "r-2", startPoint = new { x = 0, y = 0, z = 0 }, endPoint = new { x = 3000, y = 0, z = 0 }, material = "S275" });
            var kept = Call("model", "get_object_properties", new { identifier = girder });
            Assert.Equal(("GIRDER", "HEA300", "S275"), ((string)kept["name"]!, (string)kept["profile"]!, (string)kept["material"]!));

            // find_by_rhino_guid returns the updated end y of 9000, and an unknown key reports
            // exists false.
            var byGuid = Call("model", "find_by_rhino_guid", new { rhinoGuid = "r-1" });
            Assert.Equal(9000.0, (double)byGuid["endPoint"]!["y"]!);
            Assert.False((bool)Call("model", "find_by_rhino_guid", new { rhinoGuid = "none" })["exists"]!);

            // Resyncing plate p-1 replaces the plate instead of editing it, so the identifier
            // changes.
            var pts = new[] { new { x = 0, y = 0, z = 0 }, new { x = 1000, y = 0, z = 0 }, new { x = 1000, y = 1000, z = 0 } };
            var plate = Call("model", "sync_contour_plate_from_rhino", new { rhinoGuid = "p-1", contourPoints = pts, name = "SLAB" });
            Assert.True((bool)plate["created"]!);
            var replaced = Call("model", "sync_contour_plate_from_rhino", new { rhinoGuid = "p-1", contourPoints = pts, name = "SLAB" });
            Assert.True((bool)replaced["updated"]!);
            Assert.NotEqual((string)plate["identifier"]!, (string)replaced["identifier"]!);

            var export = Call("model", "export_building_geometry");
            Assert.Equal(2, (int)export["count"]!);
            Assert.Equal(3, ((JArray)export["objects"]![1]!["contourPoints"]!).Count);
        }

        [Fact]
        public void FailedChangesReportFailureAndKeepTheLinkedPart()
        {
            string id = CreateBeam("m-1");
            // An empty profile, an empty material and a sync with an empty profile each report
            // success false.
            Assert.False((bool)Call("model", "set_object_property", new { identifier = id, propertyName = "profile", value = "" })["success"]!);
            Assert.False((bool)Call("model", "update_beam", new { identifier = id, material = "" })["success"]!);
            Assert.False((bool)Call("model", "sync_beam_from_rhino", new { rhinoGuid = "m-1", startPoint = new { x = 0, y = 0, z = 0 }, endPoint = new { x = 1, y = 0, z = 0 }, profile = "" })["success"]!);

            // Plate p-2 is made from three points. The resync with two points fails, yet delete
            // still finds p-2, so the link survives the failed change.
            var pts = new[] { new { x = 0, y = 0, z = 0 }, new { x = 1000, y = 0, z = 0 }, new { x = 1000, y = 1000, z = 0 } };
            Call("model", "sync_contour_plate_from_rhino", new { rhinoGuid = "p-2", contourPoints = pts });
            Assert.False((bool)Call("model", "sync_contour_plate_from_rhino", new { rhinoGuid = "p-2", contourPoints = new[] { pts[0], pts[1] } })["success"]!);
            Assert.True((bool)Call("model", "delete_by_rhino_guid", new { rhinoGuid = "p-2" })["found"]!);
        }

        [Fact]
        public void ValidatePush()
        {
            // A 50-long beam yields two issues and success false.
            var bad = Call("model", "validate_push", new { profile = "HEA300", startPoint = new { x = 0, y = 0, z = 0 }, endPoint = new { x = 50, y = 0, z = 0 } });
            Assert.False((bool)bad["success"]!);
            Assert.Equal(2, ((JArray)bad["issues"]!).Count);
            // With beam v-1 present, a push under that key passes but warns that it will update
            // it. Its end points are swapped and one is 30 off. Plate validation without contour
            // points asks for 3.
            CreateBeam("v-1");
            var ok = Call("model", "validate_push", new { rhinoGuid = "v-1", profile = "HEA300", material = "S355", startPoint = new { x = 6030, y = 0, z = 0 }, endPoint = new { x = 0, y = 0, z = 0 } });
            Assert.True((bool)ok["success"]!);
            Assert.Contains("push will update", (string)ok["warnings"]![0]!);
            Assert.Contains("3 contour points", (string)Call("model", "validate_push", new { kind = "plate", rhinoGuid = "p", profile = "PL" })["issues"]![0]!);
        }

        [Fact]
        public void AssembliesAndPhases()
        {
            // The girder's assembly is found by the main part name "gird", and its identifier
            // leads to a single part. Passing the part's own identifier is refused.
            string id = CreateBeam("g-4", name: "GIRDER");
            var list = Call("assembly", "list_assemblies", new { nameFilter = "gird" });
            Assert.Equal(id, (string)list["results"]![0]!["mainPartIdentifier"]!);
            var asm = Call("assembly", "get_assembly_parts", new { assemblyIdentifier = (string)list["results"]![0]!["identifier"]! });
            Assert.Equal(1, (int)asm["totalPartCount"]!);
            Assert.Contains("not an Assembly", (string)Call("assembly", "get_assembly_parts", new { assemblyIdentifier = id })["error"]!);

            // "x" is not a valid identifier, so the call reports success false, yet the one valid
            // beam is still moved to phase 3.
            var set = Call("phase", "set_object_phase", new { identifiers = new[] { id, "x" }, phaseNumber = 3 });
            Assert.False((bool)set["success"]!);
            Assert.Equal(1, (int)set["updated"]!);
            Assert.Equal(3, (int)Call("model", "get_object_properties", new { identifier = id })["phase"]!["number"]!);
            Assert.Equal(2, (int)Call("phase", "list_phases")["phaseCount"]!);
        }

        [Fact]
        public void Drawings()
        {
            // Of "id" and "42" only the beam gets a drawing, so count is 1 and success false. The
            // name is "SD-", then the part name, then the identifier.
            string id = CreateBeam("g-5", name: "B1");
            var made = Call("drawing", "create_single_part_drawing", new { identifiers = new[] { id, "42" } });
            Assert.Equal(1, (int)made["count"]!);
            Assert.False((bool)made["success"]!);
            string name = (string)made["drawings"]![0]!;
            Assert.Equal($"SD-B1-{id}", name);
            // The drawing type filter and the drawing name both match without regard to case.
            Assert.Equal("SinglePart", (string)Call("drawing", "list_drawings", new { drawingType = "singlepart" })["results"]![0]!["type"]!);
            Assert.Equal(name, (string)Call("drawing", "get_drawing_details", new { drawingName = name.ToLowerInvariant() })["name"]!);
            Assert.Contains("not found", (string)Call("drawing", "get_drawing_details", new { drawingName = "none" })["error"]!);
        }

        [Fact]
        public void ReportTemplates()
        {
            // Two template files whose names differ only in case are counted once. XS_PROJECT is
            // set only around the listing and cleared in finally, so it does not carry into other
            // tests.
            string dir = Path.Combine(_modelPath, "Reports");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "Part_list.rpt"), "");
            File.WriteAllText(Path.Combine(dir, "part_LIST.rpt"), "");
            Environment.SetEnvironmentVariable("XS_PROJECT", _modelPath);
            try
            {
                var r = Call("report", "list_templates");
                Assert.Equal(1, (int)r["templateCount"]!);
            }
            finally { Environment.SetEnvironmentVariable("XS_PROJECT", null); }
            // Without outputPath the report is written under the model folder.
            var all = Call("report", "create_report", new { templateName = "Part_list" });
            Assert.StartsWith(_modelPath, (string)all["outputPath"]!);
            Assert.True(File.Exists((string)all["outputPath"]!));
        }
    }
}
