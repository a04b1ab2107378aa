// Stand-in for Revit's API: Autodesk.Revit.UI.PushButton, a ribbon button bound to a command class.
namespace Autodesk.Revit.UI
{
    public class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data) : base(data)
        {
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
        }

        public string AssemblyName { get; }
        public string ClassName { get; }
    }
}
