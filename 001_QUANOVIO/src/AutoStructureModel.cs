/*
 * Data objects for the auto-structure tool. NamedId pairs a display name with a Revit ElementId,
 * TypePlanRow is a plain summary row of name, size, count and action, and TypeCandidate holds one
 * candidate section type with its dimensions, floor, count and status text. Of these, only
 * TypeCandidate raises change notifications, and only for Selected.
 */
using System; using System.Collections.Generic; using System.ComponentModel; using System.Linq; using System.Text.RegularExpressions; using Autodesk.Revit.DB; using Autodesk.Revit.DB.Structure; namespace QUANOVIO.AutoStructure {
    /// <summary>
    /// ToString returns Name, so lists and combo boxes bound to these objects show the name.
    /// </summary>
    public class NamedId { public string Name { get; set; } public ElementId Id { get; set; } public override string ToString() => Name; }
    public class TypePlanRow { public string Name { get; set; } public string Size { get; set; } public int Count { get; set; } public string Action { get; set; } }
    public class TypeCandidate : INotifyPropertyChanged {
        /// <summary>
        /// The setter returns early when the value is unchanged, so bound controls are not notified
        /// for no-ops; the property name sent comes from Resources.Strings.CSp(). No other property
        /// raises PropertyChanged, so later changes to them do not refresh bound views.
        /// </summary>
        private bool selected; public bool Selected { get { return selected; } set { if (selected == value) return; selected = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(Resources.Strings.CSp())); } }
        public string Label { get; set; } private double width, height, webThickness, flangeThickness, sectionHeight, sectionBreadth; public double Width { get { return width; } set { width = value; } } public double Height { get { return height; } set { height = value; } }
        public double WebThickness { get { return webThickness; } set { webThickness = value; } } public double FlangeThickness { get { return flangeThickness; } set { flangeThickness = value; } }
        public double SectionHeight { get { return sectionHeight; } set { sectionHeight = value; } } public double SectionBreadth { get { return sectionBreadth; } set { sectionBreadth = value; } }
        public string Floor { get; set; } public bool Round { get; set; } public string Blocked { get; set; } public int Count { get; set; }
        public string NewName { get; set; } public string SizeText { get; set; } public string Status { get; set; }
        bool exists; public bool Exists { get { return exists; } set { exists = value; } }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
