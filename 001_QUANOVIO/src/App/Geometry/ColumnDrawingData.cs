/*
 * Plain data holders for labels, polylines and column measurements, with no methods beyond one
 * constructor. LabelInfo pairs a text with a Revit point and a handle string. ExportData gathers
 * lists of labels and polylines along with a fallback label. ColumnMetrics holds one column's
 * centre, size, rotation, section and steel dimensions, plus a list of handles. LinkedFileInfo
 * pairs a file path with a Revit transform and a type id.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using ACadSharp;
using ACadSharp.IO;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using XYZ = Autodesk.Revit.DB.XYZ;
using Transform = Autodesk.Revit.DB.Transform;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure.StructuralSections;
using static Autodesk.Revit.UI.TaskDialog;
using System.Security.Policy;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;

namespace App.Geometry
{
    internal class LabelInfo
    {
        public string Text { get; set; }
        /// <summary>
        /// XYZ resolves to Revit's type through the alias above, not to the CSMath XYZ that is also
        /// imported here.
        /// </summary>
        public XYZ CenterPoint { get; set; }
        public string Handle { get; set; }
    }

    internal class ExportData
    {
        /// <summary>
        /// Both lists start empty rather than null, so callers can add items at once.
        /// </summary>
        public List<LabelInfo> Elements = new List<LabelInfo>();
        public List<PolylineData> Polylines = new List<PolylineData>();
        public string DefaultLabel = "Unknown";
    }

    internal class PolylineData
    {
        public List<XYZ> Points { get; set; }
        public string Handle { get; set; }
        /// <summary>
        /// Circle stays null unless it is assigned, while Points is filled in by the constructor.
        /// </summary>
        public double[] Circle { get; set; }

        public PolylineData()
        {
            Points = new List<XYZ>();
        }
    }

    internal class ColumnMetrics
    {
        /// <summary>
        /// Anchor stays null until assigned, and Handles is the only field here given a starting
        /// value.
        /// </summary>
        public LabelInfo Anchor;
        public double CenterX;
        public double CenterY;
        public double Width;
        public double Depth;
        public double Angle;
        /// <summary>
        /// The flags default to false and the sizes to zero, so new metrics report no size, circle,
        /// section or steel until they are set.
        /// </summary>
        public bool HasSize;
        public bool IsCircle;
        public bool HasSection;
        public bool HasSteel;
        public double SteelDepth;
        public double SteelWidth;
        public double WebThickness;
        public double FlangeThickness;
        /// <summary>
        /// Handles starts as an empty list and can collect more than one handle.
        /// </summary>
        public List<string> Handles = new List<string>();
    }

    internal class LinkedFileInfo
    {
        public string FilePath { get; set; }
        /// <summary>
        /// This is Revit's Transform through the alias, not the WPF Transform from
        /// System.Windows.Media.
        /// </summary>
        public Transform Transform { get; set; }
        public ElementId TypeId { get; set; }
    }
}
