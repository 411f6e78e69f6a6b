// Stand-in for the Tekla Structures Open API (Tekla.Structures, .Geometry3d): not the real product.
// It keeps one model in memory so the handler's calls can run without Tekla.
using System.Collections.Generic;
using System.Linq;

namespace Tekla.Structures
{
    public class Identifier
    {
        public int ID;
        public Identifier() { }
        public Identifier(int id) { ID = id; }
    }

    /// <summary>The enumerators the API hands out: MoveNext, then Current.</summary>
    public class StandInEnumerator<T>
    {
        private readonly List<T> _items;
        private int _index = -1;
        internal StandInEnumerator(IEnumerable<T> items) { _items = items.ToList(); }
        public bool MoveNext() => ++_index < _items.Count;
        public T Current => _items[_index];
    }

    /// <summary>The running host: the model that is open, its objects, phases, selection and drawings.</summary>
    public static class StandInHost
    {
        internal static bool IsOpen;
        internal static string ModelName = "";
        internal static string ModelPath = "";
        internal static int NextId;
        internal static readonly Dictionary<int, Model.ModelObject> Objects = new Dictionary<int, Model.ModelObject>();
        internal static readonly SortedDictionary<int, Model.Phase> Phases = new SortedDictionary<int, Model.Phase>();
        internal static readonly List<Model.ModelObject> Selection = new List<Model.ModelObject>();
        internal static readonly List<Drawing.Drawing> Drawings = new List<Drawing.Drawing>();

        /// <summary>Opens an empty model, as a new Tekla model starts: no objects, phase 1 only.</summary>
        public static void OpenModel(string name, string path)
        {
            lock (Objects)
            {
                Objects.Clear(); Phases.Clear(); Selection.Clear(); Drawings.Clear();
                NextId = 1000;
                ModelName = name; ModelPath = path; IsOpen = true;
                Phases[1] = new Model.Phase(1, "Phase 1", "");
            }
        }

        public static void CloseModel() { IsOpen = false; }
    }
}

namespace Tekla.Structures.Geometry3d
{
    public class Point
    {
        public double X, Y, Z;
        public Point() { }
        public Point(double x, double y, double z) { X = x; Y = y; Z = z; }
    }
}
