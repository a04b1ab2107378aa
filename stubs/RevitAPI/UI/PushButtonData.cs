// Stand-in for Revit's API: Autodesk.Revit.UI.PushButtonData, a button that runs a command class of an assembly.
namespace Autodesk.Revit.UI
{
    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; set; }
        public string ClassName { get; set; }

        internal override RibbonItem CreateItem() => new PushButton(this);
    }
}
