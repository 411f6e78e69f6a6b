/*
 * Carries an alignment name, a station range and the model extents that go with them.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace AlignmentExport
{
    internal sealed class AlignmentInfo
    {
        public string Name { get; set; } = "";

        public double StartStation { get; set; }

        public double EndStation { get; set; }

        public Extents3d Extents { get; set; }
    }
}
