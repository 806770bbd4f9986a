// Stand-in for the CAD host's application, documents and system variables
// (Autodesk.AutoCAD.ApplicationServices and .Core). The host runner (stubs/HostRunner) plays the
// host around them: it opens the documents, runs commands and raises Idle and QuitWillStart
// through the members marked "host side".
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new();

        public static event EventHandler? Idle;
        public static event EventHandler? QuitWillStart;

        private static readonly Dictionary<string, object> _variables = new(StringComparer.OrdinalIgnoreCase)
        {
            ["TRACEMODE"] = (short)0,
            ["BLOCKEDITOR"] = (short)0,
            ["REFEDITNAME"] = "",
            ["DIMDEC"] = (short)4,
            ["DIMLUNITS"] = (short)2,
            ["LIGHTINGUNITS"] = (short)2,
            ["LWDEFAULT"] = (short)25,
        };

        private static Database? Db => DocumentManager.MdiActiveDocument?.Database;

        /// <summary>Drawing-bound variables come from the active drawing; the others are kept here.</summary>
        public static object GetSystemVariable(string name) => name.ToUpperInvariant() switch
        {
            "CTAB" => LayoutManager.Current.CurrentLayout,
            "CVPORT" => (short)(Db?.TileMode != false ? 2 : DocumentManager.MdiActiveDocument!.Editor.CurrentViewportNumber),
            "UCSNAME" => Db?.Ucsname ?? "",
            "WORLDUCS" => (short)(Db is { } db && db.Ucsorg == Geometry.Point3d.Origin && db.Ucsxdir.X == 1 && db.Ucsydir.Y == 1 ? 1 : 0),
            "VIEWCTR" => DocumentManager.MdiActiveDocument?.Editor.GetCurrentView() is { } v ? new Geometry.Point3d(v.CenterPoint.X, v.CenterPoint.Y, 0) : Geometry.Point3d.Origin,
            "VIEWSIZE" => DocumentManager.MdiActiveDocument?.Editor.GetCurrentView().Height ?? 0.0,
            _ => _variables.TryGetValue(name, out var v) ? v : throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, $"Unknown system variable {name}"),
        };

        public static void SetSystemVariable(string name, object value)
        {
            switch (name.ToUpperInvariant())
            {
                case "CTAB": LayoutManager.Current.CurrentLayout = (string)value; break;
                case "CVPORT": DocumentManager.MdiActiveDocument?.Editor.SetCurrentViewport(Convert.ToInt32(value)); break;
                default: _variables[name] = value; break;
            }
        }

        /// <summary>Host side: raised by the host runner when its command queue is empty.</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        /// <summary>Host side: raised by the host runner when it quits.</summary>
        public static void RaiseQuitWillStart() => QuitWillStart?.Invoke(null, EventArgs.Empty);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>The same application object under the namespace that most callers import.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static event EventHandler? Idle { add => Core.Application.Idle += value; remove => Core.Application.Idle -= value; }
    }

    public enum DocumentLockMode { NotLocked = 0 }

    /// <summary>What the host runner does for the documents: reads a prompt's answer, prints, queues typed input.</summary>
    public interface IHostConsole
    {
        string? ReadLine(string prompt);
        void Write(string text);
        void QueueInput(Document document, string text);
    }

    public sealed class DocumentCollection : IEnumerable<Document>
    {
        private readonly List<Document> _documents = new();
        private Document? _active;

        /// <summary>Host side: the host runner's console.</summary>
        public IHostConsole? Host { get; set; }

        public Document? MdiActiveDocument
        {
            get => _active;
            set
            {
                if (_active == value) return;
                _active = value;
                if (value != null) HostApplicationServices.WorkingDatabase = value.Database;
                DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs());
            }
        }

        /// <summary>True while no command runs: the host's application context.</summary>
        public bool IsApplicationContext => _active == null || string.IsNullOrEmpty(_active.CommandInProgress);

        public event EventHandler<DocumentCollectionEventArgs>? DocumentActivated;

        public Document? GetDocument(Database db) => _documents.FirstOrDefault(d => d.Database == db);

        /// <summary>Host side: opens a drawing file as a new document and makes it active.</summary>
        public Document Open(string fileName)
        {
            var db = new Database(false, false);
            db.ReadDwgFile(fileName, FileOpenMode.OpenForReadAndAllShare, false, "");
            return Add(db, db.Filename);
        }

        /// <summary>Host side: a new drawing.</summary>
        public Document Add(string name) => Add(new Database(true, false), name);

        private Document Add(Database db, string name)
        {
            var doc = new Document(db, name);
            _documents.Add(doc);
            MdiActiveDocument = doc;
            return doc;
        }

        /// <summary>Runs the callback in the command context: the host runner is always able to, so it runs now.</summary>
        public Task ExecuteInCommandContextAsync(Func<object?, Task> callback, object? data) => callback(data);

        public IEnumerator<Document> GetEnumerator() => _documents.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DocumentCollectionEventArgs : EventArgs { }

    public class LayoutSwitchedEventArgs : EventArgs
    {
        public LayoutSwitchedEventArgs(string newLayout) { NewLayout = newLayout; }
        public string NewLayout { get; }
    }

    public sealed class Document
    {
        internal Document(Database db, string name)
        {
            Database = db;
            Name = name;
            Editor = new Editor(this);
            LayoutManager.Current.LayoutSwitched += (_, e) =>
            {
                if (HostApplicationServices.WorkingDatabase != Database) return;
                // A layout opens on its paper space (CVPORT 1).
                Editor.SwitchToPaperSpace();
                LayoutSwitched?.Invoke(this, new LayoutSwitchedEventArgs(e.Name));
            };
        }

        public Database Database { get; }
        public Editor Editor { get; }
        public string Name { get; }

        /// <summary>Host side: the command the host runner is running, empty when none.</summary>
        public string CommandInProgress { get; set; } = "";

        public event EventHandler<LayoutSwitchedEventArgs>? LayoutSwitched;
        public event EventHandler? ImpliedSelectionChanged;

        internal void RaiseImpliedSelectionChanged() => ImpliedSelectionChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>The host runner takes no document locks.</summary>
        public DocumentLockMode LockMode() => DocumentLockMode.NotLocked;

        /// <summary>Queues the text as typed input of this document; the host runner runs it when idle.</summary>
        public void SendStringToExecute(string command, bool bActivate, bool bWrapUpInactiveDoc, bool bEchoToCmdLine) =>
            Core.Application.DocumentManager.Host?.QueueInput(this, command);
    }
}
