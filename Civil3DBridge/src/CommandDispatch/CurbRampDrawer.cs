/*
 * Builds the parameter set for a detailed T-intersection from a curb-ramp request and passes it to
 * CurbReturnPlanner.DrawDetailedTIntersection. The request's parameter JSON is parsed, and
 * CurbRampsJson is merged over it. Ramp settings are then folded into one ramp section and given
 * defaults, and the major and minor alignment names are taken from alternative keys. A new request
 * with action type draw_detailed_t_intersection carries the result.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Civil3DBridge;

namespace CommandDispatch
{
    public static class CurbRampDrawer
    {
        public static string DrawCurbRamps(Document doc, Database db, CommandRequest action)
        {
            // A null parameter string starts from an empty object; a string that is not a JSON
            // object makes JObject.Parse throw, and nothing here catches it.
            JObject overrides = action.GetParametersJson() != null ? JObject.Parse(action.GetParametersJson()) : new JObject();
            if (action.CurbRampsJson != null)
            {
                // With Replace, an array in CurbRampsJson replaces the existing array instead of
                // being concatenated; with Ignore, null values in it leave existing keys
                // untouched.
                overrides.Merge(action.CurbRampsJson, new JsonMergeSettings
                {
                    MergeArrayHandling = MergeArrayHandling.Replace,
                    MergeNullValueHandling = MergeNullValueHandling.Ignore
                });
            }

            // Ramp settings may arrive under curbRamps or under a ramp section
            // (pedRamps, rampDetail or sidewalkRamps); curbRamps is folded into
            // that section, or becomes pedRamps when none is present.
            var possibleRampSections = new[] { "pedRamps", "rampDetail", "sidewalkRamps" };
            JObject curbRamps = overrides["curbRamps"] as JObject;
            // Only the first section found in list order is used, so when both rampDetail and
            // sidewalkRamps exist, sidewalkRamps is left as it is.
            JObject pedRamps = possibleRampSections.Select(name => overrides[name] as JObject).FirstOrDefault(obj => obj != null);

            if (curbRamps != null)
            {
                if (pedRamps == null)
                {
                    // The clone keeps the defaults written below from changing the curbRamps
                    // object, which remains under its own key in overrides.
                    pedRamps = (JObject)curbRamps.DeepClone();
                    overrides["pedRamps"] = pedRamps;
                }
                else
                {
                    pedRamps.Merge(curbRamps, new JsonMergeSettings
                    {
                        MergeArrayHandling = MergeArrayHandling.Replace,
                        MergeNullValueHandling = MergeNullValueHandling.Ignore
                    });
                }
            }
            else if (pedRamps == null)
            {
                pedRamps = new JObject();
                overrides["pedRamps"] = pedRamps;
            }

            // Defaults go into whichever section was chosen, such as rampDetail if that was found.
            // An explicit enabled=false is kept because only a missing key is filled, while method
            // and detailSource are also replaced when blank.
            if (pedRamps["enabled"] == null) pedRamps["enabled"] = true;
            if (string.IsNullOrWhiteSpace(pedRamps["method"]?.ToString())) pedRamps["method"] = "fhwa_curb_ramp";
            if (string.IsNullOrWhiteSpace(pedRamps["detailSource"]?.ToString())) pedRamps["detailSource"] = "fhwa_default";

            if (overrides["alignmentMajor"] == null)
            {
                // alignment1 takes precedence over alignmentA; the same order applies to
                // alignment2 and alignmentB below.
                overrides["alignmentMajor"] = overrides["alignment1"] ?? overrides["alignmentA"];
            }
            if (overrides["alignmentMinor"] == null)
            {
                overrides["alignmentMinor"] = overrides["alignment2"] ?? overrides["alignmentB"];
            }

            // These two keys are always overwritten, whatever the caller sent.
            overrides["step"] = "draw_curb_ramps";
            overrides["drawPedRamps"] = true;

            var effectiveAction = new CommandRequest { ActionType = "draw_detailed_t_intersection" };
            effectiveAction.SetParametersJson(overrides.ToString());

            return CurbReturnPlanner.DrawDetailedTIntersection(doc, db, effectiveAction);
        }
    }
}
