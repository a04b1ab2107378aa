// Stand-in for Revit's API: Autodesk.Revit.ApplicationServices.ControlledApplication, the session as an add-in sees it at start-up;
// its events are the Application's.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        private readonly Application _application;

        /// <summary>
        /// Public here and bound to a given Application; in Revit an add-in never constructs one
        /// but gets it from UIControlledApplication at start-up.
        /// </summary>
        public ControlledApplication(Application application) { _application = application; }

        public string VersionNumber => _application.VersionNumber;
        public LanguageType Language => _application.Language;
        public Autodesk.Revit.Creation.Application Create => _application.Create;
        public string SharedParametersFilename { get => _application.SharedParametersFilename; set => _application.SharedParametersFilename = value; }

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged { add => _application.DocumentChanged += value; remove => _application.DocumentChanged -= value; }
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened { add => _application.DocumentOpened += value; remove => _application.DocumentOpened -= value; }
        public event EventHandler<DocumentCreatedEventArgs> DocumentCreated { add => _application.DocumentCreated += value; remove => _application.DocumentCreated -= value; }
        public event EventHandler<DocumentSavedEventArgs> DocumentSaved { add => _application.DocumentSaved += value; remove => _application.DocumentSaved -= value; }
        public event EventHandler<DocumentSavedAsEventArgs> DocumentSavedAs { add => _application.DocumentSavedAs += value; remove => _application.DocumentSavedAs -= value; }
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing { add => _application.DocumentClosing += value; remove => _application.DocumentClosing -= value; }
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed { add => _application.DocumentClosed += value; remove => _application.DocumentClosed -= value; }
        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing { add => _application.FailuresProcessing += value; remove => _application.FailuresProcessing -= value; }
        public event EventHandler<FileExportingEventArgs> FileExporting { add => _application.FileExporting += value; remove => _application.FileExporting -= value; }
        public event EventHandler<FileExportedEventArgs> FileExported { add => _application.FileExported += value; remove => _application.FileExported -= value; }
    }
}
