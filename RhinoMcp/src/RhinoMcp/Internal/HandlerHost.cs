/*
 * Loads a handler assembly from a "handler" folder beside this assembly and binds its public
 * static Handle(string) method by reflection. Each request is passed to that method as a raw
 * string. The shared state is the bound method, the path it came from and the UTC write time of
 * that file. Dispatch compares the file's current write time with the stored one and reloads on
 * any difference. The FileSystemWatcher only resets the stored time so that the next Dispatch sees
 * a mismatch. Initialize does the first load and arms the watcher, and Dispatch repeats both while
 * nothing is loaded.
 */
using System;
using System.IO;
using System.Reflection;

namespace RhinoMcp.Internal
{
    /// <summary>
    /// Hot-reload host that keeps the C# protocol implementation in a separate file
    /// and keeps the plugin build command unchanged.
    /// </summary>
    internal static class HandlerHost
    {
        private const String HandlerFileName = "JalraRel.RhinoMcp.Handler.dll";

        /// <summary>
        /// The type must exist under exactly this name and expose a public static Handle method
        /// that takes a single string parameter.
        /// </summary>
        private const String HandlerTypeName = "JalraRel.RhinoMcp.Handler.HandlerEntry";

        private const String HandlerMethodName = "Handle";

        /// <summary>
        /// Null until a load succeeds. A reload replaces it only on success, so a broken rebuild
        /// keeps the previous method in use.
        /// </summary>
        private static volatile MethodInfo handleMethod;

        /// <summary>
        /// Path of the last successful load. CheckForRebuild takes its directory from this path
        /// once it is set.
        /// </summary>
        private static volatile String loadedPath;

        /// <summary>
        /// UTC write time of the loaded file. The watcher sets it to DateTime.MinValue, which can
        /// never match a real file time, so that a reload is forced.
        /// </summary>
        private static DateTime loadedWriteTime;

        /// <summary>
        /// Only one watcher exists at a time, and StartWatcher disposes the previous one before
        /// creating another.
        /// </summary>
        private static FileSystemWatcher watcher;

        /// <summary>
        /// Loads handler/JalraRel.RhinoMcp.Handler.dll if present and
        /// arms a FileSystemWatcher to hot-swap on any rebuild.
        /// </summary>
        public static void Initialize()
        {
            String directory = GetHandlerDirectory();
            if (directory == null)
            {
                PipeServer.Log("HandlerHost: cannot resolve handler dir.");
                return;
            }
            try
            {
                // The folder is created so that the watcher has something to watch.
                // FileSystemWatcher rejects a missing directory, and any failure here ends up
                // logged by StartWatcher.
                Directory.CreateDirectory(directory);
            }
            catch
            {
            }
            TryLoad(directory);
            StartWatcher(directory);
            PipeServer.Log(handleMethod != null ? "HandlerHost: loaded from [" + directory + "]" : "HandlerHost: watching [" + directory + "] — run build-handler.ps1 to deploy.");
        }

        /// <summary>
        /// Forward a raw JSON string to HandlerEntry.Handle.
        /// Hot-reloads first if a new DLL was written since the last call.
        /// </summary>
        public static String Dispatch(String request)
        {
            CheckForRebuild();
            // Covers a DLL deployed after startup. The whole initialization, including re-arming
            // the watcher, is retried on each request until a load succeeds.
            if (handleMethod == null)
            {
                String directory = GetHandlerDirectory();
                if (directory != null)
                {
                    try
                    {
                        Directory.CreateDirectory(directory);
                    }
                    catch
                    {
                    }
                    TryLoad(directory);
                    StartWatcher(directory);
                }
            }
            // The field is read once, so the null check and the call use the same method even if a
            // reload happens in between.
            MethodInfo method = handleMethod;
            if (method == null)
            {
                return "{\"success\":false,\"error\":\"Handler not loaded. Run build-handler.ps1 first.\"}";
            }
            try
            {
                // A null return from the handler is replaced by a failure envelope.
                return (String)method.Invoke(null, new Object[] { request }) ?? "{\"success\":false,\"error\":\"Handler returned null.\"}";
            }
            catch (TargetInvocationException invocationException)
            {
                // Reflection wraps the handler's own exceptions, so the inner message is reported.
                // Double quotes become single quotes so the message cannot close the JSON string
                // early.
                return "{\"success\":false,\"error\":\"" + (invocationException.InnerException != null ? invocationException.InnerException.Message : invocationException.Message).Replace("\"", "'") + "\"}";
            }
            catch (Exception ex)
            {
                return "{\"success\":false,\"error\":\"" + ex.Message.Replace("\"", "'") + "\"}";
            }
        }

        /// <summary>
        /// Any difference in write time counts as a rebuild, whether the file is newer, older or
        /// was reset by the watcher. Errors are swallowed, so Dispatch carries on with whatever is
        /// loaded.
        /// </summary>
        private static void CheckForRebuild()
        {
            try
            {
                String directory = loadedPath != null ? Path.GetDirectoryName(loadedPath) : GetHandlerDirectory();
                if (directory == null)
                {
                    return;
                }
                String path = Path.Combine(directory, HandlerFileName);
                if (!File.Exists(path))
                {
                    return;
                }
                if (File.GetLastWriteTimeUtc(path) != loadedWriteTime)
                {
                    PipeServer.Log("HandlerHost: new build detected — hot-reloading...");
                    // If the reload fails, the previously bound method stays active.
                    if (TryLoad(directory))
                    {
                        PipeServer.Log("HandlerHost: hot-reload complete.");
                    }
                    else
                    {
                        PipeServer.Log("HandlerHost: hot-reload FAILED.");
                    }
                }
            }
            catch
            {
            }
        }

        private static void StartWatcher(String directory)
        {
            try
            {
                watcher?.Dispose();
                watcher = new FileSystemWatcher(directory, HandlerFileName);
                // FileName catches a file being created or renamed into place, and LastWrite
                // catches an overwrite.
                watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
                // The handlers only invalidate the stored time. The actual reload waits for the
                // next Dispatch, which runs on the UI thread rather than on the watcher's thread.
                watcher.Created += delegate
                {
                    loadedWriteTime = DateTime.MinValue;
                };
                watcher.Changed += delegate
                {
                    loadedWriteTime = DateTime.MinValue;
                };
                watcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                PipeServer.Log("HandlerHost: watcher error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true when a method is bound, including when the same unchanged file is already
        /// loaded.
        /// </summary>
        private static Boolean TryLoad(String directory)
        {
            try
            {
                String path = Path.Combine(directory, HandlerFileName);
                if (!File.Exists(path))
                {
                    PipeServer.Log("HandlerHost: JalraRel.RhinoMcp.Handler.dll not found.");
                    return false;
                }
                DateTime writeTime = File.GetLastWriteTimeUtc(path);
                // Same path, compared case-insensitively, with an unchanged write time means there
                // is nothing to reload.
                if (String.Equals(path, loadedPath, StringComparison.OrdinalIgnoreCase) && writeTime == loadedWriteTime)
                {
                    return true;
                }
                // Loading from bytes leaves the file closed, so a rebuild can overwrite it while
                // the handler is in use.
                Byte[] assemblyBytes = File.ReadAllBytes(path);
                Type entryType = Assembly.Load(assemblyBytes).GetType(HandlerTypeName, false);
                // Only a public static Handle with exactly one string parameter matches.
                MethodInfo method = entryType != null ? entryType.GetMethod(HandlerMethodName, BindingFlags.Static | BindingFlags.Public, null, new Type[] { typeof(String) }, null) : null;
                if (method == null)
                {
                    PipeServer.Log("HandlerHost: JalraRel.RhinoMcp.Handler.HandlerEntry.Handle not found.");
                    return false;
                }
                // All three fields are updated only after the method is found, so they always
                // describe the same file.
                handleMethod = method;
                loadedPath = path;
                loadedWriteTime = writeTime;
                PipeServer.Log(String.Format("HandlerHost: loaded {0} (wt: {1:HH:mm:ss.fff})", HandlerFileName, writeTime));
                return true;
            }
            catch (Exception ex)
            {
                PipeServer.Log("HandlerHost: load failed — " + ex.Message);
                return false;
            }
        }

        private static String GetHandlerDirectory()
        {
            // The handler folder is "handler" under the folder holding this assembly. The method
            // returns null if that folder cannot be determined.
            String directory = Path.GetDirectoryName(typeof(HandlerHost).Assembly.Location);
            if (directory != null)
            {
                return Path.Combine(directory, "handler");
            }
            return null;
        }
    }
}
