/*
 * Works out a drawing's length unit by first reading Civil 3D drawing settings through reflection,
 * then falling back to the database INSUNITS value, and finally defaulting to meters. Reflection
 * means no compile-time Civil 3D reference is needed; every reflective step swallows exceptions
 * and moves on. DetectLengthUnit also reports a source string naming the path that decided the
 * unit, which GetUnitDescription shows in brackets. MetersToDrawingUnits then scales metric values
 * into the detected unit.
 */
using System;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;

namespace AlignmentExport
{
    public static class UnitDetector
    {
        private const BindingFlags StaticFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private const BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Runs the full detection and discards the source text.
        /// </summary>
        public static LengthUnit GetLengthUnit(Database database)
        {
            string source;
            return DetectLengthUnit(database, out source);
        }

        /// <summary>
        /// Produces text such as "ft [Insunits=2(Feet)]" or "m [C3D:...=...]".
        /// </summary>
        public static string GetUnitDescription(Database database)
        {
            string source;
            return UnitName(DetectLengthUnit(database, out source)) + " [" + source + "]";
        }

        /// <summary>
        /// Any unit other than the two feet kinds and yards is shown as "m".
        /// </summary>
        public static string UnitName(LengthUnit unit)
        {
            if (unit == LengthUnit.Feet) return "ft";
            if (unit == LengthUnit.UsSurveyFeet) return "us-ft";
            if (unit == LengthUnit.Yards) return "yd";
            return "m";
        }

        /// <summary>
        /// True for both feet kinds and yards.
        /// </summary>
        public static bool IsNonMeter(LengthUnit unit)
        {
            return unit != LengthUnit.Meters;
        }

        /// <summary>
        /// Divides by the meter length of one unit; 3.6 m in Feet gives 3.6 / 0.3048 ≈ 11.811.
        /// Meters, and any enum value not listed, return the input unchanged.
        /// </summary>
        public static double MetersToDrawingUnits(double value, LengthUnit unit)
        {
            if (unit == LengthUnit.Feet) return value / 0.3048;
            if (unit == LengthUnit.UsSurveyFeet) return value / 0.3048006096;
            if (unit == LengthUnit.Yards) return value / 0.9144;
            return value;
        }

        /// <summary>
        /// Tries both document type names in turn. For each, it gets a Civil document from the
        /// static GetCivilDocument(Database), or failing that from CivilApplication.ActiveDocument.
        /// It then walks Settings, then DrawingSettings or Drawing, then a unit-zone property, and
        /// the first unit text that parses wins.
        /// </summary>
        private static LengthUnit DetectLengthUnit(Database database, out string source)
        {
            foreach (string documentTypeName in new string[] { "Autodesk.Civil.ApplicationServices.CivilDocument", "Autodesk.Civil.DatabaseServices.CivilDocument" })
            {
                Type documentType = FindType(documentTypeName);
                if (documentType == null) continue;

                object civilDocument = null;
                MethodInfo getDocument = documentType.GetMethod("GetCivilDocument", StaticFlags, null, new Type[] { typeof(Database) }, null);
                if (getDocument != null)
                {
                    try
                    {
                        civilDocument = getDocument.Invoke(null, new object[] { database });
                    }
                    catch
                    {
                    }
                }

                // This fallback reads the active document, which is not tied to the database
                // argument.
                if (civilDocument == null)
                {
                    foreach (string applicationTypeName in new string[] { "Autodesk.Civil.ApplicationServices.CivilApplication" })
                    {
                        Type applicationType = FindType(applicationTypeName);
                        if (applicationType == null) continue;
                        PropertyInfo activeDocument = applicationType.GetProperty("ActiveDocument", StaticFlags);
                        try
                        {
                            civilDocument = activeDocument?.GetValue(null);
                        }
                        catch
                        {
                        }
                        if (civilDocument != null) break;
                    }
                }

                if (civilDocument == null) continue;
                object settings = GetPropertyValue(civilDocument, "Settings");
                if (settings == null) continue;

                foreach (string drawingName in new string[] { "DrawingSettings", "Drawing" })
                {
                    object drawing = GetPropertyValue(settings, drawingName);
                    if (drawing == null) continue;
                    foreach (string zoneName in new string[] { "UnitZoneSettings", "UnitZone", "Units" })
                    {
                        object zone = GetPropertyValue(drawing, zoneName);
                        if (zone == null) continue;
                        foreach (string unitName in new string[] { "DrawingUnits", "LinearUnit", "AngularUnit" })
                        {
                            if (unitName == "AngularUnit") continue;
                            object unitValue = GetPropertyValue(zone, unitName);
                            if (unitValue == null) continue;
                            // The setting is matched by its ToString text, so enum members are
                            // recognised by name.
                            string text = unitValue.ToString();
                            LengthUnit? unit = ParseUnitName(text);
                            if (unit.HasValue)
                            {
                                source = $"C3D:{documentTypeName}.Settings.{drawingName}.{zoneName}.{unitName}={text}";
                                return unit.Value;
                            }
                        }
                    }
                }
            }

            // Reached only when no Civil 3D path gave a parseable unit.
            try
            {
                int insunits = (int)database.Insunits;
                if (insunits == 2)
                {
                    source = $"Insunits={insunits}(Feet)";
                    return LengthUnit.Feet;
                }
                if (insunits == 10)
                {
                    source = $"Insunits={insunits}(Yards)";
                    return LengthUnit.Yards;
                }
                if (insunits == 6)
                {
                    source = $"Insunits={insunits}(Meters)";
                    return LengthUnit.Meters;
                }
                if (insunits == 4 || insunits == 5)
                {
                    source = $"Insunits={insunits}(mm/cm)";
                    return LengthUnit.Meters;
                }
                // Any other INSUNITS value falls through to meters, with "unresolved" in the
                // source text.
                source = $"Insunits={insunits}(unresolved)→default:m";
            }
            catch (Exception ex)
            {
                source = "Insunits-error:" + ex.Message + "→default:m";
            }
            return LengthUnit.Meters;
        }

        /// <summary>
        /// Survey names are checked before plain foot names because "USSurveyFoot" also contains
        /// "Foot". "SurveyFoot" gives UsSurveyFeet, "Feet" gives Feet, and text with no match, such
        /// as "Inch", gives null.
        /// </summary>
        private static LengthUnit? ParseUnitName(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            if (text.IndexOf("USSurvey", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("SurveyFoot", StringComparison.OrdinalIgnoreCase) >= 0)
                return LengthUnit.UsSurveyFeet;
            if (text.IndexOf("Foot", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("Feet", StringComparison.OrdinalIgnoreCase) >= 0)
                return LengthUnit.Feet;
            if (text.IndexOf("Meter", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("Metre", StringComparison.OrdinalIgnoreCase) >= 0)
                return LengthUnit.Meters;
            return null;
        }

        /// <summary>
        /// Looks at public and non-public instance properties. A null target, a missing property or
        /// an exception from the lookup or getter yields null.
        /// </summary>
        private static object GetPropertyValue(object target, string propertyName)
        {
            if (target == null) return null;
            try
            {
                return target.GetType().GetProperty(propertyName, InstanceFlags)?.GetValue(target);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the type from the first loaded assembly that defines the name; assemblies that
        /// throw are skipped.
        /// </summary>
        private static Type FindType(string typeName)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    Type type = assembly.GetType(typeName, false);
                    if (type != null) return type;
                }
                catch
                {
                }
            }
            return null;
        }

        public enum LengthUnit
        {
            Meters = 0,
            Feet = 1,
            UsSurveyFeet = 2,
            Yards = 3,
        }
    }
}
