using Autodesk.Revit.DB;

namespace QUANOVIO.Shared
{
    public static partial class TypeOnlyMatch
    {
        /// <summary>
        /// The name of the element's level, found as LevelLookup finds it; null without one.
        /// </summary>
        public static string LevelName(Element e) => e == null ? null : LevelLookup.NameOf(e.Document, e);
    }
}
