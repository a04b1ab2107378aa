using System;
using System.Collections.Generic;
using DB =  Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace QUANOVIO.SchedulePlus
{
    /// <summary>
    /// External event handler that collects the schedulable fields of the listed categories in the
    /// active document. Collecting may create a temporary schedule, so it runs where Revit allows a
    /// Transaction; OnCollected then receives the harvested names.
    /// </summary>
    public class SchedulableFieldsHandler : IExternalEventHandler
    {
        public List<DB.BuiltInCategory> Categories { get; set; } = new List<DB.BuiltInCategory>();

        /// <summary>
        /// Invoked with the harvested names once Execute completes, also when nothing was collected.
        /// </summary>
        public Action<List<string>> OnCollected { get; set; }

        public string GetName() { return Resources.Strings.BaV(); }

        /// <summary>
        /// Runs through an ExternalEvent in Revit's API context, where Transactions are allowed.
        /// </summary>
        public void Execute(UIApplication app)
        {
            var names = new List<string>();
            try
            {
                DB.Document doc = null;
                try
                {
                    doc = app != null && app.ActiveUIDocument != null ? app.ActiveUIDocument.Document : null;
                }
                catch { }
                // Early returns still pass through finally, so OnCollected receives an empty list.
                if (doc == null)
                    return;
                var cats = Categories;
                if (cats == null)
                    return;
                foreach (var bic in cats)
                {
                    // Names are concatenated per category, so a field shared by several categories
                    // appears more than once.
                    names.AddRange(SchedulableFieldService.Collect(doc, bic, true));
                }
            }
            catch { }
            finally
            {
                // Exceptions from the callback are swallowed and never reach Revit.
                try { OnCollected?.Invoke(names); } catch { }
            }
        }
    }
}
