// Stand-in for Revit's API: Autodesk.Revit.Exceptions.CentralModelException.
namespace Autodesk.Revit.Exceptions
{
    public class CentralModelException : System.ApplicationException
    {
        public CentralModelException() { }

        public CentralModelException(string message) : base(message) { }
    }
}
