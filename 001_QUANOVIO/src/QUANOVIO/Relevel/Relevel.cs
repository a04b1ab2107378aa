/*
 * Holds the data model for a level-reassignment grid and the command that opens its window.
 * LevelOption is one selectable level, and RelevelRow is one group of elements sharing a category,
 * role and source level, with a chosen target. RelevelCommand keeps a single modeless window, its
 * handler and its external event in static fields. A repeat run restores the existing window
 * instead of building another.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace QUANOVIO.Relevel
{
    public class LevelOption
    {
        public ElementId Id { get; set; }
        public string Name { get; set; }
        public double Elevation { get; set; }
        /// <summary>
        /// Returns Name so list controls show the level name without a display template.
        /// </summary>
        public override string ToString() => Name;
    }

    public class RelevelRow : INotifyPropertyChanged
    {
        public string Category { get; set; }
        public string Role { get; set; }
        public string FromLevelName { get; set; }
        public ElementId FromLevelId { get; set; }
        public BuiltInParameter LevelBip { get; set; }
        public BuiltInParameter OffsetBip { get; set; } = BuiltInParameter.INVALID;
        public LevelMech Mech { get; set; }
        public List<ElementId> Elements { get; set; } = new List<ElementId>();
        public int Count => Elements.Count;
        public List<LevelOption> Levels { get; set; }
        private bool _apply;
        public bool Apply { get => _apply; set { _apply = value; Notify(nameof(Apply)); } }
        private LevelOption _target;
        /// <summary>
        /// Picking a target that differs from the source ticks Apply automatically. Picking the
        /// original level back does not untick it. Both properties are notified so the checkbox
        /// refreshes.
        /// </summary>
        public LevelOption Target { get => _target; set { _target = value; if (Changed) _apply = true; Notify(nameof(Target)); Notify(nameof(Apply)); } }
        public bool Changed => _target != null && IdVal(_target.Id) != IdVal(FromLevelId);
        /// <summary>
        /// Comparing numeric values makes two ids for the same level equal. A null id maps to
        /// long.MinValue, so a null target id matches a null source id.
        /// </summary>
        public static long IdVal(ElementId id) => id == null ? long.MinValue : id.Value;
        public event PropertyChangedEventHandler PropertyChanged;
        void Notify(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }

    [Transaction(TransactionMode.Manual)]
    public class RelevelCommand : IExternalCommand
    {
        static RelevelWindow win;
        static RelevelEventHandler handler;
        static Autodesk.Revit.UI.ExternalEvent ev;
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // Rebuilds when no window exists, it has not loaded, or ReleaseIfStale returns
                // true. Otherwise the existing window is restored.
                if (win == null || !win.IsLoaded || QUANOVIO.Shared.DocBinding.ReleaseIfStale(win))
                {
                    // Disposes the previous event before creating a new one.
                    ev?.Dispose();
                    handler = new RelevelEventHandler();
                    ev = QUANOVIO.Shared.SafeEvent.Create(handler);
                    win = new RelevelWindow(ev, handler);
                    handler.WindowInstance = win;
                    // The handle must exist before Owner can be set, which ties the window to
                    // Revit's main window.
                    var hwnd = new System.Windows.Interop.WindowInteropHelper(win); hwnd.EnsureHandle(); hwnd.Owner = commandData.Application.MainWindowHandle;
                    // Clearing the statics on close makes the next run build a fresh window,
                    // handler and event.
                    win.Closed += (s, a) => { ev?.Dispose(); ev = null; handler = null; win = null; };
                    win.Show();
                }
                else
                {
                    QUANOVIO.Shared.WindowHelper.Restore(win);
                }
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
