// Stand-in for Revit's API: Autodesk.Revit.DB.SaveAsOptions.
namespace Autodesk.Revit.DB
{
    public class SaveAsOptions
    {
        private WorksharingSaveAsOptions _worksharing;

        public bool OverwriteExistingFile { get; set; }
        public int MaximumBackups { get; set; } = 3;

        /// <summary>
        /// Only stored: there is no GetWorksharingOptions, unlike Revit.
        /// </summary>
        public void SetWorksharingOptions(WorksharingSaveAsOptions options) => _worksharing = options;
    }
}
