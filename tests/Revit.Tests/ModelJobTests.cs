/*
 * Tests that call model jobs by group key and job name and check the JSON each one returns. They
 * cover project info, element queries and parameter edits, shared parameters and phases, levels,
 * walls, hosted instances and family loading, structural grids, columns, beams, points and
 * foundations, and MEP curves, fittings, fixtures and equipment. Jobs take an anonymous-object
 * argument, and failures are checked through the error string of the result returned by Call. Some
 * placement jobs fail until a type of the matching category is loaded, so the tests load families
 * first, often through LoadFamilyText.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.StandIn;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Revit.Tests
{
    /// <summary>Project, element and parameter jobs; levels, walls, instances and families; structure; MEP.</summary>
    public class ModelJobTests : RevitTest
    {
        /// <summary>
        /// Writes the text to a file of the given name in the temp folder, replacing any existing
        /// file, and returns its full path so a job can read it.
        /// </summary>
        private static string TempFile(string name, string text)
        {
            string path = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Builds a family description with the given name and category and one type per type name,
        /// each of size 2, 2, 3, and writes it to "&lt;name&gt;.json" in the temp folder. It sends
        /// that path to the eey family job and returns the id from the first entry of the reply's
        /// types array. The category may be a built-in name string or a number, because it is
        /// written into the JSON as given.
        /// </summary>
        private long LoadFamilyText(string name, object category, params string[] types)
            => (long)Ok("eey", "family", new { path = TempFile(name + ".json", JObject.FromObject(new { name, category, types = types.Select(t => new { name = t, size = new[] { 2, 2, 3 } }) }).ToString()) })["types"]![0]!["id"]!;

        [Fact]
        public void ProjectElementsAndParameters()
        {
            var info = Ok("dmd", "ddx");
            Assert.Equal("Stand-in project", (string)info["projectName"]!);
            Assert.Equal("2025", (string)info["revitVersion"]!);

            // One duct of length 10 is the only element these queries are expected to find.
            long duct = Duct(10);
            var elements = Ok("dmd", "ddy", new { dek = "OST_DuctCurves" });
            Assert.Equal(1, (int)elements["count"]!);
            Assert.Equal("Level 1", (string)elements["elements"]![0]!["level"]!);
            // The duct is reported on Level 1, so adding a Level 2 filter to the same query is
            // expected to give a count of zero.
            Assert.Equal(0, (int)Ok("dmd", "ddy", new { dek = "duct", del = "Level 2" })["count"]!);

            var props = Ok("dmd", "ddz", new { ctd = duct });
            Assert.Equal(10.0, (double)props["parameters"]!.First(p => (string)p["name"]! == "Length")["value"]!);
            Ok("dmd", "dea", new { ctd = duct, dep = "Comments", der = "supply main" });
            // Asking ddz for "comm" is expected to return the Comments parameter as the first
            // entry, so the name lookup matches a lower-case partial name.
            Assert.Equal("supply main", (string)Ok("dmd", "ddz", new { ctd = duct, dep = "comm" })["parameters"]![0]!["value"]!);
            // Writing to Length is expected to be rejected, and the reply carries the error string
            // shown.
            Assert.Equal("detLengthdev", (string)Call("dmd", "dea", new { ctd = duct, dep = "Length", der = 3 })["error"]!);
            // Element id 999 does not exist in this document, so the lookup returns an error
            // instead of parameters.
            Assert.Equal("cuu999cuv", (string)Call("dmd", "ddz", new { ctd = 999 })["error"]!);

            var categories = Ok("dmd", "deb", new { dek = "DuctCurves" });
            Assert.Equal(1, (int)categories["categories"]![0]!["elementCount"]!);

            // The selection is set here so that dec can read back the same id.
            Ok("eer", "selectelement", new { elementIds = new[] { duct } });
            Assert.Equal(duct, (long)Ok("dmd", "dec")["elementIds"]![0]!);
        }

        [Fact]
        public void SharedParametersAndPhases()
        {
            // The phases are compared as an ordered sequence, so the order in the reply matters.
            Assert.Equal(new[] { "Existing", "New Construction" }, Ok("dmd", "deg")["phases"]!.Select(p => (string)p["name"]!));
            long duct = Duct(10);
            Ok("dmd", "dea", new { ctd = duct, dep = "Comments", der = "supply main" });
            // With dim set to "dip", the upper-case fragment "SUPPLY" still finds the "supply
            // main" comment. Without dim, the lower-case fragment finds nothing.
            Assert.Equal(duct, (long)Ok("dmd", "deh", new { dep = "Comments", der = "SUPPLY", dim = "dip" })["elements"]![0]!["elementId"]!);
            Assert.Equal(0, (int)Ok("dmd", "deh", new { dep = "Comments", der = "supply" })["count"]!);

            // The shared parameter file is looked for under its (hidden) name in the temp folder.
            string file = TempFile("dgg", "Identity\tFireRating\tnumber\n");
            // The filename is set only long enough to open the file and take its first group's
            // first definition. It is then cleared, so the check on it near the end starts from an
            // empty value.
            StandInHost.Application.SharedParametersFilename = file;
            var definition = StandInHost.Application.OpenSharedParameterFile()!.Groups.First().Definitions.First();
            StandInHost.Application.SharedParametersFilename = "";
            var binding = new InstanceBinding();
            // The definition is bound to the Walls category as an instance binding, so dee has one
            // shared parameter to list.
            binding.Categories.Insert(Doc.Settings.Categories.get_Item(BuiltInCategory.OST_Walls));
            Doc.ParameterBindings.Insert(definition, binding);
            var listed = Ok("dmd", "dee")["sharedParameters"]![0]!;
            Assert.Equal("FireRating", (string)listed["name"]!);
            Assert.Equal("number", (string)listed["parameterType"]!);
            // Removal is matched by the lower-case name "firerating", so the match ignores case.
            // The next listing is then expected to be empty.
            Assert.Equal(1, (int)Ok("dmd", "def", new { dep = "firerating" })["removedCount"]!);
            Assert.Equal(0, (int)Ok("dmd", "dee")["count"]!);

            // Adding one works only on an active family document; the project stays the target of the rest.
            Assert.Equal("dhw", (string)Call("dmd", "ded", new { dep = "FireRating" })["error"]!);
            // Once a family document is open, ded has a target. Calling it a second time with the
            // same name reports alreadyExists instead of adding a duplicate.
            var family = StandInHost.OpenDocument("Door", isFamily: true);
            Assert.Equal("Door", (string)Ok("dmd", "ded", new { dep = "FireRating" })["family"]!);
            Assert.True((bool)Ok("dmd", "ded", new { dep = "FireRating" })["alreadyExists"]!);
            Assert.Equal("detNopedhy", (string)Call("dmd", "ded", new { dep = "Nope" })["error"]!);
            // The ded calls read the shared parameter file, yet the application's filename is
            // still empty afterwards, so the jobs must restore the value they found.
            Assert.Equal("", StandInHost.Application.SharedParametersFilename);
            // The project document is still what ddx reports after the family document was opened.
            Assert.Equal("Stand-in project", (string)Ok("dmd", "ddx")["projectName"]!);
        }

        [Fact]
        public void LevelsWallsInstancesAndFamilies()
        {
            long level2 = (long)Ok("eea", "createlevel", new { getstring290 = "Level 2", elevation = 12 })["levelId"]!;
            // "level 2" differs from the existing "Level 2" only in case, and it is still
            // rejected, so level names are compared without regard to case.
            Assert.Contains("already in use", (string)Call("eea", "createlevel", new { getstring290 = "level 2", elevation = 20 })["error"]!);
            // The elevations come back as 0 then 12, the existing level first and then the new
            // one.
            Assert.Equal(new[] { 0.0, 12.0 }, Ok("eea", "listlevels")["levels"]!.Select(l => (double)l["elevation"]!));

            long wall = (long)Ok("eet", "createwall", new { getstring298 = level2, getstring302 = P(0, 0), getstring303 = P(30, 40), height = 9 })["wallId"]!;
            var listed = Ok("eet", "listwalls")["walls"]![0]!;
            // The wall runs from (0,0) to (30,40), so its length is sqrt(30² + 40²) = 50.
            Assert.Equal(50.0, (double)listed["length"]!);
            Assert.Equal(9.0, (double)listed["height"]!);
            Assert.Equal("Level 2", (string)listed["levelName"]!);

            long door = Id<FamilySymbol>("900 x 2100");
            var placed = Ok("eeo", "placeinstance", new { getstring387 = door, getstring370 = P(6, 3, 12), hostId = wall });
            Assert.Equal(wall, (long)placed["hostId"]!);
            Assert.Equal(level2, (long)placed["levelId"]!);
            // The requested point (6,3) is moved onto the wall's line. The wall's unit direction
            // is (0.6,0.8), the dot product is 6·0.6 + 3·0.8 = 6, and 6·(0.6,0.8) = (3.6,4.8). The
            // z of 12 matches Level 2's elevation, which is why the level is expected to be Level
            // 2.
            Assert.Equal(3.6, (double)placed["position"]!["x"]!, 9);
            Assert.Equal(4.8, (double)placed["position"]!["y"]!, 9);
            var tag = Ok("eeo", "tagelement", new { getstring519 = Plan, getstring516 = (long)placed["elementId"]!, leader = true });
            Assert.True((bool)tag["hasLeader"]!);

            Assert.Equal("Concrete Column", (string)Ok("eey", "family", new { path = Path.Combine(Dir, "revit", "column.json") })["name"]!);
            // Loading the same family file a second time is expected to fail with success false.
            Assert.False((bool)Call("eey", "family", new { path = Path.Combine(Dir, "revit", "column.json") })["success"]!);
            Assert.Equal(1, (int)Ok("eez", "symbol", new { path = Path.Combine(Dir, "revit", "beam.json"), typeName = "W310" })["count"]!);
        }

        [Fact]
        public void StructureJobs()
        {
            long a = Grid(0, 0, 0, 30, "A");
            Grid(20, 0, 20, 30);
            // The second grid was created without a name, and the test expects it to be named "1".
            Assert.Equal(new[] { "A", "1" }, Ok("eev", "getstring1044")["grids"]!.Select(g => (string)g["name"]!));
            // "a" clashes with grid "A" regardless of case. The count check that follows shows the
            // rejected call created no grid.
            Assert.Contains("already in use", (string)Call("eev", "getstring1040", new { getstring302 = P(5, 0), getstring303 = P(5, 9), getstring290 = "a" })["error"]!);
            Assert.Equal(2, new FilteredElementCollector(Doc).OfClass(typeof(Autodesk.Revit.DB.Grid)).Count());

            long level2 = (long)Ok("eea", "createlevel", new { elevation = 10 })["levelId"]!;
            // Placing a column before any column family is loaded fails. The same call succeeds
            // once column.json is loaded.
            Assert.Equal("getstring1071", (string)Call("eev", "getstring1047", new { getstring346 = Level1, getstring348 = level2, getstring370 = P(0, 0) })["error"]!);
            LoadFamily("column.json");
            Ok("eev", "getstring1047", new { getstring346 = Level1, getstring348 = level2, getstring370 = P(0, 0) });
            // The level created above without a name is expected to be called "Level 2".
            Assert.Equal("Level 2", (string)Ok("eev", "getstring1049")["columns"]![0]!["topLevelName"]!);
            Assert.Equal(2, (int)Ok("eev", "getstring1048")["getstring430"]!);

            LoadFamily("beam.json");
            // The beam runs from (0,0) to (15,20) at height 10, so its length is sqrt(15² + 20²) =
            // 25.
            Assert.Equal(25.0, (double)Ok("eev", "getstring1041", new { getstring298 = Level1, getstring302 = P(0, 0, 10), getstring303 = P(15, 20, 10) })["length"]!);
            Assert.Equal(25.0, (double)Ok("eev", "getstring1045")["beams"]![0]!["length"]!);
            Assert.Single(Ok("eev", "getstring1050")["getstring1058"]!);

            // The two raw point categories.
            LoadFamilyText("Point A", -2009041, "PA");
            // Each point job needs a family in its own category, so both are loaded before either
            // point is placed.
            LoadFamilyText("Point B", -2009038, "PB");
            Ok("eev", "getstring1042", new { getstring370 = P(1, 2, 3) });
            Ok("eev", "getstring1052", new { getstring370 = P(4, 5, 6) });
            // The point placed at (1,2,3) is expected to be listed with z = 3.
            Assert.Equal(3.0, (double)Ok("eev", "getstring1046")["getstring1062"]![0]!["position"]!["z"]!);
            Assert.Equal("PB", (string)Ok("eev", "getstring1043")["getstring1065"]![0]!["typeName"]!);
            Assert.Single(Ok("eev", "getstring1051")["getstring1060"]!);
            Assert.Single(Ok("eev", "getstring1053")["getstring1064"]!);

            long footing = LoadFamilyText("Pad Footing", "OST_StructuralFoundation", "1200 x 1200");
            Ok("eev", "getstring1054", new { getstring298 = Level1, getstring370 = P(0, 0, -1), getstring387 = footing });
            // A "300 x 300" symbol is not accepted for the foundation job, while the footing type
            // loaded just above is.
            Assert.Equal("getstring1083", (string)Call("eev", "getstring1054", new { getstring298 = Level1, getstring370 = P(0, 0, 0), getstring387 = Id<FamilySymbol>("300 x 300") })["error"]!);
            long wall = (long)Ok("eet", "createwall", new { getstring298 = Level1, getstring302 = P(0, 0), getstring303 = P(10, 0) })["wallId"]!;
            long wft = Id<WallFoundationType>("Bearing Footing 900");
            Assert.Equal(wall, (long)Ok("eev", "getstring1055", new { getstring1087 = wall, getstring1090 = wft })["wallId"]!);
            // Each wall takes only one wall foundation, so a second request for the same wall is
            // rejected.
            Assert.Contains("already has a foundation", (string)Call("eev", "getstring1055", new { getstring1087 = wall, getstring1090 = wft })["error"]!);
            var types = Ok("eev", "getstring1056");
            Assert.Equal(1, (int)types["foundationTypeCount"]!);
            Assert.Equal(1, (int)types["wallFoundationTypeCount"]!);
        }

        [Fact]
        public void MepJobs()
        {
            // The three curves use 3-4-5 triangles and a straight run. Duct: (30,40) gives 50.
            // Pipe: a 12-foot run along y. Conduit: (3,4) gives 5.
            Assert.Equal(50.0, (double)Ok("eex", "getstring715", new { getstring298 = Level1, getstring302 = P(0, 0, 9), getstring303 = P(30, 40, 9) })["length"]!);
            Assert.Equal(12.0, (double)Ok("eex", "getstring716", new { getstring298 = Level1, getstring302 = P(0, 0, 8), getstring303 = P(0, 12, 8) })["length"]!);
            Assert.Equal(5.0, (double)Ok("eex", "getstring721", new { getstring298 = Level1, getstring302 = P(0, 0, 7), getstring303 = P(3, 4, 7) })["length"]!);
            Assert.Equal(50.0, (double)Ok("eex", "getstring719")["ducts"]![0]!["length"]!);
            Assert.Equal("Standard Pipe", (string)Ok("eex", "getstring720")["pipes"]![0]!["typeName"]!);
            Assert.Equal(5.0, (double)Ok("eex", "getstring724")["conduits"]![0]!["length"]!);
            // The request gives a start point but no end point, so the duct job returns an error.
            Assert.Equal("getstring639", (string)Call("eex", "getstring715", new { getstring298 = Level1, getstring302 = P(0, 0) })["error"]!);

            Assert.Equal("Rectangular Duct", (string)Ok("eex", "getstring717")["getstring741"]![0]!["typeName"]!);
            Assert.Single(Ok("eex", "getstring718")["getstring742"]!);
            Assert.Single(Ok("eex", "getstring722")["getstring743"]!);

            var flex = new { getstring298 = Level1, getstring486 = new[] { P(0, 0, 9), P(3, 4, 9), P(6, 4, 9) } };
            // The same three-point route is passed to both flex jobs, and each is expected to echo
            // a count of 3.
            Assert.Equal(3, (int)Ok("eex", "getstring739", flex)["pointCount"]!);
            Assert.Equal(3, (int)Ok("eex", "getstring740", flex)["pointCount"]!);

            long elbow = Id<FamilySymbol>("Standard");
            Assert.Equal("DuctFitting", (string)Ok("eex", "getstring723", new { getstring298 = Level1, getstring370 = P(0, 0, 9), getstring387 = elbow })["category"]!);
            // The "A1" symbol is rejected as a fitting, while "Standard" is placed and reported in
            // the DuctFitting category.
            Assert.Equal("getstring791", (string)Call("eex", "getstring723", new { getstring298 = Level1, getstring370 = P(0, 0, 9), getstring387 = Id<FamilySymbol>("A1") })["error"]!);
            Assert.Equal(1, (int)Ok("eex", "getstring727")["count"]!);
            Assert.Equal("Pipe Tee", (string)Ok("eex", "getstring728")["types"]![0]!["familyName"]!);

            // Fixtures and equipment: place, list types, list instances.
            var kinds = new[] { ("OST_PlumbingFixtures", "725", "729", "733"), ("OST_LightingFixtures", "726", "730", "734"), ("OST_MechanicalEquipment", "731", "735", "737"), ("OST_ElectricalEquipment", "732", "736", "738") };
            // Each tuple holds a category and the numeric suffixes of its place, type-list and
            // instance-list jobs. The job name is "getstring" followed by that suffix.
            foreach (var (category, place, symbols, instances) in kinds)
            {
                // Placement before a family of that category is loaded fails. The expected message
                // is built from the place suffix through Suffix.
                Assert.Equal("getstring388" + Suffix(place) + "getstring795", (string)Call("eex", "getstring" + place, new { getstring298 = Level1, getstring370 = P(1, 1, 0) })["error"]!);
                // The category name also serves as the family name, so each category gets its own
                // temp JSON file.
                LoadFamilyText(category, category, "T1");
                Assert.Equal("Level 1", (string)Ok("eex", "getstring" + place, new { getstring298 = Level1, getstring370 = P(1, 1, 0) })["levelName"]!);
                Assert.Equal(1, (int)Ok("eex", "getstring" + symbols)["getstring430"]!);
                // The instance list is read from the last property of the reply, which saves
                // naming each kind's key. Its x of 1 comes from P(1,1,0).
                var listed = Ok("eex", "getstring" + instances).Properties().Last().Value[0]!;
                Assert.Equal(1.0, (double)listed["point"]!["x"]!);
            }
        }

        /// <summary>
        /// Maps a place suffix to the number used in its error text. For example, "725" gives
        /// "getstring744", "731" gives "getstring750", and any other value, here "732", gives
        /// "getstring753".
        /// </summary>
        private static string Suffix(string place) => "getstring" + (place == "725" ? 744 : place == "726" ? 747 : place == "731" ? 750 : 753);
    }
}
