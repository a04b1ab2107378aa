using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;

namespace App.Failures
{
    /// <summary>Clear the live element selection. Safe when nothing was selected:
    /// SetElementIds(empty) is then a no-op.</summary>
    internal static class SelectionHelper
    {
        public static void ClearSelection(UIApplication uiApp)
        {
            try
            {
                // A null uiApp or no active document does nothing, and any API exception is
                // swallowed.
                uiApp?.ActiveUIDocument?.Selection.SetElementIds(new List<ElementId>());
            }
            catch { }
        }
    }
}
