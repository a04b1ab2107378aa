// Stand-in for Revit's API: Autodesk.Revit.DB.APIObject, the base of Revit's non-element API objects.
namespace Autodesk.Revit.DB
{
    public class APIObject : IDisposable
    {
        public bool IsReadOnly => ReadOnlyState;

        /// <summary>Stand-in only: what IsReadOnly reports for the kind of object.</summary>
        internal virtual bool ReadOnlyState => false;

        public void Dispose() { }
    }
}
