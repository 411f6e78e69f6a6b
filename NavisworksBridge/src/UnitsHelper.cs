/*
 * Turns a Navisworks Units value into a short label and pairs it with the enum name for JSON
 * responses.
 */
using Autodesk.Navisworks.Api;

namespace NavisworksBridge
{
    internal static class UnitsHelper
    {
        /// <summary>
        /// Units without a case fall back to the enum name, so the result is never null.
        /// </summary>
        public static string UnitLabel(Units units)
        {
            switch (units)
            {
                case Units.Meters: return "m";
                case Units.Centimeters: return "cm";
                case Units.Millimeters: return "mm";
                case Units.Feet: return "ft";
                case Units.Inches: return "in";
                case Units.Yards: return "yd";
                case Units.Kilometers: return "km";
                case Units.Miles: return "mi";
                case Units.Micrometers: return "um";
                case Units.Mils: return "mil";
                case Units.Microinches: return "uin";
                default: return units.ToString();
            }
        }

        /// <summary>
        /// Returns (enum name, label), e.g. Units.Millimeters gives ("Millimeters", "mm").
        /// </summary>
        public static (string, string) GetUnitNames(Document document)
        {
            Units units = document.Units;
            return (units.ToString(), UnitLabel(units));
        }
    }
}
