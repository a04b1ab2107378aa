// Stand-in for Revit's API: Autodesk.Revit.UI.UIApplication, the session with its active UIDocument.
// A test makes one with `new UIApplication(document)`, which makes that document the active one; every UIApplication
// and UIControlledApplication on the same Application shares the active document, the ribbon and the UI event handlers.
// The one made last is UIApplication.Current, which ExternalEvent.Raise uses.
// Revit raises the UI events itself; here a test raises them with RaiseIdling / RaiseViewActivated / RaiseDialogBoxShowing.
// Opening .rvt files is Revit's own engine: OpenAndActivateDocument takes what Application.OpenDocumentFile gives.
// PostCommand keeps the posted ids in PostedCommands.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public class UIApplication
    {
        private readonly UISession _session;

        /// <summary>Stand-in only: the UIApplication made most recently.</summary>
        public static UIApplication Current { get; private set; }

        public UIApplication(Application application)
        {
            Application = application;
            _session = UISession.Of(application);
            Current = this;
        }

        /// <summary>Stand-in only: the session of document's Application, with document as the active one.</summary>
        public UIApplication(Document document) : this(document.Application)
        {
            ActiveUIDocument = new UIDocument(document);
        }

        public Application Application { get; }

        /// <summary>Settable in the stand-in only, so a test can switch the active document.</summary>
        public UIDocument ActiveUIDocument { get => _session.ActiveUIDocument; set => _session.ActiveUIDocument = value; }

        /// <summary>There is no Revit main window here.</summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;

        /// <summary>Stand-in only: the commands posted so far, in order.</summary>
        public List<RevitCommandId> PostedCommands { get; } = new List<RevitCommandId>();

        public bool CanPostCommand(RevitCommandId commandId) => commandId != null;

        public void PostCommand(RevitCommandId commandId) => PostedCommands.Add(commandId);

        public UIDocument OpenAndActivateDocument(string fileName) => Activate(Application.OpenDocumentFile(fileName));

        public UIDocument OpenAndActivateDocument(ModelPath modelPath, OpenOptions openOptions, bool detachAndPrompt) =>
            Activate(Application.OpenDocumentFile(modelPath, openOptions));

        private UIDocument Activate(Document document) => ActiveUIDocument = new UIDocument(document);

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName) => _session.CreatePanel(tabName, panelName);

        public List<RibbonPanel> GetRibbonPanels(string tabName) => _session.GetPanels(tabName);

        public event EventHandler<IdlingEventArgs> Idling { add => _session.Idling += value; remove => _session.Idling -= value; }

        /// <summary>Stand-in only: runs the Idling handlers once, with this object as sender.</summary>
        public IdlingEventArgs RaiseIdling()
        {
            var args = new IdlingEventArgs();
            _session.Idling?.Invoke(this, args);
            return args;
        }

        /// <summary>Stand-in only: makes view (of document) the active one and runs the ViewActivated handlers.</summary>
        public void RaiseViewActivated(Document document, View view)
        {
            if (ActiveUIDocument == null || ActiveUIDocument.Document != document) ActiveUIDocument = new UIDocument(document);
            ActiveUIDocument.ActiveView = view;
            _session.ViewActivated?.Invoke(this, new ViewActivatedEventArgs(document));
        }

        /// <summary>Stand-in only: runs the DialogBoxShowing handlers for a dialog Revit would show.</summary>
        public void RaiseDialogBoxShowing(DialogBoxShowingEventArgs args) => _session.DialogBoxShowing?.Invoke(this, args);
    }
}
