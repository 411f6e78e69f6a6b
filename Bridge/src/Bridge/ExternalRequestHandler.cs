using System;
using Autodesk.Revit.UI;

namespace Bridge
{
    /// <summary>The pipe side of the main-thread dispatcher: hands a request to Revit's main thread and waits for its reply.</summary>
    internal sealed partial class ExternalRequestHandler
    {
        /// <summary>
        /// Called on a pipe worker thread. The job is queued and the ExternalEvent raised, so Execute
        /// runs it on Revit's main thread; the caller waits at most TaskTimeout for the handler's JSON.
        /// </summary>
        public static string DispatchOnMainThread(string requestJson)
        {
            ExternalRequestHandler instance;
            ExternalEvent externalEvent;
            lock (_initLock)
            {
                instance = _instance;
                externalEvent = _externalEvent;
            }
            if (instance == null || externalEvent == null)
                return JsonMessages.SerializeRequest("The Revit main-thread dispatcher is not running.", GetRequestIdSafe(requestJson));

            var job = new PendingRequest { Payload = requestJson };
            instance._queue.Enqueue(job);
            externalEvent.Raise();
            if (!job.Completion.Task.Wait(TaskTimeout))
                return JsonMessages.SerializeRequest("Revit's main thread did not run the request within " + TaskTimeout.TotalSeconds + " s.", GetRequestIdSafe(requestJson));
            return job.Completion.Task.Result;
        }
    }
}
