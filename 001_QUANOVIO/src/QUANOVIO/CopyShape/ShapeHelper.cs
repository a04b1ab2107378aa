using System.Collections.Generic;
using Autodesk.Revit.DB;
using QUANOVIO.Shared;

namespace QUANOVIO.CopyShape
{
    /// <summary>
    /// Names shown in the Copy Shape lists, and the categories whose type can be painted.
    /// </summary>
    public static class ShapeHelper
    {
        private static readonly HashSet<long> Supported = new HashSet<long>
        {
            (long)BuiltInCategory.OST_Roofs,
            (long)BuiltInCategory.OST_Ceilings,
            (long)BuiltInCategory.OST_Walls,
            (long)BuiltInCategory.OST_Floors,
            (long)BuiltInCategory.OST_StructuralFraming,
            (long)BuiltInCategory.OST_StructuralColumns,
            (long)BuiltInCategory.OST_Columns,
            (long)BuiltInCategory.OST_StructuralFoundation
        };

        /// <summary>
        /// Element types and elements without a category are never supported.
        /// </summary>
        public static bool IsSupported(Element e) =>
            e != null && !(e is ElementType) && e.Category != null && Supported.Contains(e.Category.Id.Value);

        public static string CategoryLabel(Element e) => e?.Category?.Name ?? "";

        public static string CategoryLabelById(ElementId id) =>
            id == null ? "" : LabelUtils.GetLabelFor((BuiltInCategory)id.Value);

        public static string TypeName(Document doc, Element e) => doc?.GetElement(e.GetTypeId())?.Name ?? "";

        public static string LevelName(Document doc, Element e) => LevelLookup.NameOf(doc, e) ?? "";
    }
}
