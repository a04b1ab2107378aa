// Stand-in for Revit's API: Autodesk.Revit.DB.IUpdater, code run with the changes of a transaction before it commits.
namespace Autodesk.Revit.DB
{
    public interface IUpdater
    {
        void Execute(UpdaterData data);
        UpdaterId GetUpdaterId();
        ChangePriority GetChangePriority();
        string GetUpdaterName();
        string GetAdditionalInformation();
    }
}
