/*
 * Public entry point passing request JSON to RequestDispatcher.HandleRequest and returning its
 * reply.
 */
namespace JalraRel.Tekla.Handler
{
    public static class HandlerEntry
    {
        public static string Handle(string requestJson)
        {
            return TeklaBridge.RequestDispatcher.HandleRequest(requestJson);
        }
    }
}
