/*
 * Drives each job of the handler with a JSON request built from an anonymous object, then reads
 * the JSON reply and checks counts, error texts and measured lengths, areas and volumes against
 * values worked out by hand. Call is the single way in: it adds domain and action, passes the text
 * to HandlerEntry.Handle and parses what comes back. Box, Line, Id, Geo and Num are thin wrappers
 * over Call. The constructor runs before every test, so each test starts with a fresh temp folder
 * and a newly opened document named TestDoc, and the object counts asserted in a test include only
 * what that test made. Within a test the calls build on each other, so their order matters.
 */
using System;
using System.IO;
using System.Linq;
using JalraRel.RhinoMcp.Handler;
using Newtonsoft.Json.Linq;
using Rhino;
using Xunit;

namespace Rhino.Tests
{
    /// <summary>The Rhino jobs (003), each through HandlerEntry.Handle as the plug-in calls it, against the stand-in document.</summary>
    public class RhinoJobTests
    {
        /// <summary>
        /// Made unique per instance with a fresh GUID in "N" form (32 hex digits, no dashes), so
        /// the files written in DocumentJobs never meet those of another test.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "RhinoTests_" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// xUnit makes a new instance of this class for every test, so this constructor resets the
        /// state each time. Without NewDocument, objects left by an earlier test would change the
        /// doc_info, get_objects and selection counts asserted later.
        /// </summary>
        public RhinoJobTests()
        {
            Directory.CreateDirectory(dir);
            StandInHost.NewDocument("TestDoc", "");
        }

        /// <summary>
        /// Serialises args with its own property names as JSON keys, then sets domain and action
        /// last, so they win over any same-named property in args. With args null the request holds
        /// only those two keys. The reply is parsed back into a JObject, so a reply that is not
        /// JSON fails the test here.
        /// </summary>
        internal static JObject Call(string domain, string action, object? args = null)
        {
            var req = args == null ? new JObject() : JObject.FromObject(args);
            req["domain"] = domain;
            req["action"] = action;
            return JObject.Parse(HandlerEntry.Handle(req.ToString()));
        }

        /// <summary>
        /// Builds a point as {x, y, z} with z defaulting to 0, so P(3, 4) is the point (3, 4, 0).
        /// </summary>
        internal static object P(double x, double y, double z = 0) => new { x, y, z };
        /// <summary>
        /// Reads the first entry of an array field in the reply, "ids" unless another key such as
        /// "created" or "objectIds" is named. If the key is absent, as in an error reply, the
        /// null-forgiving index throws and the test fails at this spot.
        /// </summary>
        internal static string Id(JObject r, string key = "ids") => (string)r[key]![0]!;
        /// <summary>
        /// Creates a box from corner (x, y, z) with a default size of 2 by 3 by 4. An unsized Box
        /// therefore has volume 24, surface area 2·(6 + 8 + 12) = 52 and centroid z 2, the numbers
        /// the later measure checks rely on. A null layer goes into the request as null.
        /// </summary>
        private static string Box(double x, double y, double z, double w = 2, double d = 3, double h = 4, string? layer = null)
            => Id(Call("geometry", "create", new { type = "box", corner = P(x, y, z), width = w, depth = d, height = h, layer }));
        private static string Line(object a, object b) => Id(Call("geometry", "create", new { type = "line", start = a, end = b }));
        private static double Num(JObject r, string key) => (double)r[key]!;
        /// <summary>
        /// Returns the "geometry" field of get_geometry. The tests read a null here as proof that
        /// an object was consumed by a boolean, a join or a block definition.
        /// </summary>
        private static JToken Geo(string id) => Call("objects", "get_geometry", new { objectId = id })["geometry"]!;

        [Fact]
        public void GeometryCreateEveryType()
        {
            // Creates one object per listed type in order, so made[i] lines up with the index in
            // this array, and the asserts below pick entries by that index. The list holds
            // thirteen entries, which is the count doc_info must report.
            var made = new object[]
            {
                new { type = "point", point = P(1, 2, 3) }, new { type = "line", start = P(0, 0), end = P(3, 4) },
                new { type = "polyline", points = new[] { P(0, 0), P(1, 0), P(1, 1) } }, new { type = "circle", center = P(0, 0), radius = 2.0 },
                new { type = "arc", radius = 2.0, startAngle = 0.0, endAngle = 90.0 }, new { type = "rectangle", width = 2.0, depth = 3.0 },
                new { type = "box", width = 2.0 }, new { type = "sphere", radius = 1.0 }, new { type = "cylinder", radius = 1.0, height = 2.0 },
                new { type = "plane_surface", width = 2.0, depth = 5.0 }, new { type = "ellipse", radiusX = 3.0, radiusY = 1.0 },
                new { type = "cone", radius = 1.0, height = 3.0 }, new { type = "torus", majorRadius = 2.0, minorRadius = 0.5 },
            }.Select(a => JObject.FromObject(a)).Select(a => Id(Call("geometry", "create", a))).ToList();
            Assert.Equal(13, (int)Call("document", "doc_info")["objectCount"]!);
            // Expected values worked from the inputs: the line (0,0)-(3,4) is 5 long, the radius-2
            // circle is 2π·2 = 4π, the 90° arc of radius 2 is π, and the 2 by 3 rectangle has a
            // perimeter of 10.
            Assert.Equal(5.0, (double)Geo(made[1])["length"]!, 9);
            Assert.Equal(4 * Math.PI, (double)Geo(made[3])["length"]!, 9);
            Assert.Equal(Math.PI, (double)Geo(made[4])["length"]!, 9);
            Assert.Equal(10.0, (double)Geo(made[5])["length"]!, 9);
            // Only width 2 is given for the box, so a volume of 2 means the other two sides come
            // out as 1. The sphere with r = 1 gives 4/3·π, and the cylinder with r = 1 and h = 2
            // gives π·1²·2 = 2π.
            Assert.Equal(2.0, (double)Geo(made[6])["volume"]!, 9);
            Assert.Equal(4.0 / 3 * Math.PI, (double)Geo(made[7])["volume"]!, 9);
            Assert.Equal(2 * Math.PI, (double)Geo(made[8])["volume"]!, 9);
            // The 2 by 5 plane surface has area 10, and the ellipse with radii 3 and 1 has area
            // π·3·1 = 3π.
            Assert.Equal(10.0, Num(Call("measure", "area", new { objectId = made[9] }), "area"), 9);
            Assert.Equal(3 * Math.PI, Num(Call("measure", "area", new { objectId = made[10] }), "area"), 9);
            // The cone with r = 1 and h = 3 has volume π·1²·3/3 = π. The torus volume 2π²·R·r²
            // with R = 2 and r = 0.5 gives 2π²·2·0.25.
            Assert.Equal(Math.PI, (double)Geo(made[11])["volume"]!, 9);
            Assert.Equal(2 * Math.PI * Math.PI * 2 * 0.25, (double)Geo(made[12])["volume"]!, 9);
            // This runs after the objectCount check, and the unknown type comes back as an error
            // field in the reply rather than as an exception.
            Assert.Contains("Unknown geometry type 'blob'", (string)Call("geometry", "create", new { type = "blob" })["error"]!);
            // An arc of radius 2 from 90° to 180° starts at (0, 2) and ends at (−2, 0), which
            // gives the x values 0 and −2 checked here. Those values fit angles in degrees,
            // measured counterclockwise from the x axis.
            var arc = Geo(Id(Call("geometry", "create", new { type = "arc", radius = 2.0, startAngle = 90.0, endAngle = 180.0 })));
            Assert.Equal(0.0, (double)arc["start"]!["x"]!, 9);
            Assert.Equal(-2.0, (double)arc["end"]!["x"]!, 9);
        }

        [Fact]
        public void GeometrySolidOperations()
        {
            // Two 2-unit cubes offset by (1,1,1) overlap in a 1-unit cube, so their union has
            // volume 8 + 8 − 1 = 15.
            string a = Box(0, 0, 0, 2, 2, 2), b = Box(1, 1, 1, 2, 2, 2);
            var union = Call("geometry", "boolean", new { operation = "union", objectIds = new[] { a, b } });
            Assert.Equal(15.0, (double)Geo(Id(union))["volume"]!, 9);
            // The union consumes its inputs, so the first cube no longer has geometry.
            Assert.Null(Call("objects", "get_geometry", new { objectId = a })["geometry"]);
            // The cubes span x 0..2 and x 1..3. Taking the second from the first leaves a 1 by 2
            // by 2 slab, volume 4.
            string c = Box(0, 0, 0, 2, 2, 2), d = Box(1, 0, 0, 2, 2, 2);
            Assert.Equal(4.0, (double)Geo(Id(Call("geometry", "boolean", new { operation = "difference", objectIdsA = new[] { c }, objectIdsB = new[] { d } })))["volume"]!, 9);
            // An offset of (1,1,0) leaves an overlap of 1 by 1 by 2, volume 2.
            string e = Box(0, 0, 0, 2, 2, 2), f = Box(1, 1, 0, 2, 2, 2);
            Assert.Equal(2.0, (double)Geo(Id(Call("geometry", "boolean", new { operation = "intersection", objectIdsA = new[] { e }, objectIdsB = new[] { f } })))["volume"]!, 9);
            // Default boxes fifty units apart do not touch, so the boolean fails. With a single id
            // the call is refused for having too few inputs.
            string far1 = Box(0, 0, 0), far2 = Box(50, 0, 0);
            Assert.Contains("failed", (string)Call("geometry", "boolean", new { objectIds = new[] { far1, far2 } })["error"]!);
            Assert.Contains("at least 2", (string)Call("geometry", "boolean", new { objectIds = new[] { far1 } })["error"]!);

            // The 2 by 3 rectangle extruded by 5 gives volume 30, and the closed profile yields a
            // solid.
            string rect = Id(Call("geometry", "create", new { type = "rectangle", width = 2, depth = 3 }));
            var ext = Geo(Id(Call("geometry", "extrude", new { objectId = rect, height = 5 })));
            Assert.Equal(30.0, (double)ext["volume"]!, 9);
            Assert.True((bool)ext["isSolid"]!);
            string l1 = Line(P(0, 0), P(4, 0)), l2 = Line(P(0, 3), P(4, 3));
            Assert.Equal(12.0, Num(Call("measure", "area", new { objectId = Id(Call("geometry", "loft", new { objectIds = new[] { l1, l2 } })) }), "area"), 9);
            string rail = Line(P(0, 0), P(0, 0, 6)), prof = Line(P(0, 0), P(2, 0));
            Assert.Equal(12.0, Num(Call("measure", "area", new { objectId = Id(Call("geometry", "sweep1", new { railObjectId = rail, profileObjectIds = new[] { prof } })) }), "area"), 9);
            // The second rail stands 2 units from the first along x, the same as the profile's
            // length.
            string rail2 = Line(P(2, 0), P(2, 0, 6));
            Assert.Single(Call("geometry", "sweep2", new { rail1ObjectId = rail, rail2ObjectId = rail2, profileObjectIds = new[] { prof } })["ids"]!);
            // The rectangle spans x 1..2 and y 0..2 and is revolved about the y axis. By Pappus,
            // its area 2 times the circle traced by its centroid at x 1.5 gives 2π·1.5·2 = 6π.
            string sq = Id(Call("geometry", "create", new { type = "rectangle", corner = P(1, 0), width = 1, depth = 2 }));
            var rev = Geo(Id(Call("geometry", "revolve", new { objectId = sq, axisStart = P(0, 0), axisEnd = P(0, 1) })));
            Assert.Equal(2 * Math.PI * 1.5 * 2, (double)rev["volume"]!, 6);
            // The axis start and end are the same point, so there is no axis direction.
            Assert.Contains("distinct", (string)Call("geometry", "revolve", new { objectId = sq, axisStart = P(0, 0), axisEnd = P(0, 0) })["error"]!);
            // Filleting one 10-long edge of a 10-unit cube with radius 1 removes a strip whose
            // cross-section is a unit square less a quarter disc, 1 − π/4, over length 10.
            string cube = Box(0, 0, 0, 10, 10, 10);
            var fil = Call("geometry", "fillet_edges", new { objectId = cube, radius = 1, edgeIndices = new[] { 0 } });
            Assert.Equal(1000 - (1 - Math.PI / 4) * 10, (double)Geo(Id(fil))["volume"]!, 9);
            // Radius 0 is refused. The id passed is the fillet result, which exists, so the error
            // comes from the radius alone.
            Assert.Contains("positive", (string)Call("geometry", "fillet_edges", new { objectId = Id(fil), radius = 0 })["error"]!);
            // The line lies at z 9, clear of both cubes, and is mixed into the union ids.
            string s1 = Box(0, 0, 0, 2, 2, 2), s2 = Box(1, 1, 1, 2, 2, 2), edge = Line(P(0, 0, 9), P(3, 4, 9));
            // Only the two solids are reported consumed. The line is left in place and still
            // measures 5, from the 3-4-5 triangle.
            Assert.Contains("2 input object(s) consumed", (string)Call("geometry", "boolean", new { operation = "union", objectIds = new[] { s1, s2, edge } })["message"]!);
            Assert.Equal(5.0, Num(Call("measure", "length", new { objectId = edge }), "length"), 9);
        }

        [Fact]
        public void CurveJobs()
        {
            // The interpolated curve through three points comes back closed. A single point is too
            // few.
            var interp = Call("curve", "interpolate", new { points = new[] { P(0, 0), P(1, 1), P(2, 0) }, closed = true });
            Assert.True((bool)Geo(Id(interp))["isClosed"]!);
            Assert.Contains("at least 2", (string)Call("curve", "interpolate", new { points = new[] { P(0, 0) } })["error"]!);

            // Two 10-long lines meet at right angles at (10,0). A radius-2 fillet trims 2 from
            // each, leaving 8 + 8, and adds a quarter circle of length 2π·2/4 = π, so the result
            // is 16 + π long.
            string a = Line(P(0, 0), P(10, 0)), b = Line(P(10, 0), P(10, 10));
            var fillet = Call("curve", "fillet", new { objectId0 = a, objectId1 = b, radius = 2 });
            Assert.Equal(16 + Math.PI, (double)Geo(Id(fillet))["length"]!, 9);
            // The count is 2: the interpolated curve and the fillet result. This shows that both
            // input lines were replaced.
            Assert.Equal(1, (int)Call("document", "doc_info")["objectCount"]! - 1);

            // Offsetting the radius-2 circle by 1 gives radius 3 and length 6π. The 2 by 2
            // rectangle offset by 1 becomes 4 by 4 with perimeter 16, which holds only if the
            // corners stay sharp.
            string circle = Id(Call("geometry", "create", new { type = "circle", center = P(0, 0), radius = 2 }));
            Assert.Equal(6 * Math.PI, (double)Geo(Id(Call("curve", "offset", new { objectId = circle, distance = 1 })))["length"]!, 9);
            string rect = Id(Call("geometry", "create", new { type = "rectangle", width = 2, depth = 2 }));
            Assert.Equal(16.0, (double)Geo(Id(Call("curve", "offset", new { objectId = rect, distance = 1 })))["length"]!, 9);

            // j2 runs backwards, from (2,0) to (1,0), so the join must accept a reversed segment.
            // The total length is 1 + 1 = 2, and the inputs are consumed.
            string j1 = Line(P(0, 0), P(1, 0)), j2 = Line(P(2, 0), P(1, 0));
            var joined = Call("curve", "join", new { objectIds = new[] { j1, j2 } });
            Assert.Equal(2.0, (double)Geo(Id(joined))["length"]!, 9);
            Assert.Null(Call("objects", "get_geometry", new { objectId = j1 })["geometry"]);

            string t = Line(P(0, 0), P(10, 0));
            // Reversed parameters are refused. With 0.25 and 0.75 the kept piece is half of the
            // 10-long line, length 5.
            Assert.Contains("t0 < t1", (string)Call("curve", "trim", new { objectId = t, t0 = 0.8, t1 = 0.2 })["error"]!);
            Assert.Equal(5.0, (double)Geo(Id(Call("curve", "trim", new { objectId = t, t0 = 0.25, t1 = 0.75 })))["length"]!, 9);
            string sp = Line(P(0, 0), P(10, 0));
            // Three split parameters on the 10-long line give back three ids.
            Assert.Equal(3, Call("curve", "split", new { objectId = sp, parameters = new[] { 0.2, 0.5, 1.0 } })["ids"]!.Count());
            string ex = Line(P(0, 0), P(10, 0));
            // Extending both ends by 2 gives 10 + 2 + 2 = 14 and moves the start to x −2.
            var extended = Geo(Id(Call("curve", "extend", new { objectId = ex, length = 2, end = "both" })));
            Assert.Equal(14.0, (double)extended["length"]!, 9);
            Assert.Equal(-2.0, (double)extended["start"]!["x"]!, 9);

            // These lines meet at (10,0), and their free ends are (0,0) and (0,8). A result that
            // runs from one free end to the other has start and end x both 0, so the checked sum
            // is 0.
            string f0 = Line(P(0, 0), P(10, 0)), f1 = Line(P(0, 8), P(10, 0));
            var corner = Geo(Id(Call("curve", "fillet", new { objectId0 = f0, objectId1 = f1, radius = 1 })));
            Assert.Equal(0.0, (double)corner["start"]!["x"]! + (double)corner["end"]!["x"]!, 9);
            // The join list includes a box. The call still succeeds, and the box keeps its default
            // volume of 24.
            string j3 = Line(P(0, 5), P(1, 5)), j4 = Line(P(1, 5), P(2, 5)), box = Box(5, 5, 5);
            Assert.True((bool)Call("curve", "join", new { objectIds = new[] { j3, j4, box } })["ok"]!);
            Assert.Equal(24.0, Num(Call("measure", "volume", new { objectId = box }), "volume"), 9);
        }

        [Fact]
        public void ObjectJobs()
        {
            // The box gets a name, a layer and a color. get_objects then matches "walls" against
            // "Arch::Walls" and "wall" against "Wall A", so filters match on part of the text and
            // ignore case, and the reply carries the full layer path.
            string box = Box(0, 0, 0), line = Line(P(0, 0), P(1, 0));
            Call("objects", "set_name", new { objectIds = new[] { box }, name = "Wall A" });
            // set_layer reports one object moved, using a nested path given in one string.
            Assert.Equal(1, (int)Call("objects", "set_layer", new { objectIds = new[] { box }, layer = "Arch::Walls" })["count"]!);
            Call("objects", "set_color", new { objectIds = new[] { box }, color = "#FF0000" });
            var list = Call("objects", "get_objects", new { layer = "walls", name = "wall", geoType = "brep" });
            Assert.Equal(box, (string)list["objects"]![0]!["id"]!);
            Assert.Equal("Arch::Walls", (string)list["objects"]![0]!["layer"]!);
            Assert.Equal(1, (int)Call("objects", "get_objects", new { geoType = "curve" })["count"]!);
            // An id that is not a GUID comes back as an error field.
            Assert.Contains("Invalid GUID", (string)Call("objects", "get_geometry", new { objectId = "x" })["error"]!);

            // Both objects are selected. delete skips "bad" and counts only the line, so the box
            // is the one object left.
            Assert.Equal(2, (int)Call("objects", "select", new { objectIds = new[] { box, line } })["selectedCount"]!);
            Assert.Equal(2, (int)Call("selection", "get_selection")["count"]!);
            Assert.Equal(1, (int)Call("objects", "delete", new { objectIds = new[] { line, "bad" } })["deletedCount"]!);
            Assert.Equal(1, (int)Call("document", "doc_info")["objectCount"]!);
        }

        [Fact]
        public void TransformJobs()
        {
            // The box is a 2-unit cube at the origin. Bb reads the minimum corner of one object's
            // bounding box.
            string box = Box(0, 0, 0, 2, 2, 2);
            JToken Bb(string id) => Call("measure", "bounding_box", new { objectIds = new[] { id } })["min"]!;
            // After the move the box spans x 10..12. Its copy is shifted 5 in y, so it spans x
            // 10..12 and y 5..7.
            Call("transform", "move", new { objectIds = new[] { box }, vector = P(10, 0) });
            Assert.Equal(10.0, (double)Bb(box)["x"]!, 9);
            string copy = (string)Call("transform", "copy", new { objectIds = new[] { box }, vector = P(0, 5) })["newObjectIds"]![0]!;
            Assert.Equal(5.0, (double)Bb(copy)["y"]!, 9);
            // The expected −7 fits a 90° turn about the origin, which maps (x, y) to (−y, x). The
            // copy's span of y 5..7 becomes x −7..−5.
            Call("transform", "rotate", new { objectIds = new[] { copy }, angleDegrees = 90 });
            Assert.Equal(-7.0, (double)Bb(copy)["x"]!, 9);
            // Scaling by 2 about (10,0) keeps the minimum corner at x 10 and doubles each side to
            // 4. That gives volume 4³ = 64, and the box spans x 10..14.
            Call("transform", "scale", new { objectIds = new[] { box }, factor = 2, center = P(10, 0) });
            Assert.Equal(64.0, Num(Call("measure", "volume", new { objectId = box }), "volume"), 9);
            // The mirror plane passes through (0,0) and (0,1), the plane x = 0, so the span 10..14
            // maps to −14..−10.
            string m = (string)Call("transform", "mirror", new { objectIds = new[] { box }, copy = true, planeStart = P(0, 0), planeEnd = P(0, 1) })["newObjectIds"]![0]!;
            Assert.Equal(-14.0, (double)Bb(m)["x"]!, 9);
            Assert.Contains("zero", (string)Call("transform", "mirror", new { objectIds = new[] { box } })["error"]!);
            // Direction (3,4) has length 5, so each step is (0.6, 0.8)·10 = (6, 8). Count 3
            // includes the original, which gives two copies. The second copy is two steps over, so
            // its minimum x is 10 + 12 = 22.
            var lin = Call("transform", "array_linear", new { objectIds = new[] { box }, count = 3, direction = P(3, 4), distance = 10 });
            Assert.Equal(2, (int)lin["copiesCreated"]!);
            Assert.Equal(22.0, (double)Bb((string)lin["newObjectIds"]![1]!)["x"]!, 9);
            // In the polar array, count 4 also includes the original, which gives three copies.
            // Count 1 is refused.
            var pol = Call("transform", "array_polar", new { objectIds = new[] { box }, count = 4 });
            Assert.Equal(3, (int)pol["copiesCreated"]!);
            Assert.Contains("at least 2", (string)Call("transform", "array_polar", new { objectIds = new[] { box }, count = 1 })["error"]!);
        }

        [Fact]
        public void MeasureJobs()
        {
            // The 3-4-5 line from the origin and a default 2 by 3 by 4 box at the origin.
            string line = Line(P(0, 0), P(3, 4)), box = Box(0, 0, 0);
            Assert.Equal(5.0, Num(Call("measure", "distance", new { pointA = P(0, 0), pointB = P(3, 4) }), "distance"));
            // The expected √4.5 equals the distance between the two bounding-box centres, (1.5, 2,
            // 0) for the line and (1, 1.5, 2) for the box. The offsets 0.5, 0.5 and 2 give 0.25 +
            // 0.25 + 4 = 4.5.
            Assert.Equal(Math.Sqrt(4.5), Num(Call("measure", "distance", new { objectIdA = line, objectIdB = box }), "distance"), 9);
            Assert.Equal(5.0, Num(Call("measure", "length", new { objectId = line }), "length"));
            // Each measure refuses the wrong kind of object: a box has no length, and an open line
            // has no area.
            Assert.Contains("must be a curve", (string)Call("measure", "length", new { objectId = box })["error"]!);
            Assert.Equal(52.0, Num(Call("measure", "area", new { objectId = box }), "area"), 9);
            Assert.Contains("closed curve", (string)Call("measure", "area", new { objectId = line })["error"]!);
            Assert.Equal(24.0, Num(Call("measure", "volume", new { objectId = box }), "volume"), 9);
            // "nope" is skipped, so two objects are counted, and the box's height of 4 sets max z.
            var bb = Call("measure", "bounding_box", new { objectIds = new[] { line, box, "nope" } });
            Assert.Equal(2, (int)bb["objectCount"]!);
            Assert.Equal(4.0, (double)bb["max"]!["z"]!);
            Assert.Equal(2.0, (double)Call("measure", "centroid", new { objectId = box })["centroid"]!["z"]!, 9);
        }

        [Fact]
        public void LayerJobs()
        {
            // Creating "Site::Trees" also makes its parent Site, which set_current_layer finds
            // below. list_layers returns only the last path part as the name.
            var made = Call("layers", "create_layer", new { name = "Site::Trees", color = "#00FF00", locked = true });
            Assert.True((bool)made["ok"]!);
            Call("layers", "set_layer_props", new { name = "Site::Trees", visible = false });
            var tree = Call("layers", "list_layers", new { nameFilter = "trees" })["layers"]![0]!;
            Assert.False((bool)tree["visible"]!);
            Assert.True((bool)tree["locked"]!);
            Assert.Equal("Trees", (string)tree["name"]!);
            // Site becomes current and then gets a box, so deleting Site fails. Deleting the child
            // Trees succeeds.
            Call("layers", "set_current_layer", new { name = "Site" });
            Assert.True((bool)Call("layers", "list_layers", new { nameFilter = "site" })["layers"]![0]!["isCurrent"]!);
            Box(0, 0, 0, layer: "Site");
            Assert.Contains("not found", (string)Call("layers", "set_current_layer", new { name = "Nope" })["error"]!);
            Assert.Contains("Could not delete", (string)Call("layers", "delete_layer", new { name = "Site" })["error"]!);
            Assert.True((bool)Call("layers", "delete_layer", new { name = "Site::Trees" })["ok"]!);
            Assert.Equal(2, (int)Call("layers", "list_layers")["count"]!);
        }

        [Fact]
        public void ViewsCplaneDisplayAndCommand()
        {
            // The camera is set, saved as "Front" and then moved away. Restoring "front" in lower
            // case still finds the saved view.
            Call("views", "set_camera", new { location = P(1, 2, 3), target = P(0, 0), lens = 35 });
            Call("views", "save_view", new { name = "Front" });
            Call("views", "set_camera", new { location = P(9, 9, 9) });
            Assert.True((bool)Call("views", "restore_view", new { name = "front" })["success"]!);
            Assert.Equal(1, (int)Call("views", "list_views")["count"]!);
            Assert.Contains("not found", (string)Call("views", "restore_view", new { name = "x" })["error"]!);
            // Layout names must be unique, so the second A3 is refused.
            Assert.True((bool)Call("views", "create_layout", new { name = "A3" })["success"]!);
            Assert.Contains("already exist", (string)Call("views", "create_layout", new { name = "A3" })["error"]!);
            Assert.Equal("A3", (string)Call("views", "list_layouts")["layouts"]![0]!["name"]!);

            Call("cplane", "set_world", new { view = "front" });
            // The world front plane has its z axis along −y.
            Assert.Equal(-1.0, (double)Call("cplane", "get_cplane")["zAxis"]!["y"]!, 9);
            // The front plane is saved as "F", and a 3-point plane with origin (1,1,0) replaces
            // it. restore_previous then goes back to the front plane, whose name reads "Front".
            Call("cplane", "save_named", new { name = "F" });
            Call("cplane", "set_3point", new { origin = P(1, 1), xPoint = P(2, 1), yPoint = P(1, 2) });
            Assert.Equal(1.0, (double)Call("cplane", "get_cplane")["origin"]!["x"]!);
            Call("cplane", "restore_previous");
            Assert.Equal("Front", (string)Call("cplane", "get_cplane")["name"]!);
            // set_named matches "f" against "F" without regard to case, and list_named marks that
            // plane active.
            Call("cplane", "set_named", new { name = "f" });
            Assert.True((bool)Call("cplane", "list_named")["cplanes"]![0]!["isActive"]!);
            // A plane surface at z 7 moves the plane origin to z 7. A default sphere is refused as
            // not planar.
            string srf = Id(Call("geometry", "create", new { type = "plane_surface", corner = P(0, 0, 7) }));
            Call("cplane", "set_object", new { objectId = srf });
            Assert.Equal(7.0, (double)Call("cplane", "get_cplane")["origin"]!["z"]!);
            Assert.Contains("planar", (string)Call("cplane", "set_object", new { objectId = Id(Call("geometry", "create", new { type = "sphere" })) })["error"]!);

            // Mode names are matched without regard to case and reported back in their own
            // capitals.
            Call("display", "set_mode", new { mode = "shaded" });
            Assert.Equal("Shaded", (string)Call("display", "get_mode")["mode"]!);
            Assert.Contains("Unknown display mode", (string)Call("display", "set_mode", new { mode = "neon" })["error"]!);
            // set_snap echoes the new grid snap and get_snap returns it. The last call turns it
            // back off.
            Assert.True((bool)Call("display", "set_snap", new { gridSnap = true, showGrid = false })["gridSnap"]!);
            Assert.True((bool)Call("display", "get_snap")["gridSnap"]!);
            Call("display", "set_snap", new { gridSnap = false });

            // The document now holds three objects: the plane surface, the sphere and this box,
            // and _SelAll selects all of them. _Explode is reported as not ok.
            Box(0, 0, 0);
            Assert.True((bool)Call("command", "run_command", new { command = "_SelAll" })["ok"]!);
            Assert.Equal(3, (int)Call("selection", "get_selection")["count"]!);
            Assert.False((bool)Call("command", "run_command", new { command = "_Explode" })["ok"]!);
            // The world bottom plane has its z axis pointing down.
            Call("cplane", "set_world", new { view = "bottom" });
            Assert.Equal(-1.0, (double)Call("cplane", "get_cplane")["zAxis"]!["z"]!, 9);
            // Three collinear points cannot span a plane.
            Assert.Contains("valid plane", (string)Call("cplane", "set_3point", new { origin = P(0, 0), xPoint = P(1, 0), yPoint = P(2, 0) })["error"]!);
        }

        [Fact]
        public void VisibilityAndSelectionJobs()
        {
            // Box a on layer L1, box b ten units along x, and line c.
            string a = Box(0, 0, 0, layer: "L1"), b = Box(10, 0, 0), c = Line(P(0, 0), P(1, 1));
            // Hidden objects are left out of get_objects, so only b and c are counted. show with
            // an empty args object brings back every hidden one, here one.
            Assert.Equal(1, (int)Call("visibility", "hide", new { objectIds = new[] { a } })["hidden"]!);
            Assert.Equal(2, (int)Call("objects", "get_objects")["count"]!);
            Assert.Equal(1, (int)Call("visibility", "show", new { })["shown"]!);
            // Isolating a hides the other two, and unisolate brings them back.
            Assert.Equal(2, (int)Call("visibility", "isolate", new { objectIds = new[] { a } })["hiddenOthers"]!);
            Call("visibility", "unisolate");
            Assert.Equal(1, (int)Call("visibility", "set_visible", new { objectIds = new[] { b }, visible = false })["changed"]!);
            Call("visibility", "show", new { objectIds = new[] { b } });
            // The locked line still matches by_type, yet the selection is empty afterwards.
            Assert.Equal(1, (int)Call("visibility", "lock", new { objectIds = new[] { c } })["locked"]!);
            Assert.Equal(1, (int)Call("selection", "by_type", new { geoType = "curve" })["count"]!);
            Assert.Equal(0, (int)Call("selection", "get_selection")["count"]!);
            // unlock with no ids unlocks every locked object, here the one line. lock with no ids
            // is refused.
            Assert.Equal(1, (int)Call("visibility", "unlock", new { })["unlocked"]!);
            Assert.Contains("required", (string)Call("visibility", "lock", new { })["error"]!);

            // Layer names match without regard to case. Inverting the selection of a selects b and
            // c.
            Assert.Equal(1, (int)Call("selection", "by_layer", new { layer = "l1" })["count"]!);
            Assert.Equal(2, (int)Call("selection", "invert")["selectedCount"]!);
            // The first range wholly contains box a (0..2, 0..3, 0..4) and line c, and misses b at
            // x 10. The second, in window mode, wholly contains only the line from (0,0) to (1,1),
            // because box a reaches past it.
            Assert.Equal(2, (int)Call("selection", "by_bounding_box", new { min = P(-1, -1, -1), max = P(3, 3, 5) })["count"]!);
            Assert.Equal(1, (int)Call("selection", "by_bounding_box", new { min = P(-1, -1, -1), max = P(1.5, 1.5, 1), mode = "window" })["count"]!);
            Call("selection", "clear");
            Assert.Equal(0, (int)Call("selection", "get_selection")["count"]!);
        }

        [Fact]
        public void UserTextGroupsBlocksMaterials()
        {
            string a = Box(0, 0, 0), b = Box(5, 0, 0);
            // Text set through the "attributes" domain is read back through "usertext" and
            // "attributes" alike.
            Call("attributes", "set_user_text", new { objectIds = new[] { a, b }, key = "Fire", value = "R60" });
            Assert.Equal("R60", (string)Call("usertext", "get_user_text", new { objectId = a, key = "Fire" })["value"]!);
            Assert.Equal("R60", (string)Call("attributes", "get_user_text", new { objectId = b })["userStrings"]!["Fire"]!);
            Assert.Contains("'key' is required", (string)Call("attributes", "set_user_text", new { objectIds = new[] { a } })["error"]!);

            // Grouping and then ungrouping leaves no groups. A group of one object is refused.
            Assert.Equal(2, (int)Call("groups", "create", new { objectIds = new[] { a, b }, name = "G" })["objectCount"]!);
            Assert.Equal("G", (string)Call("groups", "list")["groups"]![0]!["name"]!);
            Call("groups", "ungroup", new { objectIds = new[] { a, b } });
            Assert.Equal(0, (int)Call("groups", "list")["count"]!);
            Assert.Equal(2, (int)Call("groups", "ungroup", new { objectIds = new[] { a, b } })["removedFromGroups"]!);
            Assert.Contains("at least 2", (string)Call("groups", "create", new { objectIds = new[] { a } })["error"]!);

            // Material names are matched without regard to case, and set_properties changes the
            // color that list reports. Assigning a material that was never created is refused.
            Assert.True((bool)Call("materials", "create", new { name = "Oak", color = "#8B4513" })["ok"]!);
            Assert.Equal(1, (int)Call("materials", "assign", new { objectIds = new[] { a }, name = "oak" })["assigned"]!);
            Call("materials", "set_properties", new { name = "Oak", color = "#000000" });
            Assert.Equal("#000000", (string)Call("materials", "list")["materials"]![0]!["color"]!);
            Assert.Contains("Create it first", (string)Call("materials", "assign", new { objectIds = new[] { a }, name = "Steel" })["error"]!);

            // A block definition consumes its source box, so a has no geometry left. A second
            // definition named "unit" clashes with "Unit".
            var def = Call("blocks", "create_definition", new { name = "Unit", objectIds = new[] { a } });
            Assert.Equal(1, (int)def["objectCount"]!);
            Assert.Null(Call("objects", "get_geometry", new { objectId = a })["geometry"]);
            Assert.Contains("already exist", (string)Call("blocks", "create_definition", new { name = "unit", objectIds = new[] { b } })["error"]!);
            // insert puts the new id under "created". Box a spans x 0..2, so placed at x 100 with
            // scale 2 its max x is 100 + 2·2 = 104.
            string inst = Id(Call("blocks", "insert", new { name = "Unit", position = P(100, 0), scale = 2 }), "created");
            Assert.Equal(104.0, (double)Call("measure", "bounding_box", new { objectIds = new[] { inst } })["max"]!["x"]!, 9);
            Assert.Equal("Unit", (string)Call("blocks", "list_definitions")["definitions"]![0]!["name"]!);
        }

        [Fact]
        public void AnnotationAndMeshJobs()
        {
            // Text, dimensions and leader only report ok, and missing text is refused.
            Assert.True((bool)Call("annotation", "create_text", new { text = "Hello", point = P(1, 1), height = 2 })["ok"]!);
            Assert.Contains("'text' is required", (string)Call("annotation", "create_text", new { })["error"]!);
            Assert.True((bool)Call("annotation", "create_linear_dimension", new { start = P(0, 0), end = P(4, 0), offsetPoint = P(2, 1) })["ok"]!);
            Assert.True((bool)Call("annotation", "create_radial_dimension", new { center = P(0, 0), radius = 2, offsetPoint = P(3, 3) })["ok"]!);
            Assert.True((bool)Call("annotation", "create_leader", new { text = "Note", points = new[] { P(0, 0), P(2, 2) } })["ok"]!);
            // Hatching the closed circle returns the new hatch under "created", and get_geometry
            // reports it as Hatch. An open line gives no boundary to hatch.
            string circle = Id(Call("geometry", "create", new { type = "circle", radius = 1 }));
            string hatch = Id(Call("annotation", "create_hatch", new { objectIds = new[] { circle }, pattern = "Grid" }), "created");
            Assert.Equal("Hatch", (string)Call("objects", "get_geometry", new { objectId = hatch })["geoType"]!);
            Assert.Contains("No closed curve", (string)Call("annotation", "create_hatch", new { objectIds = new[] { Line(P(0, 0), P(1, 0)) } })["error"]!);

            // The default box meshes to six quad faces, one per side. The mesh is closed, keeps
            // the volume of 24, and its id sits under "objectIds". get_stats refuses anything that
            // is not a mesh.
            string box = Box(0, 0, 0);
            var mesh = Call("mesh", "from_brep", new { objectId = box });
            Assert.Equal(6, (int)mesh["faceCount"]!);
            var stats = Call("mesh", "get_stats", new { objectId = Id(mesh, "objectIds") });
            Assert.Equal(6, (int)stats["quadCount"]!);
            Assert.True((bool)stats["isClosed"]!);
            Assert.Equal(24.0, Num(Call("measure", "volume", new { objectId = Id(mesh, "objectIds") }), "volume"), 9);
            Assert.Contains("not a mesh", (string)Call("mesh", "get_stats", new { objectId = box })["error"]!);
        }

        [Fact]
        public void DocumentJobs()
        {
            string a = Box(0, 0, 0), b = Line(P(0, 0), P(3, 4));
            // The whole document, a box and a line, is saved to doc.json, and only the line is
            // exported to part.json.
            string saved = Path.Combine(dir, "doc.json"), part = Path.Combine(dir, "part.json");
            Assert.True((bool)Call("document", "save", new { path = saved })["success"]!);
            // save_as without a path is refused, and "doc" also works as the domain name.
            Assert.Contains("required", (string)Call("document", "save_as")["error"]!);
            Assert.True((bool)Call("doc", "save_as", new { path = saved })["success"]!);
            Call("document", "export", new { path = part, objectIds = new[] { b } });
            Assert.Equal(0, (int)Call("selection", "get_selection")["count"]!);
            // In a new document, importing part.json adds just the line, of length 5.
            StandInHost.NewDocument("Other", "");
            var imported = Call("document", "import", new { path = part });
            Assert.Equal(1, (int)imported["objectsAdded"]!);
            Assert.Equal(5.0, Num(Call("measure", "length", new { objectId = (string)Call("objects", "get_objects")["objects"]![0]!["id"]! }), "length"), 9);
            // An empty domain still reaches import. The full save adds its box and line, bringing
            // the document to three objects.
            Call("", "import", new { path = saved });
            Assert.Equal(24.0, Num(Call("measure", "volume", new { objectId = (string)Call("objects", "get_objects", new { geoType = "brep" })["objects"]![0]!["id"]! }), "volume"), 9);
            string none = Path.Combine(dir, "none.json");
            // Exporting an id that is not in the document fails and writes no file, and the object
            // count stays at 3.
            Assert.False((bool)Call("document", "export", new { path = none, objectIds = new[] { Guid.NewGuid().ToString() } })["success"]!);
            Assert.False(File.Exists(none));
            Assert.Equal(3, (int)Call("document", "doc_info")["objectCount"]!);
            // A missing import file and a path containing a quote are both refused.
            Assert.Contains("File not found", (string)Call("document", "import", new { path = Path.Combine(dir, "none") })["error"]!);
            Assert.Contains("quotes", (string)Call("document", "export", new { path = "a\"b" })["error"]!);
        }
    }
}
