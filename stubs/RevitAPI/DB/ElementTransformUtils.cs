// Stand-in for Revit's API: Autodesk.Revit.DB.ElementTransformUtils: moves, rotates and copies elements by applying the
// transform to what places them (location point or curve, link or import transform, grid line, level elevation,
// text and tag positions, opening corners, bounding box).
namespace Autodesk.Revit.DB
{
    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation) =>
            Apply(document.GetElement(elementToMove), Transform.CreateTranslation(translation));

        public static void MoveElements(Document document, ICollection<ElementId> elementsToMove, XYZ translation)
        {
            foreach (var id in elementsToMove) MoveElement(document, id, translation);
        }

        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle) =>
            Apply(document.GetElement(elementToRotate), Rotation(axis.Direction.Normalize(), angle, axis.Origin));

        public static void RotateElements(Document document, ICollection<ElementId> elementsToRotate, Line axis, double angle)
        {
            foreach (var id in elementsToRotate) RotateElement(document, id, axis, angle);
        }

        public static ICollection<ElementId> CopyElement(Document document, ElementId elementToCopy, XYZ translation) =>
            CopyElements(document, new List<ElementId> { elementToCopy }, translation);

        public static ICollection<ElementId> CopyElements(Document document, ICollection<ElementId> elementsToCopy, XYZ translation)
        {
            var ids = new List<ElementId>();
            foreach (var id in elementsToCopy)
            {
                var copy = document.AddElement(document.GetElement(id).CopyElement());
                Apply(copy, Transform.CreateTranslation(translation));
                ids.Add(copy.Id);
            }
            return ids;
        }

        /// <summary>The rotation by the angle about the axis through the point (Rodrigues' formula).</summary>
        private static Transform Rotation(XYZ axis, double angle, XYZ point)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            XYZ Rotate(XYZ v) => v * c + axis.CrossProduct(v) * s + axis * (axis.DotProduct(v) * (1 - c));
            var t = Transform.Identity;
            t.BasisX = Rotate(XYZ.BasisX);
            t.BasisY = Rotate(XYZ.BasisY);
            t.BasisZ = Rotate(XYZ.BasisZ);
            t.Origin = point - Rotate(point);
            return t;
        }

        /// <summary>
        /// This applies the change at once and checks for no open transaction, unlike Revit, which
        /// throws when a document is modified outside a transaction.
        /// </summary>
        private static void Apply(Element element, Transform t)
        {
            if (element == null) throw new ArgumentException("The element is not in the document.");
            element.Location?.Apply(t);
            switch (element)
            {
                case RevitLinkInstance link: link.Transform = t.Multiply(link.Transform); break;
                case ImportInstance import: import.Transform = t.Multiply(import.Transform); break;
                case Grid grid: grid.SetModelCurve(grid.Curve.CreateTransformed(t)); break;
                case Level level: level.Elevation += t.Origin.Z; break;
                case TextNote note: note.Coord = t.OfPoint(note.Coord); break;
                case IndependentTag tag: tag.TagHeadPosition = t.OfPoint(tag.TagHeadPosition); break;
                case SpatialElementTag tag: tag.TagHeadPosition = t.OfPoint(tag.TagHeadPosition); break;
                case Opening opening when opening.BoundaryRect != null:
                    opening.BoundaryRect = opening.BoundaryRect.Select(t.OfPoint).ToList();
                    break;
            }
            if (element.BoundingBox is BoundingBoxXYZ box)
            {
                var corners = new[] { box.Min, box.Max, new XYZ(box.Min.X, box.Max.Y, box.Min.Z), new XYZ(box.Max.X, box.Min.Y, box.Max.Z),
                                      new XYZ(box.Min.X, box.Min.Y, box.Max.Z), new XYZ(box.Max.X, box.Max.Y, box.Min.Z),
                                      new XYZ(box.Min.X, box.Max.Y, box.Max.Z), new XYZ(box.Max.X, box.Min.Y, box.Min.Z) }.Select(t.OfPoint).ToList();
                element.BoundingBox = new BoundingBoxXYZ
                {
                    Min = new XYZ(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Min(p => p.Z)),
                    Max = new XYZ(corners.Max(p => p.X), corners.Max(p => p.Y), corners.Max(p => p.Z))
                };
            }
        }
    }
}
