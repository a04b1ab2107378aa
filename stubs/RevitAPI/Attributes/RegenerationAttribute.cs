// Stand-in for Revit's API: Autodesk.Revit.Attributes.RegenerationAttribute.
namespace Autodesk.Revit.Attributes
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class RegenerationAttribute : Attribute
    {
        /// <summary>
        /// The option is dropped here; Revit's attribute keeps it.
        /// </summary>
        public RegenerationAttribute(RegenerationOption option) { }
    }
}
