using System;

namespace App.SweptPath
{
    /// <summary>
    /// Raised by a domain router when the requested action is not one it handles.
    /// </summary>
    internal sealed class UnknownActionException : Exception
    {
        private readonly string actionName;
        private readonly string domainName;

        /// <summary>
        /// The message names both action and domain; CommandRouter catches the exception and builds
        /// its own reply instead.
        /// </summary>
        public UnknownActionException(string actionName, string domainName)
            : base($"Unknown action '{actionName}' in domain '{domainName}'.")
        {
            this.actionName = actionName;
            this.domainName = domainName;
        }

        public string ActionName => actionName;

        public string DomainName => domainName;
    }
}
