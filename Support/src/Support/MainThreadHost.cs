/*
 * Runs handler requests on the synchronization context captured at plugin load. It blocks the pipe
 * thread until the result comes back and turns any thrown exception into a failure JSON string.
 */
using System;
using System.Threading;

namespace Support
{
    /// <summary>
    /// Brokers handler invocation to the thread that loaded this plugin (usually Navisworks UI)
    /// and returns the result to the pipe thread.
    /// </summary>
    internal static class MainThreadHost
    {
        private static SynchronizationContext _uiContext;

        public static void CaptureUiContext()
        {
            // With no current context, the plain SynchronizationContext's Send runs the delegate
            // inline on the calling thread.
            _uiContext = SynchronizationContext.Current ?? new SynchronizationContext();
            PipeServer.AppendLog("MainThreadHost: UI SynchronizationContext captured.");
        }

        public static string HandleOnMainThread(string requestJson)
        {
            var ctx = _uiContext;
            if (ctx == null)
                return HandlerHost.InvokeHandler(requestJson);

            // Already on the captured context, so the handler runs directly without marshalling.
            if (SynchronizationContext.Current == ctx)
                return HandlerHost.InvokeHandler(requestJson);

            string result = null;
            Exception caught = null;
            // Send is synchronous, so result and caught are set before it returns.
            ctx.Send(_ =>
            {
                try
                {
                    result = HandlerHost.InvokeHandler(requestJson);
                }
                catch (Exception ex)
                {
                    caught = ex;
                }
            }, null);

            if (caught != null)
                return JsonHelper.BuildFailureJson(caught.Message);

            return result ?? JsonHelper.BuildFailureJson("Handler returned null.");
        }
    }
}
