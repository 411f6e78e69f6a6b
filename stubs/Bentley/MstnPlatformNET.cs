// Stand-in for the host's session and add-in API (Bentley.MstnPlatformNET): not the real product.
using System;
using Bentley.DgnPlatformNET;

namespace Bentley.MstnPlatformNET
{
    public sealed class Session
    {
        /// <summary>The running host's session; null before the host has started one.</summary>
        public static Session? Instance { get; internal set; }

        internal DgnFile? ActiveFile;
        internal DgnModel? ActiveModel;

        public string? GetActiveFileName() => ActiveFile?.GetFileName();
        public DgnModelRef? GetActiveDgnModelRef() => ActiveModel;
    }

    /// <summary>Marks the add-in class the host creates when it loads an add-in assembly.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddInAttribute : Attribute
    {
        public string MdlTaskID { get; set; } = "";
    }

    /// <summary>
    /// Base of a host add-in: the host creates it with its descriptor handle, calls Run on its main
    /// thread once loaded, and calls OnUnloading before it unloads the add-in.
    /// </summary>
    public abstract class AddIn
    {
        protected AddIn(IntPtr mdlDesc) { }

        protected abstract int Run(string[] commandLine);

        protected virtual void OnUnloading() { }

        internal int RunByHost(string[] commandLine) => Run(commandLine);
        internal void UnloadByHost() => OnUnloading();
    }
}
