/*
 * Chooses between a full regeneration and a plain screen update after a command changes the
 * drawing. Two process-wide environment flags, read once, override everything. Otherwise the
 * request's Regen value decides, falling back to a default that depends on the entry point: a
 * screen update after an entity edit, a regen after a derived edit.
 */
using System;
using JalraRel.C3D.Automation.Pipes;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;

namespace JalraRel.C3D.Automation.Commands
{
    // Refreshes the drawing view after a change: a full regen or a lighter
    // screen update, decided by environment overrides or the request.
    internal static class GraphicsRefresh
    {
        /// <summary>
        /// Read once when the type initialises, so changing the variables later in the session has
        /// no effect.
        /// </summary>
        private static readonly bool AlwaysRegen = IsEnvFlagSet("JALRAREL_C3D_ALWAYS_REGEN");
        private static readonly bool NeverRegen = IsEnvFlagSet("JALRAREL_C3D_NEVER_REGEN");

        private static bool IsEnvFlagSet(string name)
        {
            string value = Environment.GetEnvironmentVariable(name);
            // Any non-empty value except "0" counts as set, including "1", "true" or "no".
            return !string.IsNullOrEmpty(value) && value != "0";
        }

        public static void AfterEntityEdit(Document doc, PipeRequest request)
        {
            Refresh(doc, ShouldRegen(request, false));
        }

        public static void AfterDerivedEdit(Document doc, PipeRequest request)
        {
            Refresh(doc, ShouldRegen(request, true));
        }

        private static bool ShouldRegen(PipeRequest request, bool defaultValue)
        {
            // NeverRegen is checked first, so it wins when both flags are set.
            if (NeverRegen)
            {
                return false;
            }

            if (AlwaysRegen)
            {
                return true;
            }

            return request?.Regen ?? defaultValue;
        }

        private static void Refresh(Document doc, bool regen)
        {
            if (doc == null)
            {
                return;
            }

            // Display errors are swallowed here, so they do not propagate to the caller.
            try
            {
                Editor editor = doc.Editor;
                if (editor == null)
                {
                    return;
                }

                if (regen)
                {
                    editor.Regen();
                }
                else
                {
                    editor.UpdateScreen();
                }
            }
            catch
            {
            }
        }
    }
}
