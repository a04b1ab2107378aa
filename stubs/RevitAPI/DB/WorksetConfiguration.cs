// Stand-in for Revit's API: Autodesk.Revit.DB.WorksetConfiguration, which worksets a model opens with.
namespace Autodesk.Revit.DB
{
    public class WorksetConfiguration
    {
        private readonly List<WorksetId> _open = new List<WorksetId>();
        private readonly List<WorksetId> _closed = new List<WorksetId>();

        public WorksetConfiguration() : this(WorksetConfigurationOption.OpenAllWorksets) { }

        public WorksetConfiguration(WorksetConfigurationOption option) { Option = option; }

        internal WorksetConfigurationOption Option { get; }

        public void Open(IList<WorksetId> worksetsToOpen) => _open.AddRange(worksetsToOpen);
        public void Close(IList<WorksetId> worksetsToClose) => _closed.AddRange(worksetsToClose);
    }
}
