/*
 * Run takes no input and always returns a JSON object with success false and a fixed error
 * message.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Commands.PipeNetwork
{
    public static class SetNetworkSurfaceCommand
    {
        public static string Run()
        {
            return JsonConvert.SerializeObject(new { success = false, error = "set_network_surface not yet implemented." });
        }
    }
}
