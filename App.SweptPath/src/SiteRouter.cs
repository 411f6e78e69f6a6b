/*
 * Parses a JSON request, reads its "action" string and dispatches it to one of three site layout
 * operations on a SiteLayoutGenerator kept for the router's lifetime. A result is wrapped by
 * JsonArgs.Ok, while parse errors and generator exceptions become JsonArgs.Error envelopes
 * carrying the exception message.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DataShortcuts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace App.SweptPath
{
    /// <summary>
    /// Router for Tier 1 site engineering actions.
    /// </summary>
    public sealed class SiteRouter
    {
        /// <summary>
        /// Unknown actions propagate as UnknownActionException; all other failures become error
        /// envelopes.
        /// </summary>
        public string Execute(string jsonRequest)
        {
            try
            {
                // Malformed JSON throws here and is reported through the general catch as an error
                // envelope, not as an unknown action.
                JObject jobject = JObject.Parse(jsonRequest);
                string text = JsonArgs.GetString(jobject, "action");
                // A missing, empty or whitespace-only action is answered before any generator call
                // is made.
                if (string.IsNullOrWhiteSpace(text))
                {
                    return JsonArgs.Error("Missing 'action' field", null);
                }
                object value;
                // Only these three actions; anything else throws so CommandRouter can fall back to
                // the automation loader.
                switch (text)
                {
                    case "analyze_site_boundary":
                        // Each operation gets the whole parsed request, including its action key,
                        // and reads its own arguments from it.
                        value = siteLayout.AnalyzeBoundary(jobject);
                        break;
                    case "create_grid_subdivision":
                        value = siteLayout.CreateGridSubdivision(jobject);
                        break;
                    case "create_alignments_from_streets":
                        value = siteLayout.CreateAlignmentsFromStreets(jobject);
                        break;
                    default:
                        throw new UnknownActionException(text, "site");
                }
                return JsonArgs.Ok(value);
            }
            catch (UnknownActionException)
            {
                // This clause must stay before the general catch, which would otherwise turn the
                // exception into an error envelope.
                throw;
            }
            catch (Exception ex)
            {
                return JsonArgs.Error(ex.Message, null);
            }
        }

        private readonly SiteLayoutGenerator siteLayout = new SiteLayoutGenerator();
    }
}
