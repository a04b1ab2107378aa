// Stand-in for Revit's API: Autodesk.Revit.DB.ViewFamilyType, a view family type.
namespace Autodesk.Revit.DB
{
    public class ViewFamilyType : ElementType
    {
        /// <summary>Set when the type is made (a test gives it through AddElement).</summary>
        public ViewFamily ViewFamily { get; set; }
    }
}
