// Stand-in for Revit's API: Autodesk.Revit.DB.ParameterElement, a project parameter's element (its definition).
namespace Autodesk.Revit.DB
{
    public class ParameterElement : Element
    {
        protected internal ParameterElement() { }

        internal InternalDefinition Definition { get; set; }

        public InternalDefinition GetDefinition() => Definition;
    }
}
