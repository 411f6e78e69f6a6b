/*
 * Holds one design vehicle's identifying text and dimensions as a plain mutable record. Every
 * property only reads or writes its backing field, with no validation.
 */
namespace CadTools
{
    /// <summary>AASHTO design-vehicle parameters (metres).</summary>
    internal sealed class DesignVehicle
    {
        public string Key { get { return key; } set { key = value; } }
        public string Name { get { return name; } set { name = value; } }
        public string Standard { get { return standard; } set { standard = value; } }
        public string Category { get { return category; } set { category = value; } }
        public double Length { get { return length; } set { length = value; } }
        public double Width { get { return width; } set { width = value; } }
        public double Wheelbase { get { return wheelbase; } set { wheelbase = value; } }
        public double FrontOverhang { get { return frontOverhang; } set { frontOverhang = value; } }
        public double RearOverhang { get { return rearOverhang; } set { rearOverhang = value; } }
        public double MinTurnRadius { get { return minTurnRadius; } set { minTurnRadius = value; } }
        public double DesignSpeed { get { return designSpeed; } set { designSpeed = value; } }

        /// <summary>
        /// Text fields start empty rather than null, so string calls on Key and Name, such as those
        /// in VehicleCatalog.Find, do not fail for a vehicle whose strings were never set.
        /// </summary>
        private string key = "";
        private string name = "";
        private string standard = "";
        private string category = "";
        private double length, width, wheelbase, frontOverhang, rearOverhang, minTurnRadius;
        /// <summary>
        /// DesignSpeed defaults to 35.0; no catalog entry sets it, so every catalog vehicle carries
        /// this value.
        /// </summary>
        private double designSpeed = 35.0;
    }
}
