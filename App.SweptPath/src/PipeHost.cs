/*
 * Serves one request per connection on a named pipe from a background thread. Each accepted client
 * gets a ready frame, sends one request frame and gets one response frame, after which the server
 * instance is disposed and a new one is created. The request is routed by the shared CommandRouter
 * on the AutoCAD main thread while the active document is locked. Start must run before Stop,
 * since Stop only cancels the token and joins the thread that Start created.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace App.SweptPath
{
    /// <summary>
    /// Named-pipe server host for the unified C3D plugin. Owns a background thread
    /// that accepts client connections in a loop, reads one JSON request per client,
    /// routes it through the router under a lock on the active document, and writes
    /// one JSON response back.
    /// </summary>
    internal sealed class PipeHost : IDisposable
    {
        public PipeHost(CommandRouter router, string pipeName = null)
        {
            this.router = router;
            // Name precedence is the argument, then the C3D_PIPE_NAME environment variable, then
            // DefaultPipeName; with none set the pipe is JalraRel_C3D.
            this.pipeName = pipeName ?? Environment.GetEnvironmentVariable("C3D_PIPE_NAME") ?? DefaultPipeName;
        }

        public string GetPipePath()
        {
            // With the default name this yields \\.\pipe\JalraRel_C3D.
            return "\\\\.\\pipe\\" + pipeName;
        }

        public void Start()
        {
            cancellation = new CancellationTokenSource();
            listenThread = new Thread(ListenLoop)
            {
                IsBackground = true,
                Name = "C3D-Unified-MCP"
            };
            listenThread.Start();
        }

        public void Stop()
        {
            cancellation?.Cancel();
            // The token is only checked between connections, so a thread blocked in
            // WaitForConnection keeps waiting; Join gives up after 3 s, and as a background thread
            // it does not keep the process alive.
            listenThread?.Join(TimeSpan.FromSeconds(3.0));
        }

        private void ListenLoop()
        {
            CancellationToken token = cancellation.Token;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // A max instance count of -1 means unlimited instances, and CurrentUserOnly
                    // restricts clients to the same user account.
                    using (NamedPipeServerStream namedPipeServerStream = new NamedPipeServerStream(pipeName, PipeDirection.InOut, -1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly))
                    {
                        namedPipeServerStream.WaitForConnection();
                        HandleClient(namedPipeServerStream);
                    }
                }
                catch (Exception) when (!token.IsCancellationRequested)
                {
                    // Only reached while not cancelled; once cancellation is requested the
                    // exception escapes and ends the thread.
                    Thread.Sleep(500);
                }
            }
        }

        private void HandleClient(NamedPipeServerStream stream)
        {
            try
            {
                PipeFraming.Write(stream, PipeFraming.Ready());
                string text = PipeFraming.Read(stream);
                if (string.IsNullOrWhiteSpace(text))
                {
                    // An empty or blank request closes the connection without a reply.
                    return;
                }
                // Runs the router on the AutoCAD main thread, as the other listener does.
                string value = MainThreadHost.InvokeOnMainThread(() =>
                {
                    Document mdiActiveDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (mdiActiveDocument == null)
                    {
                        // With no drawing open there is no document to lock, so an error envelope
                        // is returned without routing.
                        return JsonArgs.Error("No active Civil 3D drawing.", null);
                    }
                    using (mdiActiveDocument.LockDocument())
                    {
                        return router.Route(text);
                    }
                });
                PipeFraming.Write(stream, value);
            }
            catch (Exception ex)
            {
                try
                {
                    // A failed error write is swallowed because the client may already be gone.
                    PipeFraming.Write(stream, JsonArgs.Error(ex.Message, null));
                }
                catch
                {
                }
            }
        }

        public void Dispose()
        {
            Stop();
        }

        public const string DefaultPipeName = "JalraRel_C3D";
        private readonly string pipeName;
        private readonly CommandRouter router;
        private CancellationTokenSource cancellation;
        private Thread listenThread;
    }
}
