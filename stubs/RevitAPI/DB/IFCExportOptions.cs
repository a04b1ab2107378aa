// Stand-in for Revit's API: Autodesk.Revit.DB.IFCExportOptions, the options of an IFC export (exporting is Revit's own engine).
namespace Autodesk.Revit.DB
{
    public class IFCExportOptions
    {
        private readonly Dictionary<string, string> _options = new Dictionary<string, string>();

        public IFCVersion FileVersion { get; set; }
        public ElementId FilterViewId { get; set; } = ElementId.InvalidElementId;
        public bool ExportBaseQuantities { get; set; }
        public int SpaceBoundaryLevel { get; set; }
        public bool WallAndColumnSplitting { get; set; }

        /// <summary>Keeps the named option; a later value for the same name replaces it.</summary>
        public void AddOption(string name, string value) => _options[name] = value;
    }
}
