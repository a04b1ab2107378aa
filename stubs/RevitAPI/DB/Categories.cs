// Stand-in for Revit's API: Autodesk.Revit.DB.Categories, every category of a document (doc.Settings.Categories).
namespace Autodesk.Revit.DB
{
    public class Categories : CategoryNameMap
    {
        private readonly Document _document;

        internal Categories(Document document)
        {
            _document = document;
            foreach (BuiltInCategory bic in Enum.GetValues(typeof(BuiltInCategory)))
                if (bic != BuiltInCategory.INVALID) Insert(bic.ToString().Substring(4), new Category(document, bic));
        }

        public Category get_Item(BuiltInCategory categoryId) => Items.FirstOrDefault(c => c.BuiltInCategory == categoryId);

        public Category NewSubcategory(Category parentCategory, string name)
        {
            if (parentCategory.SubCategories.Contains(name)) throw new ArgumentException("The name is already in use.", nameof(name));
            var sub = new Category(_document, parentCategory, name);
            parentCategory.SubCategories.Insert(name, sub);
            return sub;
        }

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
