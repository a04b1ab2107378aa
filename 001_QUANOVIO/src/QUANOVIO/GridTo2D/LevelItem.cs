/*
 * Holds one display row of level data as bindable strings and flags. The read-only properties
 * derive labels and a color from the three visibility flags, so a binding needs no converter.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json;

namespace QUANOVIO.GridTo2D
{
    public class LevelItem
    {
        public string Name { get; set; }
        public string Elevation { get; set; }
        public string StartPoint { get; set; }
        public string EndPoint { get; set; }
        public bool IsVisible { get; set; }
        /// <summary>
        /// Numeric element id, kept as a long.
        /// </summary>
        public long ElementIdValue { get; set; }
        public bool End0BubbleVisible { get; set; }
        public bool End1BubbleVisible { get; set; }

        public string VisibilityText
        {
            // Evaluated on every read, so it follows the current IsVisible value and the current
            // language.
            get { return IsVisible ? Shared.Lang.T("Hiển", "Visible") : Shared.Lang.T("Ẩn", "Hidden"); }
        }

        public string VisibilityColor
        {
            // Hex color string, so a binding can use it directly as a brush value; it switches
            // only on IsVisible.
            get { return IsVisible ? "#388E3C" : "#999999"; }
        }

        public string End0BubbleText
        {
            // Same text pair as VisibilityText, one property for each bubble end.
            get { return End0BubbleVisible ? Shared.Lang.T("Hiển", "Visible") : Shared.Lang.T("Ẩn", "Hidden"); }
        }

        public string End1BubbleText
        {
            get { return End1BubbleVisible ? Shared.Lang.T("Hiển", "Visible") : Shared.Lang.T("Ẩn", "Hidden"); }
        }
    }
}
