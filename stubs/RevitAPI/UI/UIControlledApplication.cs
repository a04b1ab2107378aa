// Stand-in for Revit's API: Autodesk.Revit.UI.UIControlledApplication, what the add-in gets at startup.
// A test makes one around an Application. It records the ribbon tabs and panels the add-in builds (read them through
// RibbonTabs and GetRibbonPanels) and keeps the handlers of the UI events; a UIApplication on the same Application
// shares both and raises the events.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public class UIControlledApplication
    {
        private readonly Application _application;
        private readonly UISession _session;

        /// <summary>Stand-in only: the start-up view of the session that application is.</summary>
        public UIControlledApplication(Application application)
        {
            _application = application;
            _session = UISession.Of(application);
            ControlledApplication = new ControlledApplication(application);
        }

        public ControlledApplication ControlledApplication { get; }

        /// <summary>Revit takes it from the add-in's manifest; here it is the Application's.</summary>
        public AddInId ActiveAddInId => _application.ActiveAddInId;

        /// <summary>Stand-in only: the tabs made so far, in order.</summary>
        public IReadOnlyList<string> RibbonTabs => _session.Tabs;

        public void CreateRibbonTab(string tabName) => _session.CreateTab(tabName);

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName) => _session.CreatePanel(tabName, panelName);

        public List<RibbonPanel> GetRibbonPanels(string tabName) => _session.GetPanels(tabName);

        public event EventHandler<IdlingEventArgs> Idling { add => _session.Idling += value; remove => _session.Idling -= value; }

        public event EventHandler<ViewActivatedEventArgs> ViewActivated { add => _session.ViewActivated += value; remove => _session.ViewActivated -= value; }

        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing { add => _session.DialogBoxShowing += value; remove => _session.DialogBoxShowing -= value; }
    }
}
