// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.ApplicationServices(.Core), .EditorInput): not the real product.
// The running application: its documents (one active drawing and its lock), the Idle event raised
// from the main thread's message loop, and each document's editor (messages and commands).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static partial class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        /// <summary>Raised on the main thread whenever its message loop has nothing else to do.</summary>
        public static event EventHandler Idle;
        /// <summary>The product version the stand-in answers to (the 2026 release line).</summary>
        public static Version Version { get; internal set; } = new Version(25, 1);
        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public partial class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public sealed partial class DocumentCollection : IEnumerable
    {
        private readonly List<Document> _documents = new List<Document>();
        public Document MdiActiveDocument { get; internal set; }
        public int Count => _documents.Count;
        public IEnumerator GetEnumerator() => _documents.ToList().GetEnumerator();
        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentActivated;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;

        internal void Add(Document doc)
        {
            _documents.Add(doc);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            MdiActiveDocument = doc;
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(doc));
        }

        internal void Remove(Document doc)
        {
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(doc));
            _documents.Remove(doc);
            if (MdiActiveDocument == doc) MdiActiveDocument = _documents.Count > 0 ? _documents[_documents.Count - 1] : null;
        }
    }

    public sealed partial class Document
    {
        private int _locks;
        internal Document(string name, Database database) { Name = name; Database = database; Editor = new Editor(this); }
        public string Name { get; }
        public Database Database { get; }
        public Editor Editor { get; }
        public bool IsLocked => _locks > 0;
        public DocumentLock LockDocument() { Interlocked.Increment(ref _locks); return new DocumentLock(this); }
        internal void Unlock() => Interlocked.Decrement(ref _locks);
    }

    public sealed partial class DocumentLock : IDisposable
    {
        private Document _doc;
        internal DocumentLock(Document doc) { _doc = doc; }
        public void Dispose() { _doc?.Unlock(); _doc = null; }
    }

    /// <summary>The stand-in's own controls, for the program that plays the host: open a drawing
    /// (empty, or read from a stand-in drawing file) and run the main thread's message loop.</summary>
    public static partial class StandInHost
    {
        /// <summary>Where editor messages are echoed (null: kept only).</summary>
        public static TextWriter Output { get; set; }

        /// <summary>Called on the prompting thread when a prompt finds no answer given ahead: the program that
        /// plays the host may wait there for its user and give the answer with Editor.StandInAnswer.</summary>
        public static Action<Editor> AnswerWanted { get; set; }

        public static Document OpenDrawing(string name, string drawingFile = null)
        {
            var db = new Database(true, false);
            if (drawingFile != null) db.ReadDwgFile(drawingFile, FileOpenMode.OpenForReadAndAllShare, true, "");
            else db.Filename = Path.GetFullPath(name); // a new drawing has a file name too, in the working folder
            var doc = new Document(name, db);
            Core.Application.DocumentManager.Add(doc);
            return doc;
        }

        public static void CloseDrawing()
        {
            var doc = Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null) Core.Application.DocumentManager.Remove(doc);
        }

        /// <summary>Runs a WinForms message loop on the calling thread (the main thread), raising Idle
        /// from it every 50 ms, until stop is set. Each run may be on another thread: under Mono a loop with
        /// no window of its thread never gets its timer (unattached until a window is activated) nor its quit
        /// message (posted to the hidden window of the first thread that used WinForms), so it keeps a
        /// hidden window of its own, never shown.</summary>
        public static void RunMainLoop(WaitHandle stop)
        {
            using (var context = new System.Windows.Forms.ApplicationContext())
            using (var window = new System.Windows.Forms.Form { ShowInTaskbar = false })
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                _ = window.Handle; // makes this thread's message queue, which the timer then joins
                timer.Tick += (s, e) =>
                {
                    // As the main form, the window is where ExitThread posts the quit message.
                    if (stop.WaitOne(0)) { timer.Stop(); context.MainForm = window; context.ExitThread(); return; }
                    Core.Application.RaiseIdle();
                };
                timer.Start();
                System.Windows.Forms.Application.Run(context);
            }
        }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed partial class Editor
    {
        private readonly StringBuilder _messages = new StringBuilder();
        internal Editor(ApplicationServices.Document document) { Document = document; }
        public ApplicationServices.Document Document { get; }

        public void WriteMessage(string message)
        {
            lock (_messages) _messages.Append(message);
            ApplicationServices.StandInHost.Output?.Write(message);
        }

        public void WriteMessage(string message, params object[] parameter) => WriteMessage(string.Format(message, parameter));

        /// <summary>Everything written to the command line so far.</summary>
        public string StandInMessages { get { lock (_messages) return _messages.ToString(); } }

        /// <summary>Runs a command with its prompt answers; see StandInCommands for the commands known.</summary>
        public void Command(params object[] parameter) => StandInCommands.Run(this, parameter);
    }
}
