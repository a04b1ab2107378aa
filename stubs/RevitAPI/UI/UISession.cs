// Stand-in for Revit's API: not a Revit type, but what the stand-in's UI keeps for one Revit session (one Application),
// shared by every UIControlledApplication and UIApplication made on it: the active document, the ribbon tabs with their
// panels, and the handlers of the UI events.
using System.Runtime.CompilerServices;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    internal sealed class UISession
    {
        private static readonly ConditionalWeakTable<Application, UISession> Sessions = new ConditionalWeakTable<Application, UISession>();

        private readonly List<string> _tabs = new List<string>();
        private readonly List<(string Tab, RibbonPanel Panel)> _panels = new List<(string, RibbonPanel)>();

        public static UISession Of(Application application) => Sessions.GetValue(application, _ => new UISession());

        public UIDocument ActiveUIDocument;
        public EventHandler<IdlingEventArgs> Idling;
        public EventHandler<ViewActivatedEventArgs> ViewActivated;
        public EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing;

        public IReadOnlyList<string> Tabs => _tabs;

        public void CreateTab(string tabName)
        {
            if (_tabs.Contains(tabName)) throw new System.ArgumentException(nameof(tabName));
            _tabs.Add(tabName);
        }

        public RibbonPanel CreatePanel(string tabName, string panelName)
        {
            if (!_tabs.Contains(tabName)) throw new System.ArgumentException(nameof(tabName));
            if (_panels.Any(p => p.Tab == tabName && p.Panel.Name == panelName)) throw new System.ArgumentException(nameof(panelName));
            var panel = new RibbonPanel(panelName);
            _panels.Add((tabName, panel));
            return panel;
        }

        public List<RibbonPanel> GetPanels(string tabName)
        {
            if (!_tabs.Contains(tabName)) throw new System.ArgumentException(nameof(tabName));
            return _panels.Where(p => p.Tab == tabName).Select(p => p.Panel).ToList();
        }
    }
}
