// Stand-in for Revit's API: Autodesk.Revit.DB.GroupType, the type of a group.
namespace Autodesk.Revit.DB
{
    public class GroupType : ElementType
    {
        protected internal GroupType() { }
    }
}
