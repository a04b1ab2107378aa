// Stand-in for Revit's API: Autodesk.Revit.DB.LabelUtils. Revit's localized labels are its own resources:
// here the label is the identifier's own name (the enum name, or the last word of a ForgeTypeId).
namespace Autodesk.Revit.DB
{
    public static class LabelUtils
    {
        private static string Word(ForgeTypeId id)
        {
            var s = id?.TypeId ?? string.Empty;
            int colon = s.LastIndexOf(':'), dash = s.LastIndexOf('-');
            return s.Substring(colon + 1, (dash > colon ? dash : s.Length) - colon - 1);
        }

        public static string GetLabelFor(BuiltInParameter builtInParameter) => builtInParameter.ToString();
        public static string GetLabelFor(BuiltInCategory builtInCategory) => builtInCategory.ToString().Substring(4);
        public static string GetLabelForGroup(ForgeTypeId groupTypeId) => Word(groupTypeId);
        public static string GetLabelForSpec(ForgeTypeId specTypeId) => Word(specTypeId);
    }
}
