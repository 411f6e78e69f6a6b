/*
 * Runs a corridor assembly automation for one alignment chosen by the user at the command line.
 * The command reads and trims a name, builds a fresh CorridorConfig with fixed defaults and four
 * layer rules, and hands it to RunAutomation. RunAutomation locks the document, opens one
 * transaction and runs AlignmentExporter.ExportAlignment inside it. The transaction is committed
 * or aborted according to DryRun, and the returned report is printed after the lock is released.
 * Any exception aborts the transaction and prints only the error message.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AlignmentExport
{
    /// <summary>
    /// Entry-point command class for the TT corridor assembly automation.
    ///
    /// COMMANDS
    /// ─────────
    ///   TT_CORRIDOR_AUTO  — Prompt for alignment name, run full automation, print report.
    /// </summary>
    public class CorridorAutoCommands
    {
        // -----------------------------------------------------------------
        // TT_CORRIDOR_AUTO  (fully-automatic corridor assembly pipeline)
        // -----------------------------------------------------------------

        /// <summary>
        /// Fully automatic corridor assembly command.
        ///
        /// Prompts the user for an alignment name, builds the default settings
        /// and runs the automation, printing its report to the command line.
        ///
        /// Set CorridorConfig.DryRun = true in code to run the automation
        /// without committing any AutoCAD database changes.
        /// </summary>
        [CommandMethod("TT_CORRIDOR_AUTO", CommandFlags.Modal)]
        public void RunAutoCorridor()
        {
            // With no active drawing the command ends without any message.
            Document  doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor    ed  = doc.Editor;
            Database  db  = doc.Database;

            ed.WriteMessage("\n[JalraRel] Auto Corridor Assembly Builder\n");

            // Prompt for alignment name
            PromptStringOptions pso = new PromptStringOptions(
                "\nAlignment name (case-sensitive): ")
            {
                AllowSpaces = true
            };
            // AllowSpaces lets a name such as "Main Road" arrive whole instead of ending at the
            // first space; Escape or any other non-OK status ends the command silently.
            PromptResult pr = ed.GetString(pso);
            if (pr.Status != PromptStatus.OK) return;

            // Trimming first means input made only of spaces is caught by the emptiness check
            // below and never reaches the exporter.
            string alignmentName = pr.StringResult.Trim();
            if (string.IsNullOrWhiteSpace(alignmentName))
            {
                ed.WriteMessage("\nAlignment name cannot be empty. Command cancelled.\n");
                return;
            }

            // Settings are rebuilt on every run, so a change made to one config never carries into
            // the next command.
            var contract = CreateSettings(alignmentName);
            RunAutomation(doc, ed, db, contract);
        }

        // -----------------------------------------------------------------
        // Shared pipeline runner (used by TT_CORRIDOR_AUTO)
        // -----------------------------------------------------------------

        internal static void RunAutomation(
            Document doc, Editor ed, Database db, CorridorConfig contract)
        {
            // The header is written in three parts so the dry-run tag, when present, stays on the
            // same line as the alignment name.
            ed.WriteMessage($"\nRunning automation for alignment '{contract.AlignmentName}' ...");
            if (contract.DryRun) ed.WriteMessage(" [DRY RUN — no drawing changes will be made]");
            ed.WriteMessage("\n");

            string report;
            // The lock is taken before the transaction and released after it, so every database
            // change the exporter makes happens while the document is locked.
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    // The exporter receives the open transaction and database, so everything it
                    // changes is kept or discarded by the single decision below.
                    var automation = new AlignmentExporter(contract);
                    // In dry-run mode the exporter still does its full work and builds a report,
                    // but aborting discards every change it made.
                    report = automation.ExportAlignment(tr, db);

                    // Only commit changes if not in dry-run
                    if (!contract.DryRun)
                        tr.Commit();
                    else
                        tr.Abort();
                }
                catch (System.Exception ex)
                {
                    // Aborting discards any partial changes made before the failure, and returning
                    // here skips printing the report, which was never assigned on this path.
                    tr.Abort();
                    ed.WriteMessage($"\n[JalraRel] ERROR: {ex.Message}\n");
                    return;
                }
            }

            // The report is printed only after the transaction has been committed or aborted and
            // the document unlocked.
            ed.WriteMessage("\n[JalraRel] Automation complete. Report:\n");
            ed.WriteMessage(report);
            ed.WriteMessage("\n");
        }

        // -----------------------------------------------------------------
        // Default settings
        // -----------------------------------------------------------------

        /// <summary>
        /// Build default CorridorConfig settings for the given alignment name.
        /// Override individual properties as needed before calling RunAutomation.
        /// </summary>
        internal static CorridorConfig CreateSettings(string alignmentName)
        {
            // Returns a new instance on each call, so a caller can change properties before
            // RunAutomation without touching any other run's settings. ProfileName is left null
            // here.
            return new CorridorConfig
            {
                AlignmentName          = alignmentName,
                ProfileName            = null,
                StationInterval        = 10.0,
                ScanRadius             = 50.0,
                DryRun                 = false,
                ReuseAssemblies        = true,
                UpdateExistingCorridor = true,
                AssemblyPrefix         = "TT_ASSM_",
                AssemblyLayer          = "C-ROAD-ASSM",
                CorridorLayer          = "C-ROAD-CORR",
                LayerRules             = BuildDefaultMappings()
            };
        }

        /// <summary>
        /// Default component-to-layer rules.
        /// </summary>
        private static List<ComponentDefinition> BuildDefaultMappings()
        {
            // Four rules, all with Side "Both", with priorities rising from 10 to 40 in steps of
            // 10; Lane is the only rule with Optional set to false.
            return new List<ComponentDefinition>
            {
                new ComponentDefinition
                {
                    Layer           = "C-ROAD-LANE",
                    ComponentType   = "Lane",
                    Side            = "Both",
                    Priority        = 10,
                    Optional        = false
                },
                new ComponentDefinition
                {
                    Layer           = "C-ROAD-CURB",
                    ComponentType   = "Curb",
                    Side            = "Both",
                    Priority        = 20,
                    Optional        = true
                },
                new ComponentDefinition
                {
                    Layer           = "C-ROAD-WALK",
                    ComponentType   = "Sidewalk",
                    Side            = "Both",
                    Priority        = 30,
                    Optional        = true
                },
                new ComponentDefinition
                {
                    Layer           = "C-ROAD-SHLD",
                    ComponentType   = "Shoulder",
                    Side            = "Both",
                    Priority        = 40,
                    Optional        = true
                },
            };
        }
    }
}
