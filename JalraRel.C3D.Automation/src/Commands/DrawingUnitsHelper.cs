/*
 * Finds the linear unit of a drawing and converts metric values into it. GetUnitTypeInternal tries
 * Civil 3D drawing settings by reflection, then the database's INSUNITS code, then falls back to
 * metres, and records in a trace string which step decided. GetUnitType drops that trace, while
 * Diagnose appends it to the short label. Scale divides or multiplies a metre value by the factor
 * of the detected unit.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json;
using Autodesk.AutoCAD.Runtime;

namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// Read AutoCAD drawing units and scale metric values to the drawing's units.
    /// Three-way detection: Civil 3D drawing settings -> Insunits -> default meters.
    /// </summary>
    public static class DrawingUnitsHelper
    {
        /// <summary>
        /// Static lookups with both public and non-public visibility, used for GetCivilDocument and
        /// ActiveDocument.
        /// </summary>
        private const System.Reflection.BindingFlags StaticAny =
            System.Reflection.BindingFlags.Static
            | System.Reflection.BindingFlags.Public
            | System.Reflection.BindingFlags.NonPublic;

        /// <summary>
        /// Instance lookups with both public and non-public visibility, used by GetProp to walk the
        /// settings objects.
        /// </summary>
        private const System.Reflection.BindingFlags InstAny =
            System.Reflection.BindingFlags.Public
            | System.Reflection.BindingFlags.NonPublic
            | System.Reflection.BindingFlags.Instance;

        public enum UnitType { Meter, Foot, USSurveyFoot, Millimeter, Centimeter, Yard }

        /// <summary>Works out the drawing's units through three-way detection.</summary>
        public static UnitType GetUnitType(Database db)
        {
            string _ignored;
            return GetUnitTypeInternal(db, out _ignored);
        }

        /// <summary>Returns a diagnostic of the detection path: unit label plus the detection source.</summary>
        public static string Diagnose(Database db)
        {
            string src;
            // Gives, for example, ft [Insunits=2(Feet)] for a drawing whose unit was settled by an
            // INSUNITS code of 2.
            var u = GetUnitTypeInternal(db, out src);
            return Label(u) + " [" + src + "]";
        }

        /// <summary>Convert drawing units to a short display label.</summary>
        public static string Label(UnitType u)
        {
            // Meter, and any value outside the listed cases, maps to m.
            switch (u)
            {
                case UnitType.Foot: return "ft";
                case UnitType.USSurveyFoot: return "us-ft";
                case UnitType.Millimeter: return "mm";
                case UnitType.Centimeter: return "cm";
                case UnitType.Yard: return "yd";
                default: return "m";
            }
        }

        /// <summary>
        /// Both foot kinds and yards count as imperial; Meter, Millimeter and Centimeter are treated
        /// as metric.
        /// </summary>
        public static bool IsImperial(UnitType u) => u == UnitType.Foot || u == UnitType.USSurveyFoot || u == UnitType.Yard;

        /// <summary>Scale one metric value into drawing units.</summary>
        public static double Scale(double metricValue, UnitType u)
        {
            switch (u)
            {
                // Metre values are divided by the unit's length in metres, or multiplied for
                // smaller units: 3.6 m gives about 11.811 ft, 3600 mm or 360 cm.
                case UnitType.Foot: return metricValue / 0.3048;
                // The US survey foot is 1200/3937 m, slightly longer than the international foot,
                // so results come out slightly smaller.
                case UnitType.USSurveyFoot: return metricValue / 0.3048006096;
                case UnitType.Millimeter: return metricValue * 1000.0;
                case UnitType.Centimeter: return metricValue * 100.0;
                // The yard is exactly 0.9144 m.
                case UnitType.Yard: return metricValue / 0.9144;
                default: return metricValue;
            }
        }

        // ============================================================
        //  Core detection
        // ============================================================
        private static UnitType GetUnitTypeInternal(Database db, out string trace)
        {
            // 1) Civil 3D drawing settings (looked up by reflection)
            foreach (var clsName in new[] { "Autodesk.Civil.ApplicationServices.CivilDocument", "Autodesk.Civil.DatabaseServices.CivilDocument" })
            {
                // Either candidate class name may resolve, and a class that is not loaded is
                // skipped.
                var cls = FindType(clsName);
                if (cls == null) continue;

                object doc = null;
                var mi = cls.GetMethod("GetCivilDocument", StaticAny, null, new[] { typeof(Database) }, null);
                if (mi != null)
                {
                    // GetCivilDocument is called with this database; any exception is swallowed
                    // and leaves doc null.
                    try { doc = mi.Invoke(null, new object[] { db }); } catch { }
                }
                if (doc == null)
                {
                    // This fallback reads the static ActiveDocument, which belongs to the active
                    // drawing and not necessarily to the db argument.
                    foreach (var appName in new[] { "Autodesk.Civil.ApplicationServices.CivilApplication" })
                    {
                        var app = FindType(appName);
                        if (app == null) continue;
                        var pi = app.GetProperty("ActiveDocument", StaticAny);
                        try { doc = pi?.GetValue(null); } catch { }
                        if (doc != null) break;
                    }
                }
                if (doc == null) continue;

                // The settings are walked through alternative section and config names; the first
                // DrawingUnits or LinearUnit value that classifies ends the search.
                var settings = GetProp(doc, "Settings");
                if (settings == null) continue;

                foreach (var sectName in new[] { "DrawingSettings", "Drawing" })
                {
                    var sect = GetProp(settings, sectName);
                    if (sect == null) continue;

                    foreach (var cfgName in new[] { "UnitZoneSettings", "UnitZone", "Units" })
                    {
                        var uz = GetProp(sect, cfgName);
                        if (uz == null) continue;

                        foreach (var prop in new[] { "DrawingUnits", "LinearUnit", "AngularUnit" })
                        {
                            // AngularUnit is listed but always skipped, so only DrawingUnits and
                            // LinearUnit are ever read.
                            if (prop == "AngularUnit") continue;
                            var val = GetProp(uz, prop);
                            if (val == null) continue;

                            var s = val.ToString();
                            var ut = ClassifyUnitString(s);
                            if (ut != null)
                            {
                                // The trace records the full path, e.g.
                                // C3D:Autodesk.Civil.ApplicationServices.CivilDocument.Settings.DrawingSettings.UnitZoneSettings.DrawingUnits=Feet.
                                trace = "C3D:" + clsName + ".Settings." + sectName + "." + cfgName + "." + prop + "=" + s;
                                return ut.Value;
                            }
                        }
                    }
                }
            }

            // 2) Insunits — reliable built-in value
            try
            {
                // Reached only when no Civil 3D value classified. INSUNITS codes 2, 4, 5, 6 and 10
                // are feet, millimetres, centimetres, metres and yards; any other code marks the
                // trace unresolved and falls to metres.
                int insu = (int)db.Insunits;
                if (insu == 2) { trace = "Insunits=" + insu + "(Feet)"; return UnitType.Foot; }
                if (insu == 10) { trace = "Insunits=" + insu + "(Yards)"; return UnitType.Yard; }
                if (insu == 6) { trace = "Insunits=" + insu + "(Meters)"; return UnitType.Meter; }
                // Millimetre and centimetre drawings are reported with their own units, so Scale
                // converts values for them.
                if (insu == 4) { trace = "Insunits=" + insu + "(mm/cm)"; return UnitType.Millimeter; }
                if (insu == 5) { trace = "Insunits=" + insu + "(mm/cm)"; return UnitType.Centimeter; }
                trace = "Insunits=" + insu + "(unresolved)→default:m";
            }
            catch (System.Exception ex)
            {
                // A failure reading Insunits also falls to metres. The trace is set on every path,
                // as the out parameter must be before the method returns.
                trace = "Insunits-error:" + ex.Message + "→default:m";
            }

            // 3) fallback
            return UnitType.Meter;
        }

        // ============================================================
        //  Classify a human-readable unit string
        // ============================================================
        private static UnitType? ClassifyUnitString(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            // Checks run from most to least specific: the survey foot comes before Foot and Feet,
            // since USSurveyFoot also contains Foot.
            if (s.IndexOf("USSurvey", StringComparison.OrdinalIgnoreCase) >= 0
                || s.IndexOf("SurveyFoot", StringComparison.OrdinalIgnoreCase) >= 0)
                return UnitType.USSurveyFoot;
            if (s.IndexOf("Foot", StringComparison.OrdinalIgnoreCase) >= 0
                || s.IndexOf("Feet", StringComparison.OrdinalIgnoreCase) >= 0)
                return UnitType.Foot;
            // Millimetre and centimetre must be checked before Meter, which both contain.
            if (s.IndexOf("Millimet", StringComparison.OrdinalIgnoreCase) >= 0) return UnitType.Millimeter;
            if (s.IndexOf("Centimet", StringComparison.OrdinalIgnoreCase) >= 0) return UnitType.Centimeter;
            if (s.IndexOf("Meter", StringComparison.OrdinalIgnoreCase) >= 0
                || s.IndexOf("Metre", StringComparison.OrdinalIgnoreCase) >= 0)
                return UnitType.Meter;
            // Null, empty or unrecognised strings, such as one naming inches, return null so the
            // caller keeps looking.
            return null;
        }

        // ============================================================
        //  Reflection helpers
        // ============================================================
        private static object GetProp(object obj, string propName)
        {
            if (obj == null) return null;
            try
            {
                // Any reflection failure, including an ambiguous match or a throwing getter,
                // becomes null.
                var pi = obj.GetType().GetProperty(propName, InstAny);
                return pi?.GetValue(obj);
            }
            catch { return null; }
        }

        private static Type FindType(string fullName)
        {
            // Scans the loaded assemblies in the order listed and returns the first match. If no
            // Civil 3D assembly is loaded, the result is null and the Civil 3D step is skipped.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    var t = asm.GetType(fullName, throwOnError: false);
                    if (t != null) return t;
                }
                catch { }
            }
            return null;
        }
    }
}
