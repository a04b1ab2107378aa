// Stand-in for Revit's API: Autodesk.Revit.DB.ImportColorMode, the colours of an imported CAD file.
namespace Autodesk.Revit.DB
{
    public enum ImportColorMode
    {
        Inverted,
        Preserved,
        BlackAndWhite
    }
}
