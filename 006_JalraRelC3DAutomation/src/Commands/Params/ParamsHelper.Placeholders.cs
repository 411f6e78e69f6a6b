// PHASE A PLACEHOLDER (issue 13): members that 005's callers of CommandResult (now ParamsHelper)
// call and that its file lacks: GetNetworkFlags and the storm/gravity flags
// (ListPipeNetworksCommand, GetNetworkPartsCommand; issue 13). Issue 15's members are written in
// ParamsHelper.Objects.cs. Written only with the members called, so the assembly compiles
// whole; each body throws until phase B. Never merged to main in this form.
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace JalraRel.C3D.Automation.Commands.Params
{
    internal static partial class ParamsHelper
    {
        public static NetworkStateFlags GetNetworkFlags(object network) => throw new NotImplementedException("phase B, issue 13");

        public sealed partial class NetworkStateFlags
        {
            public bool? IsStormNetwork;
            public bool? IsStormLateralNetwork;
            public bool? IsStormMainNetwork;
            public bool? IsGravityNetwork;
        }
    }
}
