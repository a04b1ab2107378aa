// Stand-in for Revit's API: Autodesk.Revit.DB.CompoundStructureLayer, a layer: width, function and material.
namespace Autodesk.Revit.DB
{
    public class CompoundStructureLayer
    {
        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
        {
            Width = width;
            Function = function;
            MaterialId = materialId;
        }

        public double Width { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; }

        internal CompoundStructureLayer Copy() => new CompoundStructureLayer(Width, Function, MaterialId);
    }
}
