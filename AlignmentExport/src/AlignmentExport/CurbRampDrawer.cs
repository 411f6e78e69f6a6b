/*
 * Builds the request for a curb-ramp-only drawing pass. It merges the request's raw JSON with its
 * Data, gathers the ramp settings under one object with defaults filled in, and maps alias
 * alignment keys to the major and minor names. It then hands the result to ApproachFillets.RunStep
 * as a draw_detailed_t_intersection request.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json.Linq;

namespace AlignmentExport {
    public static class CurbRampDrawer {
        /// <summary>
        /// Curb ramp pass-through into draw_detailed_t_intersection.
        /// Merges curbRamps (or pedRamps) payload and runs the detailed worker with step draw_curb_ramps.
        /// </summary>
        public static string DrawCurbRamps(Document doc, Database db, PipeRequest request) {
            // Raw JSON is the base and Data is laid over it: Data arrays replace raw ones whole,
            // and nulls in Data never erase raw values.
            var payload = request.GetRawJson() != null ? JObject.Parse(request.GetRawJson()) : new JObject();
            if (request.Data != null) {
                payload.Merge(request.Data, new JsonMergeSettings {
                    MergeArrayHandling = MergeArrayHandling.Replace,
                    MergeNullValueHandling = MergeNullValueHandling.Ignore
                });
            }
            var curbRamps = payload["curbRamps"] as JObject;
            // The first present of pedRamps, rampDetail and sidewalkRamps becomes the ramp object,
            // and it is edited in place under that key.
            var rampsObj = payload["pedRamps"] as JObject ?? payload["rampDetail"] as JObject ?? payload["sidewalkRamps"] as JObject;
            if (curbRamps != null) {
                if (rampsObj == null) {
                    rampsObj = (JObject)curbRamps.DeepClone();
                    payload["pedRamps"] = rampsObj;
                } else {
                    // On shared keys, curbRamps values override those already in the ramp object.
                    rampsObj.Merge(curbRamps, new JsonMergeSettings {
                        MergeArrayHandling = MergeArrayHandling.Replace,
                        MergeNullValueHandling = MergeNullValueHandling.Ignore
                    });
                }
            } else if (rampsObj == null) {
                rampsObj = new JObject();
                payload["pedRamps"] = rampsObj;
            }
            // Defaults fill only missing or blank values, so a method of "   " becomes
            // fhwa_curb_ramp.
            if (rampsObj["enabled"] == null)
                rampsObj["enabled"] = true;
            if (string.IsNullOrWhiteSpace(rampsObj["method"]?.ToString()))
                rampsObj["method"] = "fhwa_curb_ramp";
            if (string.IsNullOrWhiteSpace(rampsObj["detailSource"]?.ToString()))
                rampsObj["detailSource"] = "fhwa_default";
            if (payload["alignmentMajor"] == null)
                payload["alignmentMajor"] = payload["alignment1"] ?? payload["alignmentA"];
            if (payload["alignmentMinor"] == null)
                payload["alignmentMinor"] = payload["alignment2"] ?? payload["alignmentB"];
            // These always overwrite caller values, so this pass cannot be redirected to another
            // step.
            payload["step"] = "draw_curb_ramps";
            payload["drawPedRamps"] = true;
            // The sub-request carries only the merged raw JSON; its Data stays unset.
            var sub = new PipeRequest { Action = "draw_detailed_t_intersection" };
            sub.SetRawJson(payload.ToString());
            return ApproachFillets.RunStep(doc, db, sub);
        }
    }
}
