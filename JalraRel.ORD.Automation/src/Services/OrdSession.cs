/*
 * Gives the services a single place to reach the active OpenRoads edit connection and geometric
 * model. When either is absent it throws InvalidOperationException with a user-facing message. It
 * keeps no state, so every call looks up the active connection afresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bentley.CifNET.GeometryModel.SDK;
using Bentley.CifNET.SDK.Edit;

namespace JalraRel.ORD.Automation.Services
{
    internal sealed class OrdSession
    {
        public ConsensusConnectionEdit GetEditConnection()
        {
            var con = ConsensusConnectionEdit.GetActive();
            if (con == null)
            {
                throw new InvalidOperationException("No active OpenRoads Designer edit connection. Open a DGN file.");
            }
            return con;
        }

        public GeometricModel GetGeometricModel()
        {
            var con = GetEditConnection();
            var model = con.GetActiveGeometricModel();
            if (model == null)
            {
                throw new InvalidOperationException("No active geometric model in the DGN.");
            }
            return model;
        }

        public IReadOnlyList<GeometricModelScope> GetAllGeometricModelScopes(bool includeReferences = true)
        {
            var scopes = GeometricModelCatalog.GetAllScopes(GetEditConnection());
            if (includeReferences)
            {
                return scopes;
            }
            return scopes.Where(s => !s.IsReference).ToList();
        }

        /// <summary>
        /// Runs the action inside transient mode and persists the transients only after the action
        /// returns normally. If the action throws, PersistTransients is skipped and the exception
        /// propagates unchanged.
        /// </summary>
        public void RunTransient(Action<ConsensusConnectionEdit> action)
        {
            var con = GetEditConnection();
            con.StartTransientMode();
            try
            {
                action(con);
                con.PersistTransients();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Unlike RunTransient, this calls the action with the connection directly; it starts no
        /// transient mode and calls no persist step.
        /// </summary>
        public void RunWrite(Action<ConsensusConnectionEdit> action)
        {
            var con = GetEditConnection();
            action(con);
        }
    }
}
