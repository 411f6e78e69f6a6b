/*
 * Returns a serialized failure result with a fixed message and reads no drawing data.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace PipeNetworkTools
{
    public static class ProfileCreator
    {
        public static string CreateProfileFromNetwork()
        {
            return JsonConvert.SerializeObject(new FailureResult<bool, string>(false, "create_profile_from_network not yet implemented."));
        }
    }
}
