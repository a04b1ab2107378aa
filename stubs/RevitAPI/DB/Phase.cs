// Stand-in for Revit's API: Autodesk.Revit.DB.Phase, a project phase (doc.Phases in creation order).
namespace Autodesk.Revit.DB
{
    public class Phase : Element
    {
        /// <summary>Stand-in only: a test makes phases with doc.AddElement(new Phase { Name = ... }).</summary>
        public Phase() { }
    }
}
