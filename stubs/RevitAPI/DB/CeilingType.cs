// Stand-in for Revit's API: Autodesk.Revit.DB.CeilingType, a ceiling type.
namespace Autodesk.Revit.DB
{
    public class CeilingType : HostObjAttributes
    {
        /// <summary>Ceiling types come with the project; a test adds one through Document.AddElement.</summary>
        public CeilingType() { }
    }
}
