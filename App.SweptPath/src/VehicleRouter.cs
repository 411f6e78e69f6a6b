/*
 * Parses a JSON request and dispatches its "action" to one of three vehicle tracking operations on
 * a SweptPathTools instance held for the router's lifetime, wrapping the result with JsonArgs.Ok
 * and any other exception's message with JsonArgs.Error.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace App.SweptPath
{
    /// <summary>
    /// Router for Tier 1 vehicle tracking actions.
    /// </summary>
    public sealed class VehicleRouter
    {
        /// <summary>
        /// Unknown actions propagate as UnknownActionException; all other failures become error
        /// envelopes.
        /// </summary>
        public string Execute(string jsonRequest)
        {
            try
            {
                // Invalid JSON throws here and ends as an error envelope from the general catch.
                JObject jobject = JObject.Parse(jsonRequest);
                string text = JsonArgs.GetString(jobject, "action");
                if (string.IsNullOrWhiteSpace(text))
                {
                    return JsonArgs.Error("Missing 'action' field", null);
                }
                object value;
                // Only these three actions; anything else throws so CommandRouter can fall back to
                // the automation loader.
                switch (text)
                {
                    case "list_design_vehicles":
                        // The whole parsed request, action key included, is handed on so each
                        // operation reads its own arguments.
                        value = sweptPath.ListDesignVehicles(jobject);
                        break;
                    case "run_swept_path":
                        value = sweptPath.RunSweptPath(jobject);
                        break;
                    case "check_intersection":
                        value = sweptPath.CheckIntersection(jobject);
                        break;
                    default:
                        throw new UnknownActionException(text, "vehicle");
                }
                return JsonArgs.Ok(value);
            }
            catch (UnknownActionException)
            {
                // Rethrowing ahead of the general catch keeps the exception from being turned into
                // an error envelope.
                throw;
            }
            catch (Exception ex)
            {
                return JsonArgs.Error(ex.Message, null);
            }
        }

        /// <summary>
        /// A single SweptPathTools instance serves every request routed through this object.
        /// </summary>
        private readonly SweptPathTools sweptPath = new SweptPathTools();
    }
}
