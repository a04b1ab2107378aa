// Stand-in for Revit's API: Autodesk.Revit.DB.Viewport, a view placed on a sheet, keeping its box centre, label and rotation.
namespace Autodesk.Revit.DB
{
    public class Viewport : Element
    {
        private XYZ _boxCenter = XYZ.Zero;

        protected internal Viewport() { }

        /// <summary>
        /// Unlike Revit, which throws when the view cannot go on the sheet, this adds any view.
        /// </summary>
        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            var viewport = new Viewport { SheetId = viewSheetId, ViewId = viewId, OwnerViewId = viewSheetId, _boxCenter = point };
            return document.AddElement(viewport);
        }

        public ElementId SheetId { get; private set; } = ElementId.InvalidElementId;
        public ElementId ViewId { get; private set; } = ElementId.InvalidElementId;
        public ViewportRotation Rotation { get; set; }
        public XYZ LabelOffset { get; set; } = XYZ.Zero;
        public double LabelLineLength { get; set; }

        public XYZ GetBoxCenter() => _boxCenter;
        public void SetBoxCenter(XYZ newCenterPoint) => _boxCenter = newCenterPoint;
    }
}
