// Stand-in for Revit's API: Autodesk.Revit.DB.Category. A Document holds one per BuiltInCategory (doc.Settings.Categories);
// its Id is the BuiltInCategory's number, its Name the enum name without "OST_".
namespace Autodesk.Revit.DB
{
    public class Category
    {
        private static readonly HashSet<BuiltInCategory> Annotations = new HashSet<BuiltInCategory>
        {
            BuiltInCategory.OST_Grids, BuiltInCategory.OST_Levels, BuiltInCategory.OST_TitleBlocks, BuiltInCategory.OST_VolumeOfInterest,
        };

        internal Category(Document document, BuiltInCategory builtInCategory)
        {
            Document = document;
            BuiltInCategory = builtInCategory;
            Id = new ElementId((long)builtInCategory);
            Name = builtInCategory.ToString().Substring(4);
            CategoryType = Annotations.Contains(builtInCategory) ? CategoryType.Annotation : CategoryType.Model;
        }

        internal Document Document { get; }
        public ElementId Id { get; }
        public string Name { get; set; }
        public BuiltInCategory BuiltInCategory { get; }
        public CategoryType CategoryType { get; }
        public Category Parent { get; }
        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();
        public Material Material { get; set; }
        public Color LineColor { get; set; } = new Color(0, 0, 0);

        /// <summary>Settable here so that a test can make a category that takes no bound parameters.</summary>
        public bool AllowsBoundParameters { get; set; } = true;

        public static Category GetCategory(Document document, BuiltInCategory categoryId) => document.Settings.Categories.Find(categoryId);

        public static Category GetCategory(Document document, ElementId categoryId) => document.Settings.Categories.Find(categoryId);
    }
}
