/*
 * Reads assemblies from the open Tekla Structures model and returns each answer as a JSON string
 * with a success flag. Each public method first gets a connected model from CreateModel and reads
 * its inputs from the given JObject. ListAssemblies walks every assembly in the model and applies
 * optional filters and a result cap. GetAssembly looks up one assembly by numeric identifier and
 * describes its main and secondary parts through DescribePart, which is internal and so can also
 * be called from elsewhere in the assembly.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Tekla.Structures.Model;

namespace TeklaBridge
{
    internal static class AssemblyService
    {
        /// <summary>
        /// Throws InvalidOperationException when GetConnectionStatus reports no connection, so the
        /// public methods never go on with an unconnected model.
        /// </summary>
        private static Tekla.Structures.Model.Model CreateModel()
        {
            var model = new Tekla.Structures.Model.Model();
            if (!model.GetConnectionStatus())
                throw new InvalidOperationException("Tekla Structures is not running or the model is not open.");

            return model;
        }

        public static string ListAssemblies(JObject parameters)
        {
            var model = CreateModel();
            var nameFilter = parameters["nameFilter"]?.ToString();
            var profileFilter = parameters["profileFilter"]?.ToString();
            // When maxResults is absent the cap is 100; a cap of zero or less leaves results empty
            // because the loop condition fails at once.
            var maxResults = parameters["maxResults"]?.Value<int>() ?? 100;

            var selector = model.GetModelObjectSelector();
            var enumerator = selector.GetAllObjectsWithType(ModelObject.ModelObjectEnum.ASSEMBLY);
            var results = new List<object>();

            // The count test stops the scan as soon as the cap is reached, so later assemblies are
            // not enumerated.
            while (enumerator.MoveNext() && results.Count < maxResults)
            {
                if (enumerator.Current is not Assembly assembly)
                    continue;

                // The main part may be null or not a Part, which is why later reads use the
                // null-conditional operator.
                var mainPart = assembly.GetMainPart() as Part;
                // The name filter passes when either the assembly prefix or the main part name
                // contains the text, ignoring case; with no main part the second test yields
                // false, so only the prefix can match.
                if (nameFilter != null && !assembly.AssemblyNumber.Prefix.ContainsText(nameFilter, StringComparison.OrdinalIgnoreCase) &&
                    !(mainPart?.Name.IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) >= 0))
                    continue;

                // Assemblies without a Part main part are never dropped by the profile filter.
                if (profileFilter != null && mainPart != null &&
                    mainPart.Profile.ProfileString.IndexOf(profileFilter, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                results.Add(new
                {
                    identifier = assembly.Identifier.ID.ToString(),
                    assemblyNumber = assembly.AssemblyNumber.Prefix,
                    startNumber = assembly.AssemblyNumber.StartNumber,
                    mainPartIdentifier = mainPart?.Identifier.ID.ToString(),
                    mainPartName = mainPart?.Name,
                    mainPartProfile = mainPart?.Profile.ProfileString,
                    secondaryCount = assembly.GetSecondaries().Count
                });
            }

            return JsonConvert.SerializeObject(new
            {
                success = true,
                count = results.Count,
                results = results
            });
        }

        public static string GetAssembly(JObject parameters)
        {
            var model = CreateModel();
            // A missing key throws; the value must then parse as an int, so "abc" throws while
            // "0042" becomes 42.
            var assemblyIdStr = parameters["assemblyIdentifier"]?.ToString() 
                              ?? throw new ArgumentException("'assemblyIdentifier' is required.");

            if (!int.TryParse(assemblyIdStr, out var assemblyId))
                throw new ArgumentException($"Invalid assemblyIdentifier: '{assemblyIdStr}'");

            // A missing object and an object of another type both throw rather than return a
            // failure result.
            var obj = model.SelectModelObject(new Tekla.Structures.Identifier(assemblyId))
                      ?? throw new InvalidOperationException($"Assembly {assemblyId} not found.");

            if (obj is not Assembly assembly)
                throw new InvalidOperationException($"Object {assemblyId} is not an Assembly.");

            var mainPart = assembly.GetMainPart() as Part;
            var secondaries = assembly.GetSecondaries();

            var partList = new List<object>();
            // Secondaries that are not Parts are skipped and so appear neither in the list nor in
            // the count.
            foreach (var sec in secondaries)
            {
                if (sec is Part p)
                    partList.Add(DescribePart(p));
            }

            // The identifier is echoed as given, so "0042" comes back as "0042"; totalPartCount is
            // one for a present main part plus the Part secondaries, e.g. main part and three
            // secondaries gives 4.
            return JsonConvert.SerializeObject(new
            {
                success = true,
                identifier = assemblyIdStr,
                mainPart = mainPart != null ? DescribePart(mainPart) : null,
                secondaryParts = partList,
                totalPartCount = (mainPart != null ? 1 : 0) + partList.Count
            });
        }

        /// <summary>
        /// The type field is the runtime class name of the part, not a fixed label.
        /// </summary>
        internal static object DescribePart(Part p)
        {
            return new
            {
                identifier = p.Identifier.ID.ToString(),
                type = p.GetType().Name,
                name = p.Name,
                profile = p.Profile.ProfileString,
                material = p.Material.MaterialString,
                @class = p.Class
            };
        }
    }
}
