// Stand-in for Revit's API: Autodesk.Revit.Exceptions.CentralModelContentionException.
namespace Autodesk.Revit.Exceptions
{
    public class CentralModelContentionException : CentralModelException
    {
        public CentralModelContentionException() { }

        public CentralModelContentionException(string message) : base(message) { }
    }
}
