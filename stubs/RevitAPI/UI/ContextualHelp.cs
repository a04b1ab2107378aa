// Stand-in for Revit's API: Autodesk.Revit.UI.ContextualHelp, the help (F1) target of a ribbon item.
namespace Autodesk.Revit.UI
{
    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType helpType, string helpPath)
        {
            HelpType = helpType;
            HelpPath = helpPath;
        }

        public ContextualHelpType HelpType { get; }
        public string HelpPath { get; set; }
    }
}
