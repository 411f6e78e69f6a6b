/*
 * Revit entry point that starts the named-pipe bridge and tears it down. OnStartup only hooks
 * assembly resolution, writes the startup stamp and subscribes to ApplicationInitialized. The real
 * setup runs in LaunchMainThreadListener after Revit finishes initializing: it records the Revit
 * version, loads the handler, registers the external event and starts the PipeServer with the
 * stamp just written. Progress goes both to a temp-folder log file and to PipeServer.Log.
 */
using System;
using System.IO;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Bridge;
using Resources;

namespace JalraRel.Revit.UnifiedMcp
{
    /// <summary>统一 MCP 宿主入口，负责启动与卸载用户级命名管道监听服务。</summary>
    public sealed class RevitUnifiedMcpPlugin : IExternalApplication
    {
        /// <summary>用户级主 MCP 管道名称。</summary>
        public const string MainPipeName = "JalraRel_Revit";
        /// <summary>
        /// Static so that OnShutdown can dispose the listener created by the initialization
        /// callback.
        /// </summary>
        private static PipeServer _listener;

        public Result OnStartup(UIControlledApplication application)
        {
            WriteStartupLog(StringTable.GetString53());
            try
            {
                // Hooked first so that dependencies in the plugin folder resolve during everything
                // that follows.
                AssemblyResolver.HookAssemblyResolve();
                StartupStamp.WriteStamp();

                // Setup is deferred to this event; its sender is cast to Application in
                // LaunchMainThreadListener.
                application.ControlledApplication.ApplicationInitialized += (sender, _) => LaunchMainThreadListener(sender);
                WriteStartupLog(StringTable.GetString54());
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                WriteStartupLog(StringTable.GetString55() + ex);
                return Result.Failed;
            }
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            try
            {
                // The listener is disposed before the external event is released. Errors are
                // swallowed, and shutdown always reports Succeeded.
                _listener?.Dispose();
                _listener = null;
                ExternalRequestHandler.ReleaseExternalEvent();
                PipeServer.Log(StringTable.GetString56());
            }
            catch { }
            return Result.Succeeded;
        }

        private static void WriteStartupLog(string payload)
        {
            try
            {
                // Logging failures are ignored, so a log write cannot interrupt startup.
                string line = StringTable.GetString71() + DateTime.Now.ToString(StringTable.GetString72()) + StringTable.GetString73() + payload + StringTable.GetString74();
                File.AppendAllText(StartupLogPath, line);
            }
            catch { }
        }

        private static readonly string StartupLogPath = Path.Combine(Path.GetTempPath(), StringTable.GetString75());
        private static void LaunchMainThreadListener(object uiApplicationObj)
        {
            WriteStartupLog(StringTable.GetString57());
            UIApplication uiApplication;
            try
            {
                var application = uiApplicationObj as Application;
                // A sender of any other type throws, and the catch below logs it as a startup
                // failure.
                if (!(uiApplicationObj is Application))
                    throw new InvalidOperationException(StringTable.GetString58());

                uiApplication = new UIApplication(application);
                PluginInfo.RevitVersion = application.VersionNumber;
                PluginLoader.Initialize(uiApplication);
                // The external event is registered before the listener starts, so it exists before
                // any pipe request can arrive.
                ExternalRequestHandler.EnsureHandlerCreated();

                _listener = new PipeServer(StringTable.GetString59(), StringTable.GetString60());
                // Passes the stamp read back from disk, which is 0 if writing it in OnStartup
                // failed.
                _listener.Start(StartupStamp.ReadStamp());

                string pipeStarted = StringTable.GetString61() + _listener.PipeAddress;
                PipeServer.Log(pipeStarted);
                WriteStartupLog(pipeStarted);
                // When the version is resolved, a further message combining string table text with
                // the Revit version is written to both logs.
                if (PluginInfo.IsVersionResolved)
                {
                    string unsupported = StringTable.GetString62() + StringTable.GetString52() + StringTable.GetString63()
                        + StringTable.GetString64() + PluginInfo.RevitVersion + StringTable.GetString65()
                        + StringTable.GetString66() + PluginInfo.RevitVersion + StringTable.GetString67()
                        + StringTable.GetString68() + PluginInfo.RevitVersion + StringTable.GetString69();
                    PipeServer.Log(unsupported);
                    WriteStartupLog(unsupported);
                }
            }
            catch (Exception ex)
            {
                string startupFailed = StringTable.GetString70() + ex;
                PipeServer.Log(startupFailed);
                WriteStartupLog(startupFailed);
            }
        }
    }
}
