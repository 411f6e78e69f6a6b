/*
 * Builds the text keys that identify a station's component layout: a full key that joins each
 * side's components, an 8-character hex hash of any key, and an L/R count label. AssemblyGrouper
 * combines these into assembly names, and BuildGroupKey produces the same prefix + hash + "_" +
 * counts form in one call.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Text;
using System.Security.Cryptography;
using JalraRel.C3D.Automation.Config;

namespace JalraRel.C3D.Automation.Engine
{
    public static class KeyBuilder
    {
        public static string BuildSidesKey(IEnumerable<ComponentSpec> a, IEnumerable<ComponentSpec> b)
        {
            string c = JoinPlacements(a);
            string d = JoinPlacements(b);
            // Null or empty sides give empty segments, so a station with nothing on either side
            // yields "L:;R:". Two left components printing as X and Y with none on the right give
            // "L:X|Y;R:".
            return "L:" + c + ";R:" + d;
        }

        public static string HashShort(string a)
        {
            using (var b = SHA256.Create())
            {
                byte[] c = b.ComputeHash(Encoding.UTF8.GetBytes(a));
                // Takes the first 4 of the 32 SHA-256 digest bytes. BitConverter writes them as
                // dash-separated hex pairs, and removing the dashes leaves 8 characters. A null
                // input throws in GetBytes.
                return BitConverter.ToString(c, 0, 4).Replace("-", "").ToUpperInvariant();
            }
        }

        public static string BuildCountKey(IEnumerable<ComponentSpec> a, IEnumerable<ComponentSpec> b)
        {
            int c = a != null ? a.Count() : 0;
            int d = b != null ? b.Count() : 0;
            // A null side counts as zero, so 2 left components and a null right side give "L2R0".
            return $"L{c}R{d}";
        }

        public static string BuildGroupKey(string a, IEnumerable<ComponentSpec> b, IEnumerable<ComponentSpec> c, string d = "TT_ASSM_")
        {
            string e = HashShort(a);
            string f = BuildCountKey(b, c);
            return d + e + "_" + f;
        }

        private static string JoinPlacements(IEnumerable<ComponentSpec> a)
        {
            if (a == null) return string.Empty;
            var b = a.ToList();
            if (b.Count == 0) return string.Empty;
            return string.Join("|", b.Select(c => c.ToString()));
        }
    }
}
