/*
 * Splits an ordered list of per-station component results into regions of consecutive stations
 * that share the same left/right component layout. KeyBuilder supplies each station's layout key,
 * its short hash and a count label, and these build each region's assembly name. The list is
 * walked once, with the open region held in a local and closed when the key changes. The set of
 * every distinct layout key seen is returned alongside the regions.
 */
using System.Collections.Generic;
using JalraRel.C3D.Automation.Config;
using JalraRel.C3D.Automation.Geometry;
using JalraRel.C3D.Automation.Signatures;

namespace JalraRel.C3D.Automation.Engine
{
    public class AssemblyGrouper
    {
        private readonly string prefix;

        public AssemblyGrouper(string a = "TT_ASSM_")
        {
            // A null argument falls back to the default prefix, so the field is never null.
            prefix = a ?? "TT_ASSM_";
        }

        public (List<StationRegion>, HashSet<string>) GroupAssemblies(List<StationComponentResult> a)
        {
            var b = new List<StationRegion>();
            var c = new HashSet<string>();

            if (a == null || a.Count == 0)
                return (b, c);

            StationRegion d = null;

            foreach (var e in a)
            {
                string f = KeyBuilder.BuildSidesKey(e.LeftComponents, e.RightComponents);
                c.Add(f);

                // Only adjacent equal keys merge, and the input order is kept without sorting. For
                // example, keys A,A,B,A give three regions: the first covers two stations, and the
                // last gets the same assembly name as the first.
                if (d == null || d.Signature != f)
                {
                    if (d != null) b.Add(d);

                    string g = KeyBuilder.HashShort(f);
                    string h = KeyBuilder.BuildCountKey(e.LeftComponents, e.RightComponents);
                    string k = prefix + g + "_" + h;

                    d = new StationRegion
                    {
                        StartStation = e.Station,
                        EndStation = e.Station,
                        Signature = f,
                        SignatureHash = g,
                        ShortLabel = h,
                        AssemblyName = k,
                        StationCount = 1,
                        LeftComponents = new List<ComponentSpec>(e.LeftComponents),
                        RightComponents = new List<ComponentSpec>(e.RightComponents)
                    };
                }
                else
                {
                    d.EndStation = e.Station;
                    d.StationCount++;
                }
            }

            // The last open region is added here because the loop only adds a region when a new
            // key starts.
            if (d != null) b.Add(d);
            return (b, c);
        }
    }
}
