/*
 * Reads and changes phase assignments in the open Tekla Structures model and returns each result
 * as a JSON string. Both public methods first get a connected Model through GetModel, which throws
 * when no model is open. Listing copies the number, name and comment of each phase. Assigning
 * resolves numeric identifiers one at a time, records a per-object error instead of stopping, and
 * commits only when at least one object changed.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Tekla.Structures;
using Tekla.Structures.Model;
using Tekla.Structures.Model.Operations;

namespace TeklaBridge
{
    /// <summary>
    /// Handles phase-related operations.
    /// </summary>
    internal static class PhaseService
    {
        private static Model GetModel()
        {
            var model = new Model();
            if (!model.GetConnectionStatus())
                throw new InvalidOperationException("Tekla Structures is not running or the model is not open.");
            return model;
        }

        public static string GetPhasesJson()
        {
            var model = GetModel();
            var phases = model.GetPhases();
            var result = new List<object>();
            foreach (Phase phase in phases)
            {
                result.Add(new { phaseNumber = phase.PhaseNumber, phaseName = phase.PhaseName, phaseComment = phase.PhaseComment });
            }
            return JsonConvert.SerializeObject(new { success = true, phaseCount = result.Count, phases = result });
        }

        public static string SetObjectPhase(JObject args)
        {
            var model = GetModel();
            var identifiers = args["identifiers"]?.ToObject<List<string>>();
            if (identifiers == null) throw new ArgumentException("'identifiers' is required.");
            // A missing key throws here, and a value that cannot convert to an integer also fails
            // in Value<int>; the dispatcher turns either into an error response.
            var phaseNumber = (args["phaseNumber"] ?? throw new ArgumentException("'phaseNumber' is required.")).Value<int>();

            // Only the number is filled in, and this one Phase instance is passed to every object.
            var targetPhase = new Phase { PhaseNumber = phaseNumber };

            var updated = 0;
            var errors = new List<string>();
            foreach (var idStr in identifiers)
            {
                if (!int.TryParse(idStr, out var id)) { errors.Add($"Invalid identifier '{idStr}'"); continue; }
                var obj = model.SelectModelObject(new Identifier(id));
                if (obj == null) { errors.Add($"Object {id} not found"); continue; }
                // Because of short-circuiting, Modify is not called when SetPhase reports failure.
                if (!obj.SetPhase(targetPhase) || !obj.Modify()) { errors.Add($"Failed to set phase for object {id}"); continue; }
                updated++;
            }
            // Changes are committed only after at least one Modify succeeded; for example,
            // identifiers ["12","x"] with object 12 updated give updated 1, one error and success
            // false.
            if (updated > 0) model.CommitChanges();
            return JsonConvert.SerializeObject(new { success = errors.Count == 0, updated, phase = phaseNumber, errors });
        }
    }
}
