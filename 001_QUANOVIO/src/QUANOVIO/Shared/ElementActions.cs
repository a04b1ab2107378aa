using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace QUANOVIO.Shared
{
    /// <summary>
    /// Acts on elements of the active document given by id: select them, show them, or isolate them
    /// in the active view. Each action returns how many ids still name an element; ids of deleted
    /// elements are dropped.
    /// </summary>
    public static class ElementActions
    {
        public static int Select(UIApplication app, IEnumerable<long> ids)
        {
            UIDocument uidoc = app?.ActiveUIDocument;
            if (uidoc == null) return 0;
            List<ElementId> found = Existing(uidoc.Document, ids);
            uidoc.Selection.SetElementIds(found);
            return found.Count;
        }

        /// <summary>Selects the elements and zooms the view onto them.</summary>
        public static int Show(UIApplication app, IEnumerable<long> ids)
        {
            int count = Select(app, ids);
            if (count > 0) app.ActiveUIDocument.ShowElements(app.ActiveUIDocument.Selection.GetElementIds());
            return count;
        }

        /// <summary>Selects the elements and isolates them temporarily in the active view.</summary>
        public static int Isolate(UIApplication app, IEnumerable<long> ids)
        {
            int count = Select(app, ids);
            View view = app?.ActiveUIDocument?.ActiveView;
            if (count == 0 || view == null) return 0;
            using (Transaction t = new Transaction(view.Document, "Isolate"))
            {
                t.Start();
                view.IsolateElementsTemporary(app.ActiveUIDocument.Selection.GetElementIds());
                t.Commit();
            }
            return count;
        }

        /// <summary>Ends the temporary hide/isolate of the active view.</summary>
        public static void ResetIsolate(UIApplication app)
        {
            View view = app?.ActiveUIDocument?.ActiveView;
            if (view == null) return;
            using (Transaction t = new Transaction(view.Document, "Reset isolate"))
            {
                t.Start();
                view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                t.Commit();
            }
        }

        private static List<ElementId> Existing(Document doc, IEnumerable<long> ids)
        {
            return (ids ?? Enumerable.Empty<long>()).Distinct()
                .Select(v => new ElementId(v))
                .Where(id => doc.GetElement(id) != null)
                .ToList();
        }
    }
}
