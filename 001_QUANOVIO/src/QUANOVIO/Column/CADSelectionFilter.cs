/*
 * Limits an interactive Revit pick to ImportInstance elements and rejects every reference-level
 * pick.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace QUANOVIO.Column
{
    public class CADSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element element)
        {
            return element is ImportInstance;
        }

        public bool AllowReference(Reference refer, XYZ point)
        {
            return false;
        }
    }
}
