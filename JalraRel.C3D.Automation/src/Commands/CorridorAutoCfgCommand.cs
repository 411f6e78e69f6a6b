using System;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using JalraRel.C3D.Automation.Config;

namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// TT_CORRIDOR_AUTOCFG — JSON-config-driven variant of TT_CORRIDOR_AUTO.
    ///
    /// Prompts for a path to a JSON file that conforms to the
    /// <see cref="AutomationConfig"/> schema, then hands the loaded config
    /// to the corridor build flow.
    /// </summary>
    public class CorridorAutoCfgCommand
    {
        [CommandMethod(
            "TT_CORRIDOR_AUTOCFG",
            CommandFlags.Modal)]
        public void Execute()
        {
            // With no active document the command exits without a message.
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            var ed = doc.Editor;
            var db = doc.Database;

            ed.WriteMessage(
                "\n[JalraRel] Auto Corridor Assembly Builder — JSON Config Mode\n");

            // ---- Step 1: Prompt for JSON config file -----------------------
            var cfgPromptOpts = new PromptStringOptions(
                "\nPath to JSON config file: ")
            {
                AllowSpaces = true
            };
            var cfgPromptResult = ed.GetString(cfgPromptOpts);
            if (cfgPromptResult.Status != PromptStatus.OK) return;

            // Manual quote-stripping because we called GetString, not GetFileNameForOpen
            var filePath = cfgPromptResult.StringResult.Trim().Trim('"');

            // ---- Step 2: Load config ---------------------------------------
            AutomationConfig config;
            try
            {
                config = LoadConfig(filePath);
            }
            catch (FileNotFoundException)
            {
                ed.WriteMessage($"\nERROR: File not found: {filePath}\n");
                return;
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\nERROR: Failed to load config — {ex.Message}\n");
                return;
            }

            // The alignment name is the only field checked before building; other fields go
            // through as they were loaded.
            if (string.IsNullOrWhiteSpace(config.AlignmentName))
            {
                ed.WriteMessage(
                    "\nERROR: Config JSON must specify 'alignmentName'.\n");
                return;
            }

            // ---- Step 3: Inform user about loaded config -------------------
            ed.WriteMessage(
                $"\nLoaded config: alignment='{config.AlignmentName}', " +
                $"interval={config.StationInterval}, " +
                $"rules={config.LayerRules?.Count ?? 0}, " +
                $"dryRun={config.DryRun}\n");

            // ---- Step 4: Delegate to existing corridor build flow ----------
            CorridorAutoCommand.RunWithConfig(doc, ed, db, config);
        }

        // -------------------------------------------------------------------
        // Private: deserialise + basic validation
        // -------------------------------------------------------------------
        private static AutomationConfig LoadConfig(string filePath)
        {
            // Checking first turns a missing file into FileNotFoundException, which the caller
            // reports as not found.
            if (!File.Exists(filePath))
                throw new FileNotFoundException("JSON config file not found.", filePath);

            var json = File.ReadAllText(filePath, Encoding.UTF8);
            var cfg  = AutomationConfig.FromJson(json);

            // A null result, such as from a file containing only "null", is turned into an error
            // instead of being passed on.
            if (cfg == null)
                throw new InvalidOperationException("Failed to deserialise config JSON (null result).");

            return cfg;
        }
    }
}
