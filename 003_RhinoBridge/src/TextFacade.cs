namespace RhinoBridge
{
    /// <summary>Entry point that hands a raw request string to the router.</summary>
    public static class TextFacade
    {
        public static string Process(string request)
        {
            return Router.Route(request);
        }

        private static readonly RequestRouter Router = new RequestRouter();
    }
}
