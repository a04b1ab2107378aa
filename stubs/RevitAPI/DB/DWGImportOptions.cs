// Stand-in for Revit's API: Autodesk.Revit.DB.DWGImportOptions, options for linking or importing a DWG.
namespace Autodesk.Revit.DB
{
    public class DWGImportOptions
    {
        public ImportColorMode ColorMode { get; set; }
        public ImportPlacement Placement { get; set; }
        public ImportUnit Unit { get; set; }
        public bool ThisViewOnly { get; set; }
        public bool VisibleLayersOnly { get; set; }
    }
}
