/*
 * Provides an AutoCAD command that asks for an alignment name, wraps it in a fixed set of default
 * settings, and hands that configuration to AutomationEngine. RunWithConfig is the shared runner:
 * it locks the active document, opens one transaction, and passes that transaction and the
 * database to the engine. The transaction is committed only when DryRun is false and is otherwise
 * aborted. The engine's text report is echoed to the command line, and any exception is reported
 * as a single error line.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using JalraRel.C3D.Automation.Config;
using JalraRel.C3D.Automation.Engine;

namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// TT_CORRIDOR_AUTO command — the main automation entry point.
    ///
    /// Usage:
    ///   1. In AutoCAD, run TT_CORRIDOR_AUTO
    ///   2. Enter the alignment name
    ///   3. The plugin builds/updates the corridor automatically
    ///   4. A results report is printed to the command line
    /// </summary>
    public class CorridorAutoCommand
    {
        [CommandMethod("TT_CORRIDOR_AUTO", CommandFlags.Modal)]
        public void Execute()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // With no active document there is no editor to prompt on, so the command exits
            // silently.
            if (doc == null) return;

            var ed = doc.Editor;
            var db = doc.Database;

            ed.WriteMessage("\n[JalraRel] Auto Corridor Assembly Builder\n");

            // ---- Prompt for essential settings --------------------------------
            var alignResult = ed.GetString(
                new PromptStringOptions("\nAlignment name (case-sensitive): ")
                { AllowSpaces = true });

            // Cancel or Escape at the prompt yields a status other than OK and ends the command
            // without a message.
            if (alignResult.Status != PromptStatus.OK) return;

            // The name is trimmed because AllowSpaces lets leading and trailing spaces through,
            // and the prompt warns that matching is case-sensitive; an all-space entry becomes
            // empty and is rejected below.
            string alignmentName = alignResult.StringResult.Trim();
            if (string.IsNullOrWhiteSpace(alignmentName))
            {
                ed.WriteMessage("\nAlignment name cannot be empty. Command cancelled.\n");
                return;
            }

            // Use default config (production-ready defaults)
            AutomationConfig config = BuildDefaultConfig(alignmentName);

            RunWithConfig(doc, ed, db, config);
        }

        // -----------------------------------------------------------------------
        // Shared execution entry point
        // -----------------------------------------------------------------------
        internal static void RunWithConfig(
            Autodesk.AutoCAD.ApplicationServices.Document doc,
            Editor ed,
            Autodesk.AutoCAD.DatabaseServices.Database db,
            AutomationConfig config)
        {
            ed.WriteMessage($"\nRunning automation for alignment '{config.AlignmentName}' ...");
            if (config.DryRun)
                ed.WriteMessage(" [DRY RUN — no drawing changes will be made]");
            ed.WriteMessage("\n");

            string report;

            // The document lock is held for the whole transaction, including its commit or abort,
            // so the drawing cannot change mid-run.
            using (doc.LockDocument())
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    try
                    {
                        var engine = new AutomationEngine(config);
                        // The engine receives the open transaction rather than starting its own,
                        // so whatever it opens or creates is kept or discarded by the commit or
                        // abort that follows.
                        report = engine.Run(tr, db);

                        // In a dry run the engine still runs and builds its report, but aborting
                        // discards every change it made in the transaction.
                        if (!config.DryRun)
                            tr.Commit();
                        else
                            tr.Abort();
                    }
                    catch (System.Exception ex)
                    {
                        // Aborting here rolls back any partial work before the error message is
                        // shown.
                        tr.Abort();
                        ed.WriteMessage($"\n[JalraRel] ERROR: {ex.Message}\n");
                        // This return is needed because report is assigned only inside the try;
                        // skipping it would print a report that was never produced.
                        return;
                    }
                }
            }

            ed.WriteMessage("\n[JalraRel] Automation complete. Report:\n");
            ed.WriteMessage(report);
            ed.WriteMessage("\n");
        }

        // -----------------------------------------------------------------------
        // Default config builder
        // -----------------------------------------------------------------------
        internal static AutomationConfig BuildDefaultConfig(string alignmentName)
        {
            // DryRun is false, so this command always writes to the drawing, and ReuseAssemblies
            // and UpdateExistingCorridor are both true.
            return new AutomationConfig
            {
                AlignmentName           = alignmentName,
                ProfileName             = null,           // null = no vertical datum
                StationInterval         = 10.0,
                ScanRadius              = 50.0,
                DryRun                  = false,
                ReuseAssemblies         = true,
                UpdateExistingCorridor  = true,
                AssemblyPrefix          = "TT_ASSM_",
                AssemblyLayer           = "C-ROAD-ASSM",
                CorridorLayer           = "C-ROAD-CORR",
                LayerRules              = BuildDefaultLayerRules()
            };
        }

        /// <summary>
        /// The four rules map layers to component types on both sides, with priorities 10 to 40 in
        /// steps of 10; only the lane rule is not optional.
        /// </summary>
        private static List<LayerRule> BuildDefaultLayerRules()
        {
            return new List<LayerRule>
            {
                new LayerRule {
                    Layer         = "C-ROAD-LANE",
                    ComponentType = "Lane",
                    Side          = "Both",
                    Priority      = 10,
                    Optional      = false
                },
                new LayerRule {
                    Layer         = "C-ROAD-CURB",
                    ComponentType = "Curb",
                    Side          = "Both",
                    Priority      = 20,
                    Optional      = true
                },
                new LayerRule {
                    Layer         = "C-ROAD-WALK",
                    ComponentType = "Sidewalk",
                    Side          = "Both",
                    Priority      = 30,
                    Optional      = true
                },
                new LayerRule {
                    Layer         = "C-ROAD-SHLD",
                    ComponentType = "Shoulder",
                    Side          = "Both",
                    Priority      = 40,
                    Optional      = true
                }
            };
        }
    }
}
