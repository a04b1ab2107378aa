// Stand-in for Revit's API: Autodesk.Revit.Exceptions.CentralModelAccessDeniedException.
namespace Autodesk.Revit.Exceptions
{
    public class CentralModelAccessDeniedException : CentralModelException
    {
        public CentralModelAccessDeniedException() { }

        public CentralModelAccessDeniedException(string message) : base(message) { }
    }
}
