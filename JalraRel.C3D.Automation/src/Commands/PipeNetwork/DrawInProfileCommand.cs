/*
 * Lists every pipe and structure of a named network, keeps those the station filter accepts, and
 * adds to the profile view any of them not yet shown there. The network, the view and the filter
 * are resolved first, and a failed lookup returns a failure reply before anything changes. Pipes
 * come first, then structures, so the report lists them in that order. Every kept part is
 * reported, whether it was just added or was already displayed. The counts come from two counters
 * kept during the single pass over the parts.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Commands.Params;
using Newtonsoft.Json;
using PipeNetworkTools;

namespace JalraRel.C3D.Automation.Commands.PipeNetwork
{
    /// <summary>
    /// project_pipes_in_profile / draw_in_profile: draws the pipes and structures of the gravity
    /// network networkName in the profile view profileViewName (found as add_pressure_parts_to_
    /// profile_view finds it). Only parts near the view's alignment (or alignmentName) are drawn:
    /// within maxLateralOffset of it (default StationRangeFilter.DefaultMaxOffset) and inside its
    /// station range, or inside the regions of corridorName's baselines on it. elementTypes
    /// ("pipes", "structures", or both, comma separated; default both) picks the kinds. Each drawn
    /// part is reported with its stations and elevations along the alignment.
    /// </summary>
    internal static class DrawInProfileCommand
    {
        /// <summary>
        /// Everything happens in the caller's transaction, and any exception becomes a failure
        /// reply. Parts already added to the view before the exception stay in that transaction,
        /// and the caller decides whether they are kept.
        /// </summary>
        public static string Run(Transaction tr, Database db, PipeNetworkRequest req)
        {
            try
            {
                var network = PipeNetworkHelper.FindNetwork(tr, CivilDocument.GetCivilDocument(db), req.NetworkName);
                if (network == null) return Fail("Network '" + req.NetworkName + "' not found.");
                var viewId = AddPressurePartsToProfileViewCommand.FindProfileView(tr, db, req.ProfileViewName);
                if (!viewId.IsValid || !(tr.GetObject(viewId, OpenMode.ForRead) is ProfileView view))
                    return Fail("Profile view not found: " + req.ProfileViewName);

                // The view's own alignment is passed in as the default. The stations reported
                // below come from the alignment the returned criteria give, not from
                // view.AlignmentId.
                var criteria = StationRangeFilter.BuildFilter(tr, db, tr.GetObject(view.AlignmentId, OpenMode.ForRead) as Alignment, req.AlignmentName, req.CorridorName, req.MaxLateralOffset);
                // Matching is by substring on the lowercased text, so "Structures" selects only
                // structures and "pipes,structures" selects both. Text that names neither kind
                // selects nothing, and the reply still succeeds with zero parts.
                var types = (req.ElementTypes ?? "").ToLowerInvariant();
                bool wantPipes = types.Length == 0 || types.Contains("pipe");
                bool wantStructures = types.Length == 0 || types.Contains("structure");

                var ids = new List<ObjectId>();
                if (wantPipes) foreach (ObjectId id in network.GetPipeIds()) ids.Add(id);
                if (wantStructures) foreach (ObjectId id in network.GetStructureIds()) ids.Add(id);

                var drawn = new List<object>();
                // already counts kept parts the view was displaying before this run. outside
                // counts parts the filter rejected; those are never added to the view or reported.
                int already = 0, outside = 0;
                foreach (var id in ids)
                {
                    var part = (Part)tr.GetObject(id, OpenMode.ForRead);
                    if (!StationRangeFilter.IsPartInFilter(tr, part, criteria)) { outside++; continue; }
                    bool shown = part.GetProfileViewsDisplayingMe().Contains(viewId);
                    if (shown) already++;
                    else
                    {
                        // The part was opened for read, so it must be upgraded before
                        // AddToProfileView can change it.
                        part.UpgradeOpen();
                        part.AddToProfileView(viewId);
                    }
                    var alignment = criteria.GetAlignment();
                    // Inverts are the end point's Z minus half the inner diameter or width; for
                    // example, Z 100.0 with a width of 0.6 gives an invert of 99.7.
                    if (part is Pipe pipe)
                        drawn.Add(new
                        {
                            handle = ParamsHelper.HandleStr(id), name = pipe.Name, kind = "pipe", alreadyDisplayed = shown,
                            startStation = Station(alignment, pipe.StartPoint), endStation = Station(alignment, pipe.EndPoint),
                            startInvert = pipe.StartPoint.Z - pipe.InnerDiameterOrWidth / 2, endInvert = pipe.EndPoint.Z - pipe.InnerDiameterOrWidth / 2,
                        });
                    else if (part is Structure structure)
                        drawn.Add(new
                        {
                            handle = ParamsHelper.HandleStr(id), name = structure.Name, kind = "structure", alreadyDisplayed = shown,
                            station = Station(alignment, structure.Position),
                            rimElevation = structure.RimElevation, sumpElevation = structure.SumpElevation,
                        });
                }

                // drawn holds every kept part, including those already shown, so drawnCount
                // subtracts them. For example, 5 parts reported with 2 already shown gives
                // drawnCount 3.
                return JsonConvert.SerializeObject(new
                {
                    success = true,
                    networkName = network.Name,
                    profileViewName = view.Name,
                    profileViewHandle = ParamsHelper.HandleStr(viewId),
                    alignmentName = criteria.GetAlignmentName(),
                    maxLateralOffset = criteria.GetMaxOffset(),
                    drawnCount = drawn.Count - already,
                    alreadyDisplayedCount = already,
                    outsideCount = outside,
                    parts = drawn,
                    message = $"Drew {drawn.Count - already} part(s) of '{network.Name}' in '{view.Name}'" + (outside > 0 ? $"; {outside} part(s) lie outside the alignment's range." : "."),
                });
            }
            catch (Exception ex)
            {
                return Fail(ex.Message);
            }
        }

        /// <summary>
        /// The offset from StationOffset is discarded, and the station is rounded to 4 decimals.
        /// </summary>
        private static double Station(Alignment alignment, Point3d p)
        {
            double station = 0, offset = 0;
            alignment.StationOffset(p.X, p.Y, ref station, ref offset);
            return Math.Round(station, 4);
        }

        private static string Fail(string message) => JsonConvert.SerializeObject(new { success = false, error = message });
    }
}
