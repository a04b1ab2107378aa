using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using App.Geometry;
using Autodesk.Revit.UI;
using QUANOVIO.AutoWall;
using QUANOVIO.Column;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoStructure
{
    /// <summary>
    /// Host window of the structural tools: Type Maker, column placement and Auto Wall, one tab
    /// each. Each tool keeps its own window object, handler and external event; only its content
    /// moves into the tab, and goes back when the host closes.
    /// </summary>
    public class AutoStructureWindow : Window
    {
        private readonly List<KeyValuePair<Window, FrameworkElement>> _tools = new List<KeyValuePair<Window, FrameworkElement>>();

        public AutoStructureWindow(UIApplication uiApp)
        {
            Title = "Auto Structure";
            Width = 900;
            Height = 760;

            var typeHandler = new TypeMakerHandler();
            var typeMaker = new TypeMakerWindow(SafeEvent.Create(typeHandler), typeHandler) { ownerWindow = this };
            var columnHandler = new ColumnEventHandler();
            var columnEvent = SafeEvent.Create(columnHandler);
            var columns = new ColumnWindow(columnEvent, columnHandler) { ParentWindow = this };
            var wallHandler = new WallEventHandler();
            var wallEvent = SafeEvent.Create(wallHandler);
            var walls = new WallWindow(wallEvent, wallHandler) { OwnerWindow = this };

            var tabs = new TabControl();
            foreach (Window tool in new Window[] { typeMaker, columns, walls })
            {
                FrameworkElement content = WindowContentSwapper.ExtractContent(tool);
                _tools.Add(new KeyValuePair<Window, FrameworkElement>(tool, content));
                tabs.Items.Add(new TabItem { Header = tool.Title, Content = content });
            }
            Content = tabs;

            // Each tool loads its Revit data once the host is up, as its own window would.
            Loaded += (s, e) =>
            {
                typeMaker.RequestLoadFamilies();
                columnHandler.Action = ColumnAction.LoadData;
                SafeEvent.RaiseQueued(columnEvent);
                wallHandler.Action = WallAction.LoadData;
                SafeEvent.RaiseQueued(wallEvent);
            };
            // The content goes back to its window before that window closes, so each tool runs its
            // own closing code (unsubscribing, saving options).
            Closed += (s, e) =>
            {
                foreach (var tool in _tools)
                {
                    WindowContentSwapper.ReattachContent(tool.Key, tool.Value);
                    tool.Key.Close();
                }
            };
        }
    }
}
