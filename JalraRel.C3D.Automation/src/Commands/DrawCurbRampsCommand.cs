/*
 * Turns a curb-ramp request into a detailed T-intersection drawing request. It merges the raw JSON
 * with structured data, settles one ramp settings object with FHWA defaults, maps alternative
 * alignment names, and forwards the result as a new request.
 */
using System;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json.Linq;

namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// Public ramp-layout command. It reuses the DrawDetailedTIntersectionCommand
    /// pipeline: FHWA curb-ramp parameters are injected into that pipeline's request.
    /// </summary>
    public static class DrawCurbRampsCommand
    {
        public static string Run(Autodesk.AutoCAD.ApplicationServices.Document doc, Autodesk.AutoCAD.DatabaseServices.Database db, PipeRequest req)
        {
            // Data is merged over the raw JSON, so it wins on conflicts; arrays are replaced and
            // its null values are ignored.
            var d = req.RawJson != null ? JObject.Parse(req.RawJson) : new JObject();
            if (req.Data != null)
                d.Merge(req.Data, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace, MergeNullValueHandling = MergeNullValueHandling.Ignore });

            JObject curb = d["curbRamps"] as JObject;
            // The first object among these keys is used; a non-object value under a key counts as
            // absent.
            JObject ramp = d["pedRamps"] as JObject ?? d["rampDetail"] as JObject ?? d["sidewalkRamps"] as JObject;
            if (curb != null)
            {
                if (ramp == null)
                {
                    ramp = (JObject)curb.DeepClone();
                    d["pedRamps"] = ramp;
                }
                else
                {
                    // curbRamps values override the found ramp object in place, and that object
                    // may sit under rampDetail or sidewalkRamps rather than pedRamps.
                    ramp.Merge(curb, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace, MergeNullValueHandling = MergeNullValueHandling.Ignore });
                }
            }
            else if (ramp == null)
            {
                ramp = new JObject();
                d["pedRamps"] = ramp;
            }

            // Defaults apply only when a value is absent or blank, so an explicit false for
            // enabled is kept.
            if (ramp["enabled"] == null) ramp["enabled"] = true;
            if (string.IsNullOrWhiteSpace(ramp["method"]?.ToString())) ramp["method"] = "fhwa_curb_ramp";
            if (string.IsNullOrWhiteSpace(ramp["detailSource"]?.ToString())) ramp["detailSource"] = "fhwa_default";

            // Provide alignmentMajor/alignmentMinor from alternative names
            // so callers may use either naming.
            if (d["alignmentMajor"] == null) d["alignmentMajor"] = d["alignment1"] ?? d["alignmentA"];
            if (d["alignmentMinor"] == null) d["alignmentMinor"] = d["alignment2"] ?? d["alignmentB"];

            // These are set unconditionally, overriding any caller-supplied step or drawPedRamps.
            d["step"] = "draw_curb_ramps";
            d["drawPedRamps"] = true;
            var proxy = new PipeRequest
            {
                Action = "draw_detailed_t_intersection",
                RawJson = d.ToString()
            };
            return DrawDetailedTIntersectionCommand.Run(doc, db, proxy);
        }
    }
}
