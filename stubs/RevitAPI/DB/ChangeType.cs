// Stand-in for Revit's API: Autodesk.Revit.DB.ChangeType, the kind of change an updater trigger waits for (Element.GetChangeType*).
namespace Autodesk.Revit.DB
{
    public class ChangeType
    {
        internal enum Kind { Any, Addition, Deletion, Geometry }

        internal ChangeType(Kind kind) { Which = kind; }

        internal Kind Which { get; }
    }
}
