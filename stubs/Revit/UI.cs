// Stand-in for the Revit API (RevitAPI.dll Autodesk.Revit.ApplicationServices, RevitAPIUI.dll Autodesk.Revit.UI):
// not the real product. The application, the UI documents and selection, external applications and events.
// ExternalEvent and Idling are raised on the host's main thread, the one that runs StandInHost.RunMainThread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.StandIn;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.DB.Events
{
    public class ApplicationInitializedEventArgs : EventArgs { }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        public event EventHandler<ApplicationInitializedEventArgs>? ApplicationInitialized;
        internal void RaiseApplicationInitialized(Application application) => ApplicationInitialized?.Invoke(application, new ApplicationInitializedEventArgs());
    }

    public class Application
    {
        internal readonly List<Document> OpenDocuments = new List<Document>();
        internal readonly List<EventHandler<IdlingEventArgs>> IdlingHandlers = new List<EventHandler<IdlingEventArgs>>();
        internal Document? Active;

        public DocumentSet Documents => new DocumentSet(OpenDocuments);
        /// <summary>
        /// The version is fixed at "2025" in this stub, whereas Revit reports the version that is
        /// running.
        /// </summary>
        public string VersionNumber => "2025";
        public string SharedParametersFilename { get; set; } = "";

        /// <summary>The shared parameter file named by SharedParametersFilename; null when missing or unreadable.</summary>
        public DefinitionFile? OpenSharedParameterFile()
        {
            try { return File.Exists(SharedParametersFilename) ? new DefinitionFile(SharedParametersFilename) : null; }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException) { return null; }
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private readonly Document _document;
        internal Selection(Document document) { _document = document; }
        public ICollection<ElementId> GetElementIds() => _document.Selection.Select(id => new ElementId(id)).ToList();

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            _document.Selection.Clear();
            foreach (var id in elementIds)
                if (_document.GetElement(id) != null) _document.Selection.Add(id.Value);
        }
    }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.ApplicationServices;

    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }
    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class UIControlledApplication
    {
        internal UIControlledApplication(ControlledApplication controlled) { ControlledApplication = controlled; }
        public ControlledApplication ControlledApplication { get; }
    }

    public class UIApplication
    {
        public UIApplication(Application application) { Application = application; }
        public Application Application { get; }
        public UIDocument? ActiveUIDocument => Application.Active == null ? null : new UIDocument(Application.Active);

        /// <summary>Raised on the main thread whenever it has nothing else to do.</summary>
        public event EventHandler<IdlingEventArgs> Idling
        {
            add { lock (Application.IdlingHandlers) Application.IdlingHandlers.Add(value); }
            remove { lock (Application.IdlingHandlers) Application.IdlingHandlers.Remove(value); }
        }
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; Selection = new Selection.Selection(document); }
        public Document Document { get; }
        public Selection.Selection Selection { get; }

        /// <summary>The document's active view: the one set last, else its first plan.</summary>
        public View? ActiveView
        {
            get => Document.ActiveView != null && Document.GetElement(Document.ActiveView.Id) == Document.ActiveView ? Document.ActiveView
                : Document.All<ViewPlan>().FirstOrDefault(v => !v.IsTemplate);
            set => Document.ActiveView = value;
        }

        public void ShowElements(ICollection<ElementId> elementIds)
        {
            // This stub only checks that every id names an existing element; Revit also brings the
            // elements into view.
            if (elementIds.Any(id => Document.GetElement(id) == null)) throw new ArgumentException("An element to show does not exist.");
        }

        /// <summary>
        /// Only the active view is returned here, whereas Revit returns every open view.
        /// </summary>
        public IList<UIView> GetOpenUIViews() => ActiveView == null ? new List<UIView>() : new List<UIView> { new UIView(ActiveView.Id) };
    }

    public class UIView
    {
        internal UIView(ElementId viewId) { ViewId = viewId; }
        public ElementId ViewId { get; }
        /// <summary>
        /// Does nothing in this stub; Revit zooms the view to fit its contents.
        /// </summary>
        public void ZoomToFit() { }
    }

    /// <summary>Raise() asks the host's main thread to call the handler's Execute when it is free.</summary>
    public class ExternalEvent : IDisposable
    {
        internal readonly IExternalEventHandler Handler;
        internal bool Pending;
        internal bool Disposed;
        private ExternalEvent(IExternalEventHandler handler) { Handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler ?? throw new ArgumentNullException(nameof(handler)));
        public bool IsPending => Pending;
        public ExternalEventRequest Raise() => StandInHost.Post(this);
        public void Dispose() => Disposed = true;
    }
}
