// Stand-in for Revit's API: Autodesk.Revit.Attributes.TransactionAttribute, how a command's transactions are handled.
namespace Autodesk.Revit.Attributes
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { }
    }
}
