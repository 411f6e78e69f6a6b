/*
 * Serializes false together with a fixed message naming set_network_surface and returns the JSON
 * string; it reads nothing from the drawing.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;

namespace ProfileTools
{
    public static class SetNetworkSurfaceStub
    {
        public static string SetNetworkSurfaceNotImplemented()
        {
            return JsonConvert.SerializeObject(new jf<bool, string>(false, "set_network_surface not yet implemented."));
        }
    }
}
