// Stand-in for the Navisworks .NET API (Autodesk.Navisworks.Api.Plugins, .Interop): not the real product.
// The plug-in base the host creates and calls (see StandInHost), and the command interface the handler
// reaches by reflection.
using System;

namespace Autodesk.Navisworks.Api.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string name, string developerId) { Name = name; DeveloperId = developerId; }
        public string Name { get; }
        public string DeveloperId { get; }
        public string DisplayName { get; set; } = "";
    }

    public abstract class Plugin { }

    /// <summary>A plug-in the host loads at start: OnLoaded once loaded, OnUnloading before it is unloaded.</summary>
    public abstract class EventWatcherPlugin : Plugin
    {
        public abstract void OnLoaded();
        public abstract void OnUnloading();
    }
}

namespace Autodesk.Navisworks.Api.Interop
{
    public enum LcUCIPExecutionContext { eRIBBON }

    /// <summary>
    /// Runs a host command by its id. The stand-in knows one command, switch-back, which hands the
    /// selected item to its authoring program; none runs beside the stand-in, so it does nothing more.
    /// An unknown command id posts an error message to the user.
    /// </summary>
    public static class LcRmFrameworkInterface
    {
        public static void ExecuteCommand(string command, LcUCIPExecutionContext context)
        {
            if (command != "RoamerGUI_OM_TRACKBACK")
                Application.PostUserMessage("Error", "Command", "Unknown command '" + command + "'.");
        }
    }
}
