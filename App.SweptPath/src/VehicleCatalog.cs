/*
 * Holds a fixed, in-memory list of design vehicle dimension sets and looks them up by key or name.
 * The static constructor fills the list once, before the class is first used, and Vehicles exposes
 * it read-only. Find does a two-pass, case-insensitive search: it looks for exact key or name
 * matches first, then for substring matches, each pass in list order.
 */
using System;
using System.Collections.Generic;

namespace App.SweptPath
{
    /// <summary>
    /// Plain data record for one vehicle's dimensions. Its string properties start as empty strings
    /// rather than null, which Find's IndexOf calls rely on.
    /// </summary>
    internal sealed class DesignVehicle
    {
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public string Standard { get; set; } = "";
        public string Category { get; set; } = "";
        public double Length { get; set; }
        public double Width { get; set; }
        public double Wheelbase { get; set; }
        public double RearOverhang { get; set; }
        public double FrontOverhang { get; set; }
        public double TurningRadius { get; set; }
        /// <summary>
        /// No catalog entry sets DesignSpeed, so every entry keeps this default of 35.
        /// </summary>
        public double DesignSpeed { get; set; } = 35.0;
    }

    internal static class VehicleCatalog
    {
        /// <summary>
        /// Assigned only in the static constructor.
        /// </summary>
        private static readonly List<DesignVehicle> vehicles;

        public static IReadOnlyList<DesignVehicle> Vehicles { get { return vehicles; } }

        /// <summary>
        /// Returns null for null, empty or whitespace input and when nothing matches. The input is
        /// trimmed before comparing, so " WB-40 " matches WB-40.
        /// </summary>
        public static DesignVehicle Find(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return null;
            string n = p.Trim();
            // The exact pass runs over the whole list before any substring test, so "su" returns
            // SU rather than SU-30.
            foreach (DesignVehicle x in vehicles)
            {
                if (string.Equals(x.Key, n, StringComparison.OrdinalIgnoreCase)) return x;
                if (string.Equals(x.Name, n, StringComparison.OrdinalIgnoreCase)) return x;
            }
            // The substring pass returns the first entry in list order that contains the text:
            // "WB" matches no key or name exactly, so it returns WB-20.
            foreach (DesignVehicle x in vehicles)
            {
                if (x.Key.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0) return x;
                if (x.Name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0) return x;
            }
            return null;
        }

        static VehicleCatalog()
        {
            var l = new List<DesignVehicle>();
            // In every entry, Length equals Wheelbase + RearOverhang + FrontOverhang; here 2.8 +
            // 0.9 + 2.1 = 5.8. Nothing computes or checks this, so edits must keep it. List order
            // also decides Find's first substring match.
            l.Add(new DesignVehicle { Key = "P", Name = "Passenger Car (P)", Standard = "AASHTO", Category = "passenger", Length = 5.8, Width = 2.0, Wheelbase = 2.8, RearOverhang = 0.9, FrontOverhang = 2.1, TurningRadius = 8.5 });
            l.Add(new DesignVehicle { Key = "SU", Name = "Single Unit Truck (SU)", Standard = "AASHTO", Category = "truck", Length = 9.1, Width = 2.6, Wheelbase = 4.2, RearOverhang = 1.8, FrontOverhang = 3.1, TurningRadius = 13.0 });
            l.Add(new DesignVehicle { Key = "WB-20", Name = "WB-20 (Interstate Semi)", Standard = "AASHTO Green Book", Category = "semi", Length = 8.8, Width = 2.6, Wheelbase = 3.7, RearOverhang = 1.8, FrontOverhang = 3.3, TurningRadius = 12.0 });
            l.Add(new DesignVehicle { Key = "WB-25", Name = "WB-25", Standard = "AASHTO Green Book", Category = "semi", Length = 10.0, Width = 2.6, Wheelbase = 4.3, RearOverhang = 1.8, FrontOverhang = 3.9, TurningRadius = 13.5 });
            l.Add(new DesignVehicle { Key = "WB-35", Name = "WB-35", Standard = "AASHTO Green Book", Category = "semi", Length = 12.2, Width = 2.6, Wheelbase = 5.2, RearOverhang = 1.8, FrontOverhang = 5.2, TurningRadius = 15.5 });
            l.Add(new DesignVehicle { Key = "WB-40", Name = "WB-40", Standard = "AASHTO Green Book", Category = "semi", Length = 13.7, Width = 2.6, Wheelbase = 5.8, RearOverhang = 1.8, FrontOverhang = 6.1, TurningRadius = 16.5 });
            l.Add(new DesignVehicle { Key = "WB-50", Name = "WB-50", Standard = "AASHTO Green Book", Category = "semi", Length = 15.3, Width = 2.6, Wheelbase = 6.1, RearOverhang = 1.8, FrontOverhang = 7.4, TurningRadius = 18.0 });
            l.Add(new DesignVehicle { Key = "WB-62", Name = "WB-62", Standard = "AASHTO Green Book", Category = "semi", Length = 18.8, Width = 2.6, Wheelbase = 7.9, RearOverhang = 1.8, FrontOverhang = 9.1, TurningRadius = 21.0 });
            l.Add(new DesignVehicle { Key = "WB-67", Name = "WB-67 (Design Vehicle)", Standard = "AASHTO Green Book", Category = "semi", Length = 20.1, Width = 2.6, Wheelbase = 8.5, RearOverhang = 1.8, FrontOverhang = 9.8, TurningRadius = 24.0 });
            l.Add(new DesignVehicle { Key = "SU-30", Name = "SU-30 (Single Unit Bus)", Standard = "AASHTO", Category = "bus", Length = 11.0, Width = 2.6, Wheelbase = 6.1, RearOverhang = 2.0, FrontOverhang = 2.9, TurningRadius = 14.0 });
            l.Add(new DesignVehicle { Key = "BUS-40", Name = "BUS-40 (Intercity Bus)", Standard = "AASHTO", Category = "bus", Length = 12.2, Width = 2.6, Wheelbase = 7.3, RearOverhang = 2.0, FrontOverhang = 2.9, TurningRadius = 15.5 });
            l.Add(new DesignVehicle { Key = "MH", Name = "Motor Home (MH)", Standard = "AASHTO", Category = "special", Length = 11.0, Width = 2.6, Wheelbase = 6.1, RearOverhang = 1.8, FrontOverhang = 3.1, TurningRadius = 14.0 });
            // The field is set only after the list is fully built.
            vehicles = l;
        }
    }
}
