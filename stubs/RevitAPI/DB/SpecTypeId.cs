// Stand-in for Revit's API: Autodesk.Revit.DB.SpecTypeId, the data types of parameters.
namespace Autodesk.Revit.DB
{
    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Area { get; } = new ForgeTypeId("autodesk.spec.aec:area-2.0.0");
        public static ForgeTypeId Volume { get; } = new ForgeTypeId("autodesk.spec.aec:volume-2.0.0");
        public static ForgeTypeId Angle { get; } = new ForgeTypeId("autodesk.spec.aec:angle-2.0.0");
        public static ForgeTypeId SectionDimension { get; } = new ForgeTypeId("autodesk.spec.aec.structural:sectionDimension-2.0.0");

        public static class String
        {
            public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.spec:spec.string-2.0.0");
        }

        public static class Boolean
        {
            public static ForgeTypeId YesNo { get; } = new ForgeTypeId("autodesk.spec:spec.bool-1.0.0");
        }
    }
}
