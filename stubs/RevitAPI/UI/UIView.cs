// Stand-in for Revit's API: Autodesk.Revit.UI.UIView, the window of an open view. Windows and zooming are Revit's UI:
// UIDocument.GetOpenUIViews gives none here, and these members do nothing or return empty.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public class UIView
    {
        internal UIView(ElementId viewId) { ViewId = viewId; }

        public ElementId ViewId { get; }

        public Rectangle GetWindowRectangle() => new Rectangle(0, 0, 0, 0);

        public IList<XYZ> GetZoomCorners() => new List<XYZ>();

        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) { }

        public void Close() { }
    }
}
