// Stand-in for Revit's API: Autodesk.Revit.ApplicationServices.Application, the session: its open documents, version and events.
// Reading .rvt files is Revit's own engine: OpenDocumentFile hands back an open document with that path, or a new empty one.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        private readonly List<Document> _documents = new List<Document>();

        public Application()
        {
            Create = new Autodesk.Revit.Creation.Application();
        }

        public Autodesk.Revit.Creation.Application Create { get; }
        public DocumentSet Documents => new DocumentSet(_documents);

        /// <summary>
        /// Settable here with a fixed default; in Revit the version number is read-only and comes
        /// from the running release.
        /// </summary>
        public string VersionNumber { get; set; } = "2026";
        public string Username { get; set; } = Environment.UserName;
        public LanguageType Language { get; set; }
        public double ShortCurveTolerance => 1.0 / 256 / 12 * 2;
        public string SharedParametersFilename { get; set; } = string.Empty;
        /// <summary>
        /// Settable here; in Revit this is read-only and reports the add-in whose code is running.
        /// </summary>
        public AddInId ActiveAddInId { get; set; }

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentCreatedEventArgs> DocumentCreated;
        public event EventHandler<DocumentSavedEventArgs> DocumentSaved;
        public event EventHandler<DocumentSavedAsEventArgs> DocumentSavedAs;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;
        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;
        public event EventHandler<FileExportingEventArgs> FileExporting;
        public event EventHandler<FileExportedEventArgs> FileExported;

        /// <summary>Reads the shared parameter file named by SharedParametersFilename; null when there is none.</summary>
        public DefinitionFile OpenSharedParameterFile() =>
            string.IsNullOrEmpty(SharedParametersFilename) || !System.IO.File.Exists(SharedParametersFilename) ? null : DefinitionFile.Open(SharedParametersFilename);

        public Document NewProjectDocument(UnitSystem unitSystem)
        {
            var doc = new Document(this);
            doc.SetUnits(new Units(unitSystem));
            DocumentCreated?.Invoke(this, new DocumentCreatedEventArgs(doc));
            return doc;
        }

        /// <summary>
        /// The template name is ignored and the project always gets metric units; Revit builds the
        /// new project from the named template file.
        /// </summary>
        public Document NewProjectDocument(string templateFileName) => NewProjectDocument(UnitSystem.Metric);

        public Document OpenDocumentFile(string fileName)
        {
            var doc = _documents.FirstOrDefault(d => string.Equals(d.PathName, fileName, StringComparison.OrdinalIgnoreCase));
            if (doc == null)
            {
                doc = new Document(this) { PathName = fileName, Title = System.IO.Path.GetFileNameWithoutExtension(fileName) };
            }
            DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(doc));
            return doc;
        }

        public Document OpenDocumentFile(ModelPath modelPath, OpenOptions openOptions)
        {
            var doc = OpenDocumentFile(ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath));
            if (openOptions != null && openOptions.DetachFromCentralOption != DetachFromCentralOption.DoNotDetach)
            {
                doc.IsDetached = true;
                if (openOptions.DetachFromCentralOption == DetachFromCentralOption.DetachAndDiscardWorksets) doc.IsWorkshared = false;
            }
            return doc;
        }

        internal void AddDocument(Document document) => _documents.Add(document);

        internal void RemoveDocument(Document document)
        {
            DocumentClosing?.Invoke(this, new DocumentClosingEventArgs(document));
            _documents.Remove(document);
            DocumentClosed?.Invoke(this, new DocumentClosedEventArgs(document.RuntimeId));
        }

        internal void OnDocumentChanged(DocumentChangedEventArgs args) => DocumentChanged?.Invoke(this, args);
        internal void OnDocumentSaved(Document document) => DocumentSaved?.Invoke(this, new DocumentSavedEventArgs(document));
        internal void OnDocumentSavedAs(Document document, string originalPath) => DocumentSavedAs?.Invoke(this, new DocumentSavedAsEventArgs(document, originalPath));
        internal void OnFileExporting(Document document, string path) => FileExporting?.Invoke(this, new FileExportingEventArgs(document, path));
        internal void OnFileExported(Document document, string path) => FileExported?.Invoke(this, new FileExportedEventArgs(document, path));

        /// <summary>Raises FailuresProcessing; returns the result a handler set, if any.</summary>
        internal FailureProcessingResult? OnFailuresProcessing(FailuresAccessor accessor)
        {
            if (FailuresProcessing == null) return null;
            var args = new FailuresProcessingEventArgs(accessor);
            FailuresProcessing(this, args);
            return args.ProcessingResult;
        }
    }
}
