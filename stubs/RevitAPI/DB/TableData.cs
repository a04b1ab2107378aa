// Stand-in for Revit's API: Autodesk.Revit.DB.TableData, the table of a schedule view.
namespace Autodesk.Revit.DB
{
    public class TableData
    {
        private readonly ViewSchedule _schedule;

        internal TableData(ViewSchedule schedule) { _schedule = schedule; }

        /// <summary>
        /// Rows are always zero and non-body sections empty here; Revit fills them from the
        /// schedule.
        /// </summary>
        public TableSectionData GetSectionData(SectionType sectionType) =>
            new TableSectionData(sectionType == SectionType.Body ? VisibleFieldCount() : 0, 0);

        private int VisibleFieldCount()
        {
            var def = _schedule.Definition;
            int n = 0;
            for (int i = 0; i < def.GetFieldCount(); i++) if (!def.GetField(i).IsHidden) n++;
            return n;
        }
    }
}
