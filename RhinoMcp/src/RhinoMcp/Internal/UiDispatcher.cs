/*
 * Runs each non-ping request through HandlerHost on Rhino's UI thread and blocks the calling pipe
 * thread until the result arrives or 90 seconds pass.
 */
using System;
using System.Threading.Tasks;
using Rhino;

namespace RhinoMcp.Internal
{
    /// <summary>
    /// Routes Rhino UI-thread work through RhinoApp so protocol code
    /// runs alongside thread-affine geometry operations.
    /// </summary>
    internal static class UiDispatcher
    {
        private static readonly TimeSpan UiTimeout = TimeSpan.FromSeconds(90.0);

        public static string ExecuteOnUiThread(string request)
        {
            // Continuations run asynchronously, so completing the task does not run waiting code
            // inline on the UI thread.
            var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                try
                {
                    // TrySetResult has no effect once a timeout has already cancelled the task.
                    completion.TrySetResult(HandlerHost.Dispatch(request));
                }
                catch (Exception ex)
                {
                    completion.TrySetResult("{\"success\":false,\"error\":\"" + ex.Message.Replace("\"", "'") + "\"}");
                }
            }));
            if (!completion.Task.Wait(UiTimeout))
            {
                // The queued work may still run later, but its result is discarded because the
                // task is already cancelled.
                completion.TrySetCanceled();
                return "{\"success\":false,\"error\":\"Timeout (" + ((int)UiTimeout.TotalSeconds).ToString() + "s) waiting for Rhino UI thread.\"}";
            }
            return completion.Task.Result;
        }
    }
}
