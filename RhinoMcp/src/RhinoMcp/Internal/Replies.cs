namespace RhinoMcp.Internal
{
    /// <summary>Reply to a ping, answered by the pipe itself.</summary>
    internal sealed class AliveReply<TSuccess, TMessage, TPipe>
    {
        public AliveReply(TSuccess success, TMessage message, TPipe pipe)
        {
            this.success = success;
            this.message = message;
            this.pipe = pipe;
        }

        public TSuccess success { get; }

        public TMessage message { get; }

        public TPipe pipe { get; }
    }

    /// <summary>Failure envelope, the same shape as the handler's errors.</summary>
    internal sealed class FailureReply<TSuccess, TAction, TError>
    {
        public FailureReply(TSuccess success, TAction action, TError error)
        {
            this.success = success;
            this.action = action;
            this.error = error;
        }

        public TSuccess success { get; }

        public TAction action { get; }

        public TError error { get; }
    }
}
