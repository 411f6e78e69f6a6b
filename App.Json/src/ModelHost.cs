using Dynamo.Models;

namespace App.Json
{
    /// <summary>What the view extension hands over on load: the Dynamo model, its view model and the host's name.</summary>
    internal static class ModelHost
    {
        private static DynamoModel? _model;
        private static object? _context;

        public static string? ModelName { get; private set; }

        public static DynamoModel? GetModel() => _model;

        public static object? GetContext() => _context;

        public static void Fill(DynamoModel? model, object? context, string? hostName)
        {
            _model = model;
            _context = context;
            ModelName = hostName;
        }
    }

    internal static class ModelInfo
    {
        /// <summary>The graph file loaded into Dynamo, or null while the workspace has none.</summary>
        public static string? ReadLoadedModelName()
        {
            var file = ModelHost.GetModel()?.CurrentWorkspace?.FileName;
            return string.IsNullOrEmpty(file) ? null : System.IO.Path.GetFileName(file);
        }

        /// <summary>Dynamo's own name and version, read from the assembly that holds the model.</summary>
        public static string? ReadModelName(DynamoModel? model)
        {
            var name = model?.GetType().Assembly.GetName();
            return name == null ? null : name.Name + " " + name.Version;
        }
    }
}
