// Stand-in for Revit's API: Autodesk.Revit.DB.WorksharingSaveAsOptions.
namespace Autodesk.Revit.DB
{
    public class WorksharingSaveAsOptions
    {
        public bool SaveAsCentral { get; set; }
        public bool ClearTransmitted { get; set; }
    }
}
