// PHASE A PLACEHOLDER (issues 13 and 15): members that 005's callers of CommandResult (now
// ParamsHelper) call and that its file lacks: GetNetworkFlags and the storm/gravity flags
// (ListPipeNetworksCommand, GetNetworkPartsCommand; issue 13), GetConstructionFlags and GetId
// (FindObjectsCommand; issue 15). Written only with the members called, so the assembly compiles
// whole; each body throws until phase B. Never merged to main in this form.
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace JalraRel.C3D.Automation.Commands.Params
{
    internal static partial class ParamsHelper
    {
        public static NetworkStateFlags GetNetworkFlags(object network) => new NetworkStateFlags { IsStormNetwork = GetBoolProperty(network, "IsStormNetwork"), IsStormLateralNetwork = GetBoolProperty(network, "IsStormLateralNetwork"), IsStormMainNetwork = GetBoolProperty(network, "IsStormMainNetwork"), IsGravityNetwork = GetBoolProperty(network, "IsGravityNetwork") };
        public static ConstructionFlags GetConstructionFlags(DBObject obj) => throw new NotImplementedException("phase B, issue 15");
        public static string GetId(ObjectId id) => throw new NotImplementedException("phase B, issue 15");

        public sealed partial class NetworkStateFlags
        {
            public bool? IsStormNetwork;
            public bool? IsStormLateralNetwork;
            public bool? IsStormMainNetwork;
            public bool? IsGravityNetwork;
        }

        public sealed class ConstructionFlags
        {
            public bool? AutoDefined;
            public bool? IsEditable;
            public bool? IsGeometryEditable;
            public bool? AllowsSmartRegen;
        }
    }
}
