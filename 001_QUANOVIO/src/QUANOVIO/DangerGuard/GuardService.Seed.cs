using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace QUANOVIO.DangerGuard
{
    public static partial class GuardService
    {
        /// <summary>
        /// Records the pinned grids, levels and RVT links of the document that have no record yet.
        /// A record already held is kept, so a pin removed since it was taken is still seen as a
        /// change when the updater runs.
        /// </summary>
        static void SeedPinStates(Document doc)
        {
            if (doc == null || !Enabled) return;
            var filter = new LogicalOrFilter(new List<ElementFilter>
            {
                new ElementCategoryFilter(BuiltInCategory.OST_Grids),
                new ElementCategoryFilter(BuiltInCategory.OST_Levels),
                new ElementCategoryFilter(BuiltInCategory.OST_RvtLinks)
            });
            foreach (Element el in new FilteredElementCollector(doc).WherePasses(filter).WhereElementIsNotElementType())
            {
                if (!el.Pinned) continue;
                var key = Key(doc, el.Id);
                if (!_pinState.ContainsKey(key)) _pinState[key] = true;
            }
        }
    }
}
