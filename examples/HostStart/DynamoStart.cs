using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Dynamo.Models;
using Dynamo.ViewModels;
using Dynamo.Wpf.Extensions;

namespace HostStart
{
    /// <summary>
    /// HostStart dynamo: creates the stand-in Dynamo model and view model, loads each view extension
    /// named by a viewExtensions/*_ViewExtensionDefinition.xml file as Dynamo does, calls Loaded on the
    /// UI thread and runs that thread's message loop until Ctrl+C; then shuts the extensions down.
    /// </summary>
    internal static class DynamoStart
    {
        public static int Run(string[] args)
        {
            string data = Path.Combine(Path.GetTempPath(), "JalraRel_DynamoData");
            var model = new DynamoModel("DynamoSandbox", data);
            var viewModel = new DynamoViewModel(model);

            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "viewExtensions");
            var extensions = Directory.GetFiles(dir, "*_ViewExtensionDefinition.xml").Select(file =>
            {
                var definition = XElement.Load(file);
                var assembly = Assembly.LoadFrom(Path.GetFullPath(Path.Combine(dir, (string)definition.Element("AssemblyPath")!)));
                return (IViewExtension)Activator.CreateInstance(assembly.GetType((string)definition.Element("TypeName")!, true));
            }).ToList();

            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var ui = SynchronizationContext.Current;
            foreach (var extension in extensions) extension.Loaded(new ViewLoadedParams(viewModel));
            Console.WriteLine($"Dynamo stand-in running with {extensions.Count} view extension(s), data folder {data}; pipe JalraRel_Dynamo. Ctrl+C stops.");
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; ui.Post(_ => Application.ExitThread(), null); };
            Application.Run();
            foreach (var extension in extensions) extension.Shutdown();
            return 0;
        }
    }
}
