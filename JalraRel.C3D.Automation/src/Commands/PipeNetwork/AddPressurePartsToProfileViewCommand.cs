/*
 * Adds pressure pipes, given by handle, to one profile view and reports each outcome as JSON. Run
 * checks the request and finds the view with FindProfileView. It then opens each handle as a
 * PressurePipe through the caller's transaction and checks that the pipe is in the requested
 * network. TryAddPartToProfileView adds the pipe unless the view already shows it. Per-handle
 * results go into rows and counters, which are serialized once at the end. Errors before or
 * outside the loop return Fail's short JSON instead of throwing.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;

namespace JalraRel.C3D.Automation.Commands.PipeNetwork
{
    public static class AddPressurePartsToProfileViewCommand
    {
        /// <summary>
        /// Always returns a JSON string, never an exception. Pipes are opened for write through tr,
        /// so any additions only persist if the caller commits that transaction.
        /// </summary>
        public static string Run(Transaction tr, Database db, PipeNetworkRequest req)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(req.NetworkName))
                {
                    return Fail("networkName is required.");
                }

                if (req.PipeHandles == null || req.PipeHandles.Length == 0)
                {
                    return Fail("pipeHandles is required and must not be empty.");
                }

                if (string.IsNullOrWhiteSpace(req.ProfileViewName))
                {
                    return Fail("profileViewName is required.");
                }

                // FindProfileView returns ObjectId.Null when nothing matches, and IsValid is false
                // for Null, so this covers both a missing name and an empty model space.
                ObjectId profileViewId = FindProfileView(tr, db, req.ProfileViewName);
                if (!profileViewId.IsValid)
                {
                    return Fail("Profile view not found: " + req.ProfileViewName);
                }

                ProfileView profileView = tr.GetObject(profileViewId, OpenMode.ForRead) as ProfileView;
                if (profileView == null)
                {
                    return Fail("Object is not a profile view: " + req.ProfileViewName);
                }

                // Each handle adds exactly one row and bumps exactly one counter, so addedCount +
                // alreadyDisplayedCount + failedCount equals the number of handles once the loop
                // finishes.
                List<object> rows = new List<object>();
                int added = 0;
                int alreadyThere = 0;
                int failed = 0;

                // A bad handle is recorded and skipped with continue, so one failure does not stop
                // the remaining handles.
                foreach (string handle in req.PipeHandles)
                {
                    ObjectId partId;
                    PressurePipe pipe;
                    string partNetwork;

                    try
                    {
                        partId = Params.ParamsHelper.ParseHandle(db, handle);
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        rows.Add(new { handle, ok = false, error = ex.Message });
                        continue;
                    }

                    try
                    {
                        // The 'as' cast yields null for non-pipe objects rather than throwing. The
                        // object is reopened for read only to put its real type name in the error.
                        pipe = tr.GetObject(partId, OpenMode.ForWrite) as PressurePipe;
                        if (pipe == null)
                        {
                            DBObject obj = tr.GetObject(partId, OpenMode.ForRead);
                            failed++;
                            rows.Add(new
                            {
                                handle,
                                ok = false,
                                error = "Handle is a " + obj.GetType().Name + ", not a PressurePipe."
                            });
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        rows.Add(new { handle, ok = false, error = "Could not open handle: " + ex.Message });
                        continue;
                    }

                    // A NetworkName getter that throws leaves partNetwork null, which becomes "".
                    // Because req.NetworkName was checked to be non-blank, that always fails the
                    // match. The match ignores case, so "Water" matches a request for "water".
                    partNetwork = null;
                    try
                    {
                        partNetwork = pipe.NetworkName;
                    }
                    catch
                    {
                    }

                    if (!string.Equals(partNetwork ?? "", req.NetworkName, StringComparison.OrdinalIgnoreCase))
                    {
                        failed++;
                        rows.Add(new
                        {
                            handle,
                            ok = false,
                            error = "Pipe belongs to network '" + partNetwork + "', not '" + req.NetworkName + "'."
                        });
                        continue;
                    }

                    bool alreadyDisplayed;
                    // True means the view shows the pipe, either newly added or already there;
                    // alreadyDisplayed tells the two apart.
                    if (TryAddPartToProfileView(pipe, profileViewId, out alreadyDisplayed))
                    {
                        if (alreadyDisplayed)
                        {
                            alreadyThere++;
                        }
                        else
                        {
                            added++;
                        }

                        // SafeName can return null, which is serialized as a null name rather than
                        // failing the row.
                        rows.Add(new { handle, ok = true, alreadyDisplayed, name = SafeName(pipe) });
                    }
                    else
                    {
                        failed++;
                        rows.Add(new
                        {
                            handle,
                            ok = false,
                            error = "AddToProfileView threw — see part.GetProfileViewsDisplayingMe/try-catch."
                        });
                    }
                }

                // ok is true only with zero failures, while the message favours additions.
                // Example: added=2, failed=1 gives "Added 2…" with ok=false. added=0,
                // alreadyThere=3, failed=0 gives "All 3…". added=0, alreadyThere=1, failed=1 gives
                // "No parts were added".
                return JsonConvert.SerializeObject(new
                {
                    ok = failed == 0,
                    networkName = req.NetworkName,
                    profileViewName = profileView.Name,
                    profileViewHandle = profileViewId.Handle.ToString(),
                    addedCount = added,
                    alreadyDisplayedCount = alreadyThere,
                    failedCount = failed,
                    results = rows,
                    message = added > 0
                        ? string.Format("Added {0} pressure part(s) to '{1}'.", added, profileView.Name)
                        : (alreadyThere > 0 && failed == 0
                            ? string.Format("All {0} pressure part(s) were already displayed in '{1}'.", alreadyThere, profileView.Name)
                            : "No parts were added — see per-handle errors.")
                });
            }
            catch (Exception ex)
            {
                return Fail(ex.Message);
            }
        }

        /// <summary>
        /// Searches model space only, in two passes. An exact view name wins at once; otherwise a
        /// second pass over the collected views tries the derived name, then the alignment name.
        /// </summary>
        internal static ObjectId FindProfileView(Transaction tr, Database db, string nameOrAlignment)
        {
            if (string.IsNullOrWhiteSpace(nameOrAlignment))
            {
                return ObjectId.Null;
            }

            List<(ObjectId id, ProfileView view)> candidates = new List<(ObjectId, ProfileView)>();
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);

            foreach (ObjectId id in modelSpace)
            {
                // Filtering on the runtime class name skips opening unrelated entities. A null
                // ObjectClass becomes "" and is skipped.
                string className = id.ObjectClass?.Name ?? string.Empty;
                if (className.IndexOf("AeccDbProfileView", StringComparison.OrdinalIgnoreCase) < 0 &&
                    className.IndexOf("AeccDbGraphProfile", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                ProfileView pv = tr.GetObject(id, OpenMode.ForRead) as ProfileView;
                if (pv == null)
                {
                    continue;
                }

                // Candidates are kept so the fallback pass needs no second scan of model space. It
                // runs only when no view's own name matched.
                candidates.Add((id, pv));

                if (string.Equals(pv.Name, nameOrAlignment, StringComparison.OrdinalIgnoreCase))
                {
                    return id;
                }
            }

            foreach (var row in candidates)
            {
                ObjectId id = row.id;
                ProfileView pv = row.view;

                // For each candidate in model-space order, the first view that satisfies either
                // test wins. Example: input "Main" matches a view named "Profile View - Main", or
                // a view whose alignment is named "Main".
                if (string.Equals(pv.Name, "Profile View - " + nameOrAlignment, StringComparison.OrdinalIgnoreCase))
                {
                    return id;
                }

                if (pv.AlignmentId.IsValid)
                {
                    Alignment aln = tr.GetObject(pv.AlignmentId, OpenMode.ForRead) as Alignment;
                    if (aln != null && aln.Name.Equals(nameOrAlignment, StringComparison.OrdinalIgnoreCase))
                    {
                        return id;
                    }
                }
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Checking GetProfileViewsDisplayingMe first avoids adding the part a second time. Any
        /// exception turns into false and its message is dropped, so the caller can only report a
        /// generic error.
        /// </summary>
        private static bool TryAddPartToProfileView(PressurePart part, ObjectId profileViewId, out bool alreadyDisplayed)
        {
            alreadyDisplayed = false;
            if (part == null || !profileViewId.IsValid)
            {
                return false;
            }

            try
            {
                foreach (ObjectId existing in part.GetProfileViewsDisplayingMe())
                {
                    if (existing == profileViewId)
                    {
                        alreadyDisplayed = true;
                        return true;
                    }
                }

                part.AddToProfileView(profileViewId);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the Name getter fails, so a successful add is not
        /// reported as a failure.
        /// </summary>
        private static string SafeName(PressurePart part)
        {
            try
            {
                return part.Name;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Produces the same {ok:false, error} shape used for request-level errors; per-handle
        /// errors go into rows instead.
        /// </summary>
        private static string Fail(string message)
        {
            return JsonConvert.SerializeObject(new { ok = false, error = message });
        }
    }
}
