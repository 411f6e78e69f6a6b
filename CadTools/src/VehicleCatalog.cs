/*
 * Keeps a fixed in-memory list of design vehicles and resolves a free-text query to one of them.
 * Vehicles exposes the list read-only, and Find searches it in two passes, exact match first and
 * then substring match, returning the first hit in list order. The entries are the shared
 * DesignVehicle instances themselves, so setting a property on a returned vehicle changes what
 * every later lookup sees.
 */
using System;
using System.Collections.Generic;

namespace CadTools
{
    /// <summary>Registry of AASHTO design vehicles.</summary>
    internal static class VehicleCatalog
    {
        /// <summary>
        /// List order is Find's search order, so moving an entry changes which vehicle a partial
        /// query returns. In every entry Length equals Wheelbase plus FrontOverhang plus
        /// RearOverhang (P: 2.8 + 0.9 + 2.1 = 5.8), though nothing checks it.
        /// </summary>
        private static readonly List<DesignVehicle> vehicles = new List<DesignVehicle>
        {
            new DesignVehicle { Key = "P", Name = "Passenger Car (P)", Standard = "AASHTO", Category = "passenger",
                Length = 5.8, Width = 2.0, Wheelbase = 2.8, FrontOverhang = 0.9, RearOverhang = 2.1, MinTurnRadius = 8.5 },
            new DesignVehicle { Key = "SU", Name = "Single Unit Truck (SU)", Standard = "AASHTO", Category = "truck",
                Length = 9.1, Width = 2.6, Wheelbase = 4.2, FrontOverhang = 1.8, RearOverhang = 3.1, MinTurnRadius = 13.0 },
            new DesignVehicle { Key = "WB-20", Name = "WB-20 (Interstate Semi)", Standard = "AASHTO Green Book", Category = "semi",
                Length = 8.8, Width = 2.6, Wheelbase = 3.7, FrontOverhang = 1.8, RearOverhang = 3.3, MinTurnRadius = 12.0 },
            new DesignVehicle { Key = "WB-25", Name = "WB-25", Standard = "AASHTO Green Book", Category = "semi",
                Length = 10.0, Width = 2.6, Wheelbase = 4.3, FrontOverhang = 1.8, RearOverhang = 3.9, MinTurnRadius = 13.5 },
            new DesignVehicle { Key = "WB-35", Name = "WB-35", Standard = "AASHTO Green Book", Category = "semi",
                Length = 12.2, Width = 2.6, Wheelbase = 5.2, FrontOverhang = 1.8, RearOverhang = 5.2, MinTurnRadius = 15.5 },
            new DesignVehicle { Key = "WB-40", Name = "WB-40", Standard = "AASHTO Green Book", Category = "semi",
                Length = 13.7, Width = 2.6, Wheelbase = 5.8, FrontOverhang = 1.8, RearOverhang = 6.1, MinTurnRadius = 16.5 },
            new DesignVehicle { Key = "WB-50", Name = "WB-50", Standard = "AASHTO Green Book", Category = "semi",
                Length = 15.3, Width = 2.6, Wheelbase = 6.1, FrontOverhang = 1.8, RearOverhang = 7.4, MinTurnRadius = 18.0 },
            new DesignVehicle { Key = "WB-62", Name = "WB-62", Standard = "AASHTO Green Book", Category = "semi",
                Length = 18.8, Width = 2.6, Wheelbase = 7.9, FrontOverhang = 1.8, RearOverhang = 9.1, MinTurnRadius = 21.0 },
            new DesignVehicle { Key = "WB-67", Name = "WB-67 (Design Vehicle)", Standard = "AASHTO Green Book", Category = "semi",
                Length = 20.1, Width = 2.6, Wheelbase = 8.5, FrontOverhang = 1.8, RearOverhang = 9.8, MinTurnRadius = 24.0 },
            new DesignVehicle { Key = "SU-30", Name = "SU-30 (Single Unit Bus)", Standard = "AASHTO", Category = "bus",
                Length = 11.0, Width = 2.6, Wheelbase = 6.1, FrontOverhang = 2.0, RearOverhang = 2.9, MinTurnRadius = 14.0 },
            new DesignVehicle { Key = "BUS-40", Name = "BUS-40 (Intercity Bus)", Standard = "AASHTO", Category = "bus",
                Length = 12.2, Width = 2.6, Wheelbase = 7.3, FrontOverhang = 2.0, RearOverhang = 2.9, MinTurnRadius = 15.5 },
            new DesignVehicle { Key = "MH", Name = "Motor Home (MH)", Standard = "AASHTO", Category = "special",
                Length = 11.0, Width = 2.6, Wheelbase = 6.1, FrontOverhang = 1.8, RearOverhang = 3.1, MinTurnRadius = 14.0 },
        };

        public static IReadOnlyList<DesignVehicle> Vehicles
        {
            get { return vehicles; }
        }

        public static DesignVehicle Find(string query)
        {
            // Null, empty or whitespace-only queries return null without searching; otherwise
            // surrounding whitespace is trimmed.
            if (string.IsNullOrWhiteSpace(query)) return null;
            string term = query.Trim();
            // Exact pass: a case-insensitive match on Key or Name, so "su" returns SU rather than
            // SU-30.
            foreach (DesignVehicle vehicle in vehicles) { if (string.Equals(vehicle.Key, term, StringComparison.OrdinalIgnoreCase)) return vehicle; if (string.Equals(vehicle.Name, term, StringComparison.OrdinalIgnoreCase)) return vehicle; }
            // The substring pass runs only when nothing matched exactly, and the first vehicle
            // whose Key or Name contains the term wins. So "wb-6" returns WB-62 before WB-67, and
            // "bus" returns SU-30, whose name contains "Bus", before BUS-40.
            foreach (DesignVehicle candidate in vehicles) { if (candidate.Key.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0) return candidate; if (candidate.Name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0) return candidate; }
            // Null means neither pass matched any key or name.
            return null;
        }
    }
}
