/*
 * Serializes false together with a fixed message naming create_profile_from_network and returns
 * the JSON string; it reads nothing from the drawing.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;

namespace ProfileTools
{
    public static class CreateProfileStub
    {
        public static string CreateProfileNotImplemented()
        {
            return JsonConvert.SerializeObject(new jf<bool, string>(false, "create_profile_from_network not yet implemented."));
        }
    }
}
