/*
 * Signals that a domain dispatcher has no case for an action, carrying the action and domain
 * names.
 */
#nullable enable
using System;

namespace Automation.Bridge {
    internal sealed class UnknownActionException : Exception {
        private readonly string actionName;
        private readonly string domainName;
        /// <summary>
        /// For action "foo" in domain "site" the message reads: Unknown action 'foo' in domain
        /// 'site'.
        /// </summary>
        public UnknownActionException(string actionName, string domainName) : base("Unknown action '" + actionName + "' in domain '" + domainName + "'.") {
            this.actionName = actionName;
            this.domainName = domainName;
        }
        public string ActionName {
            get {
                return actionName;
            }
        }
        public string DomainName {
            get {
                return domainName;
            }
        }
    }
}
