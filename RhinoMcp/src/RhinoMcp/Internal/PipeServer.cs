/*
 * Runs a named-pipe server on one background thread and serves one connection at a time. For each
 * connection it sends a ready frame, reads one request frame, answers pings itself and passes
 * every other request through UiDispatcher to the handler. It then writes one response frame and
 * disconnects before waiting for the next client. Start and Stop own the thread and a
 * CancellationTokenSource, and cancelling disposes the pipe the thread is blocked on. The static
 * Log method appends to a file on the desktop and is also used by the other classes.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace RhinoMcp.Internal
{
    /// <summary>
    /// Loopback named-pipe server with 4-byte little-endian length-prefixed JSON frames.
    /// </summary>
    internal sealed class PipeServer : IDisposable
    {
        /// <summary>
        /// Log file on the current user's desktop, shared by every caller of Log.
        /// </summary>
        public static readonly String LogFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "JalraRel_RhinoMcp.log");

        private readonly String pipeName;

        private readonly String threadName;

        /// <summary>
        /// A new instance is created on each Start. ListenLoop reads its token once, when the
        /// thread begins.
        /// </summary>
        private CancellationTokenSource cancellation;

        private Thread thread;

        /// <summary>
        /// Set by the listen thread itself and cleared by Stop or when the loop exits.
        /// </summary>
        private volatile Boolean running;

        public PipeServer(String pipeName, String threadName)
        {
            this.pipeName = pipeName;
            this.threadName = threadName;
        }

        /// <summary>
        /// Full pipe path that the MCP server connects to.
        /// </summary>
        public String GetPipePath()
        {
            return "\\\\.\\pipe\\" + pipeName;
        }

        /// <summary>
        /// True while the thread is running.
        /// </summary>
        public Boolean IsRunning()
        {
            // True only once the listen thread has set the flag and the thread is still alive.
            if (running)
            {
                return thread?.IsAlive ?? false;
            }
            return false;
        }

        /// <summary>
        /// Write timestamped entry to log (path: <see cref="LogFilePath"/>).
        /// </summary>
        public static void Log(String message)
        {
            try
            {
                File.AppendAllText(LogFilePath, String.Format("[{0:HH:mm:ss.fff}] {1}\r\n", DateTime.Now, message));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Start background thread.
        /// </summary>
        public void Start()
        {
            if (IsRunning())
            {
                return;
            }
            // Clears any dead or leftover thread before a new one is created.
            Stop();
            cancellation = new CancellationTokenSource();
            thread = new Thread(ListenLoop);
            // A background thread does not keep the Rhino process alive.
            thread.IsBackground = true;
            thread.Name = threadName;
            thread.Start();
            Log(threadName + ": started on pipe '" + pipeName + "'");
        }

        /// <summary>
        /// Cancel loop and join thread.
        /// </summary>
        public void Stop()
        {
            running = false;
            cancellation?.Cancel();
            // Bounded join: cancelling disposes the pipe a waiting thread listens on, so it ends.
            thread?.Join(TimeSpan.FromSeconds(3.0));
            // The references are dropped even if the join timed out and the thread is still alive.
            thread = null;
            cancellation = null;
        }

        private void ListenLoop()
        {
            running = true;
            CancellationToken token = cancellation.Token;
            while (!token.IsCancellationRequested)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    // Allows up to 4 instances, uses byte mode and 64 KB buffers, and has no async
                    // option. WaitForConnection therefore blocks until a client connects or the
                    // pipe is disposed.
                    pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 4, PipeTransmissionMode.Byte, PipeOptions.None, 65536, 65536, CreatePipeSecurity());
                    // While waiting, a cancel disposes the pipe, which makes WaitForConnection
                    // throw. The registration ends once a client connects, so a cancel does not
                    // cut off a client that is already being served.
                    using (token.Register(pipe.Dispose))
                    {
                        pipe.WaitForConnection();
                    }
                    // A cancel can race with a client connecting, and in that case the client is
                    // dropped.
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }
                    HandleClient(pipe);
                    continue;
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                    // An exception caused by the cancel disposing the pipe ends the loop quietly.
                    break;
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    Log(threadName + ": ERROR: " + ex.Message);
                    // The 500 ms pause keeps the loop from spinning if pipe creation keeps
                    // failing.
                    Thread.Sleep(500);
                    continue;
                }
                finally
                {
                    try
                    {
                        // Every connection gets its own pipe instance, which is disconnected and
                        // disposed here whatever the outcome.
                        pipe?.Disconnect();
                    }
                    catch
                    {
                    }
                    try
                    {
                        pipe?.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
            // The flag is cleared only if this thread is still the registered one. After a
            // finished Stop the field is null, so the check does not match.
            if (thread == Thread.CurrentThread) running = false;
        }

        private static PipeSecurity CreatePipeSecurity()
        {
            // Mono on Unix has no pipe ACLs and refuses any PipeSecurity: there the pipe (a socket in
            // the user's temp folder) is opened without one.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return null;
            }
            // On Windows the ACL grants the current user full control and explicitly denies
            // network logons. The deny rule means remote clients are refused even when they run as
            // the same user.
            PipeSecurity security = new PipeSecurity();
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                security.AddAccessRule(new PipeAccessRule(identity.User, PipeAccessRights.FullControl, AccessControlType.Allow));
            }
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
            return security;
        }

        private static Boolean IsPing(String request)
        {
            try
            {
                // The action match ignores case. Invalid JSON or a missing action gives false, and
                // the request then goes to the handler unchanged.
                return String.Equals(Newtonsoft.Json.Linq.JObject.Parse(request)["action"]?.ToString(), "ping", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private void HandleClient(NamedPipeServerStream pipe)
        {
            try
            {
                // The client must read this ready frame before it sends its single request.
                FrameCodec.WriteFrame(pipe, FrameCodec.ReadyMessage());
                String request = FrameCodec.ReadFrame(pipe);
                // ReadFrame returns an empty string when the client closes without sending
                // anything.
                if (String.IsNullOrWhiteSpace(request))
                {
                    return;
                }
                Log(String.Format("{0}: request ({1} chars)", threadName, request.Length));
                String response;
                if (IsPing(request))
                {
                    // Pings are answered on the pipe thread, so they work even when the handler is
                    // not loaded or the UI thread is busy.
                    response = JsonResponses.Serialize(new AliveReply<Boolean, String, String>(true, "JalraRel Rhino MCP v" + BuildInfo.Version + " is alive.", GetPipePath()));
                }
                else
                {
                    // Blocks this thread until the UI thread has run the handler or the timeout
                    // has passed.
                    response = UiDispatcher.ExecuteOnUiThread(request);
                }
                FrameCodec.WriteFrame(pipe, response);
                Log(threadName + ": response sent");
            }
            catch (Exception ex)
            {
                Log(threadName + ": HandleClient error: " + ex.Message);
                try
                {
                    // Sending the error frame is best effort, since the pipe itself may be what
                    // failed.
                    FrameCodec.WriteFrame(pipe, JsonResponses.ErrorResponse(ex.Message, null));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Stop the pipe thread; same as <see cref="Stop"/>.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }
}
