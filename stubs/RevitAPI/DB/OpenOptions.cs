// Stand-in for Revit's API: Autodesk.Revit.DB.OpenOptions, how Application.OpenDocumentFile opens a model.
namespace Autodesk.Revit.DB
{
    public class OpenOptions
    {
        private WorksetConfiguration _worksets = new WorksetConfiguration();

        public DetachFromCentralOption DetachFromCentralOption { get; set; } = DetachFromCentralOption.DoNotDetach;
        public bool Audit { get; set; }
        public bool AllowOpeningLocalByWrongUser { get; set; }

        /// <summary>
        /// Stored only: unlike Revit, no GetOpenWorksetsConfiguration reads it back.
        /// </summary>
        public void SetOpenWorksetsConfiguration(WorksetConfiguration config) => _worksets = config;
    }
}
