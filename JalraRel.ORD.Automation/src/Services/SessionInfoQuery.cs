/*
 * Builds a session summary: the active file and model name, the master unit, and counts of design
 * alignments, terrains and corridors in the active model and in every scope. Each SDK probe sits
 * in its own try block, so a failure leaves that value null or zero instead of failing the call.
 * By default the reply is lightweight. When includeDetails is set, it also runs the alignment and
 * terrain list queries and adds warnings and next steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bentley.CifNET.GeometryModel.SDK;
using Bentley.CifNET.SDK.Edit;
using Bentley.GeometryNET;
using Bentley.DgnPlatformNET;
using Bentley.MstnPlatformNET;

namespace JalraRel.ORD.Automation.Services;

internal sealed class SessionInfoQuery
{
    private readonly AlignmentQuery _alignments = new AlignmentQuery();
    private readonly TerrainQuery   _terrains   = new TerrainQuery();

    public object GetSession(bool includeDetails = false)
    {
        // Every value starts null or zero and keeps that value if its probe throws.
        string file = null, modelName = null, masterUnit = null;
        int alignCount = 0, refAlign = 0;
        int terrCount = 0, refTerr = 0;
        int corrCount = 0;
        int refModels = 0;
        var dgnDetails = new List<object>();

        try
        {
            var sess = Session.Instance;
            if (sess != null)
            {
                try { file = sess.GetActiveFileName(); } catch { }
            }
        }
        catch { }

        try
        {
            var conn = ConsensusConnectionEdit.GetActive();
            if (conn != null)
            {
                var model = conn.GetActiveGeometricModel();
                if (model != null)
                {
                    try
                    {
                        foreach (var al in model.Alignments)
                        {
                            // Only alignments that pass IsDesignAlignment are counted; terrains
                            // are counted without a filter.
                            if (GeometricModelCatalog.IsDesignAlignment(al))
                                alignCount++;
                        }
                    }
                    catch { }
                    try
                    {
                        foreach (var _ in model.TerrainSurfaces)
                            terrCount++;
                    }
                    catch { }
                    try
                    {
                        modelName = ((Bentley.CifNET.SDK.ConsensusItem)model).DgnModel?.ModelName;
                    }
                    catch { }
                    try
                    {
                        var info = ((Bentley.CifNET.SDK.ConsensusItem)model).DgnModel?.GetModelInfo();
                        var uorPerMaster = info?.UorPerMaster;
                        var labeled = ModelUnits.GetMasterUnitLabel();
                        // The labelled unit is preferred. Otherwise the UOR ratio is shown, for
                        // example "1 master unit = 1000 UORs", and the unit stays null when
                        // neither is available.
                        masterUnit = labeled ?? (uorPerMaster.HasValue
                            ? $"1 master unit = {uorPerMaster.Value} UORs"
                            : null);
                    }
                    catch { }
                }

                // The referenced totals add up the counts from every scope returned, whether or
                // not it is a reference. referenceModels counts only the reference scopes.
                foreach (var scope in GeometricModelCatalog.GetAllScopes(conn))
                {
                    var scopeAligns = 0;
                    var scopeTerrains = 0;
                    var scopeCorridors = SafeCorridor.CountInModel(scope.Model);
                    try
                    {
                        foreach (var al in scope.Model.Alignments)
                        {
                            if (GeometricModelCatalog.IsDesignAlignment(al))
                                scopeAligns++;
                        }
                    }
                    catch { }
                    try
                    {
                        foreach (var _ in scope.Model.TerrainSurfaces)
                            scopeTerrains++;
                    }
                    catch { }

                    // A zero or negative count from CountInModel adds nothing to the corridor
                    // total.
                    if (scopeCorridors > 0)
                        corrCount += scopeCorridors;

                    refAlign += scopeAligns;
                    refTerr += scopeTerrains;
                    if (scope.IsReference) refModels++;

                    dgnDetails.Add(new
                    {
                        model = scope.ModelName,
                        file = scope.FileName,
                        isReference = scope.IsReference,
                        isActive = scope.IsActive,
                        alignments = scopeAligns,
                        terrains = scopeTerrains,
                        corridors = scopeCorridors,
                    });
                }
            }
        }
        catch { }

        // The default reply skips the alignment and terrain list queries and reports only counts
        // and per-model details.
        if (!includeDetails)
        {
            return new
            {
                ok = true,
                file,
                modelName,
                masterUnit,
                activeAlignments    = alignCount,
                activeTerrains      = terrCount,
                referencedAlignments = refAlign,
                referencedTerrains  = refTerr,
                referenceModels     = refModels,
                corridorCount       = corrCount,
                dgnModels           = dgnDetails,
                safeMode            = true,
                lightweight         = true,
                guidance            =
                    "Lightweight session (safe mode). Use ord.list_alignments and ord.list_terrains for names. "
                    + "Use ord.list_corridors / ord.get_corridor_targets for corridor details. "
                    + "Pass includeDetails:true only when you need full alignment/terrain arrays in one call.",
            };
        }

        // The detailed path lists alignments and terrains with references included, so the lists
        // cover more than the active model.
        var alignList = _alignments.ListAlignments(includeReferences: true);
        var terrList = _terrains.ListTerrains(includeReferences: true);
        var warnings = new List<string>();
        var nextSteps = new List<string>();

        // This warning fires when the lists contain alignments but the active model counted none,
        // meaning they exist only in referenced files.
        if (alignList.Alignments.Count > 0 && alignCount == 0)
        {
            warnings.Add(
                $"{alignList.Alignments.Count} alignment(s) are in referenced DGNs only — active COR has none.");
            nextSteps.Add("Use qualifiedName from ord.list_alignments (e.g. Road A@design.dgn).");
        }

        if (terrList.Terrains.Count == 0)
        {
            warnings.Add("No terrain models found in active or referenced DGNs.");
            nextSteps.Add("Reference or create EG terrain before cut/fill or corridor targets.");
        }

        // A corridor hint is added only when some scope reported at least one corridor.
        if (corrCount > 0)
            nextSteps.Add("For corridor targets use ord.get_corridor_targets. Avoid ord.get_corridor_info unless necessary.");

        // referenceAlignmentCount is the listed count minus the active count, floored at 0: 5
        // listed and 2 active give 3, while 1 listed and 2 active give 0.
        return new
        {
            ok = true,
            file,
            modelName,
            masterUnit,
            activeAlignments = alignCount,
            activeTerrains = terrCount,
            referencedAlignments = refAlign,
            referencedTerrains = refTerr,
            referenceModels = refModels,
            corridorCount = corrCount,
            dgnModels = dgnDetails,
            safeMode = true,
            lightweight = false,
            activeAlignmentCount = alignCount,
            referenceAlignmentCount = Math.Max(
                0,
                alignList.Alignments.Count - alignCount),
            alignments = alignList.Alignments,
            terrains = terrList.Terrains,
            alignmentNames = alignList.AlignmentNames,
            terrainNames = terrList.TerrainNames,
            warnings,
            nextSteps,
            referenceModelsScanned = alignList.ReferenceModelsScanned,
            geometricModelsScanned = alignList.GeometricModelsScanned,
        };
    }
}
