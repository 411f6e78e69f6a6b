namespace TeklaBridge
{
    public static class StringUtilities
    {
        /// <summary>
        /// The text is passed unchanged to the dispatcher, and the dispatcher's reply is returned
        /// as is.
        /// </summary>
        public static string ProcessText(string name)
        {
            return RequestDispatcher.HandleRequest(name);
        }
    }
}
