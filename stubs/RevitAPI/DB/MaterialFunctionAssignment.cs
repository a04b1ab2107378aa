// Stand-in for Revit's API: Autodesk.Revit.DB.MaterialFunctionAssignment, the function of a compound structure layer.
namespace Autodesk.Revit.DB
{
    public enum MaterialFunctionAssignment
    {
        Structure,
        Substrate,
        Insulation,
        Finish1,
        Finish2,
        Membrane,
        StructuralDeck
    }
}
