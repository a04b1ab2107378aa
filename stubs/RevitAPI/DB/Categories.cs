// Stand-in for Revit's API: Autodesk.Revit.DB.Categories, every category of a document (doc.Settings.Categories).
namespace Autodesk.Revit.DB
{
    public class Categories : CategoryNameMap
    {
        internal Categories(Document document)
        {
            // Categories come only from this stub's BuiltInCategory values, a small set next to
            // those a Revit document holds.
            foreach (BuiltInCategory bic in Enum.GetValues(typeof(BuiltInCategory)))
                if (bic != BuiltInCategory.INVALID) Insert(bic.ToString().Substring(4), new Category(document, bic));
        }

        internal Category Find(BuiltInCategory categoryId) => Items.FirstOrDefault(c => c.BuiltInCategory == categoryId);

        internal Category Find(ElementId id)
        {
            foreach (var c in Items)
            {
                if (c.Id == id) return c;
                foreach (Category s in c.SubCategories) if (s.Id == id) return s;
            }
            return null;
        }
    }
}
