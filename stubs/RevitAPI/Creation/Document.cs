// Stand-in for Revit's API: Autodesk.Revit.Creation.Document (doc.Create), the New* calls that make elements in a document.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    public class Document
    {
        private readonly Autodesk.Revit.DB.Document _document;

        internal Document(Autodesk.Revit.DB.Document document) { _document = document; }

        // ---- element kinds (the work is done by the kinds themselves) ----

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            FamilyInstance.Place(_document, symbol, new LocationPoint(location), null, level);

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType) =>
            FamilyInstance.Place(_document, symbol, new LocationPoint(location), host, level);

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, StructuralType structuralType) =>
            FamilyInstance.Place(_document, symbol, new LocationPoint(location), host, null);

        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            FamilyInstance.Place(_document, symbol, new LocationCurve(curve), null, level);

        /// <summary>On a face: the host is the element of the face's reference; the rotation follows the reference direction.</summary>
        public FamilyInstance NewFamilyInstance(Reference reference, XYZ location, XYZ referenceDirection, FamilySymbol symbol) =>
            FamilyInstance.Place(_document, symbol, new LocationPoint(location, Math.Atan2(referenceDirection.Y, referenceDirection.X)),
                _document.GetElement(reference.ElementId), null);

        /// <summary>In a view (a title block on a sheet, an annotation...).</summary>
        public FamilyInstance NewFamilyInstance(XYZ origin, FamilySymbol symbol, View specView) =>
            FamilyInstance.Place(_document, symbol, new LocationPoint(origin), null, null, specView);

        public Opening NewOpening(Wall wall, XYZ pntStart, XYZ pntEnd) => Opening.MakeRect(_document, wall, pntStart, pntEnd);

        public Opening NewOpening(Element hostElement, CurveArray profile, bool bPerpendicularFace) =>
            Opening.MakeFromCurves(_document, hostElement, profile);

        public Group NewGroup(ICollection<ElementId> elementIds) => Group.Make(_document, elementIds);

        /// <summary>While a SketchEditScope is active, the new curve joins the sketch under edit.</summary>
        public ModelCurve NewModelCurve(Curve curve, SketchPlane sketchPlane) =>
            _document.AddElement(new ModelCurve(curve, sketchPlane.Id) { SketchId = SketchEditScope.ActiveSketchId(_document) });

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve) => _document.AddElement(new DetailCurve(geometryCurve, view));
    }
}
