// The members that 005's callers of CommandResult (now ParamsHelper) call and that its file lacks,
// for the pipe networks (ListPipeNetworksCommand, GetNetworkPartsCommand): GetNetworkFlags and the
// storm/gravity flags the callers read. The members for objects and parameters are in ParamsHelper.Objects.cs.
namespace JalraRel.C3D.Automation.Commands.Params
{
    internal static partial class ParamsHelper
    {
        /// <summary>
        /// Like GetReferenceFlags: each flag is the network's own bool property of that name, and
        /// stays null on a network that does not expose it.
        /// </summary>
        public static NetworkStateFlags GetNetworkFlags(object network) => new NetworkStateFlags
        {
            IsStormNetwork = GetBoolProperty(network, "IsStormNetwork"),
            IsStormLateralNetwork = GetBoolProperty(network, "IsStormLateralNetwork"),
            IsStormMainNetwork = GetBoolProperty(network, "IsStormMainNetwork"),
            IsGravityNetwork = GetBoolProperty(network, "IsGravityNetwork"),
        };

        public sealed partial class NetworkStateFlags
        {
            public bool? IsStormNetwork;
            public bool? IsStormLateralNetwork;
            public bool? IsStormMainNetwork;
            public bool? IsGravityNetwork;
        }
    }
}
