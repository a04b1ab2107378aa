// Stand-in for Revit's API: Autodesk.Revit.Exceptions.OperationCanceledException, thrown when the user cancels (Esc).
namespace Autodesk.Revit.Exceptions
{
    public class OperationCanceledException : System.ApplicationException
    {
        public OperationCanceledException() { }

        public OperationCanceledException(string message) : base(message) { }
    }
}
