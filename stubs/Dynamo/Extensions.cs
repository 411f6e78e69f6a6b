// Stand-in for Dynamo's view layer (Dynamo.ViewModels, Dynamo.Wpf.Extensions): not the real product.
// The view model holds the model; a view extension is handed both once the view has loaded.
using Dynamo.Models;

namespace Dynamo.ViewModels
{
    public sealed class DynamoViewModel
    {
        public DynamoViewModel(DynamoModel model) { Model = model; }
        public DynamoModel Model { get; }
    }
}

namespace Dynamo.Wpf.Extensions
{
    public sealed class ViewLoadedParams
    {
        public ViewLoadedParams(ViewModels.DynamoViewModel viewModel) { DynamoViewModel = viewModel; }
        public ViewModels.DynamoViewModel DynamoViewModel { get; }
    }

    /// <summary>What Dynamo calls on an extension named in a *_ViewExtensionDefinition.xml file.</summary>
    public interface IViewExtension
    {
        void Loaded(ViewLoadedParams viewLoadedParams);
        void Shutdown();
    }
}
