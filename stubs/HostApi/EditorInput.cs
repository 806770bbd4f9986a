// Stand-in for the CAD host's editor (Autodesk.AutoCAD.EditorInput): prompts read the host
// runner's next input line, messages go to its output, the implied selection is kept per
// document, and ZOOM changes a plain current view.
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>
    /// PromptStatus offers only None, OK and Cancel here, whereas AutoCAD's also has Error, Keyword
    /// and other values, so no prompt in this stub can report an error or a typed keyword through
    /// its status.
    /// </summary>
    public enum PromptStatus { None = 5000, OK = 5100, Cancel = -5002 }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult) { Status = status; StringResult = stringResult; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public sealed class PromptFileNameResult : PromptResult
    {
        internal PromptFileNameResult(PromptStatus status, string s) : base(status, s) { }
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
    }

    public sealed class Keyword
    {
        internal Keyword(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    public sealed class KeywordCollection : List<Keyword>
    {
        public void Add(string globalName) => Add(new Keyword(globalName));
        public string? Default { get; set; }
    }

    public sealed class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
        public KeywordCollection Keywords { get; } = new();
        public bool AllowNone { get; set; }
    }

    public sealed class PromptSaveFileOptions : PromptOptions
    {
        public PromptSaveFileOptions(string message) : base(message) { }
        public string Filter { get; set; } = "";
        public string InitialFileName { get; set; } = "";
    }

    public sealed class SelectionSet
    {
        private readonly ObjectId[] _ids;
        internal SelectionSet(ObjectId[] ids) { _ids = ids; }
        public int Count => _ids.Length;
        public ObjectId[] GetObjectIds() => (ObjectId[])_ids.Clone();
    }

    public sealed class PromptSelectionResult
    {
        internal PromptSelectionResult(SelectionSet? value) { Value = value; }
        public SelectionSet? Value { get; }
    }

    public sealed class Editor
    {
        private readonly Document _document;
        private ObjectId[] _implied = [];

        internal Editor(Document document) { _document = document; }

        private IHostConsole? Host => ApplicationServices.Core.Application.DocumentManager.Host;

        public bool IsQuiescent => string.IsNullOrEmpty(_document.CommandInProgress);

        public void WriteMessage(string message) => Host?.Write(message);

        private string? Read(string message) => Host?.ReadLine(message);

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            string list = string.Join("/", options.Keywords.Select(k => k.GlobalName));
            while (true)
            {
                string? answer = Read($"{options.Message} [{list}]{(options.Keywords.Default != null ? $" <{options.Keywords.Default}>" : "")}: ");
                if (answer == null) return new PromptResult(PromptStatus.Cancel, "");
                answer = answer.Trim();
                // Keywords.Default is only shown in the prompt and is never returned for an empty
                // answer, unlike AutoCAD, which returns the default keyword with OK when Enter is
                // pressed.
                if (answer.Length == 0)
                {
                    if (options.AllowNone) return new PromptResult(PromptStatus.None, "");
                    continue;
                }
                // A keyword may be typed in any case, or shortened to a unique start.
                var match = options.Keywords.Where(k => k.GlobalName.StartsWith(answer, StringComparison.OrdinalIgnoreCase)).ToList();
                var exact = match.FirstOrDefault(k => k.GlobalName.Equals(answer, StringComparison.OrdinalIgnoreCase));
                if (exact != null || match.Count == 1) return new PromptResult(PromptStatus.OK, (exact ?? match[0]).GlobalName);
                WriteMessage("\nInvalid option keyword.");
            }
        }

        public PromptResult GetString(string message)
        {
            string? answer = Read(message);
            // The whole line, spaces included, is the answer here, whereas AutoCAD's GetString
            // with only a message ends the input at the first space.
            return answer == null ? new PromptResult(PromptStatus.Cancel, "") : new PromptResult(PromptStatus.OK, answer);
        }

        /// <summary>The save dialog is a prompt here: the answer is the path, an empty answer cancels.</summary>
        public PromptFileNameResult GetFileNameForSave(PromptSaveFileOptions options)
        {
            string? answer = Read($"{options.Message} <{options.InitialFileName}>: ");
            return string.IsNullOrWhiteSpace(answer)
                ? new PromptFileNameResult(PromptStatus.Cancel, "")
                : new PromptFileNameResult(PromptStatus.OK, answer.Trim());
        }

        /// <summary>
        /// The result has no Status, so an empty implied selection shows only as a null Value,
        /// while AutoCAD's result also reports Error in that case.
        /// </summary>
        public PromptSelectionResult SelectImplied() => new(_implied.Length > 0 ? new SelectionSet(_implied) : null);

        public void SetImpliedSelection(ObjectId[] selectedObjects)
        {
            var ids = selectedObjects.Distinct().ToArray();
            if (ids.SequenceEqual(_implied)) return;
            _implied = ids;
            _document.RaiseImpliedSelectionChanged();
        }

        // The current view of model space: a center and a height and width in drawing units.
        private ViewTableRecord _view = new() { CenterPoint = new Point2d(0, 0), Height = 297, Width = 420 };

        internal int CurrentViewportNumber { get; private set; } = 2;

        /// <summary>The viewport that is current in a layout's model space, else null (model tab or paper space).</summary>
        private Viewport? ActiveViewport =>
            !_document.Database.TileMode && CurrentViewportNumber > 1 && ViewportIdFromNumber(CurrentViewportNumber) is { IsNull: false } id
                ? (Viewport)id.GetObject(OpenMode.ForRead) : null;

        public ViewTableRecord GetCurrentView() => ActiveViewport is { } vp
            ? new ViewTableRecord { CenterPoint = vp.ViewCenter, Height = vp.ViewHeight, Width = vp.Height > 0 ? vp.ViewHeight * vp.Width / vp.Height : vp.ViewHeight }
            : (ViewTableRecord)_view.Clone();

        public void SetCurrentView(ViewTableRecord view)
        {
            if (ActiveViewport is { } vp)
            {
                vp.UpgradeOpen();
                vp.ViewCenter = view.CenterPoint;
                vp.ViewHeight = view.Height;
            }
            else
                _view = (ViewTableRecord)view.Clone();
        }

        internal void SetCurrentViewport(int number)
        {
            if (number != 1 && ViewportIdFromNumber(number).IsNull)
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, $"No viewport {number}");
            CurrentViewportNumber = number;
        }

        /// <summary>The viewport of the current layout with that number, or null.</summary>
        public ObjectId ViewportIdFromNumber(int viewportNumber)
        {
            var db = _document.Database;
            var space = db.CurrentSpaceId;
            return db.Objects.Values.OfType<Viewport>()
                .FirstOrDefault(v => v.OwnerId == space && !v.IsErased && v.Number == viewportNumber)?.ObjectId ?? ObjectId.Null;
        }

        public void SwitchToModelSpace()
        {
            if (_document.Database.TileMode) return;
            var first = _document.Database.Objects.Values.OfType<Viewport>()
                .Where(v => v.OwnerId == _document.Database.CurrentSpaceId && !v.IsErased && v.Number > 1).OrderBy(v => v.Number).FirstOrDefault()
                ?? throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "No viewport to enter model space through.");
            CurrentViewportNumber = first.Number;
        }

        public void SwitchToPaperSpace() => CurrentViewportNumber = 1;

        /// <summary>Runs a command synchronously. The stand-in knows ZOOM; other commands are refused.</summary>
        public void Command(params object[] parameter)
        {
            string name = parameter.Length > 0 ? parameter[0]?.ToString()?.TrimStart('_', '.').ToUpperInvariant() ?? "" : "";
            if (name != "ZOOM")
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, $"Unknown command {parameter.FirstOrDefault()}");
            string option = parameter.Length > 1 ? parameter[1]?.ToString()?.TrimStart('_').ToUpperInvariant() ?? "" : "";
            switch (option)
            {
                case "WINDOW":
                    ZoomTo((Point3d)parameter[2], (Point3d)parameter[3]);
                    break;
                case "EXTENT":
                    var db = _document.Database;
                    var space = ActiveViewport != null ? ((BlockTable)db.BlockTableId.GetObject(OpenMode.ForRead))[BlockTableRecord.ModelSpace] : db.CurrentSpaceId;
                    ZoomToEntities(db.Objects.Values.OfType<Entity>().Where(e => e.OwnerId == space && !e.IsErased));
                    break;
                case "OBJECT":
                    ZoomToEntities(parameter.Skip(2).OfType<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).OfType<Entity>());
                    break;
                case "SCALE":
                    double factor = Convert.ToDouble(parameter[2]);
                    var scaled = GetCurrentView();
                    scaled.Height /= factor;
                    scaled.Width /= factor;
                    SetCurrentView(scaled);
                    break;
                default:
                    throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, $"Unknown ZOOM option {parameter[1]}");
            }
        }

        private void ZoomToEntities(IEnumerable<Entity> entities)
        {
            Extents3d? box = null;
            foreach (var e in entities.Where(e => e.Bounds != null))
                box = Extents3d.Grow(Extents3d.Grow(box, e.GeometricExtents.MinPoint), e.GeometricExtents.MaxPoint);
            if (box is { } b) ZoomTo(b.MinPoint, b.MaxPoint);
        }

        private void ZoomTo(Point3d min, Point3d max) => SetCurrentView(new ViewTableRecord
        {
            CenterPoint = new Point2d((min.X + max.X) / 2, (min.Y + max.Y) / 2),
            Height = Math.Max(Math.Abs(max.Y - min.Y), 1e-9),
            Width = Math.Max(Math.Abs(max.X - min.X), 1e-9),
        });
    }
}
