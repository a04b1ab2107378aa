/*
 * Provides the UI-side block-link types and the command that opens the block-link window.
 * SymbolChoice wraps a family type with display text, and BlockMapRow is a row for one CAD block
 * name that raises change notifications for data binding. BlockLinkCommand keeps the window and
 * its RevitQueue in static fields. Running the command again restores the open window instead of
 * creating a second one, and the queue is created once and handed to every new window.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json;
using QUANOVIO.Shared;
using QUANOVIO.Column;

namespace QUANOVIO.BlockLink
{
    public class SymbolChoice
    {
        public FamilySymbol Symbol { get; set; }
        public string Display { get; set; }
        public string Category { get; set; }
        /// <summary>
        /// List controls that call ToString show the Display text.
        /// </summary>
        public override string ToString() { return Display; }
    }

    public class BlockMapRow : INotifyPropertyChanged
    {
        private SymbolChoice _choice; private bool _isOn; private string _hint = global::Resources.Strings.p();
        public string BlockName { get; set; }
        public int Count { get; set; }
        public List<SymbolChoice> Choices { get; set; }
        /// <summary>
        /// After notifying, a non-null choice turns IsOn on and null turns it off, so picking a
        /// family type also includes the row.
        /// </summary>
        public SymbolChoice Choice
        {
            get { return _choice; }
            set
            {
                _choice = value;
                Raise(global::Resources.Strings.CJk()); Raise(global::Resources.Strings.CJL());
                if (value != null && !_isOn) IsOn = true;
                if (value == null) IsOn = false;
            }
        }
        public string DRot { get; set; } = global::Resources.Strings.v(); // 对齐调整
        public string DX { get; set; } = global::Resources.Strings.v();
        public string DY { get; set; } = global::Resources.Strings.v();
        // 匹配类型 / 比对标记
        public string Hint { get { return _hint; } set { _hint = value; Raise(global::Resources.Strings.CJj()); } }
        // 区块是否纳入本次匹配/应用
        public bool IsOn { get { return _isOn; } set { _isOn = value; Raise(global::Resources.Strings.CJK()); } }
        /// <summary>
        /// With no choice it shows text localized through Lang.T.
        /// </summary>
        public string ChoiceText { get { return _choice?.Display ?? Lang.T(global::Resources.Strings.CJl(), global::Resources.Strings.CJM()); } }

        // 内部直接设置 Choice，不联动 IsOn
        internal void SetChoice(SymbolChoice d)
        {
            _choice = d;
            Raise(global::Resources.Strings.CJk()); Raise(global::Resources.Strings.CJL());
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
    }

    [Transaction(TransactionMode.Manual)]
    public class BlockLinkCommand : IExternalCommand
    {
        /// <summary>
        /// These static fields persist across command runs for the Revit session.
        /// </summary>
        private static BlockLinkWindow win;
        private static RevitQueue q;
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // If the license check fails, the command returns Cancelled without opening
                // anything.
                if (!QUANOVIO.License.LicenseGuard.VerifyPaid()) return Result.Cancelled;
                // A new window is built when none exists, when it is not loaded, or when
                // DocBinding.ReleaseIfStale returns true.
                if (win == null || !win.IsLoaded || DocBinding.ReleaseIfStale(win))
                {
                    if (q == null) q = new RevitQueue(global::Resources.Strings.CJm());
                    win = new BlockLinkWindow(q);
                    var h = new WindowInteropHelper(win);
                    // EnsureHandle creates the native handle before Show, so Revit's main window
                    // can be set as owner and the window stays above it.
                    h.EnsureHandle(); h.Owner = commandData.Application.MainWindowHandle;
                    // Clearing the field lets the next run create a fresh window.
                    win.Closed += (s, e) => { win = null; };
                    win.Show();
                }
                else { WindowHelper.Restore(win); }
                return Result.Succeeded;
            }
            catch (Exception ex) { message = ex.Message; return Result.Failed; }
        }
    }
}
