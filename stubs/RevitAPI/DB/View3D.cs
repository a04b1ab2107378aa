// Stand-in for Revit's API: Autodesk.Revit.DB.View3D, a 3D view keeping its section box.
namespace Autodesk.Revit.DB
{
    public class View3D : View
    {
        private BoundingBoxXYZ _sectionBox = new BoundingBoxXYZ();

        protected internal View3D() { ViewType = ViewType.ThreeD; }

        /// <summary>
        /// Unlike Revit, no check that the type is a 3D view family type.
        /// </summary>
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            var view = new View3D { TypeId = viewFamilyTypeId, Name = "3D View " + document.AllElements.OfType<View3D>().Count() };
            return document.AddElement(view);
        }

        public bool IsPerspective { get; set; }
        public bool IsSectionBoxActive { get; set; }

        public BoundingBoxXYZ GetSectionBox() => _sectionBox;

        public void SetSectionBox(BoundingBoxXYZ boundingBox)
        {
            _sectionBox = boundingBox;
            IsSectionBoxActive = true;
        }
    }
}
