using System;
using System.Threading;
using App.Json;
using Dynamo.Wpf.Extensions;

namespace JalraRel.Dynamo.UnifiedMcp
{
    /// <summary>
    /// The view extension Dynamo loads (named in JalraRel.Dynamo.UnifiedMcp_ViewExtensionDefinition.xml).
    /// On load it hands the model, its view model and the host's name to the handlers and opens the
    /// pipe; each request runs through one CommandDispatcher on Dynamo's UI thread. Shutdown closes the pipe.
    /// </summary>
    public sealed class DynamoUnifiedMcpExtension : IViewExtension
    {
        public const string PipeName = "JalraRel_Dynamo";

        private readonly CommandDispatcher _dispatcher = new CommandDispatcher();
        private SynchronizationContext _ui = new SynchronizationContext();
        private PipeServer? _server;

        public void Loaded(ViewLoadedParams viewLoadedParams)
        {
            var viewModel = viewLoadedParams.DynamoViewModel;
            ModelHost.Fill(viewModel.Model, viewModel, viewModel.Model.HostName);
            // Loaded runs on the UI thread; without a UI context, Send runs the call on the pipe's thread.
            _ui = SynchronizationContext.Current ?? new SynchronizationContext();
            _server = new PipeServer(PipeName, Handle);
        }

        internal string Handle(string requestJson)
        {
            string? reply = null;
            try { _ui.Send(_ => reply = _dispatcher.Dispatch(requestJson), null); }
            catch (Exception ex) { reply = JsonHelpers.SerializeAction(ex.Message, null); }
            return reply!;
        }

        public void Shutdown()
        {
            _server?.Dispose();
            _server = null;
        }
    }
}
