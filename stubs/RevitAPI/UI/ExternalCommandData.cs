// Stand-in for Revit's API: Autodesk.Revit.UI.ExternalCommandData, what Revit hands a command.
namespace Autodesk.Revit.UI
{
    public class ExternalCommandData
    {
        /// <summary>Stand-in only: a test makes the data around a UIApplication.</summary>
        public ExternalCommandData(UIApplication application) { Application = application; }

        public UIApplication Application { get; }
    }
}
