/*
 * Registers the TT_CORRIDOR_AUTOCFG command, which asks for a JSON config path and loads the file
 * into a CorridorConfig. It requires an alignment name, echoes the main settings to the command
 * line, and passes the active document, editor, database and config to
 * CorridorAutoCommands.RunAutomation. Every failure before that point is reported as a message and
 * ends the command.
 */
using System;
using System.IO;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;

namespace AlignmentExport
{
    // Command: TT_CORRIDOR_AUTOCFG
    // Prompts: path to a JSON config file.

    public class CorridorConfigCommands
    {
        [Autodesk.AutoCAD.Runtime.CommandMethod("TT_CORRIDOR_AUTOCFG")]
        public void RunJsonConfigCommand()
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document the command ends without any message.
            if (doc == null) return;

            Autodesk.AutoCAD.EditorInput.Editor ed = doc.Editor;
            Autodesk.AutoCAD.DatabaseServices.Database db = doc.Database;

            ed.WriteMessage("\n[JalraRel] Auto Corridor Assembly Builder — JSON Config Mode\n");

            // ── 1. File path prompt ──────────────────────────────────────────
            PromptStringOptions pso = new PromptStringOptions("\nPath to JSON config file: ")
            {
                AllowSpaces = true
            };
            // Spaces are allowed in the answer, so a path containing spaces arrives as one string.
            PromptResult pr = ed.GetString(pso);
            if (pr.Status != PromptStatus.OK) return;

            // Outer whitespace is trimmed before the quotes, so a pasted " \"C:\\cfg\\a.json\" "
            // becomes C:\cfg\a.json.
            string configPath = pr.StringResult.Trim().Trim('"');

            // ── 2. Load and validate config ───────────────────────────────────
            CorridorConfig cfg;
            try
            {
                // A missing file gets its own message. Any other failure, including malformed JSON
                // or a null parse result, is reported with the exception text.
                cfg = LoadConfig(configPath);
            }
            catch (FileNotFoundException)
            {
                ed.WriteMessage($"\nERROR: File not found: {configPath}\n");
                return;
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\nERROR: Failed to load config — {ex.Message}\n");
                return;
            }

            // Only alignmentName is checked here; other settings go to the builder as loaded.
            if (string.IsNullOrWhiteSpace(cfg.AlignmentName))
            {
                ed.WriteMessage("\nERROR: Config JSON must specify 'alignmentName'.\n");
                return;
            }

            // A null rule list is shown as 0.
            ed.WriteMessage($"\nLoaded config: alignment='{cfg.AlignmentName}', " +
                            $"interval={cfg.StationInterval}, " +
                            $"rules={cfg.LayerRules?.Count ?? 0}, " +
                            $"dryRun={cfg.DryRun}\n");

            // ── 3. Run the builder ────────────────────────────────────────────
            CorridorAutoCommands.RunAutomation(doc, ed, db, cfg);
        }

        /// <summary>
        /// Reads the file as UTF-8 and throws when it is missing or parses to null, leaving the
        /// reporting to the command.
        /// </summary>
        private static CorridorConfig LoadConfig(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("JSON config file not found.", path);
            string json = File.ReadAllText(path, System.Text.Encoding.UTF8);
            var cfg = CorridorConfig.FromJson(json);
            if (cfg == null) throw new InvalidOperationException("Failed to deserialise config JSON (null result).");
            return cfg;
        }
    }
}
